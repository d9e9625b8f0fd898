using System;

namespace GarbeNia
{
    /// <summary>
    /// A value converter registered in BulkOperationManager.ValueConverters for a member type: values go
    /// to the database through ConvertToProvider and come back through ConvertFromProvider.
    /// </summary>
    public interface IBulkValueConverter
    {
        object ConvertFromProvider(Type destinationType, object value);

        object ConvertToProvider(object value);
    }
}
