/*
 * Wraps a typed BulkValueConverter behind the untyped IBulkValueConverter interface, casting
 * values to T? before passing them to the converter.
 */
using System;
using GarbeNia;

internal class BulkValueConverterAdapter<T> : IBulkValueConverter
{
    public BulkValueConverter<T?> Converter { get; set; } = null!;

    public object? ConvertFromProvider(Type destinationType, object? value)
    {
        return Converter.ConvertFromProvider(value);
    }

    public object? ConvertToProvider(object value)
    {
        return Converter.ConvertToProvider((T?)value);
    }
}
