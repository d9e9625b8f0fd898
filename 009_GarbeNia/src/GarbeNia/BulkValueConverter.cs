/*
 * The default converter passes values through unchanged in both directions.
 */
namespace GarbeNia
{
    public class BulkValueConverter<T>
    {
        public virtual T ConvertFromProvider(object value)
        {
            // The cast throws when value is not a T.
            return (T)value;
        }

        public virtual object ConvertToProvider(T value)
        {
            return value;
        }
    }
}
