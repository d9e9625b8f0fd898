/*
 * Builds parameterized SQL batches for bulk delete, insert, merge and update, using SQLite
 * functions such as last_insert_rowid(), changes() and ROWID to read rows back. Each Build method
 * fills a SQL template once into a cached field, then appends one statement group per source row
 * from CurrentIndex to MaxIndex, creating typed parameters whose names encode the row and column
 * position. The matching Set method walks the same rows through CurrentData.MoveNext, rebuilds the
 * same names and assigns values, so Build and Set must run for the same range with the same
 * options and column lists. When rows-affected validation or default columns are on, extra SELECTs
 * tagged with ZZZ_Index and "$action" return the changed rows so each result can be matched to its
 * source position. The Get helpers produce column lists and staging-table joins, most of them
 * cached in the public fields.
 */
using GarbeNia.Internal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;

/// <summary>
/// Keeps the SQL for one operation: each cache is filled from the first context passed in and is
/// reused afterwards, even if a later context carries other options.
/// </summary>
internal class BulkSqlBuilder
{
    #region SQL Template Constants

    #region DeleteOutputTemplate
    /// <summary>
    /// Reads the current values of the matched row before a change and labels them 'Deleted'. It is
    /// placed in front of DELETE, and in front of UPDATE or the merge statements when validation
    /// needs the old values; PreOutput comes from GetPreOutputColumns.
    /// </summary>
    internal const string DeleteOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, \'Deleted\' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    #endregion

    #region InsertOutputTemplate
    /// <summary>
    /// Reads the row again after an UPDATE, matched by the same key formula, and labels it
    /// 'Inserted'. It supplies the new values that pair with the old ones from
    /// DeleteOutputTemplate.
    /// </summary>
    internal const string InsertOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, \'Inserted\' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    #endregion

    #region InsertRowIdOutputTemplate
    /// <summary>
    /// Used only when the single input column is the identity: GetPostOutputColumns then returns
    /// the bare column name, so for a column Id this becomes "last_insert_rowid() AS Id". There is
    /// no FROM clause because the value comes straight from the connection's last insert.
    /// </summary>
    internal const string InsertRowIdOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, \'Inserted\' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";
    #endregion

    #region InsertRowIdLookupOutputTemplate
    /// <summary>
    /// Used for plain inserts when the input columns are not one identity column. It finds the row
    /// just written through its ROWID and returns every input column listed in PostOutput.
    /// </summary>
    internal const string
        InsertRowIdLookupOutputTemplate =
            "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
    #endregion

    #region MergeInsertOutputTemplate
    /// <summary>
    /// Matches either an existing row by key or the row just inserted. When NOT EXISTS skips the
    /// insert, changes() is 0, so the previous insert's rowid is not matched and the key match
    /// returns the existing row.
    /// </summary>
    internal const string
        MergeInsertOutputTemplate =
            "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoinMerge)) OR (changes() = 1 AND ROWID = last_insert_rowid());";
    #endregion

    #region InsertOutputByKeyTemplate
    /// <summary>
    /// Appended after the merge statements. The key condition returns a row that was updated or
    /// already existed; the ROWID branch adds the inserted row only when the last statement changed
    /// exactly one row.
    /// </summary>
    internal const string
        InsertOutputByKeyTemplate =
            "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR (changes() = 1 AND ROWID = last_insert_rowid());";
    #endregion

    #region InsertValuesTemplate
    internal const string
        InsertValuesTemplate =
            "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) VALUES ( @(Model.InsertStagingNames) );";
    #endregion

    #region InsertIfNotExistsMergeTemplate
    /// <summary>
    /// Uses INSERT ... SELECT rather than VALUES because only a SELECT can carry the WHERE NOT
    /// EXISTS guard. The guard uses PrimaryKeyStagingJoinMerge, which BuildInsertCommand fills with
    /// the key formula only when InsertIfNotExists is on.
    /// </summary>
    internal const string
        InsertIfNotExistsMergeTemplate =
            "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoinMerge));";
    #endregion

    #region InsertDefaultValuesTemplate
    /// <summary>
    /// Chosen when no insert column survives the filters, so the new row takes every column
    /// default.
    /// </summary>
    internal const string InsertDefaultValuesTemplate = "INSERT INTO @(Model.DestinationTableName) DEFAULT VALUES;";
    #endregion

