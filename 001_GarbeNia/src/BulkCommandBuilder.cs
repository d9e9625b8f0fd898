/*
 * Builds multi-statement SQLite command text and its parameters for bulk delete, insert, merge or
 * synchronize, and update, then fills those parameters from the batch's rows. Each Build method
 * fills its SQL template once from the operation's settings and keeps it in a field. It then adds
 * named parameters for every row index from batch.RowCount through batch.BatchNumber and appends
 * one filled copy of the template per row to a single CommandText. The matching Bind method must
 * then run on the same command and batch. It calls Destination.MoveNext once per row and sets each
 * value by looking up the same parameter name, which both sides build with GetParameterName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;

/// <summary>
/// Instance state is the cached templates and column lists. A builder fills them from the first
/// batch it sees and reuses them for every later batch, so one builder should serve a single
/// operation.
/// </summary>
internal class BulkCommandBuilder
{
    #region Const

    /// <summary>
    /// Placeholders of the form @(Model.X) are filled by plain string.Replace, which replaces every
    /// occurrence. PrimaryKeyStagingJoin, for example, can appear in several statements of one
    /// template and gets the same key condition in each.
    /// </summary>
    internal const string SelectDeletedOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string SelectInsertedOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// last_insert_rowid() is SQLite's rowid of the most recent successful insert on the
    /// connection. This variant reads back a single identity value without querying the table.
    /// </summary>
    internal const string SelectIdentityOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";
    internal const string SelectInsertedRowOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
    /// <summary>
    /// changes() counts the rows changed by the latest statement. The OR branch therefore picks up
    /// a row that the preceding INSERT just created, and the key match picks up a row that already
    /// existed.
    /// </summary>
    internal const string SelectMergedOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoinMerge)) OR (changes() = 1 AND ROWID = last_insert_rowid());";
    internal const string SelectStagingOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR (changes() = 1 AND ROWID = last_insert_rowid());";
    internal const string InsertValuesSql = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) VALUES ( @(Model.InsertStagingNames) );";
    /// <summary>
    /// The NOT EXISTS guard turns the insert into a no-op when a row with the same key already
    /// exists. Its key condition comes from the PrimaryKeyStagingJoinMerge placeholder.
    /// </summary>
    internal const string InsertSelectWhereNotExistsSql = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoinMerge));";
    internal const string InsertDefaultValuesSql = "INSERT INTO @(Model.DestinationTableName) DEFAULT VALUES;";
    internal const string UpdateSetSql = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string DeleteSql = "DELETE FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// The UPDATE carries the concurrency condition, but the NOT EXISTS check uses only the key. A
    /// row that matches by key but fails the concurrency condition is therefore neither updated nor
    /// inserted.
    /// </summary>
    internal const string UpdateThenInsertSql = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ConcurrencyCondition);\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";
    internal const string InsertWhereNotExistsScript = "\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";
    internal const string UpdateConcurrencySql = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ConcurrencyCondition);\r\n";

    #endregion

    #region Properties

    /// <summary>
    /// The four templates start empty and are filled on the first Build call. An empty value is
    /// what triggers a rebuild.
    /// </summary>
    public string DeleteTemplate;
    public string InsertTemplate;
    public string MergeTemplate;
    public string UpdateTemplate;
    /// <summary>
    /// InsertColumnNames and SelectColumnNames are cached the same way: computed once when empty,
    /// then returned as is.
    /// </summary>
    public string InsertColumnNames;
    public string SelectColumnNames;
    public string PreOutputColumns;
    public string PostOutputColumns;
    public string SpareSqlCache1;
    public string SpareSqlCache2;
    public string SpareSqlCache3;
    public string SpareSqlCache4;
    public string SpareSqlCache5;
    public string SpareSqlCache6;
    public string SpareSqlCache7;
    public string SpareSqlCache8;
    public string SpareSqlCache9;
    public string SpareSqlCache10;
    public string UpdateAssignments;

    #endregion

    #region Columns

    /// <summary>
    /// Column lists are recomputed on every call. Only the string forms built from them are cached.
    /// </summary>
    public List<ColumnMapping2> GetInsertColumns(BulkBatch batch)
    {
        return GetSourceColumns(batch).Where(x => IncludeInInsert(batch, x)).ToList();
    }

    public List<ColumnMapping2> GetUpdateColumns(BulkBatch batch)
    {
        return batch.Operation.Context.UpdateColumns.Where(x => IncludeInUpdate(batch, x)).ToList();
    }

    /// <summary>
    /// Identity columns are included only when the current action type's own KeepIdentity flag is
    /// set. Any other action type always gets the list without identity.
    /// </summary>
    private static List<ColumnMapping2> GetSourceColumns(BulkBatch batch)
    {
        var operation = batch.Operation;

        var useAllColumns = (operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity)
            || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity)
            || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity);

        return useAllColumns ? operation.Context.InsertColumnsWithIdentity : operation.Context.InsertColumns;
    }

    /// <summary>
    /// A column is dropped when either its own ignore flag or its mapping's flag is set for the
    /// current action. Action types other than Insert, Merge and Synchronize keep every column.
    /// </summary>
    private static bool IncludeInInsert(BulkBatch batch, ColumnMapping2 column)
    {
        var actionType = batch.Operation.ActionType;

        if (actionType == BulkOperationActionType.Insert)
        {
            if (column.IgnoreOnInsert || (column.Mapping != null && column.Mapping.IgnoreOnInsert))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Merge)
        {
            if (column.IgnoreOnMergeInsert || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Synchronize)
        {
            return !column.IgnoreOnSynchronizeInsert && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert);
        }

        return true;
    }

    /// <summary>
    /// Mirrors IncludeInInsert with the update ignore flags. The columns come from
    /// Context.UpdateColumns rather than from the insert lists.
    /// </summary>
    private static bool IncludeInUpdate(BulkBatch batch, ColumnMapping2 column)
    {
        var actionType = batch.Operation.ActionType;

        if (actionType == BulkOperationActionType.Update)
        {
            if (column.IgnoreOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnUpdate))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Merge)
        {
            if (column.IgnoreOnMergeUpdate || (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Synchronize)
        {
            return !column.IgnoreOnSynchronizeUpdate && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate);
        }

        return true;
    }

    #endregion

    #region Command - Build

    /// <summary>
    /// The template has no per-row values. The per-row key condition and index parameter name are
    /// filled in inside the loop.
    /// </summary>
    public void BuildDeleteCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(DeleteTemplate))
        {
            var operation = batch.Operation;
            var useAudit = operation.ForceOutput;
            var hasOutput = operation.Context.OutputColumns.Count > 0;

            // When rows are read back (audit, rows affected), the pre-delete SELECT is placed before
            // the DELETE so the row's values can still be read.
            var sql = useAudit ? SelectDeletedOutputSql + DeleteSql : DeleteSql;
            // Only the table name and output columns are fixed per operation, so only they are put
            // into the cached template.
            sql = sql.Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName);

            if (useAudit)
            {
                sql = sql.Replace("@(Model.PreOutput)", GetPreOutputColumns(batch));
            }
            else if (hasOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }

            DeleteTemplate = sql;
        }

        var sb = new StringBuilder();

        // The bounds are inclusive. RowCount 10 and BatchNumber 12 give three statements for
        // indexes 10, 11 and 12, with index parameters @ZZZ_Index_0 to @ZZZ_Index_2.
        for (int batchIndex = batch.RowCount; batchIndex <= batch.BatchNumber; batchIndex++)
        {
            // This creates the @pk_ parameters without values. BindKeyParameters later sets them
            // under the same names.
            var condition = AddPrimaryKeyParameters(batch, command, batchIndex, batch.Operation.DeletePrimaryKeyAndFormula);
            var indexParameter = AddIndexParameter(command, batch, batchIndex);

            // AppendLine keeps each row's statements separate, and they all run as one command.
            sb.AppendLine(DeleteTemplate
                .Replace("@(Model.PrimaryKeyStagingJoin)", condition)
                .Replace("@(Model.ZZZ_Index)", indexParameter.ParameterName));
        }

        command.CommandText = sb.ToString();
    }

    /// <summary>
    /// The insert columns are computed before the template check because the per-row loop needs
    /// them even when the template is already cached.
    /// </summary>
    public void BuildInsertCommand(BulkBatch batch, DbCommand command)
    {
        var columns = GetInsertColumns(batch);

        if (string.IsNullOrEmpty(InsertTemplate))
        {
            var operation = batch.Operation;
            var useAudit = operation.ForceOutput;
            var hasOutput = operation.Context.OutputColumns.Count > 0;
            var hasColumns = columns != null && columns.Count > 0;

            // With no insertable columns and no InsertIfNotExists, the statement falls back to
            // DEFAULT VALUES.
            var insertSql = operation.InsertIfNotExists ? InsertSelectWhereNotExistsSql : (hasColumns ? InsertValuesSql : InsertDefaultValuesSql);
            // A lone identity column in the inserted output lets the statement read the value
            // straight from last_insert_rowid(). GetPostOutputColumns then supplies only the
            // quoted alias, for example last_insert_rowid() AS "Id_zzzinserted".
            var isSingleIdentity = operation.Context.OutputInsertedColumns.Count == 1 && operation.Context.OutputInsertedColumns[0].Column.IsIdentity;

            string sql;
            if (useAudit || hasOutput)
            {
                // InsertIfNotExists may insert nothing. The merged output select also finds an
                // already existing row through its key.
                if (operation.InsertIfNotExists)
                {
                    sql = insertSql + SelectMergedOutputSql;
                }
                else
                {
                    // Without a single identity column, the whole inserted row is read back
                    // through its ROWID.
                    sql = insertSql + (isSingleIdentity ? SelectIdentityOutputSql : SelectInsertedRowOutputSql);
                }
            }
            else
            {
                sql = insertSql;
            }

            // The column list is cached in InsertColumnNames, so every batch uses the same column
            // order as the per-row parameters.
            sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnList(batch)).Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName);

            if (useAudit)
            {
                sql = sql.Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }
            else if (hasOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }

            InsertTemplate = sql;
        }

        var sb = new StringBuilder();

        for (int batchIndex = batch.RowCount; batchIndex <= batch.BatchNumber; batchIndex++)
        {
            var values = new List<string>();
            var keyCondition = "";

            for (int index = 0; index < columns.Count; index++)
            {
                // The column position becomes the last part of the name. With empty command prefix
                // and suffix and relative indexes, row 0 column 2 gets @0_2.
                var parameterName = GetParameterName(batch, "@", batchIndex, index);
                AddParameter(command, parameterName, columns[index]);
                values.Add(parameterName);
            }

            // Key parameters are only created when the template holds the NOT EXISTS key check.
            // Otherwise the placeholder is replaced with an empty string.
            if (batch.Operation.InsertIfNotExists)
            {
                keyCondition = AddPrimaryKeyParameters(batch, command, batchIndex, batch.Operation.InsertPrimaryKeyAndFormula);
            }

            var indexParameter = AddIndexParameter(command, batch, batchIndex);
            var insertValues = string.Join(", ", values);

            // The values list holds parameter names in the same order as the cached column list,
            // so VALUES position n matches column n.
            sb.AppendLine(InsertTemplate
                .Replace("@(Model.InsertStagingNames)", insertValues)
                .Replace("@(Model.PrimaryKeyStagingJoinMerge)", keyCondition)
                .Replace("@(Model.ZZZ_Index)", indexParameter.ParameterName));
        }

        command.CommandText = sb.ToString();
    }

    public void BuildMergeCommand(BulkBatch batch, DbCommand command)
    {
        var insertColumns = GetInsertColumns(batch);
        var updateColumns = GetUpdateColumns(batch);

        if (string.IsNullOrEmpty(MergeTemplate))
        {
            var operation = batch.Operation;
            var useAudit = operation.ForceOutput;
            var hasOutput = operation.Context.OutputColumns.Count > 0;

            // The check runs only while the template is being built, which is on the first call
            // for this builder.
            if (insertColumns.Count == 0 && updateColumns.Count == 0)
            {
                throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
            }

            string mergeSql;
            if (insertColumns.Count != 0)
            {
                // Insert and update columns give update-then-insert. Insert only gives a guarded
                // insert, and update only gives a conditional update.
                mergeSql = updateColumns.Count != 0 ? UpdateThenInsertSql : InsertWhereNotExistsScript;
            }
            else
            {
                mergeSql = UpdateConcurrencySql;
            }

            // When auditing, the pre-change select comes first so old values are read before the
            // UPDATE. The staging output select comes last so it reads the final values.
            var sql = useAudit
                ? SelectDeletedOutputSql + mergeSql + SelectStagingOutputSql
                : (hasOutput ? mergeSql + SelectStagingOutputSql : mergeSql);

            if (useAudit)
            {
                sql = sql.Replace("@(Model.PreOutput)", GetPreOutputColumns(batch)).Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }
            else if (hasOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }

            sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnList(batch)).Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName);

            MergeTemplate = sql;
        }

        var sb = new StringBuilder();

        for (int batchIndex = batch.RowCount; batchIndex <= batch.BatchNumber; batchIndex++)
        {
            // This stays empty for Synchronize or when no match columns are set, so the UPDATE
            // falls back to the key condition alone.
            var concurrencyCondition = "";

            var insertValueList = new List<string>();

            for (int index = 0; index < insertColumns.Count; index++)
            {
                // The @i_, @u_, @pk_, @mer_ and @mno_ prefixes keep names unique when the same
                // column shows up in several lists for one row.
                var parameterName = GetParameterName(batch, "@i_", batchIndex, index);
                AddParameter(command, parameterName, insertColumns[index]);
                insertValueList.Add(parameterName);
            }

            var insertValues = string.Join(", ", insertValueList);

            var updateSetList = new List<string>();

            for (int index = 0; index < updateColumns.Count; index++)
            {
                var column = updateColumns[index];
                var parameterName = GetParameterName(batch, "@u_", batchIndex, index);
                AddParameter(command, parameterName, column);

                // FormulaBuilder.Format gets the escaped column name and this row's parameter name
                // to build the assigned expression.
                if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
                {
                    var formula = FormulaBuilder.Format(column.Mapping.FormulaUpdate, column.EscapedName, parameterName);
                    updateSetList.Add(column.EscapedName + " = " + formula);
                }
                else
                {
                    updateSetList.Add(column.EscapedName + " = " + parameterName);
                }
            }

            var updateSet = string.Join(", ", updateSetList);

            // The key condition goes into the UPDATE, the NOT EXISTS check and the output select
            // alike, because Replace fills every occurrence.
            var keyCondition = AddPrimaryKeyParameters(batch, command, batchIndex, batch.Operation.MergePrimaryKeyAndFormula);

            // The AND columns must all be null-safe equal to the incoming values for the UPDATE to
            // apply.
            if (batch.Operation.ActionType == BulkOperationActionType.Merge && batch.Operation.Context.MergeMatchedAndColumns.Count > 0)
            {
                var matchedColumns = batch.Operation.Context.MergeMatchedAndColumns;
                var matchedConditions = new List<string>();

                for (int index = 0; index < matchedColumns.Count; index++)
                {
                    var column = matchedColumns[index];
                    var parameterName = GetParameterName(batch, "@mer_", batchIndex, index);
                    AddParameter(command, parameterName, column);
                    matchedConditions.Add(NullSafeSqlFilters.NullSafeEquals(column, parameterName));
                }

                // With both lists set, the result looks like " AND (a AND b) AND (c OR d)", which
                // is appended after the key condition.
                concurrencyCondition = concurrencyCondition + " AND (" + string.Join(" AND ", matchedConditions) + ")";
            }

            // The OR columns let the UPDATE apply when any one of them null-safely differs from
            // the incoming value.
            if (batch.Operation.ActionType == BulkOperationActionType.Merge && batch.Operation.Context.MergeMatchedOrColumns.Count > 0)
            {
                var matchedNotColumns = batch.Operation.Context.MergeMatchedOrColumns;
                var matchedNotConditions = new List<string>();

                for (int index = 0; index < matchedNotColumns.Count; index++)
                {
                    var column = matchedNotColumns[index];
                    var parameterName = GetParameterName(batch, "@mno_", batchIndex, index);
                    AddParameter(command, parameterName, column);
                    matchedNotConditions.Add(NullSafeSqlFilters.NullSafeNotEquals(column, parameterName));
                }

                concurrencyCondition = concurrencyCondition + " AND (" + string.Join(" OR ", matchedNotConditions) + ")";
            }

            var indexParameter = AddIndexParameter(command, batch, batchIndex);

            sb.AppendLine(MergeTemplate
                .Replace("@(Model.InsertStagingNames)", insertValues)
                .Replace("@(Model.UpdateSetStagingNames)", updateSet)
                .Replace("@(Model.PrimaryKeyStagingJoin)", keyCondition)
                .Replace("@(Model.ConcurrencyCondition)", concurrencyCondition)
                .Replace("@(Model.ZZZ_Index)", indexParameter.ParameterName));
        }

        command.CommandText = sb.ToString();
    }

    /// <summary>
    /// The update template is cached like the others. The SET list is rebuilt per row, because the
    /// per-row parameter names appear inside it.
    /// </summary>
    public void BuildUpdateCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(UpdateTemplate))
        {
            var operation = batch.Operation;
            var useAudit = operation.ForceOutput;
            var hasOutput = operation.Context.OutputColumns.Count > 0;

            // When auditing, the before-select, UPDATE and after-select read the same row by key.
            // The two selects return its values before and after the change.
            var sql = useAudit
                ? SelectDeletedOutputSql + UpdateSetSql + SelectInsertedOutputSql
                : (hasOutput ? UpdateSetSql + SelectInsertedOutputSql : UpdateSetSql);

            sql = sql.Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName);

            if (useAudit)
            {
                sql = sql.Replace("@(Model.PreOutput)", GetPreOutputColumns(batch)).Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }
            else if (hasOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }

            UpdateTemplate = sql;
        }

        var sb = new StringBuilder();

        for (int batchIndex = batch.RowCount; batchIndex <= batch.BatchNumber; batchIndex++)
        {
            string updateSet = null;

            // A soft delete from a synchronize uses the operation's fixed formula as the SET list
            // and adds no column parameters. BindUpdateParameters skips those columns for the same
            // reason.
            if (batch.Operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                updateSet = batch.Operation.SynchronizeSoftDeleteFormula;
            }
            else
            {
                var columns = GetUpdateColumns(batch);
                var assignments = new List<string>();

                for (int index = 0; index < columns.Count; index++)
                {
                    var column = columns[index];
                    var parameterName = GetParameterName(batch, "@", batchIndex, index);
                    AddParameter(command, parameterName, column);

                    // Unlike GetUpdateAssignment, UpdateIfNotNull is checked before FormulaUpdate
                    // here. A null parameter keeps the current value, for example "Name" = CASE
                    // WHEN @0_1 IS NULL THEN "Name" ELSE @0_1 END.
                    if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    {
                        assignments.Add(column.EscapedName + " = CASE WHEN " + parameterName + " IS NULL THEN " + column.EscapedName + " ELSE " + parameterName + " END");
                    }
                    else if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
                    {
                        var formula = FormulaBuilder.Format(column.Mapping.FormulaUpdate, column.EscapedName, parameterName);
                        assignments.Add(column.EscapedName + " = " + formula);
                    }
                    else
                    {
                        assignments.Add(column.EscapedName + " = " + parameterName);
                    }
                }

                updateSet = string.Join(", ", assignments);
            }

            // UpdatePrimaryKeyAndFormula, if set, is added to the key condition as an extra AND
            // clause.
            var keyCondition = AddPrimaryKeyParameters(batch, command, batchIndex, batch.Operation.UpdatePrimaryKeyAndFormula);
            var indexParameter = AddIndexParameter(command, batch, batchIndex);

            sb.AppendLine(UpdateTemplate
                .Replace("@(Model.UpdateSetStagingNames)", updateSet)
                .Replace("@(Model.PrimaryKeyStagingJoin)", keyCondition)
                .Replace("@(Model.ZZZ_Index)", indexParameter.ParameterName));
        }

        command.CommandText = sb.ToString();
    }

    #endregion

    #region Command - Bind

    public void BindKeyParameters(BulkBatch batch, DbCommand command)
    {
        var keyColumns = batch.Operation.Context.PrimaryKeyColumns;

        for (int batchIndex = batch.RowCount; batchIndex <= batch.BatchNumber; batchIndex++)
        {
            // MoveNext is called once per row before that row's values are read, so the bind loops
            // must cover the same rows as the Build loop.
            batch.Destination.MoveNext();

            BindValues(batch, command, "@pk_", batchIndex, keyColumns);

            SetIndexValue(batch, command, batchIndex);
        }
    }

    /// <summary>
    /// Columns are bound with the same list and prefix that BuildInsertCommand used, so the indexes
    /// in the names line up.
    /// </summary>
    public void BindInsertParameters(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        var columns = GetInsertColumns(batch);
        var keyColumns = operation.Context.PrimaryKeyColumns;

        for (int batchIndex = batch.RowCount; batchIndex <= batch.BatchNumber; batchIndex++)
        {
            batch.Destination.MoveNext();

            BindValues(batch, command, "@", batchIndex, columns);

            SetIndexValue(batch, command, batchIndex);

            // The @pk_ parameters exist only when the insert was built with InsertIfNotExists, so
            // binding them otherwise would fail the name lookup.
            if (batch.Operation.InsertIfNotExists)
            {
                BindValues(batch, command, "@pk_", batchIndex, keyColumns);
            }
        }
    }

    /// <summary>
    /// This binds the parameters of BuildMergeCommand for both Merge and Synchronize. A synchronize
    /// also copies each row's key and subset values into DataTables held on the batch.
    /// </summary>
    public void BindSynchronizeParameters(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        var insertColumns = GetInsertColumns(batch);
        var updateColumns = GetUpdateColumns(batch);
        var keyColumns = operation.Context.PrimaryKeyColumns;
        var matchedColumns = batch.Operation.Context.MergeMatchedAndColumns;
        var matchedNotColumns = batch.Operation.Context.MergeMatchedOrColumns;

        DataTable subsetTable = null;
        var hasSubset = batch.Operation.Context.SubsetColumns.Count > 0;

        // batch.Marker must hold a DataTable with one column per subset column, named SubsetPrefix
        // plus the column name.
        if (hasSubset)
        {
            subsetTable = (DataTable)batch.Marker;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            // batch.CachedKey must hold a DataTable with one column for each key column's
            // EscapedName. It collects one row per processed source row.
            var keyTable = (DataTable)batch.CachedKey;

            for (int batchIndex = batch.RowCount; batchIndex <= batch.BatchNumber; batchIndex++)
            {
                // The row is added to the table before it is filled. DataRow's string indexer
                // needs the column to exist in that table.
                var keyRow = keyTable.NewRow();
                keyTable.Rows.Add(keyRow);

                batch.Destination.MoveNext();

                BindValues(batch, command, "@i_", batchIndex, insertColumns);
                BindValues(batch, command, "@u_", batchIndex, updateColumns);

                // Key values are set here instead of through BindValues so each value is read only
                // once and also stored into keyRow.
                for (int index = 0; index < keyColumns.Count; index++)
                {
                    var column = keyColumns[index];
                    var value = batch.Destination.GetValue(column.Binding);

                    SetParameterValue(command, GetParameterName(batch, "@pk_", batchIndex, index), value);

                    if (operation.Context.PrimaryKeyColumns.Contains(column))
                    {
                        keyRow[column.EscapedName] = value;
                    }
                }

                if (hasSubset)
                {
                    var subsetRow = subsetTable.NewRow();
                    subsetTable.Rows.Add(subsetRow);

                    foreach (var column in batch.Operation.Context.SubsetColumns)
                    {
                        var value = batch.Destination.GetValue(column.Binding);
                        subsetRow[BulkOperationBase.SubsetPrefix + column.Name] = value;
                    }
                }

                SetIndexValue(batch, command, batchIndex);
            }

            return;
        }

        // The non-synchronize path binds the merge match parameters whether or not those lists are
        // empty. Empty lists simply bind nothing.
        for (int batchIndex = batch.RowCount; batchIndex <= batch.BatchNumber; batchIndex++)
        {
            batch.Destination.MoveNext();

            BindValues(batch, command, "@i_", batchIndex, insertColumns);
            BindValues(batch, command, "@u_", batchIndex, updateColumns);
            BindValues(batch, command, "@pk_", batchIndex, keyColumns);
            BindValues(batch, command, "@mer_", batchIndex, matchedColumns);
            BindValues(batch, command, "@mno_", batchIndex, matchedNotColumns);

            SetIndexValue(batch, command, batchIndex);
        }
    }

    /// <summary>
    /// Column parameters are bound only when BuildUpdateCommand created them, which is when the
    /// update is not a synchronize soft delete.
    /// </summary>
    public void BindUpdateParameters(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        var columns = GetUpdateColumns(batch);
        var keyColumns = operation.Context.PrimaryKeyColumns;

        for (int batchIndex = batch.RowCount; batchIndex <= batch.BatchNumber; batchIndex++)
        {
            batch.Destination.MoveNext();

            // A soft delete from a synchronize added no per-column parameters.
            if (!operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                BindValues(batch, command, "@", batchIndex, columns);
            }
            BindValues(batch, command, "@pk_", batchIndex, keyColumns);

            SetIndexValue(batch, command, batchIndex);
        }
    }

    #endregion

    #region Miscellaneous

    /// <summary>
    /// The joined names are cached, so later calls return the first batch's column order even if
    /// the operation changes.
    /// </summary>
    public string GetInsertColumnList(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(InsertColumnNames))
        {
            InsertColumnNames = string.Join(", ", GetInsertColumns(batch).Select(x => x.EscapedName));
        }

        return InsertColumnNames;
    }

    /// <summary>
    /// This is built from the unfiltered source columns, so ignore flags are not applied. A
    /// mapping's FormulaInsert replaces the staging name in the list.
    /// </summary>
    public string GetSelectColumnList(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(SelectColumnNames))
        {
            var columns = GetSourceColumns(batch);

            SelectColumnNames = string.Join(", ", columns.Select(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsert) ? x.Mapping.FormulaInsert : x.StagingName));
        }

        return SelectColumnNames;
    }

    /// <summary>
    /// The result is cached on the first call and reused by every later template build on this
    /// builder.
    /// </summary>
    public string GetPreOutputColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(PreOutputColumns))
        {
            // The values before the change come back as <name>_zzzdeleted, the name the result
            // reader looks for.
            PreOutputColumns = string.Join(", ", batch.Operation.Context.OutputDeletedColumns.Select(x => x.EscapedName + " AS " + x.StagingName));

            if (string.IsNullOrEmpty(PreOutputColumns))
            {
                // With no columns to output, "1" keeps the SELECT list valid.
                PreOutputColumns = "1";
            }
        }

        return PreOutputColumns;
    }

    /// <summary>
    /// Returns either a bare alias for a single identity insert or a full list of column AS alias
    /// pairs.
    /// </summary>
    public string GetPostOutputColumns(BulkBatch batch)
    {
        var columns = batch.Operation.Context.OutputInsertedColumns;
        var isSingleIdentity = columns.Count == 1 && columns[0].Column.IsIdentity;

        // The bare alias fits SelectIdentityOutputSql, which supplies the value from
        // last_insert_rowid().
        if (batch.Operation.ActionType == BulkOperationActionType.Insert && isSingleIdentity)
        {
            if (!batch.Operation.InsertIfNotExists)
            {
                return "\"" + columns[0].Name + "_zzzinserted\"";
            }
        }

        // This value is rebuilt on every call and not reused like the other cached lists. The
        // cached field only keeps the latest result.
        // The values after the change come back as <name>_zzzinserted, the name the result reader
        // looks for.
        PostOutputColumns = string.Join(", ", columns.Select(x => x.EscapedName + " AS \"" + x.Name + "_zzzinserted\""));

        if (string.IsNullOrEmpty(PostOutputColumns))
        {
            // As in GetPreOutputColumns, "1" stands in when there is nothing to select.
            PostOutputColumns = "1";
        }

        return PostOutputColumns;
    }

    /// <summary>
    /// Produces a SET list that refers to the StagingTable and DestinationTable aliases instead of
    /// parameters. The result is cached after the first call.
    /// </summary>
    public string GetUpdateAssignments(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(UpdateAssignments))
        {
            UpdateAssignments = string.Join(", ", GetUpdateColumns(batch).Select(GetUpdateAssignment));
        }

        return UpdateAssignments;
    }

    /// <summary>
    /// FormulaUpdate wins over UpdateIfNotNull here and is inserted raw, without FormulaBuilder
    /// formatting.
    /// </summary>
    private static string GetUpdateAssignment(ColumnMapping2 column)
    {
        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
        {
            return column.EscapedName + " = " + column.Mapping.FormulaUpdate;
        }

        if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
        {
            return column.EscapedName + " = ISNULL(StagingTable." + column.StagingName + ", DestinationTable." + column.EscapedName + ")";
        }

        return column.EscapedName + " = StagingTable." + column.StagingName;
    }

    private static string GetParameterName(BulkBatch batch, string prefix, int batchIndex, int index)
    {
        var operation = batch.Operation;

        return prefix + operation.CommandParameterPrefix + (operation.UseAbsoluteParameterIndex ? batchIndex : batchIndex - batch.RowCount) + "_" + index + operation.CommandParameterSuffix;
    }

    /// <summary>
    /// The parameter is added without a value. SetParameterValue assigns it later under the same
    /// name.
    /// </summary>
    private static DbParameter AddParameter(DbCommand command, string parameterName, ColumnMapping2 column)
    {
        var p = command.CreateParameter();
        p.ParameterName = parameterName;
        // A DbType read from the schema is used as is; without one (Microsoft.Data.Sqlite reports
        // none) the provider infers the type from the value.
        if (column.Column.DbType is DbType dbType)
        {
            p.DbType = dbType;
        }

        // A size of 0 or less is taken to mean not set, and the provider default then applies.
        if (column.Column.Size > 0)
        {
            p.Size = column.Column.Size;
        }

        command.Parameters.Add(p);

        return p;
    }

    /// <summary>
    /// The index parameter's name always uses the relative position, whatever
    /// UseAbsoluteParameterIndex says. SetIndexValue builds the name the same way.
    /// </summary>
    private static DbParameter AddIndexParameter(DbCommand command, BulkBatch batch, int batchIndex)
    {
        var p = command.CreateParameter();
        p.ParameterName = "@ZZZ_Index_" + (batchIndex - batch.RowCount);
        p.DbType = DbType.Int32;
        command.Parameters.Add(p);

        return p;
    }

    private static string AddPrimaryKeyParameters(BulkBatch batch, DbCommand command, int batchIndex, string andFormula)
    {
        var operation = batch.Operation;
        var keyColumns = operation.Context.PrimaryKeyColumns;
        var conditions = new List<string>();

        for (int index = 0; index < keyColumns.Count; index++)
        {
            var column = keyColumns[index];
            var parameterName = GetParameterName(batch, "@pk_", batchIndex, index);
            AddParameter(command, parameterName, column);

            // With more than one key column, null-safe comparison is used unless
            // DisablePrimaryKeyNullCheck is set. A single key column always uses plain =.
            if (!operation.DisablePrimaryKeyNullCheck && operation.Context.PrimaryKeyColumns.Count > 1)
            {
                conditions.Add(NullSafeSqlFilters.NullSafeEquals(column, parameterName));
            }
            else
            {
                conditions.Add(column.EscapedName + " = " + parameterName);
            }
        }

        var condition = string.Join(" AND ", conditions);

        // An extra formula is added as one parenthesised AND clause, for example "Id" = @pk_0_0
        // AND ( x > 0 ).
        if (!string.IsNullOrEmpty(andFormula))
        {
            condition = condition + " AND ( " + andFormula + " )";
        }

        return condition;
    }

    /// <summary>
    /// The values are read from the current Destination row, so MoveNext must already have been
    /// called for this row.
    /// </summary>
    private static void BindValues(BulkBatch batch, DbCommand command, string prefix, int batchIndex, List<ColumnMapping2> columns)
    {
        for (int index = 0; index < columns.Count; index++)
        {
            var value = batch.Destination.GetValue(columns[index].Binding);
            SetParameterValue(command, GetParameterName(batch, prefix, batchIndex, index), value);
        }
    }

    /// <summary>
    /// A null value becomes DBNull.Value, because ADO.NET providers expect DBNull for SQL NULL.
    /// </summary>
    private static void SetParameterValue(DbCommand command, string parameterName, object value)
    {
        command.Parameters[parameterName].Value = value ?? DBNull.Value;
    }

    /// <summary>
    /// The value is the row's absolute index even though the parameter name is relative. Each
    /// output row therefore carries the absolute batch index of the row it came from.
    /// </summary>
    private static void SetIndexValue(BulkBatch batch, DbCommand command, int batchIndex)
    {
        command.Parameters["@ZZZ_Index_" + (batchIndex - batch.RowCount)].Value = batchIndex;
    }

    #endregion
}
