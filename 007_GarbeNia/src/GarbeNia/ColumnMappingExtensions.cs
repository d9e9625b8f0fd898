using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>Adds column mappings to a list by names, key flag and direction.</summary>
    public static class ColumnMappingExtensions
    {
        public static ColumnMapping Add(this List<ColumnMapping> mappings, string columnName, bool isPrimaryKey)
        {
            var mapping = new ColumnMapping(columnName, isPrimaryKey);
            mappings.Add(mapping);
            return mapping;
        }

        public static ColumnMapping Add(this List<ColumnMapping> mappings, string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            var mapping = new ColumnMapping(columnName, isPrimaryKey, direction);
            mappings.Add(mapping);
            return mapping;
        }

        public static ColumnMapping Add(this List<ColumnMapping> mappings, string sourceName, string destinationName)
        {
            var mapping = new ColumnMapping(sourceName, destinationName);
            mappings.Add(mapping);
            return mapping;
        }

        public static ColumnMapping<TEntity> Add<TEntity>(this List<ColumnMapping<TEntity>> mappings, string sourceName, string destinationName)
        {
            var mapping = new ColumnMapping<TEntity>(sourceName, destinationName, ColumnMappingDirectionType.Input);
            mappings.Add(mapping);
            return mapping;
        }
    }
}
