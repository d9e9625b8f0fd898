using System.Collections.Generic;
using GarbeNia;

/// <summary>
/// Adds a column mapping to an operation's mappings from names only.
/// </summary>
internal static class ColumnMappingExtensions
{
    /// <summary>Maps a source member to a destination column.</summary>
    public static void Add(this List<ColumnMapping> columnMappings, string sourceName, string destinationName)
    {
        columnMappings.Add(new ColumnMapping(sourceName, destinationName));
    }

    /// <summary>Maps a source member to a destination column.</summary>
    public static void Add<TEntity>(this List<ColumnMapping<TEntity>> columnMappings, string sourceName, string destinationName)
    {
        columnMappings.Add(new ColumnMapping<TEntity>(sourceName, destinationName));
    }

    /// <summary>Maps a column of the same name on both sides, as a key when isPrimaryKey is set.</summary>
    public static void Add(this List<ColumnMapping> columnMappings, string columnName, bool isPrimaryKey)
    {
        columnMappings.Add(new ColumnMapping(columnName, isPrimaryKey));
    }
}
