/*
 * Builds the SQL text for batched delete, insert, merge and update commands, where each source row
 * gets its own group of statements, and fills in the matching parameter values. Each Build method
 * fills a template once into a cached field with the table name, column lists and output lists. It
 * then loops from StartIndex to EndIndex, substitutes the per-row key conditions, value parameter
 * names and a @ZZZ_Index_n parameter, and creates those parameters on the DbCommand. The matching
 * Assign method then advances BatchRecords over the same range and sets values by rebuilding the
 * same parameter names. So a Build call must come before its Assign call on the same command, with
 * the same range and column lists. Audit and output selects tag each row with its absolute index
 * and an action literal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;

internal class BulkCommandBuilder3
{
    /// <summary>
    /// Reads the current values of the matching row before it is changed, labelled 'Deleted' in the
    /// "$action" column. The table name and PreOutput list are filled once when the template is
    /// cached. The key condition and the index parameter are filled per row.
    /// </summary>
    internal const string SelectDeletedOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

    /// <summary>
    /// Reads the values of the matching row after an update, labelled 'Inserted', using the same
    /// per-row key condition as the update itself.
    /// </summary>
    internal const string SelectInsertedOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

    /// <summary>
    /// Used for a plain insert whose only output column is an identity. In that case
    /// GetPostOutputNames returns just that column's staging name, so the placeholder becomes the
    /// alias of last_insert_rowid() and no table read is needed.
    /// </summary>
    internal const string SelectInsertedRowIdSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";

    /// <summary>
    /// Used for a plain insert with any other output list. It re-reads the row just inserted by
    /// matching SQLite's ROWID against last_insert_rowid().
    /// </summary>
    internal const string SelectInsertedByRowIdSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";

    /// <summary>
    /// Uses the PrimaryKeyStagingJoinMerge token, which only BuildInsertCommand fills, so an
    /// InsertIfNotExists insert still returns the existing row when nothing was inserted.
    /// </summary>
    internal const string SelectInsertedMergeOrRowIdSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoinMerge)) OR (changes() > 0 AND ROWID = last_insert_rowid());";

    /// <summary>
    /// Used after merge scripts. It returns the row matched by key, or the row just added by the
    /// insert part when changes() reports that the last statement changed rows.
    /// </summary>
    internal const string SelectInsertedKeyOrRowIdSql =
        "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR (changes() > 0 AND ROWID = last_insert_rowid());";

    /// <summary>
    /// InsertStagingNames is replaced per row with the row's comma-joined parameter names, in the
    /// same order as InsertColumnNames.
    /// </summary>
    internal const string InsertValuesSql = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) VALUES ( @(Model.InsertStagingNames) );";

    internal const string InsertIfAbsentMergeSql = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\n" +
        "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoinMerge));";

    /// <summary>
    /// Chosen when the filtered insert column list is empty, so the destination's defaults supply
    /// every value.
    /// </summary>
    internal const string InsertDefaultValuesSql = "INSERT INTO @(Model.DestinationTableName) DEFAULT VALUES;";

    internal const string UpdateSetSql = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);";

    internal const string DeleteWhereSql = "DELETE FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

    /// <summary>
    /// Merge script used when there are both update and insert columns. The update is restricted
    /// further by ConcurrencyCondition, but the insert checks the key alone. A row that exists but
    /// fails the concurrency condition is therefore neither updated nor inserted.
    /// </summary>
    internal const string UpdateThenInsertSql = "\r\n" +
        "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ConcurrencyCondition);\r\n" +
        "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\n" +
        "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";

    /// <summary>
    /// Merge script used when there are insert columns but no update columns. Existing rows are
    /// left untouched.
    /// </summary>
    internal const string InsertIfAbsentSql = "\r\n" +
        "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\n" +
        "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";

    /// <summary>
    /// Merge script used when there are update columns only. Rows missing from the destination are
    /// not added.
    /// </summary>
    internal const string UpdateConcurrentSql = "\r\n" +
        "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ConcurrencyCondition);\r\n";

    /// <summary>
    /// The cached fields are filled on first use and reused while they are non-empty. Later calls
    /// on the same instance keep the table name, column lists and output lists from that first
    /// call, whatever context they receive.
    /// </summary>
    public string cachedDeleteSql;
    public string cachedInsertSql;
    public string cachedMergeSql;
    public string cachedUpdateSql;
    /// <summary>
    /// Name lists and join conditions cached per instance. GetPrimaryKeyJoin keeps one join field
    /// per action type.
    /// </summary>
    public string cachedInsertColumnNames;
    public string cachedInsertStagingNames;
    public string cachedPreOutputNames;
    public string cachedPostOutputNames;
    public string cachedSynchronizeStatement;
    public string cachedMergeOutputStatement;
    public string cachedInsertOutputStatement;
    public string cachedInsertPrimaryKeyJoin;
    public string cachedDeletePrimaryKeyJoin;
    public string cachedMergePrimaryKeyJoin;
    public string cachedUpdatePrimaryKeyJoin;
    public string cachedSynchronizePrimaryKeyJoin;
    public string cachedUpdateOutputStatement;
    public string cachedDeleteOutputStatement;
    public string cachedUpdateSetNames;

    /// <summary>
    /// Picks the identity-including or plain insert column list, depending on the action's
    /// KeepIdentity flag, then drops the columns that are ignored on insert for the current action.
    /// A new list is returned on each call.
    /// </summary>
    public List<ColumnMapping2> GetInsertColumns(OperationContext context)
    {
        var bulkOperation = context.BulkOperation;

        return GetInsertColumnSource(bulkOperation).Where(i => IsInsertColumn(bulkOperation, i)).ToList();
    }

    /// <summary>
    /// Filters the context's UpdateColumns by the update ignore flags of the current action.
    /// </summary>
    public List<ColumnMapping2> GetUpdateColumns(OperationContext context)
    {
        var bulkOperation = context.BulkOperation;

        return bulkOperation.context.UpdateColumns.Where(i => IsUpdateColumn(bulkOperation, i)).ToList();
    }

    /// <summary>
    /// The delete statement itself is cached; the key condition and index are substituted for every
    /// row in the range.
    /// </summary>
    public void BuildDeleteCommand(OperationContext context, DbCommand dbCommand)
    {
        var bulkOperation = context.BulkOperation;

        if (string.IsNullOrEmpty(cachedDeleteSql))
        {
            bool useAudit = bulkOperation.UseAudit;
            bool hasOutput = bulkOperation.context.OutputMappings.Count > 0;

            // The audit select is placed before the delete because, once the row is gone, its old
            // values could no longer be read by key.
            string bulkDelete = useAudit ? SelectDeletedOutputSql + DeleteWhereSql : DeleteWhereSql;

            bulkDelete = bulkDelete.Replace("@(Model.DestinationTableName)", bulkOperation.context.DestinationTableName);

            if (useAudit)
            {
                // With audit, only the pre-change column list is needed, since no 'Inserted'
                // select is part of a delete.
                bulkDelete = bulkDelete.Replace("@(Model.PreOutput)", GetPreOutputNames(context));
            }
            else if (hasOutput)
            {
                bulkDelete = bulkDelete.Replace("@(Model.PostOutput)", GetPostOutputNames(context));
            }

            cachedDeleteSql = bulkDelete;
        }

        var bulkText = new StringBuilder();

        // Each row gets its own statement, so the command text holds one DELETE per row from
        // StartIndex to EndIndex inclusive.
        for (int i = context.StartIndex; i <= context.EndIndex; i++)
        {
            // The row part keeps the parameter names of different rows apart within one command.
            var rowPart = GetRowPart(context, i);

            // Adds one @pk_ parameter per key column to the command and returns a condition over
            // them, with DeletePrimaryKeyAndFormula appended when it is set. For example, with
            // keys Id and Code, relative row 0 and empty prefix and suffix, the result is "Id =
            // @pk_0_0 AND Code = @pk_0_1".
            var joinPrimaryKey = BuildPrimaryKeyCondition(context, dbCommand, rowPart, bulkOperation.DeletePrimaryKeyAndFormula);

            var indexParameterName = AddIndexParameter(context, dbCommand, i);

            // Replace substitutes every occurrence, so the audit select and the delete share the
            // same key parameters.
            bulkText.AppendLine(cachedDeleteSql.Replace("@(Model.PrimaryKeyStagingJoin)", joinPrimaryKey).Replace("@(Model.ZZZ_Index)", indexParameterName));
        }

        dbCommand.CommandText = bulkText.ToString();
    }

    public void BuildInsertCommand(OperationContext context, DbCommand dbCommand)
    {
        var bulkOperation = context.BulkOperation;
        // The columns are recomputed even when the SQL is cached, because the per-row loop below
        // needs them to create parameters.
        var insertColumns = GetInsertColumns(context);

        if (string.IsNullOrEmpty(cachedInsertSql))
        {
            bool useAudit = bulkOperation.UseAudit;
            bool hasOutput = bulkOperation.context.OutputMappings.Count > 0;
            bool hasColumns = insertColumns != null && insertColumns.Count > 0;

            // InsertIfNotExists takes precedence. Otherwise a column-less insert falls back to
            // DEFAULT VALUES, which has no InsertStagingNames placeholder to fill.
            string insertSql = bulkOperation.InsertIfNotExists
                ? InsertIfAbsentMergeSql
                : hasColumns ? InsertValuesSql : InsertDefaultValuesSql;

            var postOutputColumns = bulkOperation.context.InsertedOutputColumns;
            // True only when exactly one column is output and it is an identity. This matches the
            // test in GetPostOutputNames that returns a bare staging name.
            bool isSingleIdentity = postOutputColumns.Count == 1 && postOutputColumns[0].DestinationColumn.IsIdentity;

            string bulkInsert;

            if (useAudit | hasOutput)
            {
                if (bulkOperation.InsertIfNotExists)
                {
                    // With InsertIfNotExists no row may be inserted, so the select also matches by
                    // key, and last_insert_rowid() counts only when this insert changed a row;
                    // otherwise it would point at an earlier insert.
                    bulkInsert = insertSql + SelectInsertedMergeOrRowIdSql;
                }
                else
                {
                    // A single identity output can be read directly from last_insert_rowid(). Any
                    // other output re-reads the new row by ROWID.
                    bulkInsert = insertSql + (isSingleIdentity ? SelectInsertedRowIdSql : SelectInsertedByRowIdSql);
                }
            }
            else
            {
                bulkInsert = insertSql;
            }

            // InsertColumnNames comes from the separately cached GetInsertColumnNames, in the same
            // column order as the parameters added below.
            bulkInsert = bulkInsert.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context)).Replace("@(Model.DestinationTableName)", bulkOperation.context.DestinationTableName);

            if (useAudit || hasOutput)
            {
                // The output list is computed here for Insert, so a single identity output yields
                // only the alias used by SelectInsertedRowIdSql.
                bulkInsert = bulkInsert.Replace("@(Model.PostOutput)", GetPostOutputNames(context));
            }

            cachedInsertSql = bulkInsert;
        }

        var bulkText = new StringBuilder();

        for (int i = context.StartIndex; i <= context.EndIndex; i++)
        {
            var rowPart = GetRowPart(context, i);
            var parameterNames = new List<string>();
            string joinPrimaryKey = "";

            // Value parameters use the bare "@" prefix. For example, with empty prefix and suffix,
            // row 0 with two columns gives "@0_0, @0_1".
            for (int index = 0; index < insertColumns.Count; index++)
            {
                var parameterName = GetParameterName(context, "@", rowPart, index);
                AddParameter(dbCommand, insertColumns[index], parameterName);
                parameterNames.Add(parameterName);
            }

            // Key parameters are created only when the template contains the merge key token. For
            // other inserts joinPrimaryKey stays empty and its Replace finds nothing.
            if (bulkOperation.InsertIfNotExists)
            {
                joinPrimaryKey = BuildPrimaryKeyCondition(context, dbCommand, rowPart, bulkOperation.InsertPrimaryKeyAndFormula);
            }

            var indexParameterName = AddIndexParameter(context, dbCommand, i);

            // The joined names slot into either the VALUES list or the SELECT of the
            // InsertIfNotExists form.
            var stagingNames = string.Join(", ", parameterNames);

            bulkText.AppendLine(cachedInsertSql.Replace("@(Model.InsertStagingNames)", stagingNames)
                .Replace("@(Model.PrimaryKeyStagingJoinMerge)", joinPrimaryKey).Replace("@(Model.ZZZ_Index)", indexParameterName));
        }

        dbCommand.CommandText = bulkText.ToString();
    }

    public void BuildMergeCommand(OperationContext context, DbCommand dbCommand)
    {
        var bulkOperation = context.BulkOperation;
        var insertColumns = GetInsertColumns(context);
        var updateColumns = GetUpdateColumns(context);

        if (string.IsNullOrEmpty(cachedMergeSql))
        {
            bool useAudit = bulkOperation.UseAudit;
            bool hasOutput = bulkOperation.context.OutputMappings.Count > 0;

            // An empty merge would produce no statement, so this case is rejected before any
            // template is chosen.
            if (insertColumns.Count == 0 && updateColumns.Count == 0)
            {
                throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
            }

            string script;

            // Insert columns decide whether an insert part exists; update columns decide whether
            // the update part is kept.
            if (insertColumns.Count != 0)
            {
                script = updateColumns.Count != 0 ? UpdateThenInsertSql : InsertIfAbsentSql;
            }
            else
            {
                script = UpdateConcurrentSql;
            }

            // With audit, old values are selected before the change and new values after; the
            // final select matches by key or, for a row this insert added, by last_insert_rowid().
            string bulkMerge = useAudit
                ? SelectDeletedOutputSql + script + SelectInsertedKeyOrRowIdSql
                : hasOutput ? script + SelectInsertedKeyOrRowIdSql : script;

            // Under audit both output lists are filled. With output only, just the post-change
            // list is filled.
            if (useAudit)
            {
                bulkMerge = bulkMerge.Replace("@(Model.PreOutput)", GetPreOutputNames(context)).Replace("@(Model.PostOutput)", GetPostOutputNames(context));
            }
            else if (hasOutput)
            {
                bulkMerge = bulkMerge.Replace("@(Model.PostOutput)", GetPostOutputNames(context));
            }

            // Placeholders that vary per row are left in the cached text and replaced inside the
            // loop below.
            bulkMerge = bulkMerge.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context)).Replace("@(Model.DestinationTableName)", bulkOperation.context.DestinationTableName);

            cachedMergeSql = bulkMerge;
        }

        var bulkText = new StringBuilder();

        for (int i = context.StartIndex; i <= context.EndIndex; i++)
        {
            var rowPart = GetRowPart(context, i);

            // Insert and update parameters are created separately, so a column that is both
            // inserted and updated gets two parameters for the same source value.
            var insertNames = new List<string>();
            for (int index = 0; index < insertColumns.Count; index++)
            {
                var parameterName = GetParameterName(context, "@i_", rowPart, index);
                AddParameter(dbCommand, insertColumns[index], parameterName);
                insertNames.Add(parameterName);
            }

            var stagingNames = string.Join(", ", insertNames);

            var updateNames = new List<string>();
            for (int index = 0; index < updateColumns.Count; index++)
            {
                var column = updateColumns[index];
                var parameterName = GetParameterName(context, "@u_", rowPart, index);
                AddParameter(dbCommand, column, parameterName);

                // When an UpdateFormula is set, it is passed to FormulaRewriter.RewriteFormula
                // with the column and parameter names, and the result becomes the SET expression
                // in place of the bare parameter.
                if (column.ColumnMapping != null && !string.IsNullOrEmpty(column.ColumnMapping.UpdateFormula))
                {
                    var formula = FormulaRewriter.RewriteFormula(column.ColumnMapping.UpdateFormula, column.DestinationName, parameterName);
                    updateNames.Add(column.DestinationName + " = " + formula);
                }
                else
                {
                    updateNames.Add(column.DestinationName + " = " + parameterName);
                }
            }

            var updateStagingNames = string.Join(", ", updateNames);

            // The key condition appears in the update WHERE, the NOT EXISTS check and the output
            // selects, all with the same @pk_ parameters.
            var joinPrimaryKey = BuildPrimaryKeyCondition(context, dbCommand, rowPart, bulkOperation.MergePrimaryKeyAndFormula);

            var expressionExists = string.Empty;

            // Only a Merge action adds these conditions; the update runs only when every lookup
            // column equals its parameter, treating two NULLs as equal. For example, a Version
            // column at row 0 yields "((Version IS NULL AND @mer_0_0 IS NULL) OR Version =
            // @mer_0_0 )".
            if (bulkOperation.ActionType == BulkOperationActionType.Merge && bulkOperation.context.ColumnLookupExpressionMerge.Count > 0)
            {
                var lookupColumns = bulkOperation.context.ColumnLookupExpressionMerge;
                var sqlParameters = new List<string>();

                for (int index = 0; index < lookupColumns.Count; index++)
                {
                    var column = lookupColumns[index];
                    var parameterName = GetParameterName(context, "@mer_", rowPart, index);
                    AddParameter(dbCommand, column, parameterName);

                    sqlParameters.Add($"(({column.DestinationName} IS NULL AND {parameterName} IS NULL) OR {column.DestinationName} = {parameterName} )");
                }

                // The leading " AND" lets the text follow the key condition directly in the update
                // WHERE clause. When there is no lookup, ConcurrencyCondition becomes an empty
                // string.
                expressionExists = expressionExists + " AND (" + string.Join(" AND ", sqlParameters) + ")";
            }

            // These columns are joined with OR, so the update runs only when at least one of them
            // differs, counting NULL against a value as a difference.
            if (bulkOperation.ActionType == BulkOperationActionType.Merge && bulkOperation.context.ColumnLookupExpressionMergeWithNull.Count > 0)
            {
                var lookupColumns = bulkOperation.context.ColumnLookupExpressionMergeWithNull;
                var sqlParameters = new List<string>();

                for (int index = 0; index < lookupColumns.Count; index++)
                {
                    var column = lookupColumns[index];
                    var parameterName = GetParameterName(context, "@mno_", rowPart, index);
                    AddParameter(dbCommand, column, parameterName);

                    sqlParameters.Add($"(({column.DestinationName} IS NULL AND {parameterName} IS NOT NULL) OR ({parameterName} IS NULL AND {column.DestinationName} IS NOT NULL) OR {column.DestinationName} <> {parameterName} )");
                }

                expressionExists = expressionExists + " AND (" + string.Join(" OR ", sqlParameters) + ")";
            }

            // The index parameter is always named by relative position, even when the other names
            // use absolute row numbers.
            var indexParameterName = AddIndexParameter(context, dbCommand, i);

            // Each row's statement group is appended on its own line. All occurrences of a
            // placeholder in the cached script receive the same per-row text.
            bulkText.AppendLine(cachedMergeSql.Replace("@(Model.InsertStagingNames)", stagingNames)
                .Replace("@(Model.UpdateSetStagingNames)", updateStagingNames)
                .Replace("@(Model.PrimaryKeyStagingJoin)", joinPrimaryKey).Replace("@(Model.ConcurrencyCondition)", expressionExists).Replace("@(Model.ZZZ_Index)", indexParameterName));
        }

        dbCommand.CommandText = bulkText.ToString();
    }

    public void BuildUpdateCommand(OperationContext context, DbCommand dbCommand)
    {
        var bulkOperation = context.BulkOperation;

        if (string.IsNullOrEmpty(cachedUpdateSql))
        {
            bool useAudit = bulkOperation.UseAudit;
            bool hasOutput = bulkOperation.context.OutputMappings.Count > 0;

            // With audit, the row is read before and after the update. With output only, the
            // after-read is appended.
            string bulkUpdate = useAudit
                ? SelectDeletedOutputSql + UpdateSetSql + SelectInsertedOutputSql
                : hasOutput ? UpdateSetSql + SelectInsertedOutputSql : UpdateSetSql;

            bulkUpdate = bulkUpdate.Replace("@(Model.DestinationTableName)", bulkOperation.context.DestinationTableName);

            if (useAudit)
            {
                bulkUpdate = bulkUpdate.Replace("@(Model.PreOutput)", GetPreOutputNames(context)).Replace("@(Model.PostOutput)", GetPostOutputNames(context));
            }
            else if (hasOutput)
            {
                bulkUpdate = bulkUpdate.Replace("@(Model.PostOutput)", GetPostOutputNames(context));
            }

            cachedUpdateSql = bulkUpdate;
        }

        var bulkText = new StringBuilder();

        for (int i = context.StartIndex; i <= context.EndIndex; i++)
        {
            var rowPart = GetRowPart(context, i);
            string stagingNames = null;

            // A soft delete from a synchronize uses the configured formula as the entire SET
            // clause and creates no value parameters, which AssignUpdateValues mirrors.
            if (bulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                stagingNames = bulkOperation.SynchronizeSoftDeleteFormula;
            }
            else
            {
                var updateColumns = GetUpdateColumns(context);
                var setNames = new List<string>();

                for (int index = 0; index < updateColumns.Count; index++)
                {
                    var column = updateColumns[index];
                    var parameterName = GetParameterName(context, "@", rowPart, index);
                    AddParameter(dbCommand, column, parameterName);

                    // UpdateIfNotNull is checked before UpdateFormula, so a mapping with both gets
                    // the CASE form. For example, "Name = CASE WHEN @0_0 IS NULL THEN Name ELSE
                    // @0_0 END" keeps the stored value when the source is null.
                    if (column.ColumnMapping != null && column.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    {
                        setNames.Add(column.DestinationName + " = CASE WHEN " + parameterName + " IS NULL THEN " + column.DestinationName + " ELSE " + parameterName + " END");
                    }
                    else if (column.ColumnMapping != null && !string.IsNullOrEmpty(column.ColumnMapping.UpdateFormula))
                    {
                        var formula = FormulaRewriter.RewriteFormula(column.ColumnMapping.UpdateFormula, column.DestinationName, parameterName);
                        setNames.Add(column.DestinationName + " = " + formula);
                    }
                    else
                    {
                        setNames.Add(column.DestinationName + " = " + parameterName);
                    }
                }

                stagingNames = string.Join(", ", setNames);
            }

            // Key conditions come after the SET parameters, so each row adds its value parameters
            // first and then its @pk_ parameters.
            var joinPrimaryKey = BuildPrimaryKeyCondition(context, dbCommand, rowPart, bulkOperation.UpdatePrimaryKeyAndFormula);

            var indexParameterName = AddIndexParameter(context, dbCommand, i);

            // The index placeholder is used only by the output selects; without audit or output,
            // its Replace changes nothing.
            bulkText.AppendLine(cachedUpdateSql.Replace("@(Model.UpdateSetStagingNames)", stagingNames).Replace("@(Model.PrimaryKeyStagingJoin)", joinPrimaryKey).Replace("@(Model.ZZZ_Index)", indexParameterName));
        }

        dbCommand.CommandText = bulkText.ToString();
    }

    /// <summary>
    /// Sets values for a command built by BuildDeleteCommand, which has only key and index
    /// parameters. BatchRecords advances once per row, so it must be positioned just before the
    /// record for StartIndex.
    /// </summary>
    public void AssignKeyValues(OperationContext context, DbCommand dbCommand)
    {
        var primaryKeys = context.BulkOperation.context.PrimaryKeyColumns;

        for (int i = context.StartIndex; i <= context.EndIndex; i++)
        {
            context.BatchRecords.MoveNext();

            var rowPart = GetRowPart(context, i);

            AssignColumnValues(context, dbCommand, primaryKeys, "@pk_", rowPart);

            // The parameter name uses the relative position, as AddIndexParameter creates it,
            // while the value is the absolute index i. Output rows can therefore be matched back
            // to their source record.
            dbCommand.Parameters["@ZZZ_Index_" + (i - context.StartIndex)].Value = i;
        }
    }

    /// <summary>
    /// Mirrors BuildInsertCommand: value parameters under "@", the index, and key parameters only
    /// when InsertIfNotExists created them.
    /// </summary>
    public void AssignInsertValues(OperationContext context, DbCommand dbCommand)
    {
        var bulkOperation = context.BulkOperation;
        var insertColumns = GetInsertColumns(context);
        var primaryKeys = bulkOperation.context.PrimaryKeyColumns;

        for (int i = context.StartIndex; i <= context.EndIndex; i++)
        {
            context.BatchRecords.MoveNext();

            var rowPart = GetRowPart(context, i);

            AssignColumnValues(context, dbCommand, insertColumns, "@", rowPart);

            dbCommand.Parameters["@ZZZ_Index_" + (i - context.StartIndex)].Value = i;

            if (context.BulkOperation.InsertIfNotExists)
            {
                AssignColumnValues(context, dbCommand, primaryKeys, "@pk_", rowPart);
            }
        }
    }

    /// <summary>
    /// Handles the merge-style command for both Synchronize and Merge. Synchronize additionally
    /// records each row's key, and optionally its subset columns, into the context's DataTables
    /// before returning early.
    /// </summary>
    public void AssignSynchronizeValues(OperationContext context, DbCommand dbCommand)
    {
        var bulkOperation = context.BulkOperation;
        var insertColumns = GetInsertColumns(context);
        var updateColumns = GetUpdateColumns(context);
        var primaryKeys = bulkOperation.context.PrimaryKeyColumns;
        var lookupColumns = context.BulkOperation.context.ColumnLookupExpressionMerge;
        var lookupColumnsWithNull = context.BulkOperation.context.ColumnLookupExpressionMergeWithNull;
        bool hasSubset = context.BulkOperation.context.ColumnSubset.Count > 0;

        DataTable subsetTable = null;

        if (hasSubset)
        {
            // The cast requires SubsetTable to hold a DataTable whenever ColumnSubset is
            // non-empty.
            subsetTable = (DataTable)context.SubsetTable;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            var keyTable = (DataTable)context.SourceTable;

            for (int i = context.StartIndex; i <= context.EndIndex; i++)
            {
                // The new row is added before it is filled, so each source record yields exactly
                // one key row, in batch order.
                var keyRow = keyTable.NewRow();
                keyTable.Rows.Add(keyRow);

                context.BatchRecords.MoveNext();

                var rowPart = GetRowPart(context, i);

                AssignColumnValues(context, dbCommand, insertColumns, "@i_", rowPart);
                AssignColumnValues(context, dbCommand, updateColumns, "@u_", rowPart);

                for (int index = 0; index < primaryKeys.Count; index++)
                {
                    var column = primaryKeys[index];
                    // Each key value is read once and used both for the @pk_ parameter and for the
                    // key table column with the same Name. The key table must already have a
                    // column for every key column Name.
                    var value = context.BatchRecords.GetValue(column.Accessor);

                    SetParameterValue(dbCommand, GetParameterName(context, "@pk_", rowPart, index), value);

                    keyRow[column.Name] = value;
                }

                if (hasSubset)
                {
                    var subsetRow = subsetTable.NewRow();
                    subsetTable.Rows.Add(subsetRow);

                    foreach (var column in context.BulkOperation.context.ColumnSubset)
                    {
                        var value = context.BatchRecords.GetValue(column.Accessor);
                        // Subset columns are stored under SubsetPrefix + Name, so the subset
                        // table must already have columns named that way.
                        subsetRow[BulkTableProvider.SubsetPrefix + column.Name] = value;
                    }
                }

                dbCommand.Parameters["@ZZZ_Index_" + (i - context.StartIndex)].Value = i;
            }

            // Synchronize sets no @mer_ or @mno_ values, because BuildMergeCommand adds those
            // parameters only for the Merge action.
            return;
        }

        // Merge path: sets lookup parameters too. AssignColumnValues rebuilds names by list
        // position, so the lookup lists must be the same ones BuildMergeCommand iterated.
        for (int i = context.StartIndex; i <= context.EndIndex; i++)
        {
            context.BatchRecords.MoveNext();

            var rowPart = GetRowPart(context, i);

            AssignColumnValues(context, dbCommand, insertColumns, "@i_", rowPart);
            AssignColumnValues(context, dbCommand, updateColumns, "@u_", rowPart);
            AssignColumnValues(context, dbCommand, primaryKeys, "@pk_", rowPart);
            AssignColumnValues(context, dbCommand, lookupColumns, "@mer_", rowPart);
            AssignColumnValues(context, dbCommand, lookupColumnsWithNull, "@mno_", rowPart);

            dbCommand.Parameters["@ZZZ_Index_" + (i - context.StartIndex)].Value = i;
        }
    }

    /// <summary>
    /// Mirrors BuildUpdateCommand, which adds value parameters only outside the soft-delete case,
    /// followed by keys and the index.
    /// </summary>
    public void AssignUpdateValues(OperationContext context, DbCommand dbCommand)
    {
        var bulkOperation = context.BulkOperation;
        var updateColumns = GetUpdateColumns(context);
        var primaryKeys = bulkOperation.context.PrimaryKeyColumns;

        for (int i = context.StartIndex; i <= context.EndIndex; i++)
        {
            context.BatchRecords.MoveNext();

            var rowPart = GetRowPart(context, i);

            // A soft delete from a synchronize added no per-column parameters.
            if (!bulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                AssignColumnValues(context, dbCommand, updateColumns, "@", rowPart);
            }
            AssignColumnValues(context, dbCommand, primaryKeys, "@pk_", rowPart);

            dbCommand.Parameters["@ZZZ_Index_" + (i - context.StartIndex)].Value = i;
        }
    }

    public string GetInsertColumnNames(OperationContext context)
    {
        if (string.IsNullOrEmpty(cachedInsertColumnNames))
        {
            cachedInsertColumnNames = string.Join(", ", GetInsertColumns(context).Select(i => i.DestinationName));
        }

        return cachedInsertColumnNames;
    }

    /// <summary>
    /// Builds from the unfiltered insert column source, so no ignore flags apply. A mapping's
    /// InsertFormula is used in place of its staging name.
    /// </summary>
    public string GetInsertStagingNames(OperationContext context)
    {
        if (string.IsNullOrEmpty(cachedInsertStagingNames))
        {
            cachedInsertStagingNames = string.Join(", ", GetInsertColumnSource(context.BulkOperation).Select(i =>
            {
                if (i.ColumnMapping != null && !string.IsNullOrEmpty(i.ColumnMapping.InsertFormula))
                {
                    return i.ColumnMapping.InsertFormula;
                }

                return i.StagingName;
            }));
        }

        return cachedInsertStagingNames;
    }

    /// <summary>
    /// Lists each deleted-output column as "Destination AS Staging". An empty list becomes "1" so
    /// the audit SELECT still has at least one expression.
    /// </summary>
    public string GetPreOutputNames(OperationContext context)
    {
        if (string.IsNullOrEmpty(cachedPreOutputNames))
        {
            cachedPreOutputNames = string.Join(", ", context.BulkOperation.context.DeletedOutputColumns.Select(i => i.DestinationName + " AS " + i.StagingName));

            if (string.IsNullOrEmpty(cachedPreOutputNames))
            {
                cachedPreOutputNames = "1";
            }
        }

        return cachedPreOutputNames;
    }

    /// <summary>
    /// Not guarded by the cache check: the list is rebuilt and the field overwritten on every call,
    /// except when the early return is taken.
    /// </summary>
    public string GetPostOutputNames(OperationContext context)
    {
        var bulkOperation = context.BulkOperation;
        var postOutputColumns = bulkOperation.context.InsertedOutputColumns;
        var isSingleIdentity = postOutputColumns.Count == 1 && postOutputColumns[0].DestinationColumn.IsIdentity;

        // For a plain Insert with a single identity output, the staging name alone is returned and
        // serves as the alias after last_insert_rowid().
        if (bulkOperation.ActionType == BulkOperationActionType.Insert && isSingleIdentity)
        {
            if (!bulkOperation.InsertIfNotExists)
            {
                return postOutputColumns[0].StagingName;
            }
        }

        // For example, outputs Id and Name produce "Id AS <staging of Id>, Name AS <staging of
        // Name>". With no output columns the result is "1".
        cachedPostOutputNames = string.Join(", ", postOutputColumns.Select(i => i.DestinationName + " AS " + i.StagingName));

        if (string.IsNullOrEmpty(cachedPostOutputNames))
        {
            cachedPostOutputNames = "1";
        }

        return cachedPostOutputNames;
    }

    /// <summary>
    /// Returns a DestinationTable/StagingTable join condition for the current action, cached in a
    /// separate field per action. Any action other than the five handled ones throws.
    /// </summary>
    public string GetPrimaryKeyJoin(OperationContext context)
    {
        var bulkOperation = context.BulkOperation;

        if (bulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(cachedInsertPrimaryKeyJoin))
            {
                var primaryKeys = bulkOperation.context.PrimaryKeyColumns;

                // Null-safe matching is used only for composite keys with the check enabled.
                // Insert has no key-formula case in GetColumnJoinCondition, so column nullability
                // alone decides the form.
                if (!bulkOperation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    cachedInsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(i => GetColumnJoinCondition(context, i)));
                }
                else
                {
                    cachedInsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(i => "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName));
                }

                if (!string.IsNullOrEmpty(bulkOperation.InsertPrimaryKeyAndFormula))
                {
                    cachedInsertPrimaryKeyJoin = cachedInsertPrimaryKeyJoin + " AND ( " + bulkOperation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return cachedInsertPrimaryKeyJoin;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(cachedUpdatePrimaryKeyJoin))
            {
                // Update always goes through GetColumnJoinCondition, whatever the key count or
                // DisablePrimaryKeyNullCheck.
                cachedUpdatePrimaryKeyJoin = string.Join(" AND ", bulkOperation.context.PrimaryKeyColumns.Select(i => GetColumnJoinCondition(context, i)));

                if (!string.IsNullOrEmpty(bulkOperation.UpdatePrimaryKeyAndFormula))
                {
                    cachedUpdatePrimaryKeyJoin = cachedUpdatePrimaryKeyJoin + " AND ( " + bulkOperation.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return cachedUpdatePrimaryKeyJoin;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(cachedDeletePrimaryKeyJoin))
            {
                var primaryKeys = bulkOperation.context.PrimaryKeyColumns;

                if (!bulkOperation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    cachedDeletePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(i => GetColumnJoinCondition(context, i)));
                }
                else
                {
                    // Single or unchecked keys compare directly unless the mapping has a
                    // DeleteKeyFormula, which then replaces the staging column.
                    cachedDeletePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(i =>
                    {
                        if (i.ColumnMapping != null && !string.IsNullOrEmpty(i.ColumnMapping.DeleteKeyFormula))
                        {
                            return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.DeleteKeyFormula;
                        }

                        return "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName;
                    }));
                }

                if (!string.IsNullOrEmpty(bulkOperation.DeletePrimaryKeyAndFormula))
                {
                    cachedDeletePrimaryKeyJoin = cachedDeletePrimaryKeyJoin + " AND ( " + bulkOperation.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return cachedDeletePrimaryKeyJoin;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(cachedMergePrimaryKeyJoin))
            {
                var primaryKeys = bulkOperation.context.PrimaryKeyColumns;

                if (!bulkOperation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    cachedMergePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(i => GetColumnJoinCondition(context, i)));
                }
                else
                {
                    cachedMergePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(i =>
                    {
                        if (i.ColumnMapping != null && !string.IsNullOrEmpty(i.ColumnMapping.MergeKeyFormula))
                        {
                            return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.MergeKeyFormula;
                        }

                        return "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName;
                    }));
                }

                if (!string.IsNullOrEmpty(bulkOperation.MergePrimaryKeyAndFormula))
                {
                    cachedMergePrimaryKeyJoin = cachedMergePrimaryKeyJoin + " AND ( " + bulkOperation.MergePrimaryKeyAndFormula + " )";
                }
            }

            return cachedMergePrimaryKeyJoin;
        }

        // Unlike the other actions, Synchronize appends no extra AND formula to its join.
        if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(cachedSynchronizePrimaryKeyJoin))
            {
                var primaryKeys = bulkOperation.context.PrimaryKeyColumns;

                if (!bulkOperation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    cachedSynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(i => GetColumnJoinCondition(context, i)));
                }
                else
                {
                    cachedSynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(i =>
                    {
                        if (i.ColumnMapping != null && !string.IsNullOrEmpty(i.ColumnMapping.SynchronizeKeyFormula))
                        {
                            return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.SynchronizeKeyFormula;
                        }

                        return "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName;
                    }));
                }
            }

            return cachedSynchronizePrimaryKeyJoin;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// A key formula for the current action takes precedence. Otherwise a nullable destination
    /// column gets NULL-equals-NULL matching. For example, nullable Code with staging name S gives
    /// "(DestinationTable.Code = StagingTable.S OR (DestinationTable.Code IS NULL AND
    /// StagingTable.S IS NULL))".
    /// </summary>
    public string GetColumnJoinCondition(OperationContext context, ColumnMapping2 column)
    {
        string expression = "";

        if (column.ColumnMapping != null)
        {
            switch (context.BulkOperation.ActionType)
            {
                case BulkOperationActionType.Delete:
                    expression = column.ColumnMapping.DeleteKeyFormula;
                    break;
                case BulkOperationActionType.Merge:
                    expression = column.ColumnMapping.MergeKeyFormula;
                    break;
                case BulkOperationActionType.Update:
                    expression = column.ColumnMapping.UpdateKeyFormula;
                    break;
                case BulkOperationActionType.Synchronize:
                    expression = column.ColumnMapping.SynchronizeKeyFormula;
                    break;
            }
        }

        if (!string.IsNullOrEmpty(expression))
        {
            return "DestinationTable." + column.DestinationName + " = " + expression;
        }

        // A null DestinationColumn falls through to plain equality.
        if (column.DestinationColumn != null && column.DestinationColumn.IsNullable)
        {
            return $"(DestinationTable.{column.DestinationName} = StagingTable.{column.StagingName} OR (DestinationTable.{column.DestinationName} IS NULL AND StagingTable.{column.StagingName} IS NULL))";
        }

        return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
    }

    /// <summary>
    /// Builds staging-table SET assignments. Here UpdateFormula is checked before UpdateIfNotNull,
    /// the reverse of the order used in BuildUpdateCommand.
    /// </summary>
    public string GetUpdateSetNames(OperationContext context)
    {
        if (string.IsNullOrEmpty(cachedUpdateSetNames))
        {
            cachedUpdateSetNames = string.Join(", ", GetUpdateColumns(context).Select(i =>
            {
                if (i.ColumnMapping != null && !string.IsNullOrEmpty(i.ColumnMapping.UpdateFormula))
                {
                    return i.DestinationName + " = " + i.ColumnMapping.UpdateFormula;
                }

                if (i.ColumnMapping != null && i.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                {
                    return i.DestinationName + " = ISNULL(StagingTable." + i.StagingName + ", DestinationTable." + i.DestinationName + ")";
                }

                return i.DestinationName + " = StagingTable." + i.StagingName;
            }));
        }

        return cachedUpdateSetNames;
    }

    /// <summary>
    /// Identity columns are included only when the matching KeepIdentity flag is set for the
    /// current action.
    /// </summary>
    private static List<ColumnMapping2> GetInsertColumnSource(BulkOperation bulkOperation)
    {
        if ((bulkOperation.ActionType == BulkOperationActionType.Merge && bulkOperation.MergeKeepIdentity)
            || (bulkOperation.ActionType == BulkOperationActionType.Synchronize && bulkOperation.SynchronizeKeepIdentity)
            || (bulkOperation.ActionType == BulkOperationActionType.Insert && bulkOperation.InsertKeepIdentity))
        {
            return bulkOperation.context.InsertColumnsWithIdentity;
        }

        return bulkOperation.context.InsertColumns;
    }

    /// <summary>
    /// Each action checks both the column's own ignore flag and its mapping's flag. Actions other
    /// than Insert, Merge and Synchronize keep every column.
    /// </summary>
    private static bool IsInsertColumn(BulkOperation bulkOperation, ColumnMapping2 i)
    {
        if (bulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            if (i.IgnoreOnInsert)
            {
                return false;
            }

            if (i.ColumnMapping != null && i.ColumnMapping.IgnoreOnInsert)
            {
                return false;
            }
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (i.IgnoreOnMergeInsert)
            {
                return false;
            }

            if (i.ColumnMapping != null && i.ColumnMapping.IgnoreOnMergeInsert)
            {
                return false;
            }
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (i.IgnoreOnSynchronizeInsert)
            {
                return false;
            }

            return i.ColumnMapping == null || !i.ColumnMapping.IgnoreOnSynchronizeInsert;
        }

        return true;
    }

    /// <summary>
    /// Same pattern as IsInsertColumn, using the update ignore flags of Update, Merge or
    /// Synchronize.
    /// </summary>
    private static bool IsUpdateColumn(BulkOperation bulkOperation, ColumnMapping2 i)
    {
        if (bulkOperation.ActionType == BulkOperationActionType.Update)
        {
            if (i.IgnoreOnUpdate)
            {
                return false;
            }

            if (i.ColumnMapping != null && i.ColumnMapping.IgnoreOnUpdate)
            {
                return false;
            }
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (i.IgnoreOnMergeUpdate)
            {
                return false;
            }

            if (i.ColumnMapping != null && i.ColumnMapping.IgnoreOnMergeUpdate)
            {
                return false;
            }
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (i.IgnoreOnSynchronizeUpdate)
            {
                return false;
            }

            return i.ColumnMapping == null || !i.ColumnMapping.IgnoreOnSynchronizeUpdate;
        }

        return true;
    }

    /// <summary>
    /// For example, with StartIndex 100 and row 102, the result is "2_" by default or "102_" with
    /// UseAbsoluteParameterIndex. Build and Assign both call this, so their names agree.
    /// </summary>
    private static string GetRowPart(OperationContext context, int row)
    {
        if (context.BulkOperation.UseAbsoluteParameterIndex)
        {
            return row + "_";
        }

        return (row - context.StartIndex) + "_";
    }

    private static string GetParameterName(OperationContext context, string prefix, string rowPart, int index)
    {
        var bulkOperation = context.BulkOperation;

        return prefix + bulkOperation.CommandParameterPrefix + rowPart + index + bulkOperation.CommandParameterSuffix;
    }

    /// <summary>
    /// The type comes from the destination column, and Size is set only when it is non-zero. The
    /// value stays unset until an Assign method fills it.
    /// </summary>
    private static void AddParameter(DbCommand dbCommand, ColumnMapping2 column, string parameterName)
    {
        var parameter = dbCommand.CreateParameter();
        parameter.ParameterName = parameterName;
        parameter.DbType = (DbType)column.DestinationColumn.DbType;

        if (column.DestinationColumn.Size != 0)
        {
            parameter.Size = column.DestinationColumn.Size;
        }

        dbCommand.Parameters.Add(parameter);
    }

    /// <summary>
    /// Typed Int32 and named by relative position. Building a second command range on the same
    /// DbCommand would reuse the same names.
    /// </summary>
    private static string AddIndexParameter(OperationContext context, DbCommand dbCommand, int row)
    {
        var pZ_Index = dbCommand.CreateParameter();
        pZ_Index.ParameterName = "@ZZZ_Index_" + (row - context.StartIndex);
        pZ_Index.DbType = DbType.Int32;
        dbCommand.Parameters.Add(pZ_Index);

        return pZ_Index.ParameterName;
    }

    private static string BuildPrimaryKeyCondition(OperationContext context, DbCommand dbCommand, string rowPart, string andFormula)
    {
        var bulkOperation = context.BulkOperation;
        var primaryKeys = bulkOperation.context.PrimaryKeyColumns;
        var conditions = new List<string>();

        for (int index = 0; index < primaryKeys.Count; index++)
        {
            var pk = primaryKeys[index];
            var parameterName = GetParameterName(context, "@pk_", rowPart, index);
            AddParameter(dbCommand, pk, parameterName);

            if (!bulkOperation.DisablePrimaryKeyNullCheck && bulkOperation.context.PrimaryKeyColumns.Count > 1 && pk.DestinationColumn.IsNullable)
            {
                conditions.Add($"({pk.DestinationName} = {parameterName} OR ({pk.DestinationName} IS NULL AND {parameterName} IS NULL))");
            }
            else
            {
                conditions.Add(pk.DestinationName + " = " + parameterName);
            }
        }

        var joinPrimaryKey = string.Join(" AND ", conditions);

        if (!string.IsNullOrEmpty(andFormula))
        {
            joinPrimaryKey = joinPrimaryKey + " AND ( " + andFormula + " )";
        }

        return joinPrimaryKey;
    }

    /// <summary>
    /// Reads each column from the current BatchRecords record and sets the parameter whose name is
    /// rebuilt from the same prefix, row part and list position used when it was created.
    /// </summary>
    private static void AssignColumnValues(OperationContext context, DbCommand dbCommand, List<ColumnMapping2> columns, string prefix, string rowPart)
    {
        for (int index = 0; index < columns.Count; index++)
        {
            var name = GetParameterName(context, prefix, rowPart, index);
            var value = context.BatchRecords.GetValue(columns[index].Accessor);

            SetParameterValue(dbCommand, name, value);
        }
    }

    /// <summary>
    /// A C# null is stored as DBNull.Value, the ADO.NET value for SQL NULL. The indexer lookup
    /// requires that a Build call already added the parameter.
    /// </summary>
    private static void SetParameterValue(DbCommand dbCommand, string parameterName, object value)
    {
        dbCommand.Parameters[parameterName].Value = value ?? DBNull.Value;
    }
}
