/*
 * Builds parameterized SQL batches for bulk delete, insert, merge/synchronize and update against
 * one destination table, then fills in the parameter values row by row. Each Build method first
 * turns a SQL template constant into a per-operation template by filling in the table, column and
 * output placeholders. It stores that template in a cache field, then appends one copy per row in
 * the StartIndex..EndIndex range with that row's parameter names filled in. The matching Assign
 * method must run afterwards on the same command and range: it advances the context's reader once
 * per row and looks parameters up by the names GetParameterName and AddIndexParameter produced, so
 * both sides must agree on prefixes, column lists and SkipCache. PrimaryKeyJoin and UpdateSetNames
 * produce the same kinds of conditions written against DestinationTable and StagingTable aliases
 * instead of per-row parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;

/// <summary>
/// Caches live on the instance, so one instance serves one operation configuration: a template is
/// built on the first call while its cache is null or empty, and is reused unchanged afterwards
/// even if the context's options change.
/// </summary>
internal class BulkCommandBuilder
{
    /// <summary>
    /// Templates use @(Model.Name) placeholders filled by plain string Replace, so a placeholder
    /// with no matching Replace call stays in the text as written. The Deleted SELECT is placed
    /// before the statement it reports on, so it reads the row values as they were before the
    /// change.
    /// </summary>
    internal const string DeletedRowsOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// Appended after the UPDATE, so it reads the values as they are after the change, matched
    /// through the same key condition as the UPDATE.
    /// </summary>
    internal const string InsertedRowsOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// Used when the only post-output column is an identity: it has no FROM and returns
    /// last_insert_rowid() aliased with the staging name that PostOutputColumns returns in that
    /// case.
    /// </summary>
    internal const string LastInsertIdOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";
    /// <summary>
    /// Reads back the whole just-inserted row by its ROWID, for plain inserts whose output is more
    /// than a single identity column.
    /// </summary>
    internal const string LastInsertRowIdOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
    /// <summary>
    /// For synchronized inserts: a row is returned when it matches the key condition filled into
    /// the PrimaryKeyStagingJoinMerge placeholder, or when the preceding INSERT changed rows and it
    /// is the last inserted row.
    /// </summary>
    internal const string MergeInsertedOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoinMerge)) OR (changes() > 0 AND ROWID = last_insert_rowid());";
    /// <summary>
    /// Same shape as the query above, but keyed by the PrimaryKeyStagingJoin placeholder, which is
    /// the one BuildMergeCommand fills.
    /// </summary>
    internal const string JoinedInsertedOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR (changes() > 0 AND ROWID = last_insert_rowid());";
    internal const string InsertValuesSql = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) VALUES ( @(Model.InsertStagingNames) );";
    /// <summary>
    /// Insert guarded by NOT EXISTS, so a row whose key condition already matches is skipped; this
    /// form carries the placeholder that BuildInsertCommand fills.
    /// </summary>
    internal const string InsertIfNotExistsSql = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoinMerge));";
    /// <summary>
    /// Chosen when no insert column remains, so each row still inserts one row of column defaults.
    /// </summary>
    internal const string InsertDefaultValuesSql = "INSERT INTO @(Model.DestinationTableName) DEFAULT VALUES;";
    internal const string UpdateSetSql = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string DeleteSql = "DELETE FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// UPDATE runs before the guarded INSERT: an existing row is updated and its key then makes NOT
    /// EXISTS false, while a new row finds nothing to update and is then inserted.
    /// </summary>
    internal const string SynchronizeSql = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";
    /// <summary>
    /// Merge variant for the case with insert columns but no update columns.
    /// </summary>
    internal const string InsertIfNotExistsBlockSql = "\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";
    /// <summary>
    /// Merge variant for the case with update columns but no insert columns.
    /// </summary>
    internal const string UpdateBlockSql = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);\r\n";

    /// <summary>
    /// Cache fields start null; each Build method or name helper fills its field on first use and
    /// reuses it while it is non-empty. PostOutputCache is the exception, since PostOutputColumns
    /// rebuilds it on every call.
    /// </summary>
    public string DeleteCommandCache;
    public string InsertCommandCache;
    public string MergeCommandCache;
    public string UpdateCommandCache;
    public string InsertColumnNamesCache;
    public string InsertStagingNamesCache;
    public string OutputColumnNamesCache;
    public string PostOutputCache;
    public string SourceAliasCache;
    public string PrimaryKeyJoinCache;
    public string OutputAliasCache;
    public string PrimaryKeyInsertJoinCache;
    public string PrimaryKeyDeleteJoinCache;
    public string PrimaryKeyMergeJoinCache;
    public string PrimaryKeyUpdateJoinCache;
    public string PrimaryKeySyncJoinCache;
    public string DestinationJoinCache;
    public string SyncKeyCache;
    public string UpdateSetClauseCache;

    /// <summary>
    /// Takes the identity-inclusive mapping list only when UsesAllInsertColumns says so, then drops
    /// the columns IsInsertColumn excludes for the current action. The order of this list sets the
    /// parameter column indexes and, through InsertColumnNames, the INSERT column order, so both
    /// must keep filtering the same list the same way.
    /// </summary>
    public List<ColumnMapping2> GetInsertColumns(BulkContext context)
    {
        List<ColumnMapping2> columns = UsesAllInsertColumns(context.Operation)
            ? context.Operation.Context.ColumnMappingsWithIdentity
            : context.Operation.Context.ColumnMappings;

        return columns.Where(x => IsInsertColumn(context, x)).ToList();
    }

    /// <summary>
    /// Filters the context's update columns by the per-action ignore rules; each column's position
    /// in this list becomes part of its parameter name.
    /// </summary>
    public List<ColumnMapping2> GetUpdateColumns(BulkContext context)
    {
        return context.Operation.Context.UpdateColumns.Where(x => IsUpdateColumn(context, x)).ToList();
    }

    public void BuildDeleteCommand(BulkContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(DeleteCommandCache))
        {
            BulkOperation operation = context.Operation;
            bool hasPreOutput = operation.RequiresRowsAffectedValidation;
            bool hasOutput = operation.Context.OutputColumns.Count > 0;

            string sql = hasPreOutput ? DeletedRowsOutputSql + DeleteSql : DeleteSql;
            sql = sql.Replace("@(Model.DestinationTableName)", context.Operation.Context.DestinationTableName);

            if (hasPreOutput)
            {
                // PreOutput becomes the pre-output columns listed as destination AS staging, or 1
                // when there are none.
                sql = sql.Replace("@(Model.PreOutput)", OutputColumnNames(context));
            }
            else if (hasOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", PostOutputColumns(context));
            }

            DeleteCommandCache = sql;
        }

        var sb = new StringBuilder();

        // Example: StartIndex 100 and EndIndex 101 append two statement groups, the first using
        // @ZZZ_Index_0 and the second @ZZZ_Index_1, each with its own key parameters.
        for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
        {
            // The row's key condition compares destination columns with this row's parameters, and
            // the delete's extra AND formula is appended to it.
            string primaryKeyJoin = AddPrimaryKeyParameters(context, command, rowIndex, context.Operation.DeletePrimaryKeyAndFormula);
            string indexName = AddIndexParameter(context, command, rowIndex);

            // The index parameter replaces ZZZ_Index in the output SELECT, so each returned row
            // carries the batch row index it came from.
            sb.AppendLine(DeleteCommandCache.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin).Replace("@(Model.ZZZ_Index)", indexName));
        }

        // All rows go into a single command text, so the parameters for every row live on one
        // command: rows times (keys plus one) parameters for a delete.
        command.CommandText = sb.ToString();
    }

    /// <summary>
    /// Builds one INSERT per row and, when output or validation is needed, a SELECT that returns
    /// the inserted values. Synchronized inserts use the NOT EXISTS form and add key parameters for
    /// its guard.
    /// </summary>
    public void BuildInsertCommand(BulkContext context, DbCommand command)
    {
        List<ColumnMapping2> insertColumns = GetInsertColumns(context);

        if (string.IsNullOrEmpty(InsertCommandCache))
        {
            BulkOperation operation = context.Operation;
            bool hasPreOutput = operation.RequiresRowsAffectedValidation;
            bool hasOutput = operation.Context.OutputColumns.Count > 0;
            bool hasInsertColumns = insertColumns != null && insertColumns.Count > 0;

            // A synchronized operation always takes the guarded form, even with no insert columns;
            // otherwise an empty column list falls back to DEFAULT VALUES.
            string insertSql = operation.IsSynchronized
                ? InsertIfNotExistsSql
                : hasInsertColumns ? InsertValuesSql : InsertDefaultValuesSql;

            // Example: a single post-output column that is an identity selects
            // LastInsertIdOutputSql, which returns the new rowid directly instead of re-reading
            // the row.
            bool isSingleIdentity = operation.Context.PostOutputColumns.Count == 1 && operation.Context.PostOutputColumns[0].Column.IsIdentity;

            string sql;
            if (hasPreOutput | hasOutput)
            {
                // A synchronized insert may skip the row, so its output query matches by key as
                // well as by last_insert_rowid().
                if (operation.IsSynchronized)
                {
                    sql = insertSql + MergeInsertedOutputSql;
                }
                else
                {
                    sql = insertSql + (isSingleIdentity ? LastInsertIdOutputSql : LastInsertRowIdOutputSql);
                }
            }
            else
            {
                sql = insertSql;
            }

            // InsertColumnNames is built from the same filtered list as insertColumns, so the
            // column names and the per-row parameter list line up position by position.
            sql = sql.Replace("@(Model.InsertColumnNames)", InsertColumnNames(context)).Replace("@(Model.DestinationTableName)", context.Operation.Context.DestinationTableName);

            // Both branches fill only PostOutput; the insert templates carry no PreOutput
            // placeholder.
            if (hasPreOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", PostOutputColumns(context));
            }
            else if (hasOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", PostOutputColumns(context));
            }

            InsertCommandCache = sql;
        }

        var sb = new StringBuilder();

        for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
        {
            // Parameter names are built afresh for each row because they embed the row offset; the
            // cached template receives them only through Replace.
            var insertNames = new List<string>();
            string primaryKeyJoin = "";

            for (int columnIndex = 0; columnIndex < insertColumns.Count; columnIndex++)
            {
                string name = GetParameterName(context, "@", rowIndex, columnIndex);
                AddParameter(command, name, insertColumns[columnIndex]);
                insertNames.Add(name);
            }

            // Key parameters exist only for synchronized inserts, where the guard and the keyed
            // output query use them; for other inserts the empty string replaces a placeholder the
            // template does not contain.
            if (context.Operation.IsSynchronized)
            {
                primaryKeyJoin = AddPrimaryKeyParameters(context, command, rowIndex, context.Operation.InsertPrimaryKeyAndFormula);
            }

            string indexName = AddIndexParameter(context, command, rowIndex);
            string insertStagingNames = string.Join(", ", insertNames);

            sb.AppendLine(InsertCommandCache.Replace("@(Model.InsertStagingNames)", insertStagingNames).Replace("@(Model.PrimaryKeyStagingJoinMerge)", primaryKeyJoin).Replace("@(Model.ZZZ_Index)", indexName));
        }

        command.CommandText = sb.ToString();
    }

    public void BuildMergeCommand(BulkContext context, DbCommand command)
    {
        List<ColumnMapping2> insertColumns = GetInsertColumns(context);
        List<ColumnMapping2> updateColumns = GetUpdateColumns(context);

        if (string.IsNullOrEmpty(MergeCommandCache))
        {
            BulkOperation operation = context.Operation;
            bool hasPreOutput = operation.RequiresRowsAffectedValidation;
            bool hasOutput = operation.Context.OutputColumns.Count > 0;

            // Checked only while the template cache is empty; once the template is cached, later
            // calls skip this check.
            if (insertColumns.Count == 0 && updateColumns.Count == 0)
            {
                throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
            }

            string mergeSql;
            // Example: insert and update columns give SynchronizeSql, insert columns alone give
            // the guarded insert block, and update columns alone give the update block.
            if (insertColumns.Count != 0)
            {
                mergeSql = updateColumns.Count != 0 ? SynchronizeSql : InsertIfNotExistsBlockSql;
            }
            else
            {
                mergeSql = UpdateBlockSql;
            }

            // With validation, pre-images come from the Deleted SELECT before the merge and
            // post-images from the Inserted SELECT after it; with only output requested, just the
            // post-image is returned.
            string sql = hasPreOutput
                ? DeletedRowsOutputSql + mergeSql + JoinedInsertedOutputSql
                : hasOutput ? mergeSql + JoinedInsertedOutputSql : mergeSql;

            if (hasPreOutput)
            {
                sql = sql.Replace("@(Model.PreOutput)", OutputColumnNames(context)).Replace("@(Model.PostOutput)", PostOutputColumns(context));
            }
            else if (hasOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", PostOutputColumns(context));
            }

            sql = sql.Replace("@(Model.InsertColumnNames)", InsertColumnNames(context)).Replace("@(Model.DestinationTableName)", context.Operation.Context.DestinationTableName);
            MergeCommandCache = sql;
        }

        var sb = new StringBuilder();

        for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
        {
            var insertNames = new List<string>();

            for (int columnIndex = 0; columnIndex < insertColumns.Count; columnIndex++)
            {
                string name = GetParameterName(context, "@i_", rowIndex, columnIndex);
                AddParameter(command, name, insertColumns[columnIndex]);
                insertNames.Add(name);
            }

            string insertStagingNames = string.Join(", ", insertNames);

            var updateSets = new List<string>();

            for (int columnIndex = 0; columnIndex < updateColumns.Count; columnIndex++)
            {
                ColumnMapping2 column = updateColumns[columnIndex];
                string name = GetParameterName(context, "@u_", rowIndex, columnIndex);
                AddParameter(command, name, column);

                // A FormulaUpdate is rewritten by StagingFormulaBuilder so that it refers to this
                // row's @u_ parameter; without one the column is set straight from the parameter.
                if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
                {
                    string formula = StagingFormulaBuilder.ReplaceStagingTableNames(column.Mapping.FormulaUpdate, column.DestinationName, name);
                    updateSets.Add(column.DestinationName + " = " + formula);
                }
                else
                {
                    updateSets.Add(column.DestinationName + " = " + name);
                }
            }

            string updateSetStagingNames = string.Join(", ", updateSets);
            // Keys are added after the row's insert and update parameters, and the Merge AND
            // formula is appended to the key condition.
            string primaryKeyJoin = AddPrimaryKeyParameters(context, command, rowIndex, context.Operation.MergePrimaryKeyAndFormula);
            string indexName = AddIndexParameter(context, command, rowIndex);

            // Replace fills every occurrence of a placeholder, so one key condition serves all
            // statements of the row.
            sb.AppendLine(MergeCommandCache.Replace("@(Model.InsertStagingNames)", insertStagingNames).Replace("@(Model.UpdateSetStagingNames)", updateSetStagingNames).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin).Replace("@(Model.ZZZ_Index)", indexName));
        }

        command.CommandText = sb.ToString();
    }

    public void BuildUpdateCommand(BulkContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(UpdateCommandCache))
        {
            BulkOperation operation = context.Operation;
            bool hasPreOutput = operation.RequiresRowsAffectedValidation;
            bool hasOutput = operation.Context.OutputColumns.Count > 0;

            string sql = hasPreOutput
                ? DeletedRowsOutputSql + UpdateSetSql + InsertedRowsOutputSql
                : hasOutput ? UpdateSetSql + InsertedRowsOutputSql : UpdateSetSql;

            sql = sql.Replace("@(Model.DestinationTableName)", context.Operation.Context.DestinationTableName);

            if (hasPreOutput)
            {
                sql = sql.Replace("@(Model.PreOutput)", OutputColumnNames(context)).Replace("@(Model.PostOutput)", PostOutputColumns(context));
            }
            else if (hasOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", PostOutputColumns(context));
            }

            UpdateCommandCache = sql;
        }

        var sb = new StringBuilder();

        for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
        {
            string updateSetStagingNames = null;

            // The soft-delete path uses a fixed set clause and adds no value parameters;
            // AssignUpdateParameterValues skips the same columns, so both must test the same
            // option.
            if (context.Operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                updateSetStagingNames = context.Operation.SynchronizeSoftDeleteFormula;
            }
            else
            {
                // The column list is recomputed for each row; the column index restarts at 0 each
                // row, and the row offset keeps the names unique.
                List<ColumnMapping2> updateColumns = GetUpdateColumns(context);
                var updateSets = new List<string>();

                for (int columnIndex = 0; columnIndex < updateColumns.Count; columnIndex++)
                {
                    ColumnMapping2 column = updateColumns[columnIndex];
                    string name = GetParameterName(context, "@", rowIndex, columnIndex);
                    AddParameter(command, name, column);

                    // UpdateIfNotNull keeps the current value when the parameter is null: with
                    // CASE WHEN p IS NULL THEN col ELSE p END, a null input leaves col unchanged
                    // and an input of 5 sets it to 5.
                    if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    {
                        updateSets.Add(column.DestinationName + " = CASE WHEN " + name + " IS NULL THEN " + column.DestinationName + " ELSE " + name + " END");
                    }
                    else if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
                    {
                        string formula = StagingFormulaBuilder.ReplaceStagingTableNames(column.Mapping.FormulaUpdate, column.DestinationName, name);
                        updateSets.Add(column.DestinationName + " = " + formula);
                    }
                    else
                    {
                        updateSets.Add(column.DestinationName + " = " + name);
                    }
                }

                updateSetStagingNames = string.Join(", ", updateSets);
            }

            string primaryKeyJoin = AddPrimaryKeyParameters(context, command, rowIndex, context.Operation.UpdatePrimaryKeyAndFormula);
            string indexName = AddIndexParameter(context, command, rowIndex);

            sb.AppendLine(UpdateCommandCache.Replace("@(Model.UpdateSetStagingNames)", updateSetStagingNames).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin).Replace("@(Model.ZZZ_Index)", indexName));
        }

        command.CommandText = sb.ToString();
    }

    public void AssignDeleteParameterValues(BulkContext context, DbCommand command)
    {
        List<ColumnMapping2> primaryKeys = context.Operation.Context.PrimaryKeys;

        for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
        {
            // The result of MoveNext is not checked, so the reader must hold at least EndIndex -
            // StartIndex + 1 further rows.
            context.Reader.MoveNext();

            AssignColumnValues(context, command, "@pk_", rowIndex, primaryKeys);
            AssignIndexValue(context, command, rowIndex);
        }
    }

    /// <summary>
    /// Fills insert values under the @ prefix used by BuildInsertCommand, and fills key values only
    /// for synchronized inserts, the only case where key parameters were created.
    /// </summary>
    public void AssignInsertParameterValues(BulkContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;
        List<ColumnMapping2> insertColumns = GetInsertColumns(context);
        List<ColumnMapping2> primaryKeys = operation.Context.PrimaryKeys;

        for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
        {
            context.Reader.MoveNext();

            AssignColumnValues(context, command, "@", rowIndex, insertColumns);
            AssignIndexValue(context, command, rowIndex);

            if (context.Operation.IsSynchronized)
            {
                AssignColumnValues(context, command, "@pk_", rowIndex, primaryKeys);
            }
        }
    }

    /// <summary>
    /// For Synchronize, this also records each row's key values in the context's key table and,
    /// when subset columns exist, their values in the subset table; other merges only fill
    /// parameters.
    /// </summary>
    public void AssignMergeParameterValues(BulkContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;
        List<ColumnMapping2> insertColumns = GetInsertColumns(context);
        List<ColumnMapping2> updateColumns = GetUpdateColumns(context);
        List<ColumnMapping2> primaryKeys = operation.Context.PrimaryKeys;
        bool hasSubsetColumns = context.Operation.Context.SubsetColumns.Count > 0;
        DataTable subsetTable = null;

        if (hasSubsetColumns)
        {
            // The subset and key tables must already have columns with the names written below, or
            // the DataRow indexer throws.
            subsetTable = (DataTable)context.SubsetTable;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            var keyTable = (DataTable)context.SynchronizeKeyTable;

            for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
            {
                DataRow keyRow = keyTable.NewRow();
                keyTable.Rows.Add(keyRow);

                context.Reader.MoveNext();

                AssignColumnValues(context, command, "@i_", rowIndex, insertColumns);
                AssignColumnValues(context, command, "@u_", rowIndex, updateColumns);

                // Keys are assigned here instead of through AssignColumnValues so that each value
                // is read once and also copied into the key row under its destination name.
                for (int columnIndex = 0; columnIndex < primaryKeys.Count; columnIndex++)
                {
                    ColumnMapping2 column = primaryKeys[columnIndex];
                    string name = GetParameterName(context, "@pk_", rowIndex, columnIndex);
                    object value = context.Reader.GetValue(column.Accessor);
                    // A null reader value is sent as DBNull.Value, the value ADO.NET uses for SQL
                    // NULL.
                    command.Parameters[name].Value = value ?? DBNull.Value;

                    if (operation.Context.PrimaryKeys.Contains(column))
                    {
                        keyRow[column.DestinationName] = value;
                    }
                }

                if (hasSubsetColumns)
                {
                    DataRow subsetRow = subsetTable.NewRow();
                    subsetTable.Rows.Add(subsetRow);

                    foreach (ColumnMapping2 column in context.Operation.Context.SubsetColumns)
                    {
                        object value = context.Reader.GetValue(column.Accessor);
                        // Subset columns are keyed by SubsetPrefix plus the column name, not by
                        // the destination name.
                        subsetRow[BulkSubsetOperationBase.SubsetPrefix + column.Name] = value;
                    }
                }

                AssignIndexValue(context, command, rowIndex);
            }

            return;
        }

        // Non-synchronize merges fill the same three parameter groups and the index; parameters
        // are found by name, so the order of these calls does not matter.
        for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
        {
            context.Reader.MoveNext();

            AssignColumnValues(context, command, "@i_", rowIndex, insertColumns);
            AssignColumnValues(context, command, "@u_", rowIndex, updateColumns);
            AssignColumnValues(context, command, "@pk_", rowIndex, primaryKeys);
            AssignIndexValue(context, command, rowIndex);
        }
    }

    public void AssignUpdateParameterValues(BulkContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;
        List<ColumnMapping2> updateColumns = GetUpdateColumns(context);
        List<ColumnMapping2> primaryKeys = operation.Context.PrimaryKeys;

        for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
        {
            context.Reader.MoveNext();

            // Skipped for soft delete because BuildUpdateCommand created no value parameters in
            // that case, so a lookup by name would not find them.
            if (!operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                AssignColumnValues(context, command, "@", rowIndex, updateColumns);
            }
            AssignColumnValues(context, command, "@pk_", rowIndex, primaryKeys);
            AssignIndexValue(context, command, rowIndex);
        }
    }

    /// <summary>
    /// Comma-separated destination names in the same filtered order as GetInsertColumns; because
    /// the cache is tested for emptiness, an empty result is rebuilt on every call.
    /// </summary>
    public string InsertColumnNames(BulkContext context)
    {
        if (string.IsNullOrEmpty(InsertColumnNamesCache))
        {
            if (UsesAllInsertColumns(context.Operation))
            {
                InsertColumnNamesCache = string.Join(", ", context.Operation.Context.ColumnMappingsWithIdentity.Where(x => IsInsertColumn(context, x)).Select(x => x.DestinationName));
            }
            else
            {
                InsertColumnNamesCache = string.Join(", ", context.Operation.Context.ColumnMappings.Where(x => IsInsertColumn(context, x)).Select(x => x.DestinationName));
            }
        }

        return InsertColumnNamesCache;
    }

    /// <summary>
    /// Lists each mapping's FormulaInsert when present, otherwise its staging name; unlike
    /// InsertColumnNames, it applies no IsInsertColumn filter.
    /// </summary>
    public string InsertStagingNames(BulkContext context)
    {
        if (string.IsNullOrEmpty(InsertStagingNamesCache))
        {
            List<ColumnMapping2> columns = UsesAllInsertColumns(context.Operation)
                ? context.Operation.Context.ColumnMappingsWithIdentity
                : context.Operation.Context.ColumnMappings;

            InsertStagingNamesCache = string.Join(", ", columns.Select(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsert) ? x.Mapping.FormulaInsert : x.StagingName));
        }

        return InsertStagingNamesCache;
    }

    /// <summary>
    /// Example: pre-output columns A and B give "A AS sa, B AS sb", using each column's staging
    /// name as the alias; no columns gives "1", so the SELECT list is never empty.
    /// </summary>
    public string OutputColumnNames(BulkContext context)
    {
        if (string.IsNullOrEmpty(OutputColumnNamesCache))
        {
            OutputColumnNamesCache = string.Join(", ", context.Operation.Context.PreOutputColumns.Select(x => x.DestinationName + " AS " + x.StagingName));

            if (string.IsNullOrEmpty(OutputColumnNamesCache))
            {
                OutputColumnNamesCache = "1";
            }
        }

        return OutputColumnNamesCache;
    }

    /// <summary>
    /// For a plain insert whose only post-output column is an identity, this returns just the
    /// staging name, which LastInsertIdOutputSql uses as the alias of last_insert_rowid();
    /// otherwise it returns the aliased list, or 1 when that list is empty.
    /// </summary>
    public string PostOutputColumns(BulkContext context)
    {
        bool isSingleIdentity = context.Operation.Context.PostOutputColumns.Count == 1 && context.Operation.Context.PostOutputColumns[0].Column.IsIdentity;

        if (context.Operation.ActionType == BulkOperationActionType.Insert & isSingleIdentity && !context.Operation.IsSynchronized)
        {
            return context.Operation.Context.PostOutputColumns[0].StagingName;
        }

        PostOutputCache = string.Join(", ", context.Operation.Context.PostOutputColumns.Select(x => x.DestinationName + " AS " + x.StagingName));

        if (string.IsNullOrEmpty(PostOutputCache))
        {
            PostOutputCache = "1";
        }

        return PostOutputCache;
    }

    /// <summary>
    /// Builds the key condition between the DestinationTable and StagingTable aliases for the
    /// current action, caching a separate string per action. Each action except Synchronize appends
    /// its AND formula in parentheses, and an action not handled below throws.
    /// </summary>
    public string PrimaryKeyJoin(BulkContext context)
    {
        BulkOperation operation = context.Operation;
        // Example: two key columns with DisablePrimaryKeyNullCheck false give useNullCheck true; a
        // single key column always gives false.
        bool useNullCheck = !operation.DisablePrimaryKeyNullCheck && operation.Context.PrimaryKeys.Count > 1;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(PrimaryKeyInsertJoinCache))
            {
                if (useNullCheck)
                {
                    PrimaryKeyInsertJoinCache = string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => PrimaryKeyJoinCondition(context, x)));
                }
                else
                {
                    // Insert without the null check uses no per-column formula and compares the
                    // destination and staging names directly.
                    PrimaryKeyInsertJoinCache = string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
                }

                if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
                {
                    PrimaryKeyInsertJoinCache = PrimaryKeyInsertJoinCache + " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return PrimaryKeyInsertJoinCache;
        }

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(PrimaryKeyUpdateJoinCache))
            {
                // Update always goes through PrimaryKeyJoinCondition, whatever the key count, so
                // nullable keys always get the NULL-matching form.
                PrimaryKeyUpdateJoinCache = string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => PrimaryKeyJoinCondition(context, x)));

                if (!string.IsNullOrEmpty(operation.UpdatePrimaryKeyAndFormula))
                {
                    PrimaryKeyUpdateJoinCache = PrimaryKeyUpdateJoinCache + " AND ( " + operation.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return PrimaryKeyUpdateJoinCache;
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(PrimaryKeyDeleteJoinCache))
            {
                if (useNullCheck)
                {
                    PrimaryKeyDeleteJoinCache = string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => PrimaryKeyJoinCondition(context, x)));
                }
                else
                {
                    // Without the null check, a column's FormulaDelete, when set, replaces the
                    // StagingTable side of the comparison.
                    PrimaryKeyDeleteJoinCache = string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => FormulaJoinCondition(x, x.Mapping != null ? x.Mapping.FormulaDelete : null)));
                }

                if (!string.IsNullOrEmpty(operation.DeletePrimaryKeyAndFormula))
                {
                    PrimaryKeyDeleteJoinCache = PrimaryKeyDeleteJoinCache + " AND ( " + operation.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return PrimaryKeyDeleteJoinCache;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(PrimaryKeyMergeJoinCache))
            {
                if (useNullCheck)
                {
                    PrimaryKeyMergeJoinCache = string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => PrimaryKeyJoinCondition(context, x)));
                }
                else
                {
                    PrimaryKeyMergeJoinCache = string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => FormulaJoinCondition(x, x.Mapping != null ? x.Mapping.FormulaMerge : null)));
                }

                if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
                {
                    PrimaryKeyMergeJoinCache = PrimaryKeyMergeJoinCache + " AND ( " + operation.MergePrimaryKeyAndFormula + " )";
                }
            }

            return PrimaryKeyMergeJoinCache;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(PrimaryKeySyncJoinCache))
            {
                if (useNullCheck)
                {
                    PrimaryKeySyncJoinCache = string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => PrimaryKeyJoinCondition(context, x)));
                }
                else
                {
                    PrimaryKeySyncJoinCache = string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => FormulaJoinCondition(x, x.Mapping != null ? x.Mapping.FormulaSynchronize : null)));
                }
            }

            return PrimaryKeySyncJoinCache;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// A per-action key formula replaces the staging side. Otherwise a nullable column gets an
    /// equality that also matches when both sides are NULL, and a non-nullable one gets a plain
    /// equality. Insert has no case in the switch, so it never uses a formula here.
    /// </summary>
    public string PrimaryKeyJoinCondition(BulkContext context, ColumnMapping2 column)
    {
        string formula = "";

        if (column.Mapping != null)
        {
            switch (context.Operation.ActionType)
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

        if (!string.IsNullOrEmpty(formula))
        {
            return string.Concat("DestinationTable.", column.DestinationName, " = " + formula);
        }

        if (column.Column != null && column.Column.IsNullable)
        {
            // Example: a nullable Code column gives (DestinationTable.Code = StagingTable.x OR
            // (DestinationTable.Code IS NULL AND StagingTable.x IS NULL)), where x is its staging
            // name, because NULL = NULL is not true in SQL.
            return "(DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName + " OR (DestinationTable." + column.DestinationName + " IS NULL AND StagingTable." + column.StagingName + " IS NULL))";
        }

        return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
    }

    /// <summary>
    /// Builds the set clause against the StagingTable alias once and caches it; as with the other
    /// caches, an empty clause is rebuilt on each call.
    /// </summary>
    public string UpdateSetNames(BulkContext context)
    {
        if (string.IsNullOrEmpty(UpdateSetClauseCache))
        {
            UpdateSetClauseCache = string.Join(", ", GetUpdateColumns(context).Select(UpdateSetClause));
        }

        return UpdateSetClauseCache;
    }

    /// <summary>
    /// FormulaUpdate is checked first here, so it takes precedence over UpdateIfNotNull, whereas
    /// BuildUpdateCommand checks UpdateIfNotNull first. The UpdateIfNotNull form keeps the
    /// destination value when the staging value is null.
    /// </summary>
    private static string UpdateSetClause(ColumnMapping2 column)
    {
        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
        {
            return column.DestinationName + " = " + column.Mapping.FormulaUpdate;
        }

        if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
        {
            return column.DestinationName + " = ISNULL(StagingTable." + column.StagingName + ", DestinationTable." + column.DestinationName + ")";
        }

        return column.DestinationName + " = StagingTable." + column.StagingName;
    }

    /// <summary>
    /// Same as PrimaryKeyJoinCondition without the nullable branch: a non-empty formula is compared
    /// with the destination column, otherwise the staging column is.
    /// </summary>
    private static string FormulaJoinCondition(ColumnMapping2 column, string formula)
    {
        if (!string.IsNullOrEmpty(formula))
        {
            return string.Concat("DestinationTable.", column.DestinationName, " = " + formula);
        }

        return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
    }

    /// <summary>
    /// True only for Merge with IsCached, Synchronize with IsCompiled, or Insert with IsTraced; in
    /// those cases the identity-inclusive mapping list supplies the insert columns and names.
    /// </summary>
    private static bool UsesAllInsertColumns(BulkOperation operation)
    {
        return (operation.ActionType == BulkOperationActionType.Merge && operation.IsCached)
               || (operation.ActionType == BulkOperationActionType.Synchronize && operation.IsCompiled)
               || (operation.ActionType == BulkOperationActionType.Insert && operation.IsTraced);
    }

    /// <summary>
    /// Each action checks its own ignore flags on the column and on its mapping; Update, Delete and
    /// any other action keep every column.
    /// </summary>
    private static bool IsInsertColumn(BulkContext context, ColumnMapping2 column)
    {
        BulkOperationActionType actionType = context.Operation.ActionType;

        if (actionType == BulkOperationActionType.Insert)
        {
            if (column.IsIgnoredOnInsert || (column.Mapping != null && column.Mapping.IgnoreOnInsert))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Merge)
        {
            if (column.IsIgnoredOnMergeInsert || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Synchronize)
        {
            if (column.IsIgnoredOnSynchronizeInsert)
            {
                return false;
            }

            return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
        }

        return true;
    }

    /// <summary>
    /// Mirrors IsInsertColumn with the update-side flags; Insert, Delete and any other action keep
    /// every column.
    /// </summary>
    private static bool IsUpdateColumn(BulkContext context, ColumnMapping2 column)
    {
        BulkOperationActionType actionType = context.Operation.ActionType;

        if (actionType == BulkOperationActionType.Update)
        {
            if (column.IsIgnoredOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnUpdate))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Merge)
        {
            if (column.IsIgnoredOnMergeUpdate || (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Synchronize)
        {
            if (column.IsIgnoredOnSynchronizeUpdate)
            {
                return false;
            }

            return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate;
        }

        return true;
    }

    /// <summary>
    /// Joins the prefix, ConnectionStringName, row part, column index and CommandParameterSuffix
    /// with no separators. Example: StartIndex 100, row 102 and column 1 give the row part "2_", or
    /// "102_" when SkipCache is set, followed by 1 and the suffix. Build and Assign must see the
    /// same SkipCache value, or their names differ.
    /// </summary>
    private static string GetParameterName(BulkContext context, string prefix, int rowIndex, int columnIndex)
    {
        string rowPart = context.Operation.SkipCache
            ? rowIndex.ToString() + "_"
            : (rowIndex - context.StartIndex).ToString() + "_";

        return string.Concat(new object[] { prefix, context.Operation.ConnectionStringName, rowPart, columnIndex, context.Operation.CommandParameterSuffix });
    }

    /// <summary>
    /// Casts the column's DbType value to DbType and sets Size only when it is non-zero, leaving
    /// the provider default otherwise; the Assign methods set the value later.
    /// </summary>
    private static DbParameter AddParameter(DbCommand command, string name, ColumnMapping2 column)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.DbType = (DbType)column.Column.DbType;

        if (column.Column.Size != 0)
        {
            parameter.Size = column.Column.Size;
        }

        command.Parameters.Add(parameter);
        return parameter;
    }

    private static string AddPrimaryKeyParameters(BulkContext context, DbCommand command, int rowIndex, string andFormula)
    {
        List<ColumnMapping2> primaryKeys = context.Operation.Context.PrimaryKeys;
        var conditions = new List<string>();

        for (int columnIndex = 0; columnIndex < primaryKeys.Count; columnIndex++)
        {
            ColumnMapping2 column = primaryKeys[columnIndex];
            string name = GetParameterName(context, "@pk_", rowIndex, columnIndex);
            AddParameter(command, name, column);

            // Example: with keys A and B, where only B is nullable, A gets "A = p" and B gets "(B
            // = q OR (B IS NULL AND q IS NULL))".
            if (!context.Operation.DisablePrimaryKeyNullCheck && context.Operation.Context.PrimaryKeys.Count > 1 && column.Column.IsNullable)
            {
                conditions.Add("(" + column.DestinationName + " = " + name + " OR (" + column.DestinationName + " IS NULL AND " + name + " IS NULL))");
            }
            else
            {
                conditions.Add(column.DestinationName + " = " + name);
            }
        }

        string join = string.Join(" AND ", conditions);

        if (!string.IsNullOrEmpty(andFormula))
        {
            join = join + " AND ( " + andFormula + " )";
        }

        return join;
    }

    /// <summary>
    /// Always named by the offset from StartIndex, regardless of SkipCache, so AssignIndexValue can
    /// rebuild the same name from the same two numbers.
    /// </summary>
    private static string AddIndexParameter(BulkContext context, DbCommand command, int rowIndex)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = "@ZZZ_Index_" + (rowIndex - context.StartIndex).ToString();
        parameter.DbType = DbType.Int32;
        command.Parameters.Add(parameter);

        return parameter.ParameterName;
    }

    private static void AssignColumnValues(BulkContext context, DbCommand command, string prefix, int rowIndex, List<ColumnMapping2> columns)
    {
        for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            string name = GetParameterName(context, prefix, rowIndex, columnIndex);
            object value = context.Reader.GetValue(columns[columnIndex].Accessor);
            command.Parameters[name].Value = value ?? DBNull.Value;
        }
    }

    private static void AssignIndexValue(BulkContext context, DbCommand command, int rowIndex)
    {
        command.Parameters["@ZZZ_Index_" + (rowIndex - context.StartIndex).ToString()].Value = rowIndex;
    }
}
