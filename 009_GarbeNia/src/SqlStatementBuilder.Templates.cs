/*
 * Holds the builder's caches and the SQL fragments the command methods splice into templates: key
 * join conditions, ON CONFLICT key lists, insert column and value lists, UPDATE SET lists,
 * staging-table column lists and RETURNING lists. Each fragment is computed from batch.Operation
 * and its Context on first use and kept in a Cached* field, separated by action where the text
 * differs, so one builder gives the same fragment for every batch. Null or empty counts as not
 * built, so an empty result is recomputed. Fragments use the DestinationTable and StagingTable
 * aliases the templates declare.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using GarbeNia;

partial class SqlStatementBuilder
{
    /// <summary>
    /// Set by BuildInsertCommand when its cached text uses the VALUES form, so later calls rebuild
    /// the per-batch (DEFAULT) list.
    /// </summary>
    public bool UsesEmptyValueInsert;

    /// <summary>
    /// Per-builder caches of generated SQL text. Each is filled on first use and reused for later
    /// batches; a null or empty value means it has not been built.
    /// </summary>
    public string CachedDeleteCommand;
    public string CachedInsertCommand;
    public string CachedMergeCommand;
    public string CachedUpdateCommand;
    public string CachedInsertColumnNames;
    public string CachedInsertStagingNames;
    public string CachedOutputDeletedColumns;
    public string CachedOutputInsertedColumns;
    public string CachedTemporaryTableDefinition;
    public string CachedDropTableSql;
    public string CachedOutputSelectSql;
    public string CachedInsertPrimaryKeyJoin;
    public string CachedDeletePrimaryKeyJoin;
    public string CachedMergePrimaryKeyJoin;
    public string CachedMergeOnConflictKeyList;
    public string CachedUpdatePrimaryKeyJoin;
    public string CachedSynchronizePrimaryKeyJoin;
    public string CachedSynchronizeOnConflictKeyList;
    public string CachedWhereFilter;
    public string CachedDeleteColumnList;
    public string CachedUpdateColumnList;
    public string CachedUpdateSetStagingNames;
    public string CachedJoinCondition;

    /// <summary>
    /// Replaceable hook that puts a provider type code on a parameter. It defaults to
    /// DbParameterBinder.SetNpgsqlDbType and every type change in the staging and binding code goes
    /// through it.
    /// </summary>
    public Action<DbParameter, object> ParameterDbTypeSetter = new Action<DbParameter, object>(DbParameterBinder.SetNpgsqlDbType);

    /// <summary>
    /// Returns the tail placed after an INSERT's staging SELECT. It is empty unless
    /// InsertIfNotExistsSetting is on; then it is either a WHERE NOT EXISTS on the key join or,
    /// with UsePostgreSqlInsertOnConflictDoNothing, an ON CONFLICT clause.
    /// </summary>
    public string BuildInsertConflictClause(BulkBatch batch)
    {
        if (batch.Operation.InsertIfNotExistsSetting && !batch.Operation.UsePostgreSqlInsertOnConflictDoNothing)
        {
            var primaryKey = BuildPrimaryKeyJoin(batch);

            // The destination name stays a placeholder here; the insert builder's per-batch
            // substitution fills it.
            return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + primaryKey + ")";
        }

        if (batch.Operation.InsertIfNotExistsSetting && batch.Operation.UsePostgreSqlInsertOnConflictDoNothing)
        {
            var primaryKey = BuildPrimaryKeyJoin(batch);

            // Under the DO NOTHING option BuildPrimaryKeyJoin returns a comma list of key columns,
            // such as "Id, Code", which is the form ON CONFLICT (...) expects.
            return Environment.NewLine + "ON CONFLICT (" + primaryKey + ") DO NOTHING";
        }

        return "";
    }

    /// <summary>
    /// Scope condition limiting synchronize deletes to the subset; a raw SQL formula in
    /// ColumnSynchronizeDeleteKeySubsetFormulaSetting takes priority over column conditions.
    /// </summary>
    public string BuildSubsetFilter(BulkBatch batch)
    {
        var operation = batch.Operation;

        if (operation.ActionType != BulkOperationActionType.Synchronize)
        {
            throw new Exception("Unsupported Action!!!");
        }

        if (string.IsNullOrEmpty(CachedWhereFilter))
        {
            if (!string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormulaSetting))
            {
                CachedWhereFilter = operation.ColumnSynchronizeDeleteKeySubsetFormulaSetting;
            }
            else if (operation.Context.Notices.Count > 1)
            {
                // Several subset columns go through BuildColumnJoinCondition, which may add
                // null-safe matching. With no Notices and no formula the result is empty and is
                // rebuilt on each call.
                CachedWhereFilter = string.Join(" AND ", operation.Context.Notices.Select(i => BuildColumnJoinCondition(batch, i)));
            }
            else
            {
                // A single subset column uses plain equality, or its FormulaPrimaryKeySynchronize
                // on the right-hand side when one is mapped.
                CachedWhereFilter = string.Join(" AND ", operation.Context.Notices.Select(i =>
                {
                    if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeySynchronize))
                    {
                        return string.Concat("DestinationTable.", i.Collation, " = " + i.Mapping.FormulaPrimaryKeySynchronize);
                    }

                    return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
                }));
            }
        }

        return CachedWhereFilter;
    }

    /// <summary>
    /// Returns the key join between DestinationTable and StagingTable over Context.Warnings, cached
    /// separately for each action. For Insert with UsePostgreSqlInsertOnConflictDoNothing it
    /// returns a comma list of column names instead of a condition. Any other action throws.
    /// </summary>
    public string BuildPrimaryKeyJoin(BulkBatch batch)
    {
        var operation = batch.Operation;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(CachedInsertPrimaryKeyJoin))
            {
                if (operation.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used with the `InsertPrimaryKeyAndFormula` option.");
                    }

                    // ON CONFLICT names destination columns, so each key's Collation must equal
                    // its SourceName, ignoring case.
                    if (operation.Context.Warnings.Any(c => !c.Collation.Equals(c.SourceName, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used with primary key columns that doesn't exists in the database.");
                    }

                    CachedInsertPrimaryKeyJoin = string.Join(", ", operation.Context.Warnings.Select(c => c.Collation));
                }
                else if (!operation.DisablePrimaryKeyNullCheck && operation.Context.Warnings.Count > 1)
                {
                    // With more than one key and the null check enabled, each key goes through
                    // BuildColumnJoinCondition. Otherwise plain equality: keys Id and Code give
                    // "DestinationTable.Id = StagingTable.Id AND DestinationTable.Code =
                    // StagingTable.Code".
                    CachedInsertPrimaryKeyJoin = string.Join(" AND ", operation.Context.Warnings.Select(i => BuildColumnJoinCondition(batch, i)));
                }
                else
                {
                    CachedInsertPrimaryKeyJoin = string.Join(" AND ", operation.Context.Warnings.Select(i => "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName));
                }

                // The action's key formula is AND-ed in parentheses after the key conditions, and
                // is part of the cached text.
                if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
                    CachedInsertPrimaryKeyJoin += " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
            }

            return CachedInsertPrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(CachedUpdatePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && operation.Context.Warnings.Count > 1)
                {
                    CachedUpdatePrimaryKeyJoin = string.Join(" AND ", operation.Context.Warnings.Select(i => BuildColumnJoinCondition(batch, i)));
                }
                else
                {
                    // For a single key or a disabled null check, a mapped FormulaPrimaryKeyUpdate
                    // replaces the staging column on the right-hand side.
                    CachedUpdatePrimaryKeyJoin = string.Join(" AND ", operation.Context.Warnings.Select(i =>
                    {
                        if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyUpdate))
                        {
                            return string.Concat("DestinationTable.", i.Collation, " = " + i.Mapping.FormulaPrimaryKeyUpdate);
                        }

                        return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
                    }));
                }

                if (!string.IsNullOrEmpty(operation.UpdatePrimaryKeyAndFormula))
                    CachedUpdatePrimaryKeyJoin += " AND ( " + operation.UpdatePrimaryKeyAndFormula + " )";
            }

            return CachedUpdatePrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeletePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && operation.Context.Warnings.Count > 1)
                {
                    CachedDeletePrimaryKeyJoin = string.Join(" AND ", operation.Context.Warnings.Select(i => BuildColumnJoinCondition(batch, i)));
                }
                else
                {
                    // Same shape as Update, using FormulaPrimaryKeyDelete and
                    // DeletePrimaryKeyAndFormula.
                    CachedDeletePrimaryKeyJoin = string.Join(" AND ", operation.Context.Warnings.Select(i =>
                    {
                        if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyDelete))
                        {
                            return string.Concat("DestinationTable.", i.Collation, " = " + i.Mapping.FormulaPrimaryKeyDelete);
                        }

                        return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
                    }));
                }

                if (!string.IsNullOrEmpty(operation.DeletePrimaryKeyAndFormula))
                    CachedDeletePrimaryKeyJoin += " AND ( " + operation.DeletePrimaryKeyAndFormula + " )";
            }
            return CachedDeletePrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(CachedMergePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && operation.Context.Warnings.Count > 1)
                {
                    CachedMergePrimaryKeyJoin = string.Join(" AND ", operation.Context.Warnings.Select(i => BuildColumnJoinCondition(batch, i)));
                }
                else
                {
                    // Same shape again with FormulaPrimaryKeyMerge and MergePrimaryKeyAndFormula.
                    CachedMergePrimaryKeyJoin = string.Join(" AND ", operation.Context.Warnings.Select(i =>
                    {
                        if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyMerge))
                        {
                            return string.Concat("DestinationTable.", i.Collation, " = " + i.Mapping.FormulaPrimaryKeyMerge);
                        }

                        return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
                    }));
                }

                if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
                    CachedMergePrimaryKeyJoin += " AND ( " + operation.MergePrimaryKeyAndFormula + " )";
            }
            return CachedMergePrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            // Synchronize adds no key formula here; BuildSoftDeleteCommand appends
            // SynchronizePrimaryKeyAndFormulaDelete to its own copy.
            if (string.IsNullOrEmpty(CachedSynchronizePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && operation.Context.Warnings.Count > 1)
                {
                    CachedSynchronizePrimaryKeyJoin = string.Join(" AND ", operation.Context.Warnings.Select(i => BuildColumnJoinCondition(batch, i)));
                }
                else
                {
                    CachedSynchronizePrimaryKeyJoin = string.Join(" AND ", operation.Context.Warnings.Select(i =>
                    {
                        if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeySynchronize))
                        {
                            return string.Concat("DestinationTable.", i.Collation, " = " + i.Mapping.FormulaPrimaryKeySynchronize);
                        }

                        return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
                    }));
                }
            }

            return CachedSynchronizePrimaryKeyJoin;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Gives the key column list for ON CONFLICT (...) in merge templates, for Merge and
    /// Synchronize only. It stays null when neither ON CONFLICT option is set.
    /// </summary>
    public string BuildOnConflictKeyList(BulkBatch batch)
    {
        var operation = batch.Operation;

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(CachedMergeOnConflictKeyList))
            {
                if (operation.UsePostgreSqlInsertOnConflictDoNothing || operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                {
                    // An extra key formula cannot be expressed in a conflict target, which accepts
                    // only column names.
                    if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with the `MergePrimaryKeyAndFormula` option.");
                    }

                    if (operation.Context.Warnings.Any(c => !c.Collation.Equals(c.SourceName, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with primary key columns that doesn't exists in the database.");
                    }

                    CachedMergeOnConflictKeyList = string.Join(", ", operation.Context.Warnings.Select(c => c.Collation));
                }
            }

            return CachedMergeOnConflictKeyList;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(CachedSynchronizeOnConflictKeyList))
            {
                if (operation.UsePostgreSqlInsertOnConflictDoNothing || operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                {
                    if (!string.IsNullOrEmpty(operation.SynchronizePrimaryKeyAndFormulaMerge))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with the `SynchronizePrimaryKeyAndFormulaMerge` option.");
                    }

                    if (operation.Context.Warnings.Any(c => !c.Collation.Equals(c.SourceName, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with primary key columns that doesn't exists in the database.");
                    }

                    CachedSynchronizeOnConflictKeyList = string.Join(", ", operation.Context.Warnings.Select(c => c.Collation));
                }
            }

            return CachedSynchronizeOnConflictKeyList;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds one key comparison. A per-action formula from the mapping replaces the staging side;
    /// Insert has no case, so it never uses one. Without a formula, an isUpdatable schema column
    /// gets the null-safe form, so two NULL keys still match.
    /// </summary>
    public string BuildColumnJoinCondition(BulkBatch batch, BulkColumnInfo column)
    {
        string output;
        var formula = "";

        if (column.Mapping != null)
        {
            switch (batch.Operation.ActionType)
            {
                case BulkOperationActionType.Delete:
                    formula = column.Mapping.FormulaPrimaryKeyDelete;
                    break;
                case BulkOperationActionType.Update:
                    formula = column.Mapping.FormulaPrimaryKeyUpdate;
                    break;
                case BulkOperationActionType.Merge:
                    formula = column.Mapping.FormulaPrimaryKeyMerge;
                    break;
                case BulkOperationActionType.Synchronize:
                    formula = column.Mapping.FormulaPrimaryKeySynchronize;
                    break;
            }
        }

        if (string.IsNullOrEmpty(formula))
        {
            if (column.SchemaColumn != null && column.SchemaColumn.isUpdatable)
            {
                output = "(DestinationTable." + column.Collation + " = StagingTable." + column.SourceName + " OR (DestinationTable." + column.Collation + " IS NULL AND StagingTable." + column.SourceName + " IS NULL))";
            }
            else
            {
                output = "DestinationTable." + column.Collation + " = StagingTable." + column.SourceName;
            }
        }
        else
        {
            // Collation "Id" and formula "StagingTable.Id + 1" give "DestinationTable.Id =
            // StagingTable.Id + 1".
            output = string.Concat("DestinationTable.", column.Collation, " = " + formula);
        }

        return output;
    }

    /// <summary>
    /// Joins the destination names (Collation) of GetInsertColumns. An empty result is what
    /// BuildMergeCommand reads as nothing to insert.
    /// </summary>
    public string BuildInsertColumnNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedInsertColumnNames))
        {
            CachedInsertColumnNames = string.Join(", ", GetInsertColumns(batch).Select(c => c.Collation));
        }

        return CachedInsertColumnNames;
    }

    /// <summary>
    /// SELECT-list counterpart of BuildInsertColumnNames: the same list choice and filter, so
    /// position n here feeds column n there. A mapped FormulaInsert is used verbatim instead of the
    /// staging column, as in "Id, now()".
    /// </summary>
    public string BuildInsertStagingNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedInsertStagingNames))
        {
            var operation = batch.Operation;
            List<BulkColumnInfo> listColumns;

            if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentitySetting)
                || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentitySetting)
                || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentitySetting))
            {
                listColumns = operation.Context.SortKeys;
            }
            else
            {
                listColumns = operation.Context.ChildTables;
            }

            CachedInsertStagingNames = string.Join(", ", listColumns
                .Where(c =>
                {
                    if (operation.ActionType == BulkOperationActionType.Insert && (c.SkipOnUpdate || (c.Mapping != null && c.Mapping.IgnoreOnInsert)))
                    {
                        return false;
                    }

                    if (operation.ActionType == BulkOperationActionType.Merge && (c.IsReadOnly || (c.Mapping != null && c.Mapping.IgnoreOnMergeInsert)))
                    {
                        return false;
                    }

                    if (operation.ActionType == BulkOperationActionType.Synchronize)
                    {
                        return !c.IsIndexed && (c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeInsert);
                    }

                    return true;
                })
                .Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaInsert) ? c.Mapping.FormulaInsert : c.SourceName));
        }

        return CachedInsertStagingNames;
    }

    public string BuildUpdateSetColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedUpdateSetStagingNames))
        {
            var operation = batch.Operation;

            // Update drops SkipOnDelete and IgnoreOnUpdate columns, Merge drops IsUnique and
            // IgnoreOnMergeUpdate ones, and Synchronize keeps only columns that are not
            // IsForeignKey and not IgnoreOnSynchronizeUpdate.
            CachedUpdateSetStagingNames = string.Join(", ", operation.Context.Batches
                .Where(c =>
                {
                    if (operation.ActionType == BulkOperationActionType.Update && (c.SkipOnDelete || (c.Mapping != null && c.Mapping.IgnoreOnUpdate)))
                    {
                        return false;
                    }

                    if (operation.ActionType == BulkOperationActionType.Merge && (c.IsUnique || (c.Mapping != null && c.Mapping.IgnoreOnMergeUpdate)))
                    {
                        return false;
                    }

                    if (operation.ActionType == BulkOperationActionType.Synchronize)
                    {
                        return !c.IsForeignKey && (c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeUpdate);
                    }

                    return true;
                })
                .Select(c =>
                {
                    // Per column the first match wins: FormulaUpdate, then staging-first COALESCE,
                    // then destination-first COALESCE, then EXCLUDED for ON CONFLICT DO UPDATE,
                    // and otherwise the plain staging value.
                    if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaUpdate))
                    {
                        return c.Collation + " = " + c.Mapping.FormulaUpdate;
                    }

                    var isMergeOrSynchronize = operation.ActionType == BulkOperationActionType.Merge || operation.ActionType == BulkOperationActionType.Synchronize;

                    // Staging-first COALESCE keeps the destination value where the staged one is
                    // NULL, as in "Name = COALESCE(StagingTable.Name, DestinationTable.Name)". It
                    // is enabled by an UpdateIfNotNull mapping, the action's coalesce option, or
                    // the action's column flag (IsOutput, IsVersion, IsMatched).
                    var useCoalesce = (c.Mapping != null && c.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                        || (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce)
                        || (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce)
                        || (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce)
                        || (operation.ActionType == BulkOperationActionType.Update && c.IsOutput)
                        || (operation.ActionType == BulkOperationActionType.Merge && c.IsVersion)
                        || (operation.ActionType == BulkOperationActionType.Synchronize && c.IsMatched);

                    if (useCoalesce)
                    {
                        // The DO UPDATE SET in InsertOnConflictUpdateTemplate has no StagingTable
                        // or DestinationTable alias in scope, so COALESCE forms are refused with
                        // that option.
                        if (isMergeOrSynchronize && operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                        {
                            throw new Exception("Oops! The 'COALESCE' column mapping option is not supported when using 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'.");
                        }

                        return c.Collation + " = COALESCE(StagingTable." + c.SourceName + ", DestinationTable." + c.Collation + ")";
                    }

                    // Destination-first COALESCE writes the staged value only where the
                    // destination is NULL.
                    var useCoalesceDestination = (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination)
                        || (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination)
                        || (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination)
                        || (operation.ActionType == BulkOperationActionType.Update && c.IsInput)
                        || (operation.ActionType == BulkOperationActionType.Merge && c.IsNaturalKey)
                        || (operation.ActionType == BulkOperationActionType.Synchronize && c.IsTracked);

                    if (useCoalesceDestination)
                    {
                        if (isMergeOrSynchronize && operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                        {
                            throw new Exception("Oops! The 'COALESCE' column mapping option is not supported when using 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'.");
                        }

                        return c.Collation + " = COALESCE(DestinationTable." + c.Collation + ", StagingTable." + c.SourceName + ")";
                    }

                    // In ON CONFLICT DO UPDATE, EXCLUDED holds the row proposed for insertion, so
                    // it is addressed by destination column name.
                    if (isMergeOrSynchronize && operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                    {
                        return c.Collation + " = EXCLUDED." + c.Collation;
                    }

                    return c.Collation + " = StagingTable." + c.SourceName;
                }));
        }

        return CachedUpdateSetStagingNames;
    }

    /// <summary>
    /// Builds the SELECT list that shapes the staging table. Delete reads Context.Sequences, or
    /// Context.Fallbacks when that is empty; other actions read Context.Overrides, the same lists
    /// the staging parameters use.
    /// </summary>
    public string BuildKeyColumnList(BulkBatch batch)
    {
        Func<BulkColumnInfo, string> selectColumn = c =>
        {
            if (c.SourceName == "ZZZ_Index")
            {
                return "0 AS ZZZ_Index";
            }

            if (c.SchemaColumn.IsIdentity && !batch.Operation.DisablePostgreSqlSpecializedCastForIdentity)
            {
                return BuildNullColumnExpression(c.SchemaColumn, c.SourceName);
            }

            // Other columns select DefaultExpression as a quoted identifier from the destination,
            // so under LIMIT 0 the new column takes that column's type: "\"Name\" AS Name".
            return "\"" + c.DefaultExpression + "\" AS " + c.SourceName;
        };

        // Delete and the other actions keep separate caches because they draw on different column
        // lists.
        if (batch.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeleteColumnList))
            {
                var listColumns = batch.Operation.Context.Sequences.Count > 0 ? batch.Operation.Context.Sequences : batch.Operation.Context.Fallbacks;
                CachedDeleteColumnList = string.Join(", ", listColumns.Select(selectColumn));
            }

            return CachedDeleteColumnList;
        }

        if (string.IsNullOrEmpty(CachedUpdateColumnList))
        {
            CachedUpdateColumnList = string.Join(", ", batch.Operation.Context.Overrides.Select(selectColumn));
        }

        return CachedUpdateColumnList;
    }

    /// <summary>
    /// The SQL Azure template names ZZZ_Index in its key, so that column is always added;
    /// output key columns fall back to an int placeholder when there are no key columns.
    /// </summary>
    public string BuildTemporaryTableColumns(BulkBatch batch, bool includeDeleted, bool includeInserted)
    {
        // Built on the first call only, so later calls return that text whatever flags they pass.
        // The table-name placeholders are still left for the caller to fill.
        if (string.IsNullOrEmpty(CachedTemporaryTableDefinition))
        {
            var outputText = batch.Operation.Context.TargetTable.IsSqlAzure ? CreateTempTableWithPrimaryKeyTemplate : CreateTempTableTemplate;
            var sbGet = new List<string>();

            sbGet.Add("[$action] VARCHAR(100) NULL");
            sbGet.Add("ZZZ_Index INT NULL");

            if (includeDeleted)
            {
                // A null PrimaryKeys list adds nothing; a non-empty one adds each key as
                // SourceName followed by its tableSchema text.
                if (batch.Operation.Context.PrimaryKeys != null)
                {
                    if (batch.Operation.Context.PrimaryKeys.Count > 0)
                    {
                        sbGet.AddRange(batch.Operation.Context.PrimaryKeys.Select(c => c.SourceName + " " + c.SchemaColumn.tableSchema));
                    }
                    else
                    {
                        sbGet.Add("DRALAVEL_Deleted INT NULL");
                    }
                }
            }

            if (includeInserted)
            {
                if (batch.Operation.Context.Identities != null)
                {
                    if (batch.Operation.Context.Identities.Count > 0)
                    {
                        sbGet.AddRange(batch.Operation.Context.Identities.Select(c => c.SourceName + " " + c.SchemaColumn.tableSchema));
                    }
                    else
                    {
                        sbGet.Add("DRALAVEL_Inserted INT NULL");
                    }
                }
            }

            outputText = outputText.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", sbGet));
            CachedTemporaryTableDefinition = outputText;
        }

        return CachedTemporaryTableDefinition;
    }

    /// <summary>
    /// Returns the drop template unchanged; @(Model.TemporaryTableName) is left for the caller to
    /// fill.
    /// </summary>
    public string BuildDropTableSql(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedDropTableSql))
        {
            CachedDropTableSql = DropTempTableTemplate;
        }

        return CachedDropTableSql;
    }

    /// <summary>
    /// Returns the output-table SELECT with its placeholder still in place.
    /// </summary>
    public string BuildOutputSelectSql(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedOutputSelectSql))
        {
            CachedOutputSelectSql = SelectOutputTableTemplate;
        }

        return CachedOutputSelectSql;
    }

    /// <summary>
    /// Picks a typed zero from the integer value of the schema DbType: 1 gives a BIGINT cast and 18
    /// a SMALLINT cast. 13 gives NUMERIC, with precision and scale when precision is non-zero. Any
    /// other value, a non-numeric DbType or none gives a bare 0.
    /// </summary>
    internal static string BuildNullColumnExpression(GarbeNia.Internal.InformationSchema.Column column, string alias)
    {
        var columnName = "";
        var dbType = 0;

        if (column.DbType != null && int.TryParse(column.DbType.ToString(), out dbType))
        {
            if (dbType == 1)
            {
                columnName = "CAST(0 as BIGINT)";
            }
            else if (dbType == 18)
            {
                columnName = "CAST(0 as SMALLINT)";
            }
            else if (dbType == 13)
            {
                if (column.Precision != 0)
                {
                    // Precision 10, scale 2 and alias Amount give "CAST(0 as NUMERIC(10,2)) AS
                    // Amount".
                    columnName = string.Format("CAST(0 as NUMERIC({0},{1}))", column.Precision, column.Scale);
                }
                else
                {
                    columnName = "CAST(0 as NUMERIC)";
                }
            }
            else
            {
                columnName = "0";
            }
        }
        else
        {
            columnName = "0";
        }

        columnName = columnName + " AS " + alias;

        return columnName;
    }

    public string BuildOutputInsertedColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedOutputInsertedColumns))
        {
            // Lists Context.Identities as "DestinationTable.Collation AS SourceName". With none
            // the list is "1", so the text after "$action" in RETURNING or SELECT stays valid SQL.
            CachedOutputInsertedColumns = string.Join(", ", batch.Operation.Context.Identities.Select(c => "DestinationTable." + c.Collation + " AS " + c.SourceName));

            if (string.IsNullOrEmpty(CachedOutputInsertedColumns))
                CachedOutputInsertedColumns = "1";
        }

        return CachedOutputInsertedColumns;
    }

    public string BuildOutputDeletedColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedOutputDeletedColumns))
        {
            // Same rule over Context.PrimaryKeys, the columns the staging output table also
            // reserves for deleted rows.
            CachedOutputDeletedColumns = string.Join(", ", batch.Operation.Context.PrimaryKeys.Select(c => "DestinationTable." + c.Collation + " AS " + c.SourceName));

            if (string.IsNullOrEmpty(CachedOutputDeletedColumns))
                CachedOutputDeletedColumns = "1";
        }

        return CachedOutputDeletedColumns;
    }
}
