/*
 * Declares value access by accessor and position, collection of non-string columns, and reads of
 * values by index.
 */
using System.Collections.Generic;

internal interface IBulkWriter
{
    void SetValue(int position, Accessor accessor, object value);

    object GetValue(Accessor accessor);

    void CollectNonStringColumns(List<BulkColumnInfo> columns);

    object ReadValueDelegate(int index);
}
