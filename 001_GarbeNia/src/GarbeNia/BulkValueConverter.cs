/*
 * Default converter that passes values through unchanged, casting to T? when reading; subclasses
 * can override either direction.
 */
namespace GarbeNia
{
    public class BulkValueConverter<T>
    {
        public virtual T? ConvertFromProvider(object? value)
        {
            return (T?)value;
        }

        public virtual object? ConvertToProvider(T? value)
        {
            return value;
        }
    }
}
