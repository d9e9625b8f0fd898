using System.Collections.Generic;

/// <summary>
/// Selects columns by schema, name list and temporary or unique flags.
/// </summary>
internal class SchemaFilter
{
    public List<string> ColumnNames;
    public bool IsTemporary;
    public bool IsUnique;
    public string SchemaName;
}
