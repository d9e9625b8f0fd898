/*
 * Builds the column mappings for a bulk save-changes operation from the first modification
 * command's column modifications, unless the caller already set mappings. Each column's direction
 * comes from its read and write flags. Written columns are input, and read-back columns become
 * output or input-output when output auto-mapping is on. Concurrency tokens can add a second
 * predicate mapping. Entity types with JSON mapping make the build throw as soon as any column is
 * processed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Update;
using System;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;

/// <summary>
/// Extension methods that prepare bulk operations for saving tracked changes.
/// </summary>
internal static partial class BulkOperationExtensions2 {
    /// <summary>
    /// Sets the mappings for bulk save changes operation.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="this">The bulk operation instance.</param>
    /// <param name="entityType">The entity type.</param>
    public static void BuildColumnMappings<T>(this BulkOperation<T> @this, IEntityType entityType) where T : class {
        // Only the first command supplies the column list here, and its entity state decides the
        // predicate rule further down.
        var command = @this.ModificationCommands[0];
        if (@this.HasUserColumnMappings()) {
            return;
        }
        var columnModifications = GetColumnModifications(command);
        // Takes the distinct entity types of the command's entries and keeps those with JSON
        // mapping, so a single such type sets the flag.
        var hasJsonMapping = command.Entries
            .Select(EntityTypeSelectors<T>.Instance.GetEntityType)
            .Distinct()
            .Where(EntityTypeSelectors<T>.Instance.HasJsonMapping)
            .Select(EntityTypeSelectors<T>.Instance.ToZInfo)
            .ToList()
            .Any();
        for (int j = 0; j < columnModifications.Count; j++) {
            var columnModification = columnModifications[j];
            if (hasJsonMapping) {
                throw new Exception("Oops! The `ToJson` mapping is not supported for `BulkSaveChanges`. We currently only support it for `BulkInsert, `BulkUpdate`, and other bulk operations.");
            }
            var property = columnModification.Property.ToZInfo();
            var direction = ColumnMappingDirectionType.None;
            // A read-only column, such as a store-generated value, maps as output under
            // auto-mapping. Otherwise it is dropped unless it is a key or concurrency token, which
            // keeps a mapping with no direction.
            if (columnModification.IsRead && !columnModification.IsWrite) {
                if (@this.AutoMapOutputDirection) {
                    direction = ColumnMappingDirectionType.Output;
                } else if (!property.IsKey && !property.InnerProperty.IsConcurrencyToken) {
                    continue;
                } else {
                    direction = ColumnMappingDirectionType.None;
                }
            } else if (columnModification.IsRead && columnModification.IsWrite) {
                direction = @this.AutoMapOutputDirection ? ColumnMappingDirectionType.InputOutput : ColumnMappingDirectionType.Input;
            } else if (columnModification.IsWrite) {
                direction = ColumnMappingDirectionType.Input;
            } else {
                // A column neither read nor written still maps with no direction when it is a key
                // or token. Any other such column is skipped in UnsafeMode and throws otherwise.
                if (property.IsKey || property.InnerProperty.IsConcurrencyToken) {
                    direction = ColumnMappingDirectionType.None;
                } else if (@this.UnsafeMode) {
                    continue;
                } else {
                    throw new Exception("Oops! An error happened in the method SetMappingsBulkSaveChanges with a 'FormulaOnly' column." + ExceptionMessage.PleaseReportTheIssue38());
                }
            }
            // The source name is the property's path flattened against the given entity type, not
            // the bare property name.
            var propertyPath = property.GetFlatternHierarchyPath(entityType);
            @this.ColumnMappings.Add(new ColumnMapping<T> { SourceName = propertyPath, DestinationName = columnModification.ColumnName, IsPrimaryKey = property.IsKey, Direction = direction });
            // A concurrency token gets a second mapping flagged as a concurrency column that
            // carries its value as a predicate. It is an output when the main mapping is, and its
            // alias uses the column index, so j = 2 gives ZZZPredicate_2.
            if (columnModification.Property.IsConcurrencyToken && @this.AllowConcurrency) {
                // Added rows skip the predicate unless concurrency is enabled for bulk operations
                // and one of dwi, UsesModificationCommands or dwk is set.
                if (command.EntityState != EntityState.Modified && command.EntityState != EntityState.Deleted
                    && (!@this.EnableConcurrencyForBulkOperation || (!@this.dwi && !@this.UsesModificationCommands && !@this.dwk))) {
                    continue;
                }
                @this.ColumnMappings.Add(new ColumnMapping<T> {
                    IsOutput = direction == ColumnMappingDirectionType.Output || direction == ColumnMappingDirectionType.InputOutput,
                    IsConcurrencyColumn = true,
                    Direction = ColumnMappingDirectionType.None,
                    SourceName = $"ZZZPredicate_{propertyPath}",
                    DestinationName = columnModification.ColumnName,
                    DestinationAlias = $"ZZZPredicate_{j}",
                });
            }
        }
    }
}
