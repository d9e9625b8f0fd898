using System;
using System.Linq;
using GarbeNia;

namespace GarbeNia
{
    /// <summary>
    /// Provides methods to convert values between a provider type and a C# type.
    /// </summary>
    /// <typeparam name="T">The Type to convert to the provider the BulkOperation is using.</typeparam>
    public class BulkValueConverter<T>
    {
        /// <summary>
        /// This method converts a database value to a C# Type.
        /// Database value is restricted to the type the database uses.
        /// C# value type is restricted to the same C# value type defined in the converter definition.
        /// </summary>
        /// <param name="value">A value the database returns.</param>
        /// <returns>A value converted from the database to C#.</returns>
        public virtual T ConvertFromProvider(object value) { return (T) value; }

        /// <summary>
        /// This method converts a C# value to a database Type.
        /// C# value type is restricted to the same C# value type defined in the converter definition.
        /// Database value is restricted to the type the database uses.
        /// </summary>
        /// <param name="value">A C# value.</param>
        /// <returns>A value converted from C# to a database value.</returns>
        public virtual object ConvertToProvider(T value) { return value; }
    }
}

/// <summary>
/// Wraps a typed BulkValueConverter so it can be called through the untyped IBulkValueConverter
/// interface.
/// </summary>
internal class ConverterAdapter<T> : IBulkValueConverter
{
    public BulkValueConverter<T> Converter { get; set; }

    /// <summary>
    /// The destination type is ignored; the result is always the wrapped converter's T.
    /// </summary>
    public object ConvertFromProvider(Type destinationType, object value)
    {
        // Converter must be set before use, or this throws NullReferenceException.
        return Converter.ConvertFromProvider(value);
    }

    public object ConvertToProvider(object value)
    {
        // The cast throws InvalidCastException when value is not a T, and null only casts when T
        // accepts null.
        return Converter.ConvertToProvider((T)value);
    }
}
