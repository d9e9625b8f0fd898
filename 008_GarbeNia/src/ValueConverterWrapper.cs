/*
 * Adapts a typed BulkValueConverter to the untyped IBulkValueConverter; Converter must be set
 * before either call.
 */
using System;
using GarbeNia;

internal class ValueConverterWrapper<T> : IBulkValueConverter
{
    private BulkValueConverter<T> _converter;

    public BulkValueConverter<T> Converter {
        get { return _converter; }
        set { _converter = value; }
    }

    public object ConvertFromProvider(Type destinationType, object value)
    {
        return Converter.ConvertFromProvider(value);
    }

    public object ConvertToProvider(object value)
    {
        // The cast throws if value is not a T.
        return Converter.ConvertToProvider((T)value);
    }
}
