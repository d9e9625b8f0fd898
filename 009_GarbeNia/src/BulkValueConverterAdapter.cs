/*
 * Exposes a typed BulkValueConverter<T> through the untyped IBulkValueConverter by forwarding each
 * call to Converter.
 */
using System;
using GarbeNia;

internal class BulkValueConverterAdapter<T> : IBulkValueConverter
{
    BulkValueConverter<T> _Converter;
    public BulkValueConverter<T> Converter
    {
        get
        {
            return _Converter;
        }
        set
        {
            _Converter = value;
        }
    }

    /// <summary>
    /// destinationType is ignored, and Converter must be set before either method is called.
    /// </summary>
    public object ConvertFromProvider(Type destinationType, object value)
    {
        return Converter.ConvertFromProvider(value);
    }

    public object ConvertToProvider(object value)
    {
        // The cast fails at run time when value is not a T.
        return Converter.ConvertToProvider((T)value);
    }
}
