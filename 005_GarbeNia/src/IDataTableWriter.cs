using System.Collections.Generic;
using System.Data.SqlTypes;

internal interface IDataTableWriter
{
    /// <summary>
    /// SetValue takes a row position, while GetValue does not. GetItemAt also reads by position.
    /// </summary>
    void SetValue(int position, IAccessor accessor, object value);

    object GetValue(IAccessor accessor);

    void ApplyMappings(List<ColumnMapping2> columnMappings);

    object GetItemAt(int position);
}
