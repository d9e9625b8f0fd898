namespace GarbeNia
{
    /// <summary>
    /// Represents a way to convert a store value only during bulk operations (BulkInsert, BulkUpdate, ...).
    /// </summary>
    /// <typeparam name="T">The type of the value to convert.</typeparam>
    public class BulkValueConverter<T>
    {
        /// <summary>
        /// Converts the provider value to a type of <typeparamref name="T"/>.
        /// </summary>
        /// <param name="value">The value returns by the data reader.</param>
        /// <returns>A value of type <typeparamref name="T"/>.</returns>
        public virtual T ConvertFromProvider(object value)
        {
            // Default is a plain cast, so a value of another type throws InvalidCastException;
            // null works only when T is a reference or nullable type.
            return (T)value;
        }

        /// <summary>
        /// Converts a value of type <typeparamref name="T"/> to a provider value.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <returns>A provider value.</returns>
        public virtual object ConvertToProvider(T value)
        {
            // Default passes the value through unchanged; override to map it to the stored form.
            return value;
        }
    }
}
