/*
 * Lets untyped callers use a typed BulkValueConverter by forwarding both directions;
 * destinationType is ignored.
 */
using System;
using GarbeNia;

internal class ConverterAdapter<T> : IBulkValueConverter
{
    public BulkValueConverter<T> WrappedConverter { get; set; }

    public object ConvertFromProvider(Type destinationType, object value)
    {
        return WrappedConverter.ConvertFromProvider(value);
    }

    public object ConvertToProvider(object value)
    {
        // A value that is not a T makes this cast throw.
        return WrappedConverter.ConvertToProvider((T)value);
    }
}
