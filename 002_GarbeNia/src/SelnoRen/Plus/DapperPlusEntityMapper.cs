namespace SelnoRen.Plus;

/// <summary>
/// The mapping of one entity type under one mapper key, defined the first time the type is used
/// with that key. A keyed mapping keeps the first destination table an operation was given for it (through
/// its bulk options), so later calls for the same type and key (Bulk*, TruncateTable,
/// CreateTable) use that table; without one, the table is named after the type.
/// </summary>
public class DapperPlusEntityMapper
{
    internal DapperPlusEntityMapper()
    {
    }

    internal string TableName;

    /// <summary>The destination table of this mapping, or null while none was given.</summary>
    public string GetTable()
    {
        return TableName;
    }
}
