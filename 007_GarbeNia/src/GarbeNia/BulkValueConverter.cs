/*
 * Default pass-through converter: subclasses override either direction, and reading only casts to
 * T.
 */
namespace GarbeNia
{
    public class BulkValueConverter<T>
    {
        public virtual T ConvertFromProvider(object value)
        {
            return (T)value;
        }

        public virtual object ConvertToProvider(T value)
        {
            return value;
        }
    }
}
