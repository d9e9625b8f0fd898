using System.Collections.Generic;

/// <summary>
/// One index of a table: its name, its column names, and whether it is unique or the primary key.
/// </summary>
internal class SchemaFilter
{
    public List<string> ColumnNames;
    public bool IsPrimaryKey;
    public bool IsUnique;
    public string IndexName;
}
