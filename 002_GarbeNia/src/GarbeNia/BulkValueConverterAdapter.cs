/*
 * Adapts a typed BulkValueConverter to the untyped IBulkValueConverter interface by casting values
 * to T and delegating each call.
 */
using System;

namespace GarbeNia;

internal class BulkValueConverterAdapter<T> : IBulkValueConverter
{
    /// <summary>
    /// Must be assigned before either conversion method is called.
    /// </summary>
    public BulkValueConverter<T> Converter { get; set; } = null!;

    /// <summary>
    /// The destination type is not used here.
    /// </summary>
    public object? ConvertFromProvider(Type destinationType, object value)
    {
        return Converter.ConvertFromProvider(value);
    }

    public object? ConvertToProvider(object value)
    {
        return Converter.ConvertToProvider((T)value);
    }
}
