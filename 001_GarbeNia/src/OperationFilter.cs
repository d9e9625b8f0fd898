using GarbeNia;

/// <summary>Picks the columns a merge or synchronize outputs from deleted rows.</summary>
internal sealed class OperationFilter
{
    public BulkOperation Operation;

    internal bool Matches(ColumnMapping2 column) => column.IsOutput;
}
