using System;
using System.Data;

/// <summary>Writes a value into an updatable record (SqlCeUpdatableRecord) by ordinal.</summary>
internal static class DataRecordHelper
{
    public static void SetValue(IDataRecord record, int ordinal, object value)
    {
        record.GetType().GetMethod("SetValue", new[] { typeof(int), typeof(object) }).Invoke(record, new[] { ordinal, value ?? DBNull.Value });
    }
}
