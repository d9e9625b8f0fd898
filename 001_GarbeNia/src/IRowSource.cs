using System.Collections.Generic;

/// <summary>
/// A data reader over the entities of an operation: it learns the mapped columns, gives each
/// column's value for the current entity and takes values written back to an entity.
/// </summary>
internal interface IRowSource
{
    void MapColumns(List<ColumnMapping2> mappings);

    object GetValue(ColumnBinding accessor);

    void SetValue(int position, ColumnBinding accessor, object value);
}
