/*
 * Prunes and adjusts a bulk operation's column mappings to fit the shape of the entities being
 * written, judging that shape from the first entity only. Dictionary entities supply their keys as
 * column names, and other objects supply their public instance property names, both through
 * GetMappedColumnNames. Mappings with no matching name are dropped from ColumnMappings,
 * columnMappingsExpando and expandoColumnNames. Where the source has no setter or is a dictionary
 * other than ExpandoObject, output directions are lowered to their input counterparts.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using GarbeNia;

internal static class BulkMappingExtensions
{
    internal static void ConfigureColumnDirections<T>(this BulkOperation<T> o, IEnumerable<object> entities) where T : class
    {
        // First throws on an empty sequence, so at least one entity is required, and the remaining
        // entities are never inspected.
        var firstEntity = entities.First();

        if (firstEntity is IDictionary<string, object>)
        {
            var columnNames = o.GetMappedColumnNames(firstEntity);

            // The query is copied with ToList because the loop removes items from ColumnMappings
            // itself. Example: keys {Id, Name} with mappings Id, Name and Total removes only
            // Total.
            foreach (var mapping in o.ColumnMappings.Where(e => columnNames.All(p => p != e.SourceName)).ToList())
            {
                o.ColumnMappings.Remove(mapping);

                // A dropped mapping must also exist in columnMappingsExpando; if it does not, a
                // general exception is thrown after it has already left ColumnMappings.
                if (!o.columnMappingsExpando.Remove(mapping.SourceName))
                {
                    throw new Exception(ExceptionMessage.GeneralException);
                }

                if (o.expandoColumnNames != null && o.expandoColumnNames.Count > 0)
                {
                    o.expandoColumnNames.Remove(mapping.SourceName);
                }
            }

            // ExpandoObject entities keep their directions. Other dictionary types are downgraded,
            // so an InputOutput mapping Id on a Dictionary<string, object> becomes Input.
            if (firstEntity.GetType() != typeof(ExpandoObject))
            {
                foreach (var mapping in o.ColumnMappings.Where(e => columnNames.Any(p => p == e.SourceName && (e.Direction == ColumnMappingDirectionType.InputOutput || e.Direction == ColumnMappingDirectionType.Output))).ToList())
                {
                    mapping.Direction = ColumnMappingDirectionType.Input;
                }

                foreach (var mapping in o.ColumnMappings.Where(e => columnNames.Any(p => p == e.SourceName && e.Direction == ColumnMappingDirectionType.FormulaOutput)).ToList())
                {
                    mapping.Direction = ColumnMappingDirectionType.Formula;
                }
            }
        }
        else
        {
            var properties = firstEntity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy).ToList();

            foreach (var mapping in o.ColumnMappings.Where(e => properties.All(p => p.Name != e.SourceName)).ToList())
            {
                o.ColumnMappings.Remove(mapping);

                if (!o.columnMappingsExpando.Remove(mapping.SourceName))
                {
                    throw new Exception(ExceptionMessage.GeneralException);
                }

                if (o.expandoColumnNames != null && o.expandoColumnNames.Count > 0)
                {
                    o.expandoColumnNames.Remove(mapping.SourceName);
                }
            }

            // Only properties with neither a setter nor write access are downgraded, so a writable
            // property keeps InputOutput, Output or FormulaOutput.
            foreach (var mapping in o.ColumnMappings.Where(e => properties.Any(p => p.Name == e.SourceName && p.SetMethod == null && !p.CanWrite && (e.Direction == ColumnMappingDirectionType.InputOutput || e.Direction == ColumnMappingDirectionType.Output))).ToList())
            {
                mapping.Direction = ColumnMappingDirectionType.Input;
            }

            foreach (var mapping in o.ColumnMappings.Where(e => properties.Any(p => p.Name == e.SourceName && p.SetMethod == null && !p.CanWrite && e.Direction == ColumnMappingDirectionType.FormulaOutput)).ToList())
            {
                mapping.Direction = ColumnMappingDirectionType.Formula;
            }
        }
    }

    internal static List<string> GetColumnNamesFromFirst<T>(this BulkOperation<T> o, IEnumerable<object> entities) where T : class
    {
        var firstEntity = entities.First();
        return o.GetMappedColumnNames(firstEntity);
    }

    /// <summary>
    /// Returns the keys in the dictionary's own order, or else the property names in reflection
    /// order. A null entity reaches GetType and throws.
    /// </summary>
    internal static List<string> GetMappedColumnNames<T>(this BulkOperation<T> o, object entity) where T : class
    {
        if (entity is IDictionary<string, object> dict)
        {
            return dict.Keys.ToList();
        }
        else
        {
            return entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Select(e => e.Name).ToList();
        }
    }
}
