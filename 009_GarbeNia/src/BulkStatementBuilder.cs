/*
 * Builds parameterised SQL text for batched delete, insert, merge and update, with one statement
 * group per source row, and later fills those parameters with the row values. Each Build method
 * first fills a template's table-level placeholders once and stores the result in a cache field.
 * Then, for every row from batch.EndIndex through batch.StartIndex, it adds DbParameters and
 * substitutes the row-specific placeholders, such as the key condition and the ZZZ_Index parameter
 * name. The matching Assign method must run afterwards on the same command: it looks parameters up
 * by the names the Build method created and advances batch.ColumnMappings once per row. The
 * helpers at the end share the column filters and the cache fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;

/// <summary>
/// Holds the SQL templates and per-instance cache fields. The Build methods and helpers fill these
/// fields on first use, and no method here clears them, so a later batch with different settings or
/// a different table would still get the first text.
/// </summary>
internal class BulkStatementBuilder
{
    /// <summary>
    /// Selects the current values of the rows that match the key, tagged 'Deleted', together with
    /// the row's ZZZ_Index parameter so each result row can be mapped back to its source row.
    /// Delete, update and merge put it before their change statement so it reads the rows as they
    /// were.
    /// </summary>
    internal const string DeleteWithOutputSql = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS ""$action"", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// Same shape as DeleteWithOutputSql but tagged 'Inserted' and listing the post-output columns;
    /// the update builder appends it after the UPDATE so it reads the values the UPDATE has just
    /// written.
    /// </summary>
    internal const string InsertedOutputSql = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

    /// <summary>
    /// Chosen only for a plain insert into a table with exactly one identity column. In that case
    /// GetPostOutputColumns returns just that column's SourceName, so the statement becomes
    /// last_insert_rowid() AS SourceName and reads no table. last_insert_rowid() is the SQLite
    /// function that returns the rowid of the most recent successful INSERT on the connection.
    /// </summary>
    internal const string InsertedLastRowIdSql = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", last_insert_rowid() AS @(Model.PostOutput);";
    /// <summary>
    /// Reads the post-output columns back from the row just inserted by matching ROWID to
    /// last_insert_rowid(); the insert builder uses it when the table does not have exactly one
    /// identity column.
    /// </summary>
    internal const string InsertedByRowIdSql = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";

    /// <summary>
    /// changes() is SQLite's count of rows changed by the most recent statement. A row that matches
    /// the key is returned whether it was just inserted or already existed; the ROWID branch adds
    /// the just-inserted row only when the preceding statement changed exactly one row.
    /// </summary>
    internal const string InsertedMergeOrRowIdSql = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoinMerge)) OR (changes() = 1 AND ROWID = last_insert_rowid());";
    /// <summary>
    /// Same condition as InsertedMergeOrRowIdSql, but it reads the key condition from the
    /// PrimaryKeyStagingJoin placeholder, which the merge builder substitutes for each row.
    /// </summary>
    internal const string InsertedJoinOrRowIdSql = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR (changes() = 1 AND ROWID = last_insert_rowid());";

    /// <summary>
    /// Placeholders are filled by plain text replacement. InsertStagingNames becomes one row's
    /// comma-separated parameter names, which must follow the same order as the column names in
    /// InsertColumnNames.
    /// </summary>
    internal const string InsertValuesTemplate = @"INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) VALUES ( @(Model.InsertStagingNames) );";
    /// <summary>
    /// Adds the row only when no destination row satisfies the key condition. The insert builder
    /// fills the key condition for each row through the PrimaryKeyStagingJoinMerge placeholder.
    /// </summary>
    internal const string InsertIfNotExistsTemplate = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoinMerge));";

    /// <summary>
    /// The only INSERT form that stays valid when no column is insertable: the new row takes every
    /// column's default.
    /// </summary>
    internal const string InsertDefaultValuesTemplate = @"INSERT INTO @(Model.DestinationTableName) DEFAULT VALUES;";

    /// <summary>
    /// The WHERE clause is the per-row key condition, so each UPDATE touches only the rows that
    /// match that source row's key values and any appended AND formula.
    /// </summary>
    internal const string UpdateTemplate = @"UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string DeleteTemplate = @"DELETE FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

    /// <summary>
    /// The UPDATE runs first. An existing row is updated, and the INSERT's NOT EXISTS then finds it
    /// and adds nothing. A new key matches no row in the UPDATE and is inserted by the second
    /// statement. The merge builder uses this when it has both update and insert columns.
    /// </summary>
    internal const string UpdateThenInsertTemplate = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";

    /// <summary>
    /// Merge form used when there are insert columns but no update columns: existing keys are left
    /// unchanged and new keys are inserted.
    /// </summary>
    internal const string InsertIfNotExistsBlock = "\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";

    /// <summary>
    /// Merge form used when there are update columns but no insert columns: rows with unknown keys
    /// are not added.
    /// </summary>
    internal const string UpdateBlock = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);\r\n";

    /// <summary>
    /// Cache fields. A null or empty value means "not built yet", so a result that is itself empty
    /// is rebuilt on every call.
    /// </summary>
    public string DeleteSqlCache;
    public string InsertSqlCache;
    public string MergeSqlCache;
    public string UpdateSqlCache;
    /// <summary>
    /// Written by GetInsertColumnNames. The column order must stay identical to GetInsertColumns,
    /// because the k-th parameter of a row fills the k-th name in this list.
    /// </summary>
    public string InsertColumnNamesCache;
    public string StagingColumnListCache;
    public string OutputSelectCache;
    /// <summary>
    /// GetPostOutputColumns writes this field on every call outside the single-identity insert
    /// case, but never reads it first, so the value is recomputed each time.
    /// </summary>
    public string IdentityOutputCache;
    public string MergeSourceCache;
    public string InsertSourceCache;
    public string UpdateSourceCache;
    /// <summary>
    /// One join-condition cache per action type, filled by GetPrimaryKeyJoinCondition so the
    /// condition for one action never replaces another action's.
    /// </summary>
    public string InsertJoinCache;
    public string DeleteJoinCache;
    public string MergeJoinCache;
    public string UpdateJoinCache;
    public string SynchronizeJoinCache;
    public string SelectSourceCache;
    public string OutputSourceCache;
    public string UpdateSetCache;

    /// <summary>
    /// Returns the columns that receive INSERT values, in a fixed order that the builders,
    /// GetInsertColumnNames and AssignInsert/AssignMergeParameterValues all rely on to pair
    /// parameter index k with column k.
    /// </summary>
    public List<BulkColumnInfo> GetInsertColumns(BulkBatch batch)
    {
        List<BulkColumnInfo> list;

        // When the keep-identity setting for the current action is on, SortKeys is the source
        // list; otherwise ChildTables is. Only the setting that matches ActionType counts, so
        // InsertKeepIdentitySetting has no effect on a merge.
        if ((batch.Operation.ActionType == BulkOperationActionType.Merge && batch.Operation.MergeKeepIdentitySetting) ||
            (batch.Operation.ActionType == BulkOperationActionType.Synchronize && batch.Operation.SynchronizeKeepidentitySetting) ||
            (batch.Operation.ActionType == BulkOperationActionType.Insert && batch.Operation.InsertKeepIdentitySetting))
        {
            list = batch.Operation.Context.SortKeys;
        }
        else
        {
            list = batch.Operation.Context.ChildTables;
        }

        // Exclusion rules per action: Insert drops SkipOnUpdate or IgnoreOnInsert columns, Merge
        // drops IsReadOnly or IgnoreOnMergeInsert columns, and Synchronize drops IsIndexed or
        // IgnoreOnSynchronizeInsert columns.
        return list.Where(x =>
        {
            if (batch.Operation.ActionType == BulkOperationActionType.Insert)
            {
                if (x.SkipOnUpdate || (x.Mapping != null && x.Mapping.IgnoreOnInsert))
                {
                    return false;
                }
            }

            if (batch.Operation.ActionType == BulkOperationActionType.Merge)
            {
                if (x.IsReadOnly || (x.Mapping != null && x.Mapping.IgnoreOnMergeInsert))
                {
                    return false;
                }
            }

            if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
            {
                if (x.IsIndexed)
                {
                    return false;
                }

                // Synchronize returns here, so the final `return true` is reached only by the
                // other action types.
                return x.Mapping == null || !x.Mapping.IgnoreOnSynchronizeInsert;
            }

            // Update, Delete and any other action type keep every column in the chosen list.
            return true;
        }).ToList();
    }

    /// <summary>
    /// Returns the columns written by UPDATE, taken from Context.Batches. Its order pairs each
    /// update parameter index with a column, just as GetInsertColumns does for inserts.
    /// </summary>
    public List<BulkColumnInfo> GetUpdateColumns(BulkBatch batch)
    {
        // Exclusion rules: Update drops SkipOnDelete or IgnoreOnUpdate columns, Merge drops
        // IsUnique or IgnoreOnMergeUpdate columns, Synchronize drops IsForeignKey or
        // IgnoreOnSynchronizeUpdate columns, and every other action keeps all columns.
        return batch.Operation.Context.Batches.Where(x =>
        {
            if (batch.Operation.ActionType == BulkOperationActionType.Update)
            {
                if (x.SkipOnDelete || (x.Mapping != null && x.Mapping.IgnoreOnUpdate))
                {
                    return false;
                }
            }

            if (batch.Operation.ActionType == BulkOperationActionType.Merge)
            {
                if (x.IsUnique || (x.Mapping != null && x.Mapping.IgnoreOnMergeUpdate))
                {
                    return false;
                }
            }

            if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
            {
                if (x.IsForeignKey)
                {
                    return false;
                }

                return x.Mapping == null || !x.Mapping.IgnoreOnSynchronizeUpdate;
            }

            return true;
        }).ToList();
    }

    /// <summary>
    /// Writes one DELETE group per row into command.CommandText and adds that row's key parameters
    /// plus a ZZZ_Index parameter, all without values. AssignDeleteParameterValues must be called
    /// afterwards with the same batch range and settings so that the names line up.
    /// </summary>
    public void BuildDeleteCommand(BulkBatch batch, DbCommand command)
    {
        // The table name and output columns are the same for every row, so they are substituted
        // only once. The per-row placeholders stay in DeleteSqlCache and are replaced inside the
        // loop.
        if (string.IsNullOrEmpty(DeleteSqlCache))
        {
            BulkOperation operation = batch.Operation;
            bool hasPreOutput = operation.RequiresRowsAffected;
            bool hasPostOutput = operation.Context.Filters.Count > 0;

            // The output SELECT is placed before the DELETE on purpose: once the DELETE has run,
            // the rows it would read no longer exist.
            string sql = hasPreOutput ? DeleteWithOutputSql + DeleteTemplate : DeleteTemplate;
            sql = sql.Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);

            if (hasPreOutput)
            {
                sql = sql.Replace("@(Model.PreOutput)", GetPreOutputColumns(batch));
            }
            else if (hasPostOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }

            DeleteSqlCache = sql;
        }

        var sb = new StringBuilder();

        // The range is inclusive from EndIndex up to StartIndex. With EndIndex 100 and StartIndex
        // 102 there are three rows with relative numbers 0 to 2. If EndIndex is greater than
        // StartIndex, the loop does not run and CommandText ends up empty.
        for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            // The Warnings list provides the key columns here. Their order fixes the k in each
            // @pk_ name, and AssignDeleteParameterValues iterates the same list.
            List<BulkColumnInfo> keys = batch.Operation.Context.Warnings;
            var items = new List<string>();

            for (int k = 0; k < keys.Count; k++)
            {
                BulkColumnInfo column = keys[k];
                // The name must match, character for character, the one built in
                // AssignDeleteParameterValues. With CommandParameterAddRowIndexSetting the row number is the absolute
                // index; otherwise it is relative to EndIndex. For example, with EndIndex 100, row
                // 102, key 1, CommandParameterPrefixSetting "p" and an empty suffix, the name is "@pk_p2_1", or
                // "@pk_p102_1" with CommandParameterAddRowIndexSetting.
                string parameterName = "@pk_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;

                // Parameters are created with no value. DbType is cast from the schema column, and
                // Size is set only when it is non-zero, so a zero size keeps the provider's
                // default.
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)column.SchemaColumn.DbType;

                if (column.SchemaColumn.Size != 0)
                {
                    parameter.Size = column.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);

                // A null-safe comparison is used only when the check is enabled, there is more
                // than one key column and this column is nullable. For example, with keys A and B
                // where B is nullable, row 0 gives "A = @pk_p0_0 AND (B = @pk_p0_1 OR (B IS NULL
                // AND @pk_p0_1 IS NULL))". A single key always uses plain "=", so a NULL key value
                // matches no row.
                if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1 && column.SchemaColumn.isNullable)
                {
                    items.Add("(" + column.Collation + " = " + parameterName + " OR (" + column.Collation + " IS NULL AND " + parameterName + " IS NULL))");
                }
                else
                {
                    items.Add(column.Collation + " = " + parameterName);
                }
            }

            // Key comparisons are combined with AND, in key order.
            string primaryKeyJoin = string.Join(" AND ", items);

            // DeletePrimaryKeyAndFormula is added as extra raw SQL inside parentheses, so an OR
            // inside it cannot loosen the key match.
            if (!string.IsNullOrEmpty(batch.Operation.DeletePrimaryKeyAndFormula))
            {
                primaryKeyJoin = primaryKeyJoin + " AND ( " + batch.Operation.DeletePrimaryKeyAndFormula + " )";
            }

            DbParameter indexParameter = command.CreateParameter();
            indexParameter.DbType = DbType.Int32;
            // ZZZ_Index parameters are always named by the relative row number, whatever
            // CommandParameterAddRowIndexSetting says. Their value is the absolute index, set in the Assign methods,
            // so output rows can be mapped back to source rows.
            indexParameter.ParameterName = "@ZZZ_Index_" + (index - batch.EndIndex);
            command.Parameters.Add(indexParameter);

            // Replacing in the cached text leaves DeleteSqlCache itself unchanged, so every row
            // starts again from the same template.
            sb.AppendLine(DeleteSqlCache.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin).Replace("@(Model.ZZZ_Index)", indexParameter.ParameterName));
        }

        // AppendLine puts each row's statement group on its own line, and the whole batch runs as
        // a single command text.
        command.CommandText = sb.ToString();
    }

    /// <summary>
    /// Writes one INSERT group per row and adds a value parameter for each insertable column, key
    /// parameters when InsertIfNotExistsSetting is on, and a ZZZ_Index parameter.
    /// </summary>
    public void BuildInsertCommand(BulkBatch batch, DbCommand command)
    {
        // Fetched outside the cache block because the per-row loop needs the column list on every
        // call, even after InsertSqlCache has been built.
        List<BulkColumnInfo> columns = GetInsertColumns(batch);

        if (string.IsNullOrEmpty(InsertSqlCache))
        {
            BulkOperation operation = batch.Operation;
            bool hasPreOutput = operation.RequiresRowsAffected;
            bool hasPostOutput = operation.Context.Filters.Count > 0;
            bool hasColumns = columns != null && columns.Count > 0;

            // InsertIfNotExistsSetting uses INSERT ... SELECT ... WHERE NOT EXISTS, so a row whose key already
            // exists is skipped. With no insertable columns at all, DEFAULT VALUES is the only
            // valid INSERT form.
            string insertSql = operation.InsertIfNotExistsSetting ? InsertIfNotExistsTemplate : hasColumns ? InsertValuesTemplate : InsertDefaultValuesTemplate;
            // True only when there is exactly one identity entry and its schema column is marked
            // IsIdentity. This selects the cheap last_insert_rowid() output, and
            // GetPostOutputColumns applies the same test.
            bool hasIdentitySingle = operation.Context.Identities.Count == 1 && operation.Context.Identities[0].SchemaColumn.IsIdentity;

            string sql;

            // Insert does not read pre-change values: both RequiresRowsAffected and a non-empty
            // Filters list lead to the same post-insert SELECT.
            if (hasPreOutput || hasPostOutput)
            {
                if (operation.InsertIfNotExistsSetting)
                {
                    // With InsertIfNotExistsSetting the row may have been skipped, so the output SELECT matches
                    // either the key of an existing row or the row just inserted.
                    sql = insertSql + InsertedMergeOrRowIdSql;
                }
                else
                {
                    // With a single identity column, last_insert_rowid() is that column's value
                    // directly. Otherwise the inserted row is read back from the table by its
                    // ROWID.
                    sql = insertSql + (hasIdentitySingle ? InsertedLastRowIdSql : InsertedByRowIdSql);
                }
            }
            else
            {
                sql = insertSql;
            }

            // InsertColumnNames must be replaced before the cache is stored because the per-row
            // loop does not replace it. GetInsertColumnNames produces the names in the same order
            // as `columns`.
            sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(batch)).Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);

            if (hasPreOutput || hasPostOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }

            InsertSqlCache = sql;
        }

        var sb = new StringBuilder();

        for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            var parameterNames = new List<string>();
            string primaryKeyJoin = "";

            // Value parameters are named "@" + prefix + row number + "_" + column index + suffix.
            // With prefix "p", an empty suffix and relative row 1, the two columns become "@p1_0"
            // and "@p1_1". AssignInsertParameterValues rebuilds exactly these names.
            for (int k = 0; k < columns.Count; k++)
            {
                BulkColumnInfo column = columns[k];
                string parameterName = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)column.SchemaColumn.DbType;

                if (column.SchemaColumn.Size != 0)
                {
                    parameter.Size = column.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);
                parameterNames.Add(parameterName);
            }

            // Key parameters are created only for InsertIfNotExistsSetting, because only the NOT EXISTS and output
            // conditions use them. AssignInsertParameterValues fills them under the same
            // condition.
            if (batch.Operation.InsertIfNotExistsSetting)
            {
                var items = new List<string>();
                List<BulkColumnInfo> keys = batch.Operation.Context.Warnings;

                for (int k = 0; k < keys.Count; k++)
                {
                    BulkColumnInfo column = keys[k];
                    string parameterName = "@pk_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;

                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = parameterName;
                    parameter.DbType = (DbType)column.SchemaColumn.DbType;

                    if (column.SchemaColumn.Size != 0)
                    {
                        parameter.Size = column.SchemaColumn.Size;
                    }

                    command.Parameters.Add(parameter);

                    // Same null-safe rule as in BuildDeleteCommand: it is used only with the check
                    // enabled, more than one key column, and a nullable key column.
                    if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1 && column.SchemaColumn.isNullable)
                    {
                        items.Add("(" + column.Collation + " = " + parameterName + " OR (" + column.Collation + " IS NULL AND " + parameterName + " IS NULL))");
                    }
                    else
                    {
                        items.Add(column.Collation + " = " + parameterName);
                    }
                }

                primaryKeyJoin = string.Join(" AND ", items);

                // InsertPrimaryKeyAndFormula is added only to the NOT EXISTS and output key
                // condition, which exists only under InsertIfNotExistsSetting.
                if (!string.IsNullOrEmpty(batch.Operation.InsertPrimaryKeyAndFormula))
                {
                    primaryKeyJoin = primaryKeyJoin + " AND ( " + batch.Operation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            // ZZZ_Index is named by relative row number; its value, the absolute index, is set in
            // AssignInsertParameterValues.
            DbParameter indexParameter = command.CreateParameter();
            indexParameter.DbType = DbType.Int32;
            indexParameter.ParameterName = "@ZZZ_Index_" + (index - batch.EndIndex);
            command.Parameters.Add(indexParameter);

            // For relative row 1 with two columns this gives "@p1_0, @p1_1", which fills the
            // VALUES list or the SELECT list.
            string stagingNames = string.Join(", ", parameterNames);

            // Without InsertIfNotExistsSetting, primaryKeyJoin stays empty, and none of the
            // templates chosen in that case contains the PrimaryKeyStagingJoinMerge placeholder.
            sb.AppendLine(InsertSqlCache.Replace("@(Model.InsertStagingNames)", stagingNames).Replace("@(Model.PrimaryKeyStagingJoinMerge)", primaryKeyJoin).Replace("@(Model.ZZZ_Index)", indexParameter.ParameterName));
        }

        command.CommandText = sb.ToString();
    }

    /// <summary>
    /// Writes one merge group per row: an optional pre-output SELECT, the UPDATE and/or INSERT
    /// block, and an optional post-output SELECT. Each row receives insert, update and key
    /// parameters plus a ZZZ_Index parameter.
    /// </summary>
    public void BuildMergeCommand(BulkBatch batch, DbCommand command)
    {
        List<BulkColumnInfo> insertColumns = GetInsertColumns(batch);
        List<BulkColumnInfo> updateColumns = GetUpdateColumns(batch);

        if (string.IsNullOrEmpty(MergeSqlCache))
        {
            BulkOperation operation = batch.Operation;
            bool hasPreOutput = operation.RequiresRowsAffected;
            bool hasPostOutput = operation.Context.Filters.Count > 0;

            // A merge with neither insertable nor updatable columns has no statement to run, so it
            // throws before anything is cached.
            if (insertColumns.Count == 0 && updateColumns.Count == 0)
            {
                throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
            }

            string mergeSql;

            // The UPDATE block is included only when there are update columns, and the INSERT
            // block only when there are insert columns; a merge with both uses the
            // update-then-insert order.
            if (insertColumns.Count != 0)
            {
                mergeSql = updateColumns.Count != 0 ? UpdateThenInsertTemplate : InsertIfNotExistsBlock;
            }
            else
            {
                mergeSql = UpdateBlock;
            }

            string sql;

            // With RequiresRowsAffected, the rows are read before and after the change, tagged
            // 'Deleted' and 'Inserted'. With only output filters, the rows are read after the
            // change. Otherwise no SELECT is added.
            if (hasPreOutput)
            {
                sql = DeleteWithOutputSql + mergeSql + InsertedJoinOrRowIdSql;
            }
            else if (hasPostOutput)
            {
                sql = mergeSql + InsertedJoinOrRowIdSql;
            }
            else
            {
                sql = mergeSql;
            }

            if (hasPreOutput)
            {
                sql = sql.Replace("@(Model.PreOutput)", GetPreOutputColumns(batch)).Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }
            else if (hasPostOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }

            // The table name and insert column names are fixed for the whole batch. The row-level
            // placeholders are filled inside the loop below.
            sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(batch)).Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);
            MergeSqlCache = sql;
        }

        var sb = new StringBuilder();

        for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            var insertNames = new List<string>();

            // The i_, u_ and pk_ prefixes keep the three parameter groups apart. Without them,
            // insert column k, update column k and key k of the same row would share a name such
            // as "@p0_0".
            for (int k = 0; k < insertColumns.Count; k++)
            {
                BulkColumnInfo column = insertColumns[k];
                string parameterName = "@i_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)column.SchemaColumn.DbType;

                if (column.SchemaColumn.Size != 0)
                {
                    parameter.Size = column.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);
                insertNames.Add(parameterName);
            }

            string insertStagingNames = string.Join(", ", insertNames);

            var updateItems = new List<string>();

            for (int k = 0; k < updateColumns.Count; k++)
            {
                BulkColumnInfo column = updateColumns[k];
                string parameterName = "@u_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)column.SchemaColumn.DbType;

                if (column.SchemaColumn.Size != 0)
                {
                    parameter.Size = column.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);

                // When an update formula is mapped, FormulaRewriter.ReplaceStagingPlaceholders
                // receives the formula, the column's Collation and this row's parameter name, and
                // the text it returns becomes the assigned expression.
                if (updateColumns[k].Mapping != null && !string.IsNullOrEmpty(updateColumns[k].Mapping.FormulaUpdate))
                {
                    string formula = FormulaRewriter.ReplaceStagingPlaceholders(updateColumns[k].Mapping.FormulaUpdate, column.Collation, parameterName);
                    updateItems.Add(column.Collation + " = " + formula);
                }
                else
                {
                    updateItems.Add(column.Collation + " = " + parameterName);
                }
            }

            string updateSetStagingNames = string.Join(", ", updateItems);

            // The key parameters feed the UPDATE WHERE clause, the INSERT's NOT EXISTS check and
            // both output SELECTs, because all of them use the PrimaryKeyStagingJoin placeholder.
            List<BulkColumnInfo> keys = batch.Operation.Context.Warnings;
            var items = new List<string>();

            for (int k = 0; k < keys.Count; k++)
            {
                BulkColumnInfo column = keys[k];
                string parameterName = "@pk_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)column.SchemaColumn.DbType;

                if (column.SchemaColumn.Size != 0)
                {
                    parameter.Size = column.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);

                if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1 && column.SchemaColumn.isNullable)
                {
                    items.Add("(" + column.Collation + " = " + parameterName + " OR (" + column.Collation + " IS NULL AND " + parameterName + " IS NULL))");
                }
                else
                {
                    items.Add(column.Collation + " = " + parameterName);
                }
            }

            string primaryKeyJoin = string.Join(" AND ", items);

            // MergePrimaryKeyAndFormula therefore narrows which rows the UPDATE touches, which
            // rows the NOT EXISTS check sees and which rows the output returns.
            if (!string.IsNullOrEmpty(batch.Operation.MergePrimaryKeyAndFormula))
            {
                primaryKeyJoin = primaryKeyJoin + " AND ( " + batch.Operation.MergePrimaryKeyAndFormula + " )";
            }

            DbParameter indexParameter = command.CreateParameter();
            indexParameter.DbType = DbType.Int32;
            indexParameter.ParameterName = "@ZZZ_Index_" + (index - batch.EndIndex);
            command.Parameters.Add(indexParameter);

            // A placeholder that is missing from the chosen template is simply ignored by Replace;
            // for example, UpdateSetStagingNames does not appear in InsertIfNotExistsBlock.
            sb.AppendLine(MergeSqlCache.Replace("@(Model.InsertStagingNames)", insertStagingNames).Replace("@(Model.UpdateSetStagingNames)", updateSetStagingNames).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin).Replace("@(Model.ZZZ_Index)", indexParameter.ParameterName));
        }

        command.CommandText = sb.ToString();
    }

    /// <summary>
    /// Writes one UPDATE group per row. The SET clause is built either from the update columns or,
    /// for a soft delete coming from synchronize, from SynchronizeSoftDeleteFormula. Each row also
    /// gets key parameters and a ZZZ_Index parameter.
    /// </summary>
    public void BuildUpdateCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(UpdateSqlCache))
        {
            BulkOperation operation = batch.Operation;
            bool hasPreOutput = operation.RequiresRowsAffected;
            bool hasPostOutput = operation.Context.Filters.Count > 0;

            string sql;

            // The SELECT before the UPDATE returns the old key values and the SELECT after it
            // returns the new output columns, so a caller can see both states of each row.
            if (hasPreOutput)
            {
                sql = DeleteWithOutputSql + UpdateTemplate + InsertedOutputSql;
            }
            else if (hasPostOutput)
            {
                sql = UpdateTemplate + InsertedOutputSql;
            }
            else
            {
                sql = UpdateTemplate;
            }

            sql = sql.Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);

            if (hasPreOutput)
            {
                sql = sql.Replace("@(Model.PreOutput)", GetPreOutputColumns(batch)).Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }
            else if (hasPostOutput)
            {
                sql = sql.Replace("@(Model.PostOutput)", GetPostOutputColumns(batch));
            }

            UpdateSqlCache = sql;
        }

        var sb = new StringBuilder();

        for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            string updateSetStagingNames = null;

            // For a soft delete the SET clause is the raw SynchronizeSoftDeleteFormula and no
            // value parameters are created. AssignUpdateParameterValues checks the same flag so
            // that it does not look up parameters that were never added.
            if (batch.Operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                updateSetStagingNames = batch.Operation.SynchronizeSoftDeleteFormula;
            }

            if (!batch.Operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                // GetUpdateColumns is called once per row here; its result depends only on the
                // operation's settings, so each row gets the same columns in the same order.
                List<BulkColumnInfo> list = GetUpdateColumns(batch);
                var updateItems = new List<string>();

                for (int k = 0; k < list.Count; k++)
                {
                    BulkColumnInfo column = list[k];
                    // The names use a bare "@" prefix like the insert parameters. This is safe
                    // because a single command holds either insert or update parameters, never
                    // both.
                    string parameterName = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;

                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = parameterName;
                    parameter.DbType = (DbType)column.SchemaColumn.DbType;

                    if (column.SchemaColumn.Size != 0)
                    {
                        parameter.Size = column.SchemaColumn.Size;
                    }

                    command.Parameters.Add(parameter);

                    // UpdateIfNotNull is checked before FormulaUpdate, so a mapping that has both
                    // gets the CASE form. For example, a NULL parameter keeps the current column
                    // value, while 5 writes 5.
                    if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    {
                        updateItems.Add(column.Collation + " = CASE WHEN " + parameterName + " IS NULL THEN " + column.Collation + " ELSE " + parameterName + " END");
                    }
                    else if (list[k].Mapping != null && !string.IsNullOrEmpty(list[k].Mapping.FormulaUpdate))
                    {
                        // The rewritten formula is used as the assigned expression for this
                        // column, as in the merge builder.
                        string formula = FormulaRewriter.ReplaceStagingPlaceholders(list[k].Mapping.FormulaUpdate, column.Collation, parameterName);
                        updateItems.Add(column.Collation + " = " + formula);
                    }
                    else
                    {
                        updateItems.Add(column.Collation + " = " + parameterName);
                    }
                }

                updateSetStagingNames = string.Join(", ", updateItems);
            }

            List<BulkColumnInfo> keys = batch.Operation.Context.Warnings;
            var items = new List<string>();

            for (int k = 0; k < keys.Count; k++)
            {
                BulkColumnInfo column = keys[k];
                string parameterName = "@pk_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = (DbType)column.SchemaColumn.DbType;

                if (column.SchemaColumn.Size != 0)
                {
                    parameter.Size = column.SchemaColumn.Size;
                }

                command.Parameters.Add(parameter);

                if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1 && column.SchemaColumn.isNullable)
                {
                    items.Add("(" + column.Collation + " = " + parameterName + " OR (" + column.Collation + " IS NULL AND " + parameterName + " IS NULL))");
                }
                else
                {
                    items.Add(column.Collation + " = " + parameterName);
                }
            }

            string primaryKeyJoin = string.Join(" AND ", items);

            // UpdatePrimaryKeyAndFormula is added after the key comparisons, so it restricts the
            // UPDATE and, through the same placeholder, both output SELECTs.
            if (!string.IsNullOrEmpty(batch.Operation.UpdatePrimaryKeyAndFormula))
            {
                primaryKeyJoin = primaryKeyJoin + " AND ( " + batch.Operation.UpdatePrimaryKeyAndFormula + " )";
            }

            DbParameter indexParameter = command.CreateParameter();
            indexParameter.DbType = DbType.Int32;
            indexParameter.ParameterName = "@ZZZ_Index_" + (index - batch.EndIndex);
            command.Parameters.Add(indexParameter);

            // updateSetStagingNames can be null only when SynchronizeSoftDeleteFormula is null on
            // the soft-delete path.
            sb.AppendLine(UpdateSqlCache.Replace("@(Model.UpdateSetStagingNames)", updateSetStagingNames).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin).Replace("@(Model.ZZZ_Index)", indexParameter.ParameterName));
        }

        command.CommandText = sb.ToString();
    }

    /// <summary>
    /// Fills the parameters created by BuildDeleteCommand. It must cover the same row range with
    /// the same prefix, suffix and row-number settings, or the name lookups will not find the
    /// parameters.
    /// </summary>
    public void AssignDeleteParameterValues(BulkBatch batch, DbCommand command)
    {
        List<BulkColumnInfo> keys = batch.Operation.Context.Warnings;

        for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            // MoveNext is called exactly once per row before the values are read, so the
            // enumerator's position follows the index. Its result is not checked here.
            batch.ColumnMappings.MoveNext();

            for (int k = 0; k < keys.Count; k++)
            {
                BulkColumnInfo column = keys[k];
                string parameterName = "@pk_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                object value = batch.ColumnMappings.GetValue(column.Converter);
                // A null value becomes DBNull.Value, because ADO.NET treats a null parameter value
                // as missing rather than as SQL NULL.
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }

            // The parameter name uses the relative row number, but the value is the absolute
            // index. For EndIndex 100, row 102 sets "@ZZZ_Index_2" to 102, so output rows carry
            // the source position.
            command.Parameters["@ZZZ_Index_" + (index - batch.EndIndex)].Value = index;
        }
    }

    /// <summary>
    /// Fills the value parameters created by BuildInsertCommand, plus the key parameters when
    /// InsertIfNotExistsSetting is on, advancing ColumnMappings once per row.
    /// </summary>
    public void AssignInsertParameterValues(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;
        // Must return the same columns in the same order as when BuildInsertCommand ran, so the
        // k-th name here points to the same column.
        List<BulkColumnInfo> columns = GetInsertColumns(batch);
        List<BulkColumnInfo> keys = operation.Context.Warnings;

        for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            batch.ColumnMappings.MoveNext();

            for (int k = 0; k < columns.Count; k++)
            {
                BulkColumnInfo column = columns[k];
                string parameterName = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                object value = batch.ColumnMappings.GetValue(column.Converter);
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }

            command.Parameters["@ZZZ_Index_" + (index - batch.EndIndex)].Value = index;

            // Key values are read only when BuildInsertCommand created the pk_ parameters, which
            // happens only for InsertIfNotExistsSetting.
            if (batch.Operation.InsertIfNotExistsSetting)
            {
                for (int k = 0; k < keys.Count; k++)
                {
                    BulkColumnInfo column = keys[k];
                    string parameterName = "@pk_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                    object value = batch.ColumnMappings.GetValue(column.Converter);
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;
                }
            }
        }
    }

    /// <summary>
    /// Fills the i_, u_ and pk_ parameters created by BuildMergeCommand. For Synchronize it also
    /// records key values into the batch.Parameters table and, when Notices exist, extra values
    /// into the batch.Sequence table.
    /// </summary>
    public void AssignMergeParameterValues(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;
        List<BulkColumnInfo> insertColumns = GetInsertColumns(batch);
        List<BulkColumnInfo> updateColumns = GetUpdateColumns(batch);
        List<BulkColumnInfo> keys = operation.Context.Warnings;
        // Context.Notices decides whether each row also gets a row in batch.Sequence, which is
        // then cast to a DataTable.
        bool hasNotices = batch.Operation.Context.Notices.Count > 0;
        DataTable sequenceTable = null;

        if (hasNotices)
        {
            sequenceTable = (DataTable)batch.Sequence;
        }

        // Synchronize follows its own loop so it can add one DataRow per source row to
        // batch.Parameters as well as setting the command parameters; it returns before the shared
        // loop below.
        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            var table = (DataTable)batch.Parameters;

            for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
            {
                // The new row is added to the table before it is filled; every index in the range
                // adds one row, even when there are no key columns.
                DataRow row = table.NewRow();
                table.Rows.Add(row);
                batch.ColumnMappings.MoveNext();

                for (int k = 0; k < insertColumns.Count; k++)
                {
                    BulkColumnInfo column = insertColumns[k];
                    string parameterName = "@i_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                    object value = batch.ColumnMappings.GetValue(column.Converter);
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;
                }

                for (int k = 0; k < updateColumns.Count; k++)
                {
                    BulkColumnInfo column = updateColumns[k];
                    string parameterName = "@u_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                    object value = batch.ColumnMappings.GetValue(column.Converter);
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;
                }

                for (int k = 0; k < keys.Count; k++)
                {
                    BulkColumnInfo column = keys[k];
                    string parameterName = "@pk_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                    object value = batch.ColumnMappings.GetValue(column.Converter);
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;

                    // Key values are also written into the DataRow column named by the key's
                    // Collation. Unlike the command parameters, a null value is not changed to
                    // DBNull.Value here.
                    if (operation.Context.Warnings.Contains(column))
                    {
                        row[column.Collation] = value;
                    }
                }

                if (hasNotices)
                {
                    DataRow sequenceRow = sequenceTable.NewRow();
                    sequenceTable.Rows.Add(sequenceRow);

                    foreach (BulkColumnInfo column in batch.Operation.Context.Notices)
                    {
                        object value = batch.ColumnMappings.GetValue(column.Converter);
                        // Each value is stored in a column named SubsetPrefix followed by the
                        // column's DefaultExpression, so batch.Sequence must already have those
                        // columns.
                        sequenceRow[BulkSubsetOperationBase.SubsetPrefix + column.DefaultExpression] = value;
                    }
                }

                command.Parameters["@ZZZ_Index_" + (index - batch.EndIndex)].Value = index;
            }

            return;
        }

        // Plain merge: the same three parameter groups in the same name format as
        // BuildMergeCommand, but no DataTable rows.
        for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            batch.ColumnMappings.MoveNext();

            for (int k = 0; k < insertColumns.Count; k++)
            {
                BulkColumnInfo column = insertColumns[k];
                string parameterName = "@i_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                object value = batch.ColumnMappings.GetValue(column.Converter);
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }

            for (int k = 0; k < updateColumns.Count; k++)
            {
                BulkColumnInfo column = updateColumns[k];
                string parameterName = "@u_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                object value = batch.ColumnMappings.GetValue(column.Converter);
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }

            for (int k = 0; k < keys.Count; k++)
            {
                BulkColumnInfo column = keys[k];
                string parameterName = "@pk_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                object value = batch.ColumnMappings.GetValue(column.Converter);
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }

            command.Parameters["@ZZZ_Index_" + (index - batch.EndIndex)].Value = index;
        }
    }

    /// <summary>
    /// Fills the value and key parameters created by BuildUpdateCommand, advancing ColumnMappings
    /// once per row.
    /// </summary>
    public void AssignUpdateParameterValues(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;
        List<BulkColumnInfo> columns = GetUpdateColumns(batch);
        List<BulkColumnInfo> keys = operation.Context.Warnings;

        for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            batch.ColumnMappings.MoveNext();

            // Checking the soft-delete flag in the loop condition skips every value parameter,
            // matching BuildUpdateCommand, which creates none in that mode.
            for (int k = 0; !batch.Operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete && k < columns.Count; k++)
            {
                BulkColumnInfo column = columns[k];
                string parameterName = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                object value = batch.ColumnMappings.GetValue(column.Converter);
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }

            for (int k = 0; k < keys.Count; k++)
            {
                BulkColumnInfo column = keys[k];
                string parameterName = "@pk_" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex) + "_" + k + batch.Operation.CommandParameterSuffix;
                object value = batch.ColumnMappings.GetValue(column.Converter);
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }

            // As in the other Assign methods, the relative row number names the parameter and the
            // absolute index is its value.
            command.Parameters["@ZZZ_Index_" + (index - batch.EndIndex)].Value = index;
        }
    }

    /// <summary>
    /// Joins the Collation names of the insertable columns. It repeats GetInsertColumns' list
    /// choice and filter so that the order matches the per-row parameters, and the result is cached
    /// after the first call.
    /// </summary>
    public string GetInsertColumnNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(InsertColumnNamesCache))
        {
            // Both branches apply the same per-action exclusion rules and differ only in the
            // source list, SortKeys or ChildTables.
            if ((batch.Operation.ActionType == BulkOperationActionType.Merge && batch.Operation.MergeKeepIdentitySetting) ||
                (batch.Operation.ActionType == BulkOperationActionType.Synchronize && batch.Operation.SynchronizeKeepidentitySetting) ||
                (batch.Operation.ActionType == BulkOperationActionType.Insert && batch.Operation.InsertKeepIdentitySetting))
            {
                InsertColumnNamesCache = string.Join(", ", batch.Operation.Context.SortKeys.Where(x =>
                {
                    if (batch.Operation.ActionType == BulkOperationActionType.Insert)
                    {
                        if (x.SkipOnUpdate || (x.Mapping != null && x.Mapping.IgnoreOnInsert))
                        {
                            return false;
                        }
                    }

                    if (batch.Operation.ActionType == BulkOperationActionType.Merge)
                    {
                        if (x.IsReadOnly || (x.Mapping != null && x.Mapping.IgnoreOnMergeInsert))
                        {
                            return false;
                        }
                    }

                    if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
                    {
                        if (x.IsIndexed)
                        {
                            return false;
                        }

                        return x.Mapping == null || !x.Mapping.IgnoreOnSynchronizeInsert;
                    }

                    return true;
                }).Select(x => x.Collation));
            }
            else
            {
                InsertColumnNamesCache = string.Join(", ", batch.Operation.Context.ChildTables.Where(x =>
                {
                    if (batch.Operation.ActionType == BulkOperationActionType.Insert)
                    {
                        if (x.SkipOnUpdate || (x.Mapping != null && x.Mapping.IgnoreOnInsert))
                        {
                            return false;
                        }
                    }

                    if (batch.Operation.ActionType == BulkOperationActionType.Merge)
                    {
                        if (x.IsReadOnly || (x.Mapping != null && x.Mapping.IgnoreOnMergeInsert))
                        {
                            return false;
                        }
                    }

                    if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
                    {
                        if (x.IsIndexed)
                        {
                            return false;
                        }

                        return x.Mapping == null || !x.Mapping.IgnoreOnSynchronizeInsert;
                    }

                    return true;
                }).Select(x => x.Collation));
            }
        }

        return InsertColumnNamesCache;
    }

    /// <summary>
    /// Joins one staging expression per column: the mapped FormulaInsert when there is one,
    /// otherwise SourceName. Unlike GetInsertColumnNames, it applies no per-action filter to the
    /// chosen list.
    /// </summary>
    public string GetStagingColumnList(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(StagingColumnListCache))
        {
            List<BulkColumnInfo> list;

            if ((batch.Operation.ActionType == BulkOperationActionType.Merge && batch.Operation.MergeKeepIdentitySetting) ||
                (batch.Operation.ActionType == BulkOperationActionType.Synchronize && batch.Operation.SynchronizeKeepidentitySetting) ||
                (batch.Operation.ActionType == BulkOperationActionType.Insert && batch.Operation.InsertKeepIdentitySetting))
            {
                list = batch.Operation.Context.SortKeys;
            }
            else
            {
                list = batch.Operation.Context.ChildTables;
            }

            StagingColumnListCache = string.Join(", ", list.Select(x =>
            {
                if (x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsert))
                {
                    return x.Mapping.FormulaInsert;
                }

                return x.SourceName;
            }));
        }

        return StagingColumnListCache;
    }

    /// <summary>
    /// Builds the pre-change output list from Context.PrimaryKeys as "Collation AS SourceName",
    /// cached after the first call.
    /// </summary>
    public string GetPreOutputColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(OutputSelectCache))
        {
            OutputSelectCache = string.Join(", ", batch.Operation.Context.PrimaryKeys.Select(x => x.Collation + " AS " + x.SourceName));

            // With no primary keys, "1" keeps the SELECT list from being empty.
            if (string.IsNullOrEmpty(OutputSelectCache))
            {
                OutputSelectCache = "1";
            }
        }

        return OutputSelectCache;
    }

    public string GetPostOutputColumns(BulkBatch batch)
    {
        // Same single-identity test as BuildInsertCommand; the two must agree, or
        // InsertedLastRowIdSql would receive a column list instead of a single alias.
        bool hasIdentitySingle = batch.Operation.Context.Identities.Count == 1 && batch.Operation.Context.Identities[0].SchemaColumn.IsIdentity;

        // Optimized
        if (batch.Operation.ActionType == BulkOperationActionType.Insert && hasIdentitySingle && !batch.Operation.InsertIfNotExistsSetting)
        {
            // For a plain insert, InsertedLastRowIdSql places this bare name after
            // "last_insert_rowid() AS", so it becomes the alias of the returned value.
            return batch.Operation.Context.Identities[0].SourceName;
        }

        // Otherwise every identity entry is listed as "Collation AS SourceName", and "1" is used
        // when there are none, so the SELECT list is never empty.
        IdentityOutputCache = string.Join(", ", batch.Operation.Context.Identities.Select(x => x.Collation + " AS " + x.SourceName));

        if (string.IsNullOrEmpty(IdentityOutputCache))
        {
            IdentityOutputCache = "1";
        }

        return IdentityOutputCache;
    }

    /// <summary>
    /// Builds a key condition between the aliases DestinationTable and StagingTable for the current
    /// action type and caches it in that action's field. Any other action type throws.
    /// </summary>
    public string GetPrimaryKeyJoinCondition(BulkBatch batch)
    {
        if (batch.Operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(InsertJoinCache))
            {
                // The null-safe per-column form from BuildPrimaryKeyComparison is used only with
                // the check enabled and more than one key column; nullability is then decided per
                // column.
                if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1)
                {
                    InsertJoinCache = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x => BuildPrimaryKeyComparison(batch, x)));
                }
                else
                {
                    // The plain insert form ignores any per-column key formula and compares
                    // DestinationTable.Collation with StagingTable.SourceName.
                    InsertJoinCache = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x => "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName));
                }

                if (!string.IsNullOrEmpty(batch.Operation.InsertPrimaryKeyAndFormula))
                {
                    InsertJoinCache = InsertJoinCache + " AND ( " + batch.Operation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return InsertJoinCache;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdateJoinCache))
            {
                if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1)
                {
                    UpdateJoinCache = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x => BuildPrimaryKeyComparison(batch, x)));
                }
                else
                {
                    UpdateJoinCache = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x => BuildPrimaryKeyComparison(batch, x)));
                }

                if (!string.IsNullOrEmpty(batch.Operation.UpdatePrimaryKeyAndFormula))
                {
                    UpdateJoinCache = UpdateJoinCache + " AND ( " + batch.Operation.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return UpdateJoinCache;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(DeleteJoinCache))
            {
                if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1)
                {
                    DeleteJoinCache = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x => BuildPrimaryKeyComparison(batch, x)));
                }
                else
                {
                    // On the plain path for Delete, a mapped FormulaPrimaryKeyDelete replaces the
                    // staging column on the right-hand side of the comparison.
                    DeleteJoinCache = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x =>
                    {
                        if (x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeyDelete))
                        {
                            return "DestinationTable." + x.Collation + " = " + x.Mapping.FormulaPrimaryKeyDelete;
                        }

                        return "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName;
                    }));
                }

                if (!string.IsNullOrEmpty(batch.Operation.DeletePrimaryKeyAndFormula))
                {
                    DeleteJoinCache = DeleteJoinCache + " AND ( " + batch.Operation.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return DeleteJoinCache;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergeJoinCache))
            {
                if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1)
                {
                    MergeJoinCache = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x => BuildPrimaryKeyComparison(batch, x)));
                }
                else
                {
                    // Same rule for Merge, using FormulaPrimaryKeyMerge.
                    MergeJoinCache = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x =>
                    {
                        if (x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeyMerge))
                        {
                            return "DestinationTable." + x.Collation + " = " + x.Mapping.FormulaPrimaryKeyMerge;
                        }

                        return "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName;
                    }));
                }

                if (!string.IsNullOrEmpty(batch.Operation.MergePrimaryKeyAndFormula))
                {
                    MergeJoinCache = MergeJoinCache + " AND ( " + batch.Operation.MergePrimaryKeyAndFormula + " )";
                }
            }

            return MergeJoinCache;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            // For Synchronize, unlike the other actions, no AND formula is added to the key
            // condition.
            if (string.IsNullOrEmpty(SynchronizeJoinCache))
            {
                if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1)
                {
                    SynchronizeJoinCache = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x => BuildPrimaryKeyComparison(batch, x)));
                }
                else
                {
                    SynchronizeJoinCache = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x =>
                    {
                        if (x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeySynchronize))
                        {
                            return "DestinationTable." + x.Collation + " = " + x.Mapping.FormulaPrimaryKeySynchronize;
                        }

                        return "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName;
                    }));
                }
            }

            return SynchronizeJoinCache;
        }

        // Reached for any action type other than Insert, Update, Delete, Merge and Synchronize.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Returns one key comparison between the DestinationTable and StagingTable aliases. A mapped
    /// key formula for the current action replaces the staging side; Insert and any other unlisted
    /// action use none.
    /// </summary>
    public string BuildPrimaryKeyComparison(BulkBatch batch, BulkColumnInfo column)
    {
        string formulaPrimaryKey = "";

        if (column.Mapping != null)
        {
            BulkOperationActionType actionType = batch.Operation.ActionType;

            if (actionType == BulkOperationActionType.Delete)
            {
                formulaPrimaryKey = column.Mapping.FormulaPrimaryKeyDelete;
            }
            else if (actionType == BulkOperationActionType.Merge)
            {
                formulaPrimaryKey = column.Mapping.FormulaPrimaryKeyMerge;
            }
            else if (actionType == BulkOperationActionType.Update)
            {
                formulaPrimaryKey = column.Mapping.FormulaPrimaryKeyUpdate;
            }
            else if (actionType == BulkOperationActionType.Synchronize)
            {
                formulaPrimaryKey = column.Mapping.FormulaPrimaryKeySynchronize;
            }
        }

        string output;

        if (string.IsNullOrEmpty(formulaPrimaryKey))
        {
            // Without a formula, a nullable column gets the null-safe form. For Collation Id and
            // SourceName Id, that is "(DestinationTable.Id = StagingTable.Id OR
            // (DestinationTable.Id IS NULL AND StagingTable.Id IS NULL))".
            if (column.SchemaColumn != null && column.SchemaColumn.isNullable)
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
            // With a formula, the comparison is always a plain "=" and nullability is not
            // considered.
            output = "DestinationTable." + column.Collation + " = " + formulaPrimaryKey;
        }

        return output;
    }

    /// <summary>
    /// Builds a SET list between the StagingTable and DestinationTable aliases from
    /// GetUpdateColumns and caches it after the first call.
    /// </summary>
    public string GetUpdateSetClause(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(UpdateSetCache))
        {
            UpdateSetCache = string.Join(", ", GetUpdateColumns(batch).Select(x =>
            {
                // FormulaUpdate is checked first here, so a mapping with both a formula and
                // UpdateIfNotNull uses the formula unchanged.
                if (x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaUpdate))
                {
                    return x.Collation + " = " + x.Mapping.FormulaUpdate;
                }

                if (x.Mapping != null && x.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                {
                    // IFNULL keeps the destination value when the staging value is NULL. For
                    // example, a staging value of NULL leaves 7 in place, while 9 replaces it.
                    return x.Collation + " = IFNULL(StagingTable." + x.SourceName + ", DestinationTable." + x.Collation + ")";
                }

                return x.Collation + " = StagingTable." + x.SourceName;
            }));
        }

        return UpdateSetCache;
    }
}
