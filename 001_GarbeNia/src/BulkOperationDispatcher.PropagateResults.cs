/*
 * Copies current entity values into the read columns of each modification command. For each
 * command, the read columns' properties are mapped to values taken from the entry that owns them.
 * Those values are then written back into the Value of each read column modification. With several
 * entries, a property belongs to the entry whose entity type, or one of its base types, owns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using GarbeNia;

internal static partial class BulkOperationDispatcher
{
    public static void PropagateResults(List<ModificationCommand> rows)
    {
        foreach (var row in rows)
        {
            var lastMainKeyEntry = default(IUpdateEntry);
            // Keyed by property, so Add throws if two read columns share a property.
            var propagationPropertyValues = new Dictionary<IProperty, object>();

            var typeMaterializationInfos = row.ColumnModifications.Where(DelegateCache.Instance.IsReadColumn).Select(DelegateCache.Instance.CreateMaterializationInfo).ToList();

            // A lone entry supplies every value without any check on its type.
            if (row.Entries.Count == 1)
            {
                var updateEntry = row.Entries[0];

                foreach (var typeMaterializationInfo in typeMaterializationInfos)
                {
                    propagationPropertyValues.Add(typeMaterializationInfo.Property!, updateEntry.GetCurrentValue(typeMaterializationInfo.Property!));
                }
            }
            else
            {
                foreach (var typeMaterializationInfo in typeMaterializationInfos)
                {
                    // Try to find main: the entry whose type owns the property.
                    lastMainKeyEntry = row.Entries.FirstOrDefault(entry => entry.EntityType == BulkOperationExtensions2.GetOwningEntityType(typeMaterializationInfo.Property!));

                    // With no exact type match, walk each entry's base types; for example, a Dog
                    // entry is chosen when its base Animal owns the property.
                    if (lastMainKeyEntry == null)
                    {
                        foreach (var entry in row.Entries)
                        {
                            var entityType = entry.EntityType.BaseType;
                            // The null check ends the walk at the first owning ancestor, and the
                            // break below then skips the remaining entries.
                            while (lastMainKeyEntry == null && entityType != null)
                            {
                                lastMainKeyEntry = entityType == BulkOperationExtensions2.GetOwningEntityType(typeMaterializationInfo.Property!) ? entry : null;

                                entityType = entityType.BaseType;
                            }

                            if (lastMainKeyEntry != null)
                                break;
                        }

                        // Neither an entry nor any of its ancestor types owns the property.
                        if (lastMainKeyEntry == null)
                            throw new Exception("Oops! An error happened during the result propagation. The entry for the property name '" + BulkOperationExtensions2.GetPropertyPath(typeMaterializationInfo.Property!, false) + "' could not be found." + ExceptionMessage.PleaseReportTheIssue34());
                    }

                    propagationPropertyValues.Add(typeMaterializationInfo.Property!, lastMainKeyEntry.GetCurrentValue(typeMaterializationInfo.Property!));
                }
            }

            for (var i = 0; i < row.ColumnModifications.Count; i++)
            {
                var columnModification = row.ColumnModifications[i];

                if (!columnModification.IsRead)
                    continue;

                // The value gathered above becomes the column's value.
                columnModification.Value = propagationPropertyValues[columnModification.Property!];
            }
        }
    }
}
