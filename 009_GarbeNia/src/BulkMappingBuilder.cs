/*
 * Derives bulk-copy column mappings for an entity's table from Entity Framework schema metadata
 * and the mappings already configured on a BulkOperation. The single static method first handles
 * the case where the caller already supplied mappings or input/output column selections: it only
 * refreshes the column-name overrides and may record key names. When no mappings exist, it fills
 * them from the table's SQL column mappings. It then flags concurrency, identity, primary-key and
 * computed columns and adjusts their directions so generated values can flow back. All results are
 * written into the passed BulkOperation, so the method must run before the operation executes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions.Core;
using SchemaObjectModel = Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using ScalarAccessorMapping = Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping;

/// <summary>
/// Stateless helper; everything it computes is written into the BulkOperation passed to it.
/// </summary>
internal class BulkMappingBuilder
{
    /// <summary>
    /// Returns true only when the mappings were generated automatically from the table, that is,
    /// when no mappings, input expressions or input names existed on entry. forceOutput keeps
    /// identity columns out of Output direction on inserts, and isMerge selects the merge rules for
    /// identity and key handling.
    /// </summary>
    internal static bool ConfigureColumnMappings<T>(BulkOperation<T> bulkOperation, DbContext context, SchemaObjectModel.SchemaEntityType entitySchemaType, string tableName, bool forceOutput = false, bool isMerge = false) where T : class
    {
        bool res = false;

        // ReSharper disable once InconsistentNaming
        // ReSharper disable once TooWideLocalVariableScope
        // ReSharper disable once JoinDeclarationAndInitializer
        ColumnMapping<T> columnMapping;

        // ReSharper disable once InconsistentNaming
        // ReSharper disable once TooWideLocalVariableScope
        // ReSharper disable once JoinDeclarationAndInitializer
        ColumnMapping columnMappingIdentity;

        // Runs when the caller has mapped columns or chosen input columns, so existing mappings
        // are kept and only the name overrides are rebuilt.
        if (!(bulkOperation.ColumnMappings.Count == 0 && bulkOperation.ColumnInputExpression == null && bulkOperation.ColumnInputOutputExpression == null && (bulkOperation.ColumnInputNames == null || bulkOperation.ColumnInputNames.Count == 0) && (bulkOperation.ColumnInputOutputNames == null || bulkOperation.ColumnInputOutputNames.Count == 0)))
        {
            var columns = SqlColumnMappings.GetColumnMappings(context, tableName);
            // ToDictionary throws if two SQL mappings share a source column name.
            bulkOperation.ColumnNameOverrides = columns.ToList().ToDictionary(i => i.SourceColumn, i => i.DestinationColumn);

            // Applies only when no primary key was specified and input columns were selected, and
            // for merges only when InsertIfNotExists is set.
            if (bulkOperation.ColumnPrimaryKeyExpression == null && (bulkOperation.ColumnPrimaryKeyNames == null || bulkOperation.ColumnPrimaryKeyNames.Count == 0))
                if (!(bulkOperation.ColumnInputExpression == null && bulkOperation.ColumnInputOutputExpression == null && (bulkOperation.ColumnInputNames == null || bulkOperation.ColumnInputNames.Count <= 0) && (bulkOperation.ColumnInputOutputNames == null || bulkOperation.ColumnInputOutputNames.Count <= 0)))
                    if (!isMerge || bulkOperation.InsertIfNotExists)
                    {
                        SchemaObjectModel.SchemaEntityType entityType = entitySchemaType;
                        // Key properties are read from the root of the inheritance chain, so
                        // derived types climb to the type with no BaseType first.
                        while (entityType.BaseType != null)
                            entityType = entityType.BaseType;

                        bulkOperation.WarningMessages = entityType.Properties.Where(i => i.IsPrimaryKey).Select(i => i.Name).ToList();
                    }
        }

        // Everything below applies only when no mappings existed yet, including the case where the
        // caller chose input columns but supplied no mappings.
        if (bulkOperation.ColumnMappings.Count == 0)
        {
            #region Input & Output

            // Automatic mode: every table column is mapped, and the same list is reused for the
            // name overrides so the two stay in step.
            if (bulkOperation.ColumnInputExpression == null && bulkOperation.ColumnInputOutputExpression == null && (bulkOperation.ColumnInputNames == null || bulkOperation.ColumnInputNames.Count == 0) && (bulkOperation.ColumnInputOutputNames == null || bulkOperation.ColumnInputOutputNames.Count == 0))
            {
                res = true;
                List<SqlBulkCopyColumnMapping> columns = SqlColumnMappings.GetColumnMappings(context, tableName).ToList();
                columns.ForEach(i => bulkOperation.ColumnMappings.Add(i.SourceColumn, i.DestinationColumn));

                bulkOperation.ColumnNameOverrides = columns.ToDictionary(i => i.SourceColumn, i => i.DestinationColumn);

                // Concurrency columns are matched by database column name; a match read only as
                // Input is upgraded to InputOutput so the stored value also comes back.
                if (bulkOperation.AllowConcurrency)
                    foreach (ScalarAccessorMapping i in entitySchemaType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(i => i.IsPartOfConcurrency))
                    {
                        // ReSharper disable once AccessToModifiedClosure
                        // ReSharper disable once LoopCanBeConvertedToQuery
                        // ReSharper disable once PossibleNullReferenceException
                        // ReSharper disable once AccessToModifiedClosure
                        // ReSharper disable once PossibleNullReferenceException
                        columnMapping = bulkOperation.ColumnMappings.FirstOrDefault(j => j.DestinationName == i.ColumnName);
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
                            // A concurrency column with no table mapping is still added with
                            // direction None, so it stays flagged without being sent or read.
                            bulkOperation.ColumnMappings.Add(new ColumnMapping<T>(i.AccessorPath, i.ColumnName, ColumnMappingDirectionType.None) { IsConcurrencyColumn = true });
                        }
                    }

                // Key and identity handling is skipped for merges on non-TPT-derived types that
                // are TPC, TPH or have an Identity store-generated key. For example, a merge of a
                // TPH entity gives skipKeys = true, while a TPT type with a base type gives false.
                bool skipKeys = isMerge && (!entitySchemaType.IsTPT || entitySchemaType.BaseType == null) && (entitySchemaType.IsTPC || entitySchemaType.IsTPH || entitySchemaType.Key != null && entitySchemaType.Key.PropertyRefs.Any(i => i.Property.StoreGeneratedPattern == "Identity"));

                if (!skipKeys)
                {
                    // TPT-derived types skip the identity loop, since their identity lives on the
                    // base type's table.
                    if (!entitySchemaType.IsTPT || entitySchemaType.BaseType == null)
                        foreach (ScalarAccessorMapping i in entitySchemaType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(i => i.IsIdentity))
                        {
                            // ReSharper disable once AccessToModifiedClosure
                            // ReSharper disable once LoopCanBeConvertedToQuery
                            // ReSharper disable once PossibleNullReferenceException
                            columnMappingIdentity = bulkOperation.ColumnMappings.Find(j => j.SourceName == i.AccessorPath);
                            if (columnMappingIdentity != null)
                            {
                                columnMappingIdentity.IsIdentity = true;

                                if (bulkOperation.AutoMapOutputDirection)
                                {
                                    // Identity becomes Output-only when its value is not kept. For
                                    // example, an insert with InsertKeepIdentity false and
                                    // forceOutput false sets Output, while a merge with
                                    // MergeKeepIdentity true leaves the direction unchanged.
                                    if (!bulkOperation.MergeKeepIdentity && isMerge || !bulkOperation.InsertKeepIdentity && !isMerge && !forceOutput)
                                    {
                                        columnMappingIdentity.Direction = ColumnMappingDirectionType.Output;
                                    }
                                }
                            }
                        }

                    // Primary keys are inferred only when the caller gave no key expression or key
                    // names.
                    if (bulkOperation.ColumnPrimaryKeyExpression == null && (bulkOperation.ColumnPrimaryKeyNames == null || bulkOperation.ColumnPrimaryKeyNames.Count == 0))
                    {
                        var entityType = entitySchemaType;
                        while (entityType.BaseType != null)
                            entityType = entityType.BaseType;

                        // Keys are marked only if every root key property has a mapping; if one is
                        // missing, none are marked. A type without key properties passes and marks
                        // nothing.
                        if (entityType.Properties.Where(i => i.IsPrimaryKey).All(i => bulkOperation.ColumnMappings.Exists(j => j.SourceName == i.Name)))
                            foreach (SchemaObjectModel.Property i in entityType.Properties.Where(i => i.IsPrimaryKey))
                            {
                                // Find cannot return null here because the All check above
                                // guarantees a mapping for each key.
                                bulkOperation.ColumnMappings.Find(j => j.SourceName == i.Name).IsPrimaryKey = true;
                            }
                    }
                }
            }

            #endregion

            #region Output

            // Computed columns are handled only when no input, output or input-output selection
            // was made by the caller.
            if (bulkOperation.ColumnInputExpression == null && bulkOperation.ColumnOutputExpression == null && bulkOperation.ColumnInputOutputExpression == null && (bulkOperation.ColumnInputNames == null || bulkOperation.ColumnInputNames.Count == 0) && (bulkOperation.ColumnOutputNames == null || bulkOperation.ColumnOutputNames.Count == 0) && (bulkOperation.ColumnInputOutputNames == null || bulkOperation.ColumnInputOutputNames.Count == 0))
                foreach (ScalarAccessorMapping scalarAccessor in entitySchemaType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(i => i.IsComputed))
                {
                    columnMapping = bulkOperation.ColumnMappings.FirstOrDefault(i => i.DestinationName == scalarAccessor.ColumnName);
                    // An existing mapping for the computed column is upgraded from Input to
                    // InputOutput so its database-generated value is read back.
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
                        // An unmapped computed column is added as Output only, because the
                        // database supplies its value.
                        bulkOperation.ColumnMappings.Add(new ColumnMapping<T>(scalarAccessor.AccessorPath, scalarAccessor.ColumnName, ColumnMappingDirectionType.Output));
                    }
                }

            #endregion
        }

        // res is still false if the caller's mappings or input selections were kept.
        return res;
    }
}
