/*
 * Reads column values from the shared BulkDataWriter through each column's accessor, turning
 * NetTopologySuite geometries into SQL Server bytes and SqlBytes into their byte buffer.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;

internal class AccessorDataReaderWithSpatial : AccessorReaderBase
{
    #region Constructor

    public AccessorDataReaderWithSpatial(BulkDataWriter enumerator)
        : base(enumerator)
    {
    }

    public AccessorDataReaderWithSpatial(BulkDataWriter enumerator, IEnumerable<ColumnValue> accessors)
        : base(enumerator, accessors)
    {
    }
    #endregion

    public override object GetValue(int i)
    {
        var value = mEnumerator.GetValue(mAccessors[i]);
        if (value != null && value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
        {
            value = SqlServerBytesBridge.ToSqlServerBytes(value, mAccessors[i].IsGeography);
        }
        // This runs after the geometry step, so it also applies to that step's result. A SqlBytes
        // whose Buffer is null is returned as it is.
        if (value is SqlBytes && ((SqlBytes)value).Buffer != null)
        {
            value = ((SqlBytes)value).Buffer;
        }
        return value;
    }
}