    #region UpdateTemplate
    /// <summary>
    /// UpdateSetStagingNames and PrimaryKeyStagingJoin are replaced per row with that row's SET
    /// list and key condition.
    /// </summary>
    internal const string UpdateTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);";
    #endregion

    #region DeleteTemplate
    /// <summary>
    /// PrimaryKeyStagingJoin is replaced per row with the parameterized key condition.
    /// </summary>
    internal const string DeleteTemplate = "DELETE FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    #endregion

    #region UpdateThenInsertTemplate
    /// <summary>
    /// The UPDATE runs first, so a row that already matched is updated and the NOT EXISTS guard
    /// then skips the INSERT. A row with no match is left alone by the UPDATE and inserted.
    /// </summary>
    internal const string UpdateThenInsertTemplate = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";
    #endregion

    #region InsertIfNotExistsTemplate
    /// <summary>
    /// Merge variant used when there are insert columns but no update columns: existing rows are
    /// left untouched.
    /// </summary>
    internal const string InsertIfNotExistsTemplate = "\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";
    #endregion

    #region UpdateOnlyTemplate
    /// <summary>
    /// Merge variant used when there are update columns but no insert columns: rows with no match
    /// are not added.
    /// </summary>
    internal const string UpdateOnlyTemplate = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);\r\n";
    #endregion
    #endregion

    #region Fields

    /// <summary>
    /// SQL fragments built on first use. A null or empty value means "not built yet", so a fragment
    /// that comes out empty is rebuilt on every call while a non-empty one is reused by every later
    /// batch.
    /// </summary>
    public string cachedDeleteSql;
    public string cachedInsertSql;
    public string cachedMergeSql;
    public string cachedUpdateSql;
    public string cachedInsertColumnList;
    public string cachedSourceColumnList;
    public string cachedPreOutputColumns;
    public string cachedPostOutputColumns;
    public string cachedJoinCondition;
    public string cachedPrimaryKeyColumns;
    public string cachedAssignments;
    public string cachedInsertPrimaryKeyJoin;
    public string cachedDeletePrimaryKeyJoin;
    public string cachedMergePrimaryKeyJoin;
    public string cachedUpdatePrimaryKeyJoin;
    public string cachedSynchronizePrimaryKeyJoin;
    public string cachedFormulaList;
    public string cachedDefaultValues;
    public string cachedUpdateAssignments;
    #endregion

    #region Methods

    /// <summary>Gets the columns used when inserting.</summary>
    /// <param name="context">The context.</param>
    /// <returns>The insert columns.</returns>
    public List<ColumnMappingState> GetInsertColumns(BulkContext context)
    {
        // The source collection depends on whether the identity value is kept for the current
        // action; the same choice is made in GetInsertColumnList and GetSourceColumnList, so the
        // three lists come out in the same order.
        var localBulkOperation = context.Operation;
        List<ColumnMappingState> columns;

        // Each KeepIdentity flag is read only for its own action type, so, for example,
        // InsertKeepIdentity has no effect on a merge.
        if ((localBulkOperation.ActionType == BulkOperationActionType.Merge && localBulkOperation.MergeKeepIdentity)
            || (localBulkOperation.ActionType == BulkOperationActionType.Synchronize && localBulkOperation.SynchronizeKeepIdentity)
            || (localBulkOperation.ActionType == BulkOperationActionType.Insert && localBulkOperation.InsertKeepIdentity))
        {
            columns = localBulkOperation.Context.ExpressionColumns;
        }
        else
        {
            columns = localBulkOperation.Context.SkippedColumns;
        }

        // The order of this filtered list sets the column index j in the parameter names, and it
        // has to match the order of the names from GetInsertColumnList.
        return columns.Where(column => IsInsertColumn(context, column)).ToList();
    }

    /// <summary>Gets the columns used when updating.</summary>
    /// <param name="context">The context.</param>
    /// <returns>The update columns.</returns>
    public List<ColumnMappingState> GetUpdateColumns(BulkContext context)
    {
        // Update columns always come from TypedColumns; IsUpdateColumn removes those ignored for
        // the current action.
        return context.Operation.Context.TypedColumns.Where(column => IsUpdateColumn(context, column)).ToList();
    }

    /// <summary>Builds the SQL delete parameter command.</summary>
    /// <param name="context">The context.</param>
    /// <param name="command">The command.</param>
    public void BuildDeleteCommand(BulkContext context, DbCommand command)
    {
        DbParameter parameter;
        string parameterName;

        // DELETE
        if (string.IsNullOrEmpty(cachedDeleteSql))
        {
            var localBulkOperation = context.Operation;
            var requiresValidation = localBulkOperation.RequiresRowsAffectedValidation;
            var hasDefaultColumn = localBulkOperation.Context.DefaultColumns.Count > 0;
            // With validation, the SELECT is placed before the DELETE so it can still read the
            // rows being removed.
            var sqlDeleteWithOutputTemplate = requiresValidation ? DeleteOutputTemplate + DeleteTemplate : DeleteTemplate;
            sqlDeleteWithOutputTemplate = sqlDeleteWithOutputTemplate.Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName);
            if (requiresValidation)
            {
                sqlDeleteWithOutputTemplate = sqlDeleteWithOutputTemplate.Replace("@(Model.PreOutput)", GetPreOutputColumns(context));
            }
            else if (hasDefaultColumn)
            {
                sqlDeleteWithOutputTemplate = sqlDeleteWithOutputTemplate.Replace("@(Model.PostOutput)", GetPostOutputColumns(context));
            }

            cachedDeleteSql = sqlDeleteWithOutputTemplate;
        }

        // Collects one statement group per row; if MaxIndex is below CurrentIndex the loop never
        // runs and CommandText ends up empty.
        var sqlDelete = new StringBuilder();

        // Copy Data into Parameters
        for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
        {
            // PRIMARY KEYS
            var primaryKeyColumns = context.Operation.Context.ConvertedColumns;
            var primaryKeyNameList = new List<string>();
            int j = 0;
            foreach (var primaryKey in primaryKeyColumns)
            {
                // Key parameter names join "@pk_", the prefix, the row index, "_", the key
                // position and the suffix. With prefix "p", CurrentIndex 10, row 12 and key 1,
                // this gives "@pk_p2_1", or "@pk_p12_1" when UseAbsoluteParameterIndex is on.
                parameterName = $"@pk_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j}{context.Operation.CommandParameterSuffix}";
                parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                // The schema column stores the DbType value, which is cast back to the enum for
                // the provider.
                parameter.DbType = (DbType)primaryKey.SchemaColumn.DbType;

                // A size of zero leaves the provider to choose a size.
                if (primaryKey.SchemaColumn.Size != 0)
                {
                    parameter.Size = primaryKey.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);

                // Null-safe matching applies only to composite keys, unless it is disabled. For
                // nullable key A and non-nullable key B this yields "(A = @pk_p0_0 OR (A IS NULL
                // AND @pk_p0_0 IS NULL)) AND B = @pk_p0_1", while a single key always gets plain
                // equality, even when nullable.
                if (context.Operation.DisablePrimaryKeyNullCheck == false && context.Operation.Context.ConvertedColumns.Count > 1)
                {
                    if (primaryKey.SchemaColumn.IsNullable)
                    {
                        primaryKeyNameList.Add("(" + primaryKey.DbTypeName + " = " + parameterName + " OR (" + primaryKey.DbTypeName + " IS NULL AND " + parameterName + " IS NULL))");
                    }
                    else
                    {
                        primaryKeyNameList.Add(primaryKey.DbTypeName + " = " + parameterName);
                    }
                }
                else
                {
                    primaryKeyNameList.Add(primaryKey.DbTypeName + " = " + parameterName);
                }
                j++;
            }

            // With DeletePrimaryKeyAndFormula "IsActive = 1" and one key Id, the condition becomes
            // "Id = @pk_p0_0 AND ( IsActive = 1 )"; the extra formula is inserted as text, not as
            // a parameter.
            var primaryKeyFormula = string.Join(" AND ", primaryKeyNameList);
            if (string.IsNullOrEmpty(context.Operation.DeletePrimaryKeyAndFormula) == false)
            {
                primaryKeyFormula += " AND ( " + context.Operation.DeletePrimaryKeyAndFormula + " )";
            }

            parameter = command.CreateParameter();
            // The row-index parameter always uses the position relative to CurrentIndex, even when
            // UseAbsoluteParameterIndex is on; SetDeleteValues assigns it the absolute row number.
            parameter.ParameterName = "@ZZZ_Index_" + (i - context.CurrentIndex).ToString();
            parameter.DbType = DbType.Int32;
            // The replacements work on a copy of the cached text, so the placeholders stay in
            // cachedDeleteSql for the next row and the next batch.
            sqlDelete.AppendLine(cachedDeleteSql.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyFormula).Replace("@(Model.ZZZ_Index)", parameter.ParameterName));
            command.Parameters.Add(parameter);
        }
        // Every row's statements sit in one command text, separated by line breaks, so the whole
        // batch runs as a single command.
        command.CommandText = sqlDelete.ToString();
    }

    /// <summary>Builds the SQL insert parameter command.</summary>
    /// <param name="context">The context.</param>
    /// <param name="command">The command.</param>
    public void BuildInsertCommand(BulkContext context, DbCommand command)
    {
        string parameterName;
        DbParameter parameter;
        // Computed on every call, even when the SQL is cached, because the loop below needs the
        // columns to create one parameter per column.
        var insertColumns = GetInsertColumns(context);

        if (string.IsNullOrEmpty(cachedInsertSql))
        {
            var localBulkOperation = context.Operation;
            var requiresValidation = localBulkOperation.RequiresRowsAffectedValidation;
            var hasDefaultColumn = localBulkOperation.Context.DefaultColumns.Count > 0;
            var hasInsertColumn = insertColumns != null && insertColumns.Count > 0;
            // InsertIfNotExists takes precedence; otherwise an empty column list falls back to
            // DEFAULT VALUES.
            var sqlInsertTemplate = localBulkOperation.InsertIfNotExists
                ? InsertIfNotExistsMergeTemplate
                : hasInsertColumn
                    ? InsertValuesTemplate
                    : InsertDefaultValuesTemplate;
            // Counts as an identity insert only when the single input column is the identity,
            // because only then can last_insert_rowid() stand in for the output.
            var hasIdentity = localBulkOperation.Context.InputColumns.Count == 1 && localBulkOperation.Context.InputColumns[0].SchemaColumn.IsIdentity;

            // Output is added for validation or when default columns must be read back. With
            // InsertIfNotExists the existing-or-inserted lookup is used; otherwise an identity
            // insert reads the rowid directly and any other insert reads the row again by ROWID.
            var sqlInsertWithOutputTemplate = (requiresValidation | hasDefaultColumn)
                ? (localBulkOperation.InsertIfNotExists
                    ? sqlInsertTemplate + MergeInsertOutputTemplate
                    : sqlInsertTemplate + (hasIdentity
                        ? InsertRowIdOutputTemplate
                        : InsertRowIdLookupOutputTemplate))
                : sqlInsertTemplate;
            sqlInsertWithOutputTemplate = sqlInsertWithOutputTemplate.Replace("@(Model.InsertColumnNames)", GetInsertColumnList(context)).Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName);
            // PostOutput comes from GetPostOutputColumns whenever an output SELECT was appended;
            // for an identity insert this is only the column name used as the alias.
            if (requiresValidation)
            {
                sqlInsertWithOutputTemplate = sqlInsertWithOutputTemplate.Replace("@(Model.PostOutput)", GetPostOutputColumns(context));
            }
            else if (hasDefaultColumn)
            {
                sqlInsertWithOutputTemplate = sqlInsertWithOutputTemplate.Replace("@(Model.PostOutput)", GetPostOutputColumns(context));
            }

            cachedInsertSql = sqlInsertWithOutputTemplate;
        }

        var sqlInsert = new StringBuilder();

        // Copy Data into Parameters
        for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
        {
            // VALUES
            var insertValueNameList = new List<string>();
            // Stays empty unless InsertIfNotExists is on. The template then has no
            // PrimaryKeyStagingJoinMerge placeholder, so replacing it with the empty string
            // changes nothing.
            var primaryKeyFormula = "";
            int j = 0;
            foreach (var data in insertColumns)
            {
                // Value parameters have no "pk_" part, for example "@p0_0", so they cannot clash
                // with the key parameters of the same row.
                parameterName = $"@{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j}{context.Operation.CommandParameterSuffix}";

                parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)data.SchemaColumn.DbType;

                if (data.SchemaColumn.Size != 0)
                {
                    parameter.Size = data.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);
                insertValueNameList.Add(parameterName);
                j++;
            }

            // Key parameters are created only for the NOT EXISTS guard; SetInsertValues fills them
            // under the same condition.
            if (context.Operation.InsertIfNotExists)
            {
                // PRIMARY KEY
                var primaryKeyNameList = new List<string>();
                var mappingPrimaryKeyList = context.Operation.Context.ConvertedColumns;
                int j2 = 0;
                foreach (var primaryKey in mappingPrimaryKeyList)
                {
                    parameterName = $"@pk_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j2}{context.Operation.CommandParameterSuffix}";

                    parameter = command.CreateParameter();
                    parameter.ParameterName = parameterName;
                    parameter.DbType = (DbType)primaryKey.SchemaColumn.DbType;

                    if (primaryKey.SchemaColumn.Size != 0)
                    {
                        parameter.Size = primaryKey.SchemaColumn.Size;
                    }

                    command.Parameters.Add(parameter);

                    if (!context.Operation.DisablePrimaryKeyNullCheck && context.Operation.Context.ConvertedColumns.Count > 1)
                    {
                        if (primaryKey.SchemaColumn.IsNullable)
                        {
                            primaryKeyNameList.Add("(" + primaryKey.DbTypeName + " = " + parameterName + " OR (" + primaryKey.DbTypeName + " IS NULL AND " + parameterName + " IS NULL))");
                        }
                        else
                        {
                            primaryKeyNameList.Add(primaryKey.DbTypeName + " = " + parameterName);
                        }
                    }
                    else
                    {
                        primaryKeyNameList.Add(primaryKey.DbTypeName + " = " + parameterName);
                    }
                    j2++;
                }

                primaryKeyFormula = string.Join(" AND ", primaryKeyNameList);
                if (string.IsNullOrEmpty(context.Operation.InsertPrimaryKeyAndFormula) == false)
                {
                    primaryKeyFormula += " AND ( " + context.Operation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            parameter = command.CreateParameter();
            var insertValueFormula = string.Join(", ", insertValueNameList);
            parameter.ParameterName = "@ZZZ_Index_" + (i - context.CurrentIndex).ToString();
            parameter.DbType = DbType.Int32;
            // Column names were put in when the template was cached; only the values, the key
            // condition and the row index change per row.
            sqlInsert.AppendLine(cachedInsertSql
                .Replace("@(Model.InsertStagingNames)", insertValueFormula)
                .Replace("@(Model.PrimaryKeyStagingJoinMerge)", primaryKeyFormula)
                .Replace("@(Model.ZZZ_Index)", parameter.ParameterName));
            command.Parameters.Add(parameter);
        }
        command.CommandText = sqlInsert.ToString();
    }

    /// <summary>Builds the SQL merge parameter command.</summary>
    /// <param name="context">The context.</param>
    /// <param name="command">The command.</param>
    public void BuildMergeCommand(BulkContext context, DbCommand command)
    {
        string parameterName;
        DbParameter parameter;

        // Both lists are needed on every call, because their order sets the parameter indexes in
        // the loop below.
        var insertColumns = GetInsertColumns(context);
        var updateColumns = GetUpdateColumns(context);

        if (string.IsNullOrEmpty(cachedMergeSql))
        {
            var localBulkOperation = context.Operation;
            var requiresValidation = localBulkOperation.RequiresRowsAffectedValidation;
            var hasDefaultColumn = localBulkOperation.Context.DefaultColumns.Count > 0;

            // A merge with nothing to insert and nothing to update has no statement to run, so the
            // first build stops here. The check sits inside the cache block, so it runs only while
            // the SQL is not yet built.
            if (insertColumns.Count == 0 && updateColumns.Count == 0)
            {
                throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
            }

            // Template choice: insert and update columns give update-then-insert, insert columns
            // alone give insert-if-missing, and update columns alone give update-only.
            string sqlMergeTemplate;
            if (insertColumns.Count != 0)
            {
                sqlMergeTemplate = updateColumns.Count != 0 ? UpdateThenInsertTemplate : InsertIfNotExistsTemplate;
            }
            else
            {
                sqlMergeTemplate = UpdateOnlyTemplate;
            }

            // With validation the merge is wrapped in a before SELECT and an after SELECT. With
            // default columns only the after SELECT is added, so generated values can be read
            // back.
            var sqlMergeWithOutputTemplate = requiresValidation
                ? DeleteOutputTemplate + sqlMergeTemplate + InsertOutputByKeyTemplate
                : hasDefaultColumn
                    ? sqlMergeTemplate + InsertOutputByKeyTemplate
                    : sqlMergeTemplate;

            if (requiresValidation)
            {
                sqlMergeWithOutputTemplate = sqlMergeWithOutputTemplate.Replace("@(Model.PreOutput)", GetPreOutputColumns(context)).Replace("@(Model.PostOutput)", GetPostOutputColumns(context));
            }
            else if (hasDefaultColumn)
            {
                sqlMergeWithOutputTemplate = sqlMergeWithOutputTemplate.Replace("@(Model.PostOutput)", GetPostOutputColumns(context));
            }

            // Column and table names are fixed here; per-row values, SET lists and key conditions
            // are put in inside the loop.
            sqlMergeWithOutputTemplate = sqlMergeWithOutputTemplate.Replace("@(Model.InsertColumnNames)", GetInsertColumnList(context)).Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName);

            cachedMergeSql = sqlMergeWithOutputTemplate;
        }

        var sqlMerge = new StringBuilder();

        // Copy Data into Parameters
        for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
        {
            // INSERT
            var insertValueNameList = new List<string>();
            int j = 0;
            foreach (var data in insertColumns)
            {
                // The "@i_" and "@u_" prefixes keep a row's insert and update parameters apart
                // even for the same column, for example "@i_p0_0" and "@u_p0_0", and
                // SetSynchronizeValues fills parameters under these same names.
                parameterName = $"@i_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j}{context.Operation.CommandParameterSuffix}";
                parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)data.SchemaColumn.DbType;

                if (data.SchemaColumn.Size != 0)
                {
                    parameter.Size = data.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);
                insertValueNameList.Add(parameterName);
                j++;
            }

            var insertValueFormula = string.Join(", ", insertValueNameList);

            // UPDATE
            var updateNameList = new List<string>();
            int k = 0;
            foreach (var data in updateColumns)
            {
                parameterName = $"@u_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{k}{context.Operation.CommandParameterSuffix}";

                parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)data.SchemaColumn.DbType;

                if (data.SchemaColumn.Size != 0)
                {
                    parameter.Size = data.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);

                // When the mapping has a FormulaUpdate, the SET expression is built by
                // StagingFormulaResolver from that formula, the column name and the parameter name
                // instead of a plain assignment.
                if (updateColumns[k].Mapping != null
                    && string.IsNullOrEmpty(updateColumns[k].Mapping.FormulaUpdate) == false)
                {
                    var formula = StagingFormulaResolver.ResolveStagingFormula(updateColumns[k].Mapping.FormulaUpdate, data.DbTypeName, parameterName);
                    updateNameList.Add(data.DbTypeName + " = " + formula);
                }
                else
                {
                    updateNameList.Add(data.DbTypeName + " = " + parameterName);
                }

                k++;
            }

            var updateValueFormula = string.Join(", ", updateNameList);

            // PRIMARY KEYS
            var primaryKeyColumns = context.Operation.Context.ConvertedColumns;
            var primaryKeyNameList = new List<string>();
            int j2 = 0;
            foreach (var primaryKey in primaryKeyColumns)
            {
                parameterName = $"@pk_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j2}{context.Operation.CommandParameterSuffix}";
                parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)primaryKey.SchemaColumn.DbType;

                if (primaryKey.SchemaColumn.Size != 0)
                {
                    parameter.Size = primaryKey.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);

                if (context.Operation.DisablePrimaryKeyNullCheck == false && context.Operation.Context.ConvertedColumns.Count > 1)
                {
                    if (primaryKey.SchemaColumn.IsNullable)
                    {
                        primaryKeyNameList.Add("(" + primaryKey.DbTypeName + " = " + parameterName + " OR (" + primaryKey.DbTypeName + " IS NULL AND " + parameterName + " IS NULL))");
                    }
                    else
                    {
                        primaryKeyNameList.Add(primaryKey.DbTypeName + " = " + parameterName);
                    }
                }
                else
                {
                    primaryKeyNameList.Add(primaryKey.DbTypeName + " = " + parameterName);
                }
                j2++;
            }

            // The same key condition serves the UPDATE, the NOT EXISTS guard and the output
            // SELECTs of this row, since the merge template uses PrimaryKeyStagingJoin in each.
            var primaryKeyFormula = string.Join(" AND ", primaryKeyNameList);
            if (string.IsNullOrEmpty(context.Operation.MergePrimaryKeyAndFormula) == false)
            {
                primaryKeyFormula += " AND ( " + context.Operation.MergePrimaryKeyAndFormula + " )";
            }

            parameter = command.CreateParameter();
            parameter.ParameterName = "@ZZZ_Index_" + (i - context.CurrentIndex).ToString();
            parameter.DbType = DbType.Int32;
            // Placeholders missing from the chosen template, such as InsertStagingNames in the
            // update-only variant, are left as they are.
            sqlMerge.AppendLine(cachedMergeSql
                .Replace("@(Model.InsertStagingNames)", insertValueFormula)
                .Replace("@(Model.UpdateSetStagingNames)", updateValueFormula)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyFormula)
                .Replace("@(Model.ZZZ_Index)", parameter.ParameterName));
            command.Parameters.Add(parameter);
        }
        command.CommandText = sqlMerge.ToString();
    }

    /// <summary>Builds the SQL update parameter command.</summary>
    /// <param name="context">The context.</param>
    /// <param name="command">The command.</param>
    public void BuildUpdateCommand(BulkContext context, DbCommand command)
    {
        DbParameter parameter;
        string parameterName;
        // Read once here because the soft-delete flag and the key columns are checked again on
        // every row.
        var localBulkOperation = context.Operation;

        if (string.IsNullOrEmpty(cachedUpdateSql))
        {
            var requiresValidation = localBulkOperation.RequiresRowsAffectedValidation;
            var hasDefaultColumn = localBulkOperation.Context.DefaultColumns.Count > 0;
            // Validation wraps the UPDATE between a before SELECT and an after SELECT; default
            // columns add only the after SELECT.
            var sqlUpdateWithOutputTemplate = requiresValidation
                ? DeleteOutputTemplate + UpdateTemplate + InsertOutputTemplate
                : hasDefaultColumn
                    ? UpdateTemplate + InsertOutputTemplate
                    : UpdateTemplate;
            sqlUpdateWithOutputTemplate = sqlUpdateWithOutputTemplate.Replace("@(Model.DestinationTableName)", localBulkOperation.Context.TargetName);
            if (requiresValidation)
            {
                sqlUpdateWithOutputTemplate = sqlUpdateWithOutputTemplate.Replace("@(Model.PreOutput)", GetPreOutputColumns(context)).Replace("@(Model.PostOutput)", GetPostOutputColumns(context));
            }
            else if (hasDefaultColumn)
            {
                sqlUpdateWithOutputTemplate = sqlUpdateWithOutputTemplate.Replace("@(Model.PostOutput)", GetPostOutputColumns(context));
            }

            cachedUpdateSql = sqlUpdateWithOutputTemplate;
        }

        var sqlUpdate = new StringBuilder();

        // Copy Data into Parameters
        for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
        {
            string updateValueFormula = null;
            // For a soft delete coming from a synchronize, the configured formula becomes the
            // whole SET clause and no per-column parameters are created, which SetUpdateValues
            // matches by using an empty column list.
            if (localBulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                updateValueFormula = localBulkOperation.SynchronizeSoftDeleteFormula;
            }

            // UPDATE
            if (localBulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete == false)
            {
                // Update columns are fetched again for every row; their order sets the index k in
                // the parameter names.
                var updateColumnsLocal = GetUpdateColumns(context);
                var updateSetList = new List<string>();
                int k = 0;
                foreach (var data in updateColumnsLocal)
                {
                    parameterName = $"@{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{k}{context.Operation.CommandParameterSuffix}";
                    parameter = command.CreateParameter();
                    parameter.ParameterName = parameterName;
                    parameter.DbType = (DbType)data.SchemaColumn.DbType;

                    // nvarChar(max), text,... we cannot specify a size
                    if (data.SchemaColumn.Size != 0)
                    {
                        parameter.Size = data.SchemaColumn.Size;
                    }
                    command.Parameters.Add(parameter);

                    // UpdateIfNotNull keeps the stored value when the incoming one is null,
                    // through a CASE expression. It is checked before FormulaUpdate, so it wins
                    // when both are set.
                    if (data.Mapping != null
                        && data.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    {
                        updateSetList.Add(data.DbTypeName + " = CASE WHEN " + parameterName + " IS NULL THEN " + data.DbTypeName + " ELSE " + parameterName + " END");
                    }
                    else if (updateColumnsLocal[k].Mapping != null
                            && string.IsNullOrEmpty(updateColumnsLocal[k].Mapping.FormulaUpdate) == false)
                    {
                        var formula = StagingFormulaResolver.ResolveStagingFormula(updateColumnsLocal[k].Mapping.FormulaUpdate, data.DbTypeName, parameterName);
                        updateSetList.Add(data.DbTypeName + " = " + formula);
                    }
                    else
                    {
                        updateSetList.Add(data.DbTypeName + " = " + parameterName);
                    }

                    k++;
                }
                updateValueFormula = string.Join(", ", updateSetList);
            }

            // PRIMARY KEYS
            var primaryKeyColumns = localBulkOperation.Context.ConvertedColumns;
            var primaryKeyNameList = new List<string>();
            int j2 = 0;
            foreach (var primaryKey in primaryKeyColumns)
            {
                parameterName = $"@pk_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j2}{context.Operation.CommandParameterSuffix}";

                parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)primaryKey.SchemaColumn.DbType;

                // nvarChar(max), text,... we cannot specify a size
                if (primaryKey.SchemaColumn.Size != 0)
                {
                    parameter.Size = primaryKey.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);

                if (context.Operation.DisablePrimaryKeyNullCheck == false && context.Operation.Context.ConvertedColumns.Count > 1)
                {
                    if (primaryKey.SchemaColumn.IsNullable)
                    {
                        primaryKeyNameList.Add("(" + primaryKey.DbTypeName + " = " + parameterName + " OR (" + primaryKey.DbTypeName + " IS NULL AND " + parameterName + " IS NULL))");
                    }
                    else
                    {
                        primaryKeyNameList.Add(primaryKey.DbTypeName + " = " + parameterName);
                    }
                }
                else
                {
                    primaryKeyNameList.Add(primaryKey.DbTypeName + " = " + parameterName);
                }

                j2++;
            }

            var primaryKeyFormula = string.Join(" AND ", primaryKeyNameList);
            if (string.IsNullOrEmpty(context.Operation.UpdatePrimaryKeyAndFormula) == false)
            {
                primaryKeyFormula += " AND ( " + context.Operation.UpdatePrimaryKeyAndFormula + " )";
            }

            // The ZZZ_Index parameter lets the output rows of each statement group be matched to
            // the source row.
            parameter = command.CreateParameter();
            parameter.ParameterName = "@ZZZ_Index_" + (i - context.CurrentIndex).ToString();
            parameter.DbType = DbType.Int32;
            sqlUpdate.AppendLine(cachedUpdateSql
                .Replace("@(Model.UpdateSetStagingNames)", updateValueFormula)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyFormula)
                .Replace("@(Model.ZZZ_Index)", parameter.ParameterName));
            command.Parameters.Add(parameter);
        }
        command.CommandText = sqlUpdate.ToString();
    }

    /// <summary>Sets the SQL delete command parameter value.</summary>
    /// <param name="context">The context.</param>
    /// <param name="command">The command.</param>
    public void SetDeleteValues(BulkContext context, DbCommand command)
    {
        // Only the key columns are filled; BuildDeleteCommand created exactly these parameters.
        var primaryKeyList = context.Operation.Context.ConvertedColumns;

        // Copy Data into Parameters
        for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
        {
            // Advances the source cursor once per row, so CurrentData must sit just before the
            // first row of the batch; calling this twice for the same range reads the following
            // rows instead.
            context.CurrentData.MoveNext();

            int j = 0;
            foreach (var primaryKey in primaryKeyList)
            {
                // Rebuilds the exact name used by BuildDeleteCommand, so both must see the same
                // prefix, suffix and UseAbsoluteParameterIndex setting for the lookup to find the
                // parameter.
                var parameterName = $"@pk_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j}{context.Operation.CommandParameterSuffix}";
                var value = context.CurrentData.GetValue(primaryKey.Reference);

                var parameter = command.Parameters[parameterName];
                // A null source value is replaced by DBNull.Value so that the provider sends SQL
                // NULL.
                parameter.Value = value ?? DBNull.Value;
                j++;
            }

            // The relative-named parameter receives the absolute row number: with CurrentIndex 10,
            // row 12 sets "@ZZZ_Index_2" to 12, which is then returned in the ZZZ_Index output
            // column.
            command.Parameters["@ZZZ_Index_" + (i - context.CurrentIndex).ToString()].Value = i;
        }
    }

    /// <summary>Sets the SQL insert command parameter value.</summary>
    /// <param name="context">The context.</param>
    /// <param name="command">The command.</param>
    public void SetInsertValues(BulkContext context, DbCommand command)
    {
        var bulkOperation = context.Operation;
        // Must give the same columns in the same order as during BuildInsertCommand, or values
        // land in the wrong parameters.
        var insertColumns = GetInsertColumns(context);
        var primaryKeyList = bulkOperation.Context.ConvertedColumns;

        // Copy Data into Parameters
        for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
        {
            context.CurrentData.MoveNext();

            // VALUES
            int j = 0;
            foreach (var columnInsert in insertColumns)
            {
                var parameterName = $"@{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j}{context.Operation.CommandParameterSuffix}";
                var value = context.CurrentData.GetValue(columnInsert.Reference);

                var parameter = command.Parameters[parameterName];
                parameter.Value = value ?? DBNull.Value;
                j++;
            }

            command.Parameters["@ZZZ_Index_" + (i - context.CurrentIndex).ToString()].Value = i;

            // Key parameters exist only when InsertIfNotExists is on, which is the same condition
            // BuildInsertCommand used to create them.
            if (context.Operation.InsertIfNotExists)
            {
                // PRIMARY KEYS
                int l = 0;
                foreach (var primaryKey in primaryKeyList)
                {
                    var parameterName = $"@pk_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{l}{context.Operation.CommandParameterSuffix}";
                    var value = context.CurrentData.GetValue(primaryKey.Reference);

                    var parameter = command.Parameters[parameterName];
                    parameter.Value = value ?? DBNull.Value;
                    l++;
                }
            }
        }
    }

    /// <summary>Sets the SQL synchronize command parameter value.</summary>
    /// <param name="context">The context.</param>
    /// <param name="command">The command.</param>
    public void SetSynchronizeValues(BulkContext context, DbCommand command)
    {
        var bulkOperation = context.Operation;
        var insertColumns = GetInsertColumns(context);
        var updateColumns = GetUpdateColumns(context);
        var primaryKeyList = bulkOperation.Context.ConvertedColumns;
        // The extra data table is filled only when the operation has matched columns.
        var hasSqlDataTable = context.Operation.Context.MatchedColumns.Count > 0;

        DataTable sqlBulkDataTable = null;
        if (hasSqlDataTable)
        {
            sqlBulkDataTable = context.SqlBulkDataTable;
        }

        string parameterName;

        object value;

        // A synchronize also records each row's key values in SourceKeyTable and, when present,
        // its matched column values in SqlBulkDataTable, besides filling the command parameters.
        if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            // Copy Data into Parameters
            DataTable listObjectDataTable = context.SourceKeyTable;
            for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
            {
                // One key row is added for every source row in the batch, before the source cursor
                // moves, so the table grows by MaxIndex - CurrentIndex + 1 rows per call.
                var listObjectDataRow = listObjectDataTable.NewRow();
                listObjectDataTable.Rows.Add(listObjectDataRow);
                context.CurrentData.MoveNext();

                // INSERT
                int j = 0;
                foreach (var columnInsert in insertColumns)
                {
                    // Uses the "@i_", "@u_" and "@pk_" names that BuildMergeCommand creates.
                    parameterName = $"@i_{bulkOperation.ParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j}{bulkOperation.CommandParameterSuffix}";

                    value = context.CurrentData.GetValue(columnInsert.Reference);
                    var synchronizeParameter = command.Parameters[parameterName];
                    synchronizeParameter.Value = value ?? DBNull.Value;

                    j++;
                }

                // UPDATE
                int k = 0;
                foreach (var columnUpdate in updateColumns)
                {
                    parameterName = $"@u_{bulkOperation.ParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{k}{bulkOperation.CommandParameterSuffix}";

                    value = context.CurrentData.GetValue(columnUpdate.Reference);
                    var synchronizeParameter = command.Parameters[parameterName];
                    synchronizeParameter.Value = value ?? DBNull.Value;

                    k++;
                }

                // PRIMARY KEYS
                int l = 0;
                foreach (var primaryKey in primaryKeyList)
                {
                    parameterName = $"@pk_{bulkOperation.ParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{l}{bulkOperation.CommandParameterSuffix}";
                    value = context.CurrentData.GetValue(primaryKey.Reference);

                    var synchronizeParameter = command.Parameters[parameterName];
                    synchronizeParameter.Value = value ?? DBNull.Value;

                    if (bulkOperation.Context.ConvertedColumns.Contains(primaryKey))
                    {
                        // The key value is stored under the destination column expression, so
                        // SourceKeyTable must have a column named after each key's DbTypeName.
                        listObjectDataRow[primaryKey.DbTypeName] = value;
                    }

                    l++;
                }

                // SqlBulk MatchedColumns
                if (hasSqlDataTable)
                {
                    var dataRow = sqlBulkDataTable.NewRow();
                    sqlBulkDataTable.Rows.Add(dataRow);

                    foreach (var propertyMapping in context.Operation.Context.MatchedColumns)
                    {
                        value = context.CurrentData.GetValue(propertyMapping.Reference);
                        // Matched column values go into the column named
                        // SubsetOperationBase.SubsetPrefix plus the column's CollationName.
                        dataRow[SubsetOperationBase.SubsetPrefix + propertyMapping.CollationName] = value;
                    }
                }

                command.Parameters["@ZZZ_Index_" + (i - context.CurrentIndex).ToString()].Value = i;
            }

            // Returns early so the general loop below does not move the cursor a second time for
            // the same rows.
            return;
        }

        // Copy Data into Parameters
        for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
        {
            context.CurrentData.MoveNext();

            //INSERT
            int j = 0;
            foreach (var columnInsert in insertColumns)
            {
                parameterName = $"@i_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j}{context.Operation.CommandParameterSuffix}";
                value = context.CurrentData.GetValue(columnInsert.Reference);

                var synchronizeParameter = command.Parameters[parameterName];
                synchronizeParameter.Value = value ?? DBNull.Value;

                j++;
            }

            //UPDATE
            int k = 0;
            foreach (var columnUpdate in updateColumns)
            {
                parameterName = $"@u_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{k}{context.Operation.CommandParameterSuffix}";
                value = context.CurrentData.GetValue(columnUpdate.Reference);

                var synchronizeParameter = command.Parameters[parameterName];
                synchronizeParameter.Value = value ?? DBNull.Value;

                k++;
            }

            //PRIMARY KEYS
            int l = 0;
            foreach (var primaryKey in primaryKeyList)
            {
                parameterName = $"@pk_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{l}{context.Operation.CommandParameterSuffix}";
                value = context.CurrentData.GetValue(primaryKey.Reference);

                var synchronizeParameter = command.Parameters[parameterName];
                synchronizeParameter.Value = value ?? DBNull.Value;

                l++;
            }

            command.Parameters["@ZZZ_Index_" + (i - context.CurrentIndex).ToString()].Value = i;
        }
    }

    /// <summary>Sets the SQL update command parameter value.</summary>
    /// <param name="context">The context.</param>
    /// <param name="command">The command.</param>
    public void SetUpdateValues(BulkContext context, DbCommand command)
    {
        var localBulkOperation = context.Operation;
        // A soft delete from a synchronize added no per-column parameters, so none are set.
        var updateColumns = localBulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete ? new List<ColumnMappingState>() : GetUpdateColumns(context);
        // The key parameters are filled in both the normal and the soft-delete case.
        var primaryKeyList = localBulkOperation.Context.ConvertedColumns;

        // Copy Data into Parameters
        for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
        {
            context.CurrentData.MoveNext();

            // UPDATE
            int j = 0;
            foreach (var mappedColumnDataInfo in updateColumns)
            {
                // Names start directly with the prefix, as in BuildUpdateCommand, with no "u_"
                // part.
                var parameterName = $"@{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{j}{context.Operation.CommandParameterSuffix}";
                var value = context.CurrentData.GetValue(mappedColumnDataInfo.Reference);

                var parameter = command.Parameters[parameterName];
                parameter.Value = value ?? DBNull.Value;
                j++;
            }

            // PRIMARY KEYS
            int l = 0;
            foreach (var primaryKey in primaryKeyList)
            {
                var parameterName = $"@pk_{context.Operation.ParameterPrefix}{(context.Operation.UseAbsoluteParameterIndex ? i + "_" : (i - context.CurrentIndex) + "_")}{l}{context.Operation.CommandParameterSuffix}";
                var value = context.CurrentData.GetValue(primaryKey.Reference);

                var parameter = command.Parameters[parameterName];
                parameter.Value = value ?? DBNull.Value;
                l++;
            }

            command.Parameters["@ZZZ_Index_" + (i - context.CurrentIndex).ToString()].Value = i;
        }
    }

    /// <summary>Gets the destination column names used when inserting.</summary>
    /// <param name="context">The context.</param>
    /// <returns>The comma separated insert column names.</returns>
    public string GetInsertColumnList(BulkContext context)
    {
        // Built once, from the same collection and filter as GetInsertColumns, so the names line
        // up with the value parameters; an empty result is rebuilt on each call.
        if (string.IsNullOrEmpty(cachedInsertColumnList))
        {
            var localBulkOperation = context.Operation;

            if ((localBulkOperation.ActionType == BulkOperationActionType.Merge && localBulkOperation.MergeKeepIdentity)
                || (localBulkOperation.ActionType == BulkOperationActionType.Synchronize && localBulkOperation.SynchronizeKeepIdentity)
                || (localBulkOperation.ActionType == BulkOperationActionType.Insert && localBulkOperation.InsertKeepIdentity))
            {
                // Each name is the column's DbTypeName, joined with ", ", for example "Name,
                // Price".
                cachedInsertColumnList = string.Join(", ", localBulkOperation.Context.ExpressionColumns.Where(column => IsInsertColumn(context, column)).Select(column => column.DbTypeName));
            }
            else
            {
                cachedInsertColumnList = string.Join(", ", localBulkOperation.Context.SkippedColumns.Where(column => IsInsertColumn(context, column)).Select(column => column.DbTypeName));
            }
        }

        return cachedInsertColumnList;
    }

    /// <summary>Gets the source column names or formulas.</summary>
    /// <param name="context">The context.</param>
    /// <returns>The comma separated source columns.</returns>
    public string GetSourceColumnList(BulkContext context)
    {
        // Cached like the insert list, with the same choice of collection.
        if (string.IsNullOrEmpty(cachedSourceColumnList))
        {
            var localBulkOperation = context.Operation;
            List<ColumnMappingState> columns;

            if ((localBulkOperation.ActionType == BulkOperationActionType.Merge && localBulkOperation.MergeKeepIdentity)
                || (localBulkOperation.ActionType == BulkOperationActionType.Synchronize && localBulkOperation.SynchronizeKeepIdentity)
                || (localBulkOperation.ActionType == BulkOperationActionType.Insert && localBulkOperation.InsertKeepIdentity))
            {
                columns = localBulkOperation.Context.ExpressionColumns;
            }
            else
            {
                columns = localBulkOperation.Context.SkippedColumns;
            }

            // FormulaInsert replaces the column name when set. Unlike GetInsertColumnList, no
            // ignore flags are applied here.
            cachedSourceColumnList = string.Join(", ", columns.Select(column =>
                column.Mapping != null && string.IsNullOrEmpty(column.Mapping.FormulaInsert) == false
                    ? column.Mapping.FormulaInsert
                    : column.ColumnName));
        }

        return cachedSourceColumnList;
    }

    /// <summary>Gets the output columns selected before the change.</summary>
    /// <param name="context">The context.</param>
    /// <returns>The comma separated output columns.</returns>
    public string GetPreOutputColumns(BulkContext context)
    {
        if (string.IsNullOrEmpty(cachedPreOutputColumns))
        {
            // Each output column becomes "DbTypeName AS ColumnName", so the result set uses the
            // source-side names.
            cachedPreOutputColumns = string.Join(", ", context.Operation.Context.OutputColumns.Select(column => column.DbTypeName + " AS " + column.ColumnName));

            if (string.IsNullOrEmpty(cachedPreOutputColumns))
            {
                // A literal 1 keeps the SELECT list valid when there are no output columns, and it
                // also means the cache is never rebuilt afterwards.
                cachedPreOutputColumns = "1";
            }
        }

        return cachedPreOutputColumns;
    }

    /// <summary>Gets the output columns selected after the change.</summary>
    /// <param name="context">The context.</param>
    /// <returns>The comma separated output columns.</returns>
    public string GetPostOutputColumns(BulkContext context)
    {
        var inputColumns = context.Operation.Context.InputColumns;
        // Same identity test as in BuildInsertCommand, so both agree on when
        // InsertRowIdOutputTemplate is in use.
        var hasIdentity = inputColumns.Count == 1 && inputColumns[0].SchemaColumn.IsIdentity;

        // The non-short-circuit & gives the same result as && here; both operands are simple
        // booleans.
        if (context.Operation.ActionType == BulkOperationActionType.Insert & hasIdentity)
        {
            if (context.Operation.InsertIfNotExists == false)
            {
                // Returns only the column name, not cached, because in InsertRowIdOutputTemplate
                // it follows "last_insert_rowid() AS".
                return inputColumns[0].ColumnName;
            }
        }

        // Rebuilt on every call, although the result is stored in the field.
        cachedPostOutputColumns = string.Join(", ", inputColumns.Select(column => column.DbTypeName + " AS " + column.ColumnName));

        // A literal 1 keeps the SELECT list valid when there are no input columns.
        if (string.IsNullOrEmpty(cachedPostOutputColumns))
        {
            cachedPostOutputColumns = "1";
        }

        return cachedPostOutputColumns;
    }

    /// <summary>Gets the join between the destination and the staging table on the primary keys.</summary>
    /// <param name="context">The context.</param>
    /// <returns>The primary key join.</returns>
    public string GetPrimaryKeyJoin(BulkContext context)
    {
        // Builds a join between the aliases DestinationTable and StagingTable, with a separate
        // cache for each action type; the other methods here use parameters instead of this join.
        var localBulkOperation = context.Operation;
        var primaryKeyColumns = localBulkOperation.Context.ConvertedColumns;

        if (localBulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(cachedInsertPrimaryKeyJoin))
            {
                // Composite keys use GetColumnJoinCondition for null-safe matching; a single key
                // or a disabled null check gives plain equality on the staging column.
                if (localBulkOperation.DisablePrimaryKeyNullCheck == false && primaryKeyColumns.Count > 1)
                {
                    cachedInsertPrimaryKeyJoin = string.Join(" AND ", primaryKeyColumns.Select(column => GetColumnJoinCondition(context, column)));
                }
                else
                {
                    cachedInsertPrimaryKeyJoin = string.Join(" AND ", primaryKeyColumns.Select(column => "DestinationTable." + column.DbTypeName + " = StagingTable." + column.ColumnName));
                }

                if (string.IsNullOrEmpty(localBulkOperation.InsertPrimaryKeyAndFormula) == false)
                {
                    // The AND formula is wrapped in parentheses so an OR inside it cannot widen
                    // the key match.
                    cachedInsertPrimaryKeyJoin = cachedInsertPrimaryKeyJoin + " AND ( " + localBulkOperation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return cachedInsertPrimaryKeyJoin;
        }

        if (localBulkOperation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(cachedUpdatePrimaryKeyJoin))
            {
                // Both branches build each condition through GetColumnJoinCondition, so a
                // FormulaPrimaryKeyUpdate and the null-safe form apply even with a single key.
                if (localBulkOperation.DisablePrimaryKeyNullCheck == false && primaryKeyColumns.Count > 1)
                {
                    cachedUpdatePrimaryKeyJoin = string.Join(" AND ", primaryKeyColumns.Select(column => GetColumnJoinCondition(context, column)));
                }
                else
                {
                    cachedUpdatePrimaryKeyJoin = string.Join(" AND ", primaryKeyColumns.Select(column => GetColumnJoinCondition(context, column)));
                }

                if (string.IsNullOrEmpty(localBulkOperation.UpdatePrimaryKeyAndFormula) == false)
                {
                    cachedUpdatePrimaryKeyJoin = cachedUpdatePrimaryKeyJoin + " AND ( " + localBulkOperation.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return cachedUpdatePrimaryKeyJoin;
        }

        if (localBulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(cachedDeletePrimaryKeyJoin))
            {
                if (localBulkOperation.DisablePrimaryKeyNullCheck == false && primaryKeyColumns.Count > 1)
                {
                    cachedDeletePrimaryKeyJoin = string.Join(" AND ", primaryKeyColumns.Select(column => GetColumnJoinCondition(context, column)));
                }
                else
                {
                    // With a single key or a disabled null check, a FormulaPrimaryKeyDelete
                    // replaces the staging column on the right side of the equality.
                    cachedDeletePrimaryKeyJoin = string.Join(" AND ", primaryKeyColumns.Select(column =>
                        column.Mapping != null && string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyDelete) == false
                            ? "DestinationTable." + column.DbTypeName + " = " + column.Mapping.FormulaPrimaryKeyDelete
                            : "DestinationTable." + column.DbTypeName + " = StagingTable." + column.ColumnName));
                }

                if (string.IsNullOrEmpty(localBulkOperation.DeletePrimaryKeyAndFormula) == false)
                {
                    cachedDeletePrimaryKeyJoin = cachedDeletePrimaryKeyJoin + " AND ( " + localBulkOperation.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return cachedDeletePrimaryKeyJoin;
        }

        if (localBulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(cachedMergePrimaryKeyJoin))
            {
                if (localBulkOperation.DisablePrimaryKeyNullCheck == false && primaryKeyColumns.Count > 1)
                {
                    cachedMergePrimaryKeyJoin = string.Join(" AND ", primaryKeyColumns.Select(column => GetColumnJoinCondition(context, column)));
                }
                else
                {
                    // Same shape as the delete branch, using FormulaPrimaryKeyMerge.
                    cachedMergePrimaryKeyJoin = string.Join(" AND ", primaryKeyColumns.Select(column =>
                        column.Mapping != null && string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyMerge) == false
                            ? "DestinationTable." + column.DbTypeName + " = " + column.Mapping.FormulaPrimaryKeyMerge
                            : "DestinationTable." + column.DbTypeName + " = StagingTable." + column.ColumnName));
                }

                if (string.IsNullOrEmpty(localBulkOperation.MergePrimaryKeyAndFormula) == false)
                {
                    cachedMergePrimaryKeyJoin = cachedMergePrimaryKeyJoin + " AND ( " + localBulkOperation.MergePrimaryKeyAndFormula + " )";
                }
            }

            return cachedMergePrimaryKeyJoin;
        }

        if (localBulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(cachedSynchronizePrimaryKeyJoin))
            {
                if (localBulkOperation.DisablePrimaryKeyNullCheck == false && primaryKeyColumns.Count > 1)
                {
                    cachedSynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeyColumns.Select(column => GetColumnJoinCondition(context, column)));
                }
                else
                {
                    // Same shape as the delete branch, using FormulaPrimaryKeySynchronize.
                    cachedSynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeyColumns.Select(column =>
                        column.Mapping != null && string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeySynchronize) == false
                            ? "DestinationTable." + column.DbTypeName + " = " + column.Mapping.FormulaPrimaryKeySynchronize
                            : "DestinationTable." + column.DbTypeName + " = StagingTable." + column.ColumnName));
                }
            }

            return cachedSynchronizePrimaryKeyJoin;
        }

        // Reached for any action type other than the five handled above.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>Gets the join condition of a single column.</summary>
    /// <param name="context">The context.</param>
    /// <param name="column">The column.</param>
    /// <returns>The join condition.</returns>
    public string GetColumnJoinCondition(BulkContext context, ColumnMappingState column)
    {
        string joinCondition;
        string formula = "";

        // The formula is picked by action type. There is no case for Insert, so insert keys always
        // fall back to the column comparison below.
        if (column.Mapping != null)
        {
            switch (context.Operation.ActionType)
            {
                case BulkOperationActionType.Delete:
                    formula = column.Mapping.FormulaPrimaryKeyDelete;
                    break;
                case BulkOperationActionType.Merge:
                    formula = column.Mapping.FormulaPrimaryKeyMerge;
                    break;
                case BulkOperationActionType.Update:
                    formula = column.Mapping.FormulaPrimaryKeyUpdate;
                    break;
                case BulkOperationActionType.Synchronize:
                    formula = column.Mapping.FormulaPrimaryKeySynchronize;
                    break;
            }
        }

        if (string.IsNullOrEmpty(formula))
        {
            // A nullable column gets the null-safe form: for column Code this is
            // "(DestinationTable.Code = StagingTable.Code OR (DestinationTable.Code IS NULL AND
            // StagingTable.Code IS NULL))". A missing SchemaColumn is treated as not nullable.
            if (column.SchemaColumn != null && column.SchemaColumn.IsNullable)
            {
                joinCondition = "(DestinationTable." + column.DbTypeName + " = StagingTable." + column.ColumnName + " OR (DestinationTable." + column.DbTypeName + " IS NULL AND StagingTable." + column.ColumnName + " IS NULL))";
            }
            else
            {
                joinCondition = "DestinationTable." + column.DbTypeName + " = StagingTable." + column.ColumnName;
            }
        }
        else
        {
            // A formula replaces the staging column completely, and the null-safe form is not
            // added.
            joinCondition = "DestinationTable." + column.DbTypeName + " = " + formula;
        }

        return joinCondition;
    }

    /// <summary>Gets the update assignments from the staging table.</summary>
    /// <param name="context">The context.</param>
    /// <returns>The comma separated update assignments.</returns>
    public string GetUpdateAssignments(BulkContext context)
    {
        if (string.IsNullOrEmpty(cachedUpdateAssignments))
        {
            // FormulaUpdate is checked before UpdateIfNotNull here, which is the opposite of
            // BuildUpdateCommand.
            cachedUpdateAssignments = string.Join(", ", GetUpdateColumns(context).Select(column =>
            {
                if (column.Mapping != null && string.IsNullOrEmpty(column.Mapping.FormulaUpdate) == false)
                {
                    return column.DbTypeName + " = " + column.Mapping.FormulaUpdate;
                }

                if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                {
                    // Keeps the destination value when the staging value is null, through ISNULL
                    // on the two aliases.
                    return column.DbTypeName + " = ISNULL(StagingTable." + column.ColumnName + ", DestinationTable." + column.DbTypeName + ")";
                }

                return column.DbTypeName + " = StagingTable." + column.ColumnName;
            }));
        }

        return cachedUpdateAssignments;
    }

    /// <summary>
    /// Excludes a column when either the column state or its mapping carries the ignore flag for
    /// the current action's insert step.
    /// </summary>
    private static bool IsInsertColumn(BulkContext context, ColumnMappingState column)
    {
        var actionType = context.Operation.ActionType;

        if (actionType == BulkOperationActionType.Insert)
        {
            if (column.IgnoreOnInsert)
            {
                return false;
            }

            if (column.Mapping != null && column.Mapping.IgnoreOnInsert)
            {
                return false;
            }
        }

        // For a merge only the merge-insert flags count, so IgnoreOnInsert alone does not remove a
        // column from a merge.
        if (actionType == BulkOperationActionType.Merge)
        {
            if (column.IgnoreOnMergeInsert)
            {
                return false;
            }

            if (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert)
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Synchronize)
        {
            if (column.IgnoreOnSynchronizeInsert)
            {
                return false;
            }

            // A synchronize column is excluded only by its own or its mapping's synchronize-insert
            // flag.
            return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
        }

        // Actions other than Insert, Merge and Synchronize keep every column.
        return true;
    }

    /// <summary>
    /// Mirrors IsInsertColumn for the update step: either the column state or its mapping can
    /// exclude a column for the current action.
    /// </summary>
    private static bool IsUpdateColumn(BulkContext context, ColumnMappingState column)
    {
        var actionType = context.Operation.ActionType;

        if (actionType == BulkOperationActionType.Update)
        {
            if (column.IgnoreOnUpdate)
            {
                return false;
            }

            if (column.Mapping != null && column.Mapping.IgnoreOnUpdate)
            {
                return false;
            }
        }

        // For a merge only the merge-update flags count, so IgnoreOnUpdate alone does not remove a
        // column from a merge.
        if (actionType == BulkOperationActionType.Merge)
        {
            if (column.IgnoreOnMergeUpdate)
            {
                return false;
            }

            if (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate)
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Synchronize)
        {
            if (column.IgnoreOnSynchronizeUpdate)
            {
                return false;
            }

            return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate;
        }

        // Actions other than Update, Merge and Synchronize keep every column.
        return true;
    }
    #endregion
}
