using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>Maps the columns of an entity operation from the model when the caller mapped none.</summary>
internal static class MappingBuilder
{
    /// <summary>
    /// Adds a mapping for every stored column of the type, with its identity, concurrency (not
    /// for an insert) and key flags (not for an insert, which sets them itself). Returns true when
    /// it added the mappings, so the caller clears them after the pass; the same operation serves
    /// every type of a hierarchy. The column name overrides are refreshed in both cases.
    /// </summary>
    internal static bool AutoMapColumns<T>(BulkOperation<T> operation, DbContext context, SchemaEntityType entityType, string typeName, bool isUpdate, bool isInsert) where T : class
    {
        var mappings = BulkCopyExtensions.GetColumnMappings(context, typeName).ToList();
        operation.ColumnNameOverrides = mappings.ToDictionary(i => i.SourceColumn, i => i.DestinationColumn);

        if (operation.ColumnMappings.Count != 0 || operation.ColumnInputExpression != null || operation.ColumnInputOutputExpression != null
            || (operation.ColumnInputNames != null && operation.ColumnInputNames.Count > 0)
            || (operation.ColumnInputOutputNames != null && operation.ColumnInputOutputNames.Count > 0))
        {
            return false;
        }

        mappings.ForEach(i => ColumnMappingExtensions.Add(operation.ColumnMappings, i.SourceColumn, i.DestinationColumn));
        var scalarAccessors = entityType.EntityTypeMapping.MappingFragment.ScalarAccessors;

        // A row version becomes a concurrency check; its new value comes back.
        if (!isInsert && operation.AllowConcurrency)
        {
            foreach (var scalarAccessor in scalarAccessors.Where(i => i.IsRowVersion))
            {
                var columnMapping = operation.ColumnMappings.FirstOrDefault(i => i.DestinationName == scalarAccessor.ColumnName);
                if (columnMapping != null)
                {
                    columnMapping.IsConcurrencyColumn = true;
                    if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                    {
                        columnMapping.Direction = ColumnMappingDirectionType.InputOutput;
                    }
                }
                else
                {
                    operation.ColumnMappings.Add(new ColumnMapping<T>(scalarAccessor.AccessorPath, scalarAccessor.ColumnName, ColumnMappingDirectionType.None) { IsConcurrencyColumn = true });
                }
            }
        }

        // A derived type of a table-per-type hierarchy has no identity of its own.
        if (!entityType.IsTPT || entityType.BaseType == null)
        {
            foreach (var scalarAccessor in scalarAccessors.Where(i => i.IsIdentity))
            {
                var columnMapping = operation.ColumnMappings.Find(i => i.SourceName == scalarAccessor.AccessorPath);
                if (columnMapping != null)
                {
                    columnMapping.IsIdentity = true;
                }
            }
        }

        if (!isInsert && operation.ColumnPrimaryKeyExpression == null && (operation.ColumnPrimaryKeyNames == null || operation.ColumnPrimaryKeyNames.Count == 0))
        {
            var rootType = entityType;
            while (rootType.BaseType != null)
            {
                rootType = rootType.BaseType;
            }

            // Keys are flagged only when every key property is mapped.
            var keys = rootType.Properties.Where(i => i.IsPrimaryKey).ToList();
            if (keys.All(i => operation.ColumnMappings.Exists(j => j.SourceName == i.Name)))
            {
                keys.ForEach(property => operation.ColumnMappings.Find(i => i.SourceName == property.Name).IsPrimaryKey = true);
            }
        }

        return true;
    }
}
