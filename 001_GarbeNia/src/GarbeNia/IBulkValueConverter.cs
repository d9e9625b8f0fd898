using System;

namespace GarbeNia
{
    /// <summary>Converts a value between the type the source holds and the type the provider takes.</summary>
    public interface IBulkValueConverter
    {
        object ConvertFromProvider(Type destinationType, object value);

        object ConvertToProvider(object value);
    }
}
