/// <summary>
/// Target contract: read and write values through ColumnValue accessors or by position, and set the
/// column order.
/// </summary>
internal interface IBulkDataTarget
{
    void SetValue(int position, ColumnValue accessor, object value);
    object GetValue(ColumnValue accessor);
    void SetColumnOrder(System.Collections.Generic.List<ColumnMappingState> columns);
    object GetValueAt(int position);
}
