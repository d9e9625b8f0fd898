using System.Collections.Generic;

/// <summary>An index of the destination table and the columns it covers.</summary>
internal class IndexInfo
{
    public string Name;

    public bool IsPrimaryKey;

    public bool IsUnique;

    public List<string> ColumnNames = new List<string>();
}
