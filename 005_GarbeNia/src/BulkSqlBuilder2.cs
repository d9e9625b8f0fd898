/*
 * Generates the SQL text and ADO.NET parameters for batched bulk delete, insert, merge and update,
 * using SQLite-style ROWID, last_insert_rowid() and changes() to read rows back. Each Prepare
 * method fills the fixed parts of a template once into a public cache field. It then appends one
 * copy per source row from RowCount to BatchOffset inclusive, swapping in row-specific parameter
 * names and creating those parameters on the command. The matching Assign method must run
 * afterwards: it advances BatchIterator once per row and sets values by rebuilding the same names.
 * GetInsertColumns and GetUpdateColumns decide which columns take part, and the Build helpers make
 * and cache column lists and DestinationTable/StagingTable key joins.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;

/// <summary>
/// Templates mark substitution points as @(Model.Name). Table names, column lists and output lists
/// are substituted once when a pattern is cached; key joins, staging names, SET lists and ZZZ_Index
/// stay in the cache and are substituted per row. String.Replace swaps every occurrence, so a
/// placeholder that appears twice, such as the key join in an UPDATE and in its NOT EXISTS,
/// receives the same text and the same parameters each time. No method here clears the caches, so
/// after the first call an instance keeps producing the same statement shape.
/// </summary>
internal class BulkSqlBuilder2
{
    /// <summary>
    /// Returns the row index, the literal action 'Deleted' and the PreOutput columns of the rows
    /// matching the key join. Delete, update and merge place it before their write statement so it
    /// reads the values as they were.
    /// </summary>
    internal const string DeleteOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string InsertOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// Has no FROM clause. With a single identity output column on an Insert, BuildPostOutput
    /// returns just that column's staging name, so the template becomes last_insert_rowid() AS that
    /// name.
    /// </summary>
    internal const string InsertIdentityOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";
    /// <summary>
    /// Reads back the full output column list of the row just inserted, located by ROWID =
    /// last_insert_rowid().
    /// </summary>
    internal const string InsertRowIdOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
    /// <summary>
    /// Its key join comes from the PrimaryKeyStagingJoinMerge placeholder, which
    /// PrepareInsertCommand fills per row when InsertIfNotExists is set.
    /// </summary>
    internal const string MergeInsertOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoinMerge)) OR (changes() = 1 AND ROWID = last_insert_rowid());";
    /// <summary>
    /// Same shape as MergeInsertOutputTemplate but keyed by PrimaryKeyStagingJoin, the placeholder
    /// that PrepareMergeCommand fills per row.
    /// </summary>
    internal const string KeyInsertOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR (changes() = 1 AND ROWID = last_insert_rowid());";

    /// <summary>
    /// Used for a plain insert with at least one column; the staging names become the row's own
    /// parameter list.
    /// </summary>
    internal const string InsertValuesTemplate = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) VALUES ( @(Model.InsertStagingNames) );";
    /// <summary>
    /// Uses INSERT ... SELECT instead of VALUES so that a WHERE NOT EXISTS can be attached,
    /// inserting only when no destination row matches the key join.
    /// </summary>
    internal const string MergeInsertNotExistsTemplate = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoinMerge));";
    /// <summary>
    /// Chosen when the filtered insert column list is empty, so the statement needs neither a
    /// column list nor a value list.
    /// </summary>
    internal const string InsertDefaultValuesTemplate = "INSERT INTO @(Model.DestinationTableName) DEFAULT VALUES;";

    /// <summary>
    /// Both the SET list and the key join are per-row text filled by PrepareUpdateCommand.
    /// </summary>
    internal const string UpdateTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string DeleteTemplate = "DELETE FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

    /// <summary>
    /// An upsert in two statements. The UPDATE runs first and touches only rows already present.
    /// The INSERT then adds the row only when the key join still finds nothing, so each source row
    /// is either updated or inserted.
    /// </summary>
    internal const string UpdateInsertTemplate = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";

    /// <summary>
    /// Insert-only variant for a merge that has no update columns.
    /// </summary>
    internal const string InsertNotExistsTemplate = "\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";

    /// <summary>
    /// Update-only variant for a merge that has no insert columns; source rows without a matching
    /// destination row change nothing.
    /// </summary>
    internal const string UpdateOnlyTemplate = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);\r\n";

    /// <summary>
    /// Statement patterns cached by the four Prepare methods. Each is built on the first call while
    /// it is null or empty and reused unchanged afterwards, holding only the per-row placeholders.
    /// </summary>
    public string DeleteSqlCache;
    public string InsertSqlCache;
    public string MergeSqlCache;
    public string UpdateSqlCache;

    /// <summary>
    /// Caches the comma-separated destination column list made by BuildInsertColumnNames.
    /// </summary>
    public string InsertColumnList;
    /// <summary>
    /// Caches the staging-side list made by BuildInsertStagingNames.
    /// </summary>
    public string InsertStagingNames;
    /// <summary>
    /// Caches the old-value output list; BuildPreOutput stores "1" here when there are no
    /// deleted-output mappings.
    /// </summary>
    public string PreOutputList;
    /// <summary>
    /// Written by BuildPostOutput on each call that does not return the bare identity name; that
    /// method rebuilds it every time instead of returning a stored value.
    /// </summary>
    public string PostOutputList;
    public string SpareSqlCacheOne;
    public string SpareSqlCacheTwo;
    public string SpareSqlCacheThree;
    /// <summary>
    /// One cached key join per action, filled by BuildPrimaryKeyJoin the first time that action
    /// asks for it.
    /// </summary>
    public string InsertPrimaryKeyJoin;
    public string DeletePrimaryKeyJoin;
    public string MergePrimaryKeyJoin;
    public string UpdatePrimaryKeyJoin;
    public string SynchronizePrimaryKeyJoin;
    public string SpareSqlCacheFour;
    public string SpareSqlCacheFfive;
    /// <summary>
    /// Caches the staging-table SET list made by BuildUpdateSetList.
    /// </summary>
    public string UpdateSetList;

    /// <summary>
    /// Get the Columns to be used with "INSERT".
    /// </summary>
    public List<ColumnMapping2> GetInsertColumns(BulkOperationContext i)
    {
        List<ColumnMapping2> columns;

        // Identity columns join the base list only when the KeepIdentity flag of the current
        // action is set. For example, a Merge with MergeKeepIdentity starts from
        // InsertColumnsWithIdentity, but an Insert uses InsertColumns unless InsertKeepIdentity is
        // set, because each flag counts only for its own action.
        if ((i.BulkOperation.Action == BulkOperationActionType.Merge && i.BulkOperation.MergeKeepIdentity) ||
            i.BulkOperation.Action == BulkOperationActionType.Synchronize && i.BulkOperation.SynchronizeKeepidentity ||
            i.BulkOperation.Action == BulkOperationActionType.Insert && i.BulkOperation.InsertKeepIdentity)
            columns = i.BulkOperation.Context.InsertColumnsWithIdentity;
        else
            columns = i.BulkOperation.Context.InsertColumns;

        // A column is dropped when the action's ignore flag is set on the column or on its
        // Mapping; a null Mapping counts as not ignored. Update and Delete apply no filter. A new
        // list is returned on every call, and the Prepare and Assign methods each call this
        // separately and put each column's position j into parameter names, so the flags must not
        // change between the two calls or the names will not line up.
        return columns.Where(s =>
        {
            if (i.BulkOperation.Action == BulkOperationActionType.Insert)
            {
                if (s.IgnoreOnInsert || (s.Mapping != null && s.Mapping.IgnoreOnInsert))
                    return false;
            }
            if (i.BulkOperation.Action == BulkOperationActionType.Merge)
            {
                if (s.IgnoreOnMergeInsert || (s.Mapping != null && s.Mapping.IgnoreOnMergeInsert))
                    return false;
            }
            if (i.BulkOperation.Action == BulkOperationActionType.Synchronize)
            {
                if (s.IgnoreOnSynchronizeInsert)
                    return false;

                // Synchronize returns here, after checking both the column flag and the Mapping
                // flag.
                return s.Mapping == null || !s.Mapping.IgnoreOnSynchronizeInsert;
            }

            return true;
        }).ToList();
    }

    /// <summary>
    /// Get the Columns to be used with "SET".
    /// </summary>
    public List<ColumnMapping2> GetUpdateColumns(BulkOperationContext i)
    {
        // Same filtering pattern as GetInsertColumns, using the update flags. Update, Merge and
        // Synchronize each check their own IgnoreOn flag on the column and on its Mapping, while
        // Insert and Delete keep every update column. The order of the result sets the j in the
        // update parameter names.
        return i.BulkOperation.Context.UpdateColumns.Where(s =>
        {
            if (i.BulkOperation.Action == BulkOperationActionType.Update)
            {
                if (s.IgnoreOnUpdate || (s.Mapping != null && s.Mapping.IgnoreOnUpdate))
                    return false;
            }
            if (i.BulkOperation.Action == BulkOperationActionType.Merge)
            {
                if (s.IgnoreOnMergeUpdate || (s.Mapping != null && s.Mapping.IgnoreOnMergeUpdate))
                    return false;
            }
            if (i.BulkOperation.Action == BulkOperationActionType.Synchronize)
            {
                if (s.IgnoreOnSynchronizeUpdate)
                    return false;

                return s.Mapping == null || !s.Mapping.IgnoreOnSynchronizeUpdate;
            }

            return true;
        }).ToList();
    }

    /// <summary>
    /// Write (if needed) the command "@pk".
    /// Navigate each data and creates the "@pk" parameters.
    /// </summary>
    public void PrepareDeleteCommand(BulkOperationContext i, DbCommand dbCommand)
    {
        // The statement template is built only once per instance and reused for every later batch.
        // A change to IsValidationRequired, the output columns or the table name after the first call has no
        // effect on this cache.
        if (string.IsNullOrEmpty(DeleteSqlCache))
        {
            var operation = i.BulkOperation;
            var output = operation.IsValidationRequired;
            var hasOutput = operation.Context.OutputMappings.Count > 0;

            // With IsValidationRequired the SELECT of the old values is placed before the DELETE, so it reads
            // the row while it still exists.
            var commandPattern = output ? DeleteOutputTemplate + DeleteTemplate : DeleteTemplate;
            commandPattern = commandPattern.Replace("@(Model.DestinationTableName)", i.BulkOperation.Context.DestinationTableName);

            // Only the placeholders that are the same for every row are filled here;
            // PrimaryKeyStagingJoin and ZZZ_Index stay in the cached text for the row loop below.
            if (output)
                commandPattern = commandPattern.Replace("@(Model.PreOutput)", BuildPreOutput(i));
            else if (hasOutput)
                commandPattern = commandPattern.Replace("@(Model.PostOutput)", BuildPostOutput(i));

            DeleteSqlCache = commandPattern;
        }

        var sb = new StringBuilder();

        // Both bounds are inclusive, so BatchOffset is the number of the last row, not a count.
        // RowCount 40 and BatchOffset 44 give five rows with relative positions 0 to 4, and the
        // command text holds five copies of the statement, or ten statements when the old-value
        // SELECT is included.
        for (int n = i.RowCount; n <= i.BatchOffset; n++)
        {
            var primaryKeys = i.BulkOperation.Context.PrimaryKeyMappings;

            var names = new List<string>();

            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var column = primaryKeys[j];

                // Parameter names are "@pk_" + prefix + row token + "_" + key position + suffix.
                // With CommandParameterAddRowIndex off the row token is the row's position within the
                // batch, so the batch starting at row 40 names its third row's second key
                // "@pk_2_1"; with it on the token is the absolute row number n, giving "@pk_42_1".
                // The Assign methods rebuild the same name to find the parameter, so both sides
                // must format it identically.
                var name = "@pk_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                // Each parameter takes its DbType and Size from the destination column. Its value
                // stays unset until AssignKeyParameterValues fills it.
                var parameter = dbCommand.CreateParameter();
                parameter.ParameterName = name;
                parameter.DbType = (DbType)column.DestinationColumn.DbType;
                // A Size of 0 means no size, so the parameter's Size is left untouched.
                if (column.DestinationColumn.Size != 0)
                    parameter.Size = column.DestinationColumn.Size;

                dbCommand.Parameters.Add(parameter);

                // The NULL-matching comparison is written only for a key of two or more columns
                // with DisablePrimaryKeyNullCheck off, and only for nullable columns. With a
                // one-column key or the check disabled, plain = is used, and since NULL = NULL is
                // not true in SQL a NULL key then matches nothing. With A nullable and B not: (A =
                // @pk_0_0 OR (A IS NULL AND @pk_0_0 IS NULL)) AND B = @pk_0_1.
                if (!i.BulkOperation.DisablePrimaryKeyNullCheck && i.BulkOperation.Context.PrimaryKeyMappings.Count > 1)
                {
                    if (column.DestinationColumn.IsNullable)
                        names.Add($"({column.DestinationEscapedName} = {name} OR ({column.DestinationEscapedName} IS NULL AND {name} IS NULL))");
                    else
                        names.Add($"{column.DestinationEscapedName} = {name}");
                }
                else
                {
                    names.Add($"{column.DestinationEscapedName} = {name}");
                }
            }

            var pk = string.Join(" AND ", names);

            // The action-specific AND formula is wrapped in parentheses so that an OR inside it
            // cannot bind across the key terms.
            if (!string.IsNullOrEmpty(i.BulkOperation.DeletePrimaryKeyAndFormula))
                pk = pk + " AND ( " + i.BulkOperation.DeletePrimaryKeyAndFormula + " )";

            // The index parameter name always uses the row's position within the batch, even with
            // CommandParameterAddRowIndex on. The Assign methods find it by that same relative
            // name and store the absolute row number in it.
            var pIndex = dbCommand.CreateParameter();
            pIndex.DbType = DbType.Int32;
            pIndex.ParameterName = "@ZZZ_Index_" + (n - i.RowCount);

            // Each row gets its own copy of the cached statement. Because Replace changes every
            // occurrence, the same key text lands in both the old-value SELECT and the DELETE.
            sb.AppendLine(DeleteSqlCache.Replace("@(Model.PrimaryKeyStagingJoin)", pk).Replace("@(Model.ZZZ_Index)", pIndex.ParameterName));
            dbCommand.Parameters.Add(pIndex);
        }

        // CommandText is replaced whole, while parameters are only ever added to the command here,
        // never removed.
        dbCommand.CommandText = sb.ToString();
    }

    /// <summary>
    /// Write (if needed) the command "@" and "@pk".
    /// Navigate each data and creates the "@" and "@pk" parameters.
    /// </summary>
    public void PrepareInsertCommand(BulkOperationContext i, DbCommand dbCommand)
    {
        // Computed on every call, even when the pattern is already cached, because the row loop
        // needs the column count and order.
        var columns = GetInsertColumns(i);

        if (string.IsNullOrEmpty(InsertSqlCache))
        {
            var operation = i.BulkOperation;
            var output = operation.IsValidationRequired;
            var hasOutput = operation.Context.OutputMappings.Count > 0;
            var hasColumns = columns != null && columns.Count > 0;

            // InsertIfNotExists takes precedence over the column check; otherwise an empty column
            // list falls back to DEFAULT VALUES.
            var baseCommand = operation.InsertIfNotExists ? MergeInsertNotExistsTemplate : (hasColumns ? InsertValuesTemplate : InsertDefaultValuesTemplate);
            // True only when exactly one column is output on insert and it is an identity column.
            // Its value can then be read straight from last_insert_rowid() without a table lookup.
            var isIdentity = operation.Context.OutputInsertedMappings.Count == 1 && operation.Context.OutputInsertedMappings[0].DestinationColumn.IsIdentity;
            // With InsertIfNotExists, the output SELECT matches on the key join or, when the insert
            // added the row, on the last inserted ROWID, so it also returns a row that was already
            // there and was not inserted.
            var commandPattern = (output || hasOutput) ? (operation.InsertIfNotExists ? baseCommand + MergeInsertOutputTemplate : baseCommand + (isIdentity ? InsertIdentityOutputTemplate : InsertRowIdOutputTemplate)) : baseCommand;

            // InsertColumnNames comes from BuildInsertColumnNames in GetInsertColumns order, the
            // same order as the per-row value parameters, so column names and values pair up by
            // position.
            commandPattern = commandPattern.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(i)).Replace("@(Model.DestinationTableName)", i.BulkOperation.Context.DestinationTableName);

            if (output)
                commandPattern = commandPattern.Replace("@(Model.PostOutput)", BuildPostOutput(i));
            else if (hasOutput)
                commandPattern = commandPattern.Replace("@(Model.PostOutput)", BuildPostOutput(i));

            InsertSqlCache = commandPattern;
        }

        var sb = new StringBuilder();

        for (int n = i.RowCount; n <= i.BatchOffset; n++)
        {
            var names = new List<string>();
            // pk stays empty unless InsertIfNotExists is set. The PrimaryKeyStagingJoinMerge
            // placeholder appears only in the templates chosen under that flag, so the empty
            // replacement leaves other inserts unchanged.
            var pk = "";

            for (int j = 0; j < columns.Count; j++)
            {
                var column = columns[j];

                // Value parameters carry no letter tag, only the prefix, the row token and the
                // column position j. PrepareUpdateCommand names its SET values the same way.
                var name = "@" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                var parameter = dbCommand.CreateParameter();
                parameter.ParameterName = name;
                parameter.DbType = (DbType)column.DestinationColumn.DbType;
                if (column.DestinationColumn.Size != 0)
                    parameter.Size = column.DestinationColumn.Size;

                dbCommand.Parameters.Add(parameter);

                names.Add(name);
            }

            // Key parameters are added alongside the value parameters so that the NOT EXISTS check
            // and the output SELECT can match the destination row. AssignInsertParameterValues
            // reads their values separately through each key mapping's own accessor.
            if (i.BulkOperation.InsertIfNotExists)
            {
                var primaryKeysList = new List<string>();
                var primaryKeys = i.BulkOperation.Context.PrimaryKeyMappings;

                for (int j = 0; j < primaryKeys.Count; j++)
                {
                    var column = primaryKeys[j];

                    var name = "@pk_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                    var parameter = dbCommand.CreateParameter();
                    parameter.ParameterName = name;
                    parameter.DbType = (DbType)column.DestinationColumn.DbType;
                    if (column.DestinationColumn.Size != 0)
                        parameter.Size = column.DestinationColumn.Size;

                    dbCommand.Parameters.Add(parameter);

                    if (!i.BulkOperation.DisablePrimaryKeyNullCheck && i.BulkOperation.Context.PrimaryKeyMappings.Count > 1)
                    {
                        if (column.DestinationColumn.IsNullable)
                            primaryKeysList.Add($"({column.DestinationEscapedName} = {name} OR ({column.DestinationEscapedName} IS NULL AND {name} IS NULL))");
                        else
                            primaryKeysList.Add($"{column.DestinationEscapedName} = {name}");
                    }
                    else
                    {
                        primaryKeysList.Add($"{column.DestinationEscapedName} = {name}");
                    }
                }

                pk = string.Join(" AND ", primaryKeysList);

                // InsertPrimaryKeyAndFormula is appended in parentheses, like the AND formulas of
                // the other actions.
                if (!string.IsNullOrEmpty(i.BulkOperation.InsertPrimaryKeyAndFormula))
                    pk = pk + " AND ( " + i.BulkOperation.InsertPrimaryKeyAndFormula + " )";
            }

            // Created for every row, with or without output, because AssignInsertParameterValues
            // always sets it by name.
            var pIndex = dbCommand.CreateParameter();
            pIndex.DbType = DbType.Int32;
            pIndex.ParameterName = "@ZZZ_Index_" + (n - i.RowCount);
            dbCommand.Parameters.Add(pIndex);

            var inNames = string.Join(", ", names);

            // One statement copy per row, with its value list, key join and index name
            // substituted.
            sb.AppendLine(InsertSqlCache.Replace("@(Model.InsertStagingNames)", inNames).Replace("@(Model.PrimaryKeyStagingJoinMerge)", pk).Replace("@(Model.ZZZ_Index)", pIndex.ParameterName));
        }

        dbCommand.CommandText = sb.ToString();
    }

    /// <summary>
    /// Write (if needed) the command "@u", "@i" and "@pk".
    /// Navigate each data and creates the "@u", "@i" and "@pk" parameters.
    /// </summary>
    public void PrepareMergeCommand(BulkOperationContext i, DbCommand dbCommand)
    {
        // Both lists are needed on every call: their counts choose the template, and they drive
        // the per-row parameter loops.
        var inserts = GetInsertColumns(i);
        var updates = GetUpdateColumns(i);

        if (string.IsNullOrEmpty(MergeSqlCache))
        {
            var operation = i.BulkOperation;
            var output = operation.IsValidationRequired;
            var hasOutput = operation.Context.OutputMappings.Count > 0;

            // A merge with neither list would have no statement to run, so it fails before
            // anything is cached.
            if (inserts.Count == 0 && updates.Count == 0)
                throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");

            string baseCommand;
            // Both lists give update-then-insert, inserts alone give insert-if-missing, and
            // updates alone give update-only.
            if (inserts.Count != 0)
                baseCommand = updates.Count != 0 ? UpdateInsertTemplate : InsertNotExistsTemplate;
            else
                baseCommand = UpdateOnlyTemplate;

            // IsValidationRequired adds the pre-image SELECT ahead of the write. Any output afterwards reads
            // rows by key join or, when the statement before changed a row, by the last inserted
            // ROWID.
            var commandPattern = output ? DeleteOutputTemplate + baseCommand + KeyInsertOutputTemplate : (hasOutput ? baseCommand + KeyInsertOutputTemplate : baseCommand);

            if (output)
                commandPattern = commandPattern.Replace("@(Model.PreOutput)", BuildPreOutput(i)).Replace("@(Model.PostOutput)", BuildPostOutput(i));
            else if (hasOutput)
                commandPattern = commandPattern.Replace("@(Model.PostOutput)", BuildPostOutput(i));

            // The table name is replaced last and reaches every occurrence across the write
            // statements and the output SELECTs.
            commandPattern = commandPattern.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(i)).Replace("@(Model.DestinationTableName)", i.BulkOperation.Context.DestinationTableName);

            MergeSqlCache = commandPattern;
        }

        var sb = new StringBuilder();

        for (int n = i.RowCount; n <= i.BatchOffset; n++)
        {
            var insertNames = new List<string>();

            for (int j = 0; j < inserts.Count; j++)
            {
                var column = inserts[j];

                // The i_, u_ and pk_ tags keep a row's three parameter groups apart, since each
                // group numbers its columns from 0. AssignDataTableValues rebuilds the same three
                // forms.
                var name = "@i_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                var parameter = dbCommand.CreateParameter();
                parameter.ParameterName = name;
                parameter.DbType = (DbType)column.DestinationColumn.DbType;
                if (column.DestinationColumn.Size != 0)
                    parameter.Size = column.DestinationColumn.Size;

                dbCommand.Parameters.Add(parameter);

                insertNames.Add(name);
            }

            var inNames = string.Join(", ", insertNames);

            var updateSetList = new List<string>();

            for (int j = 0; j < updates.Count; j++)
            {
                var column = updates[j];

                var name = "@u_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                var parameter = dbCommand.CreateParameter();
                parameter.ParameterName = name;
                parameter.DbType = (DbType)column.DestinationColumn.DbType;
                if (column.DestinationColumn.Size != 0)
                    parameter.Size = column.DestinationColumn.Size;

                dbCommand.Parameters.Add(parameter);

                // With a FormulaUpdate on the mapping, FormulaResolver.ResolveFormula receives the
                // formula, the escaped column and this row's parameter name, and its result
                // becomes the right-hand side. Otherwise the parameter is assigned directly.
                if (updates[j].Mapping != null && !string.IsNullOrEmpty(updates[j].Mapping.FormulaUpdate))
                    updateSetList.Add($"{column.DestinationEscapedName} = {FormulaResolver.ResolveFormula(updates[j].Mapping.FormulaUpdate, column.DestinationEscapedName, name)}");
                else
                    updateSetList.Add($"{column.DestinationEscapedName} = {name}");
            }

            var upNames = string.Join(", ", updateSetList);

            var primaryKeys = i.BulkOperation.Context.PrimaryKeyMappings;
            var primaryKeysList = new List<string>();

            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var column = primaryKeys[j];

                var name = "@pk_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                var parameter = dbCommand.CreateParameter();
                parameter.ParameterName = name;
                parameter.DbType = (DbType)column.DestinationColumn.DbType;
                if (column.DestinationColumn.Size != 0)
                    parameter.Size = column.DestinationColumn.Size;

                dbCommand.Parameters.Add(parameter);

                if (!i.BulkOperation.DisablePrimaryKeyNullCheck && i.BulkOperation.Context.PrimaryKeyMappings.Count > 1)
                {
                    if (primaryKeys[j].DestinationColumn.IsNullable)
                        primaryKeysList.Add($"({primaryKeys[j].DestinationEscapedName} = {name} OR ({primaryKeys[j].DestinationEscapedName} IS NULL AND {name} IS NULL))");
                    else
                        primaryKeysList.Add($"{primaryKeys[j].DestinationEscapedName} = {name}");
                }
                else
                {
                    primaryKeysList.Add($"{primaryKeys[j].DestinationEscapedName} = {name}");
                }
            }

            var pk = string.Join(" AND ", primaryKeysList);

            // MergePrimaryKeyAndFormula narrows what counts as a match for the UPDATE, the NOT
            // EXISTS and the output SELECTs alike, because all of them take this one pk text.
            if (!string.IsNullOrEmpty(i.BulkOperation.MergePrimaryKeyAndFormula))
                pk = pk + " AND ( " + i.BulkOperation.MergePrimaryKeyAndFormula + " )";

            var pIndex = dbCommand.CreateParameter();
            pIndex.DbType = DbType.Int32;
            pIndex.ParameterName = "@ZZZ_Index_" + (n - i.RowCount);
            dbCommand.Parameters.Add(pIndex);

            // In UpdateInsertTemplate, PrimaryKeyStagingJoin appears twice, plus once in each
            // output SELECT, and Replace fills every occurrence with the same @pk_ parameters.
            sb.AppendLine(MergeSqlCache.Replace("@(Model.InsertStagingNames)", inNames).Replace("@(Model.UpdateSetStagingNames)", upNames).Replace("@(Model.PrimaryKeyStagingJoin)", pk).Replace("@(Model.ZZZ_Index)", pIndex.ParameterName));
        }

        dbCommand.CommandText = sb.ToString();
    }

    /// <summary>
    /// Write (if needed) the command "@" and "@pk".
    /// Navigate each data and creates the "@" and "@pk" parameters.
    /// </summary>
    public void PrepareUpdateCommand(BulkOperationContext i, DbCommand dbCommand)
    {
        if (string.IsNullOrEmpty(UpdateSqlCache))
        {
            var operation = i.BulkOperation;
            var output = operation.IsValidationRequired;
            var hasOutput = operation.Context.OutputMappings.Count > 0;

            // Update output uses the insert output template to read the new values after the
            // UPDATE. With IsValidationRequired, the delete output template comes first to capture the old
            // values.
            var commandPattern = output ? DeleteOutputTemplate + UpdateTemplate + InsertOutputTemplate : (hasOutput ? UpdateTemplate + InsertOutputTemplate : UpdateTemplate);
            commandPattern = commandPattern.Replace("@(Model.DestinationTableName)", i.BulkOperation.Context.DestinationTableName);

            if (output)
                commandPattern = commandPattern.Replace("@(Model.PreOutput)", BuildPreOutput(i)).Replace("@(Model.PostOutput)", BuildPostOutput(i));
            else if (hasOutput)
                commandPattern = commandPattern.Replace("@(Model.PostOutput)", BuildPostOutput(i));

            UpdateSqlCache = commandPattern;
        }

        var sb = new StringBuilder();

        for (int n = i.RowCount; n <= i.BatchOffset; n++)
        {
            string upNames = null;

            // A synchronize soft delete puts the formula in place of the whole SET list and
            // creates no value parameters, so AssignUpdateParameterValues skips the update columns
            // in this mode.
            if (i.BulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                upNames = i.BulkOperation.SynchronizeSoftDeleteFormula;
            }
            else
            {
                // Evaluated per row; the list feeds both the SET text and the parameter positions
                // j.
                var updates = GetUpdateColumns(i);
                var updateSetList = new List<string>();

                for (int j = 0; j < updates.Count; j++)
                {
                    var column = updates[j];

                    var name = "@" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                    var parameter = dbCommand.CreateParameter();
                    parameter.ParameterName = name;
                    parameter.DbType = (DbType)column.DestinationColumn.DbType;
                    if (column.DestinationColumn.Size != 0)
                        parameter.Size = column.DestinationColumn.Size;

                    dbCommand.Parameters.Add(parameter);

                    // UpdateIfNotNull is tested before FormulaUpdate, so a mapping with both gets
                    // the CASE form. With it, a row whose parameter is NULL sets the column to
                    // itself and leaves the stored value as it was.
                    if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                        updateSetList.Add($"{column.DestinationEscapedName} = CASE WHEN {name} IS NULL THEN {column.DestinationEscapedName} ELSE {name} END");
                    else if (updates[j].Mapping != null && !string.IsNullOrEmpty(updates[j].Mapping.FormulaUpdate))
                        updateSetList.Add($"{column.DestinationEscapedName} = {FormulaResolver.ResolveFormula(updates[j].Mapping.FormulaUpdate, column.DestinationEscapedName, name)}");
                    else
                        updateSetList.Add($"{column.DestinationEscapedName} = {name}");
                }

                upNames = string.Join(", ", updateSetList);
            }

            var primaryKeys = i.BulkOperation.Context.PrimaryKeyMappings;
            var primaryKeysList = new List<string>();

            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var column = primaryKeys[j];

                var name = "@pk_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                var parameter = dbCommand.CreateParameter();
                parameter.ParameterName = name;
                parameter.DbType = (DbType)column.DestinationColumn.DbType;
                if (column.DestinationColumn.Size != 0)
                    parameter.Size = column.DestinationColumn.Size;

                dbCommand.Parameters.Add(parameter);

                if (!i.BulkOperation.DisablePrimaryKeyNullCheck && i.BulkOperation.Context.PrimaryKeyMappings.Count > 1)
                {
                    if (primaryKeys[j].DestinationColumn.IsNullable)
                        primaryKeysList.Add($"({primaryKeys[j].DestinationEscapedName} = {name} OR ({primaryKeys[j].DestinationEscapedName} IS NULL AND {name} IS NULL))");
                    else
                        primaryKeysList.Add($"{primaryKeys[j].DestinationEscapedName} = {name}");
                }
                else
                {
                    primaryKeysList.Add($"{primaryKeys[j].DestinationEscapedName} = {name}");
                }
            }

            var pk = string.Join(" AND ", primaryKeysList);

            // UpdatePrimaryKeyAndFormula reaches the WHERE of the UPDATE and of every output
            // SELECT, since they share the one placeholder.
            if (!string.IsNullOrEmpty(i.BulkOperation.UpdatePrimaryKeyAndFormula))
                pk = pk + " AND ( " + i.BulkOperation.UpdatePrimaryKeyAndFormula + " )";

            var pIndex = dbCommand.CreateParameter();
            pIndex.DbType = DbType.Int32;
            pIndex.ParameterName = "@ZZZ_Index_" + (n - i.RowCount);
            dbCommand.Parameters.Add(pIndex);

            // In soft delete mode upNames is the formula text itself, so the SET clause is
            // whatever SynchronizeSoftDeleteFormula holds.
            sb.AppendLine(UpdateSqlCache.Replace("@(Model.UpdateSetStagingNames)", upNames).Replace("@(Model.PrimaryKeyStagingJoin)", pk).Replace("@(Model.ZZZ_Index)", pIndex.ParameterName));
        }

        dbCommand.CommandText = sb.ToString();
    }

    /// <summary>
    /// Input value sets the commands "@pk" values.
    /// </summary>
    public void AssignKeyParameterValues(BulkOperationContext i, DbCommand dbCommand)
    {
        // Matches the parameters PrepareDeleteCommand creates: @pk_ keys and the row index.
        var primaryKeys = i.BulkOperation.Context.PrimaryKeyMappings;

        for (int n = i.RowCount; n <= i.BatchOffset; n++)
        {
            // MoveNext is called once per loop pass, so the reader must already sit just before
            // row RowCount and hold at least BatchOffset - RowCount + 1 rows. The Assign methods
            // must run after the matching Prepare method, because they look up parameters by name
            // and never create them.
            i.BatchIterator.MoveNext();

            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var column = primaryKeys[j];

                var name = "@pk_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                // A null from the accessor is stored as DBNull.Value, which ADO.NET sends as SQL
                // NULL; a null Value would instead mean that no value was supplied.
                dbCommand.Parameters[name].Value = i.BatchIterator.GetValue(column.Accessor) ?? DBNull.Value;
            }

            // The index holds the absolute row number. In a batch starting at row 40, @ZZZ_Index_0
            // gets 40, so output rows carry the source row's number rather than its position in
            // the batch.
            dbCommand.Parameters["@ZZZ_Index_" + (n - i.RowCount)].Value = n;
        }
    }

    /// <summary>
    /// Input value sets the commands "@" and "@pk" values.
    /// </summary>
    public void AssignInsertParameterValues(BulkOperationContext i, DbCommand dbCommand)
    {
        var operation = i.BulkOperation;
        // Must yield the same columns in the same order as the list PrepareInsertCommand used,
        // because values are matched by the position j inside each name.
        var inserts = GetInsertColumns(i);
        var primaryKeys = operation.Context.PrimaryKeyMappings;

        for (int n = i.RowCount; n <= i.BatchOffset; n++)
        {
            i.BatchIterator.MoveNext();

            for (int j = 0; j < inserts.Count; j++)
            {
                var column = inserts[j];

                var name = "@" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                dbCommand.Parameters[name].Value = i.BatchIterator.GetValue(column.Accessor) ?? DBNull.Value;
            }

            dbCommand.Parameters["@ZZZ_Index_" + (n - i.RowCount)].Value = n;

            // Key parameters exist only under InsertIfNotExists, as in PrepareInsertCommand;
            // without the flag these names were never added to the command.
            if (i.BulkOperation.InsertIfNotExists)
            {
                for (int j = 0; j < primaryKeys.Count; j++)
                {
                    var column = primaryKeys[j];

                    var name = "@pk_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                    dbCommand.Parameters[name].Value = i.BatchIterator.GetValue(column.Accessor) ?? DBNull.Value;
                }
            }
        }
    }

    /// <summary>
    /// Input value sets the commands "@i", "@u" and "@pk" values.
    /// </summary>
    public void AssignDataTableValues(BulkOperationContext i, DbCommand dbCommand)
    {
        // Fills the @i_, @u_ and @pk_ parameters built by PrepareMergeCommand.
        var operation = i.BulkOperation;

        var inserts = GetInsertColumns(i);
        var updates = GetUpdateColumns(i);
        var primaryKeys = operation.Context.PrimaryKeyMappings;

        // CustomState is expected to hold the subset table whenever SynchronizeDeleteKeySubsetMappings is non-empty.
        DataTable subsetTable = null;
        var hasSubset = i.BulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Count > 0;

        if (hasSubset)
            subsetTable = (DataTable)i.CustomState;

        // Besides setting parameters, Synchronize records each row's key values in the DataTable
        // held by Result. When subset mappings exist, it also records the subset values in the
        // CustomState table.
        if (operation.Action == BulkOperationActionType.Synchronize)
        {
            var resultTable = (DataTable)i.Result;

            for (int n = i.RowCount; n <= i.BatchOffset; n++)
            {
                // A result row is added for every source row before its values are known. It
                // receives only the primary key columns, stored under their destination names.
                var row = resultTable.NewRow();
                resultTable.Rows.Add(row);

                i.BatchIterator.MoveNext();

                for (int j = 0; j < inserts.Count; j++)
                {
                    var column = inserts[j];

                    var name = "@i_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                    dbCommand.Parameters[name].Value = i.BatchIterator.GetValue(column.Accessor) ?? DBNull.Value;
                }

                for (int j = 0; j < updates.Count; j++)
                {
                    var column = updates[j];

                    var name = "@u_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                    dbCommand.Parameters[name].Value = i.BatchIterator.GetValue(column.Accessor) ?? DBNull.Value;
                }

                for (int j = 0; j < primaryKeys.Count; j++)
                {
                    var column = primaryKeys[j];

                    var name = "@pk_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                    // The value is read once and used for both the parameter and the result row.
                    var value = i.BatchIterator.GetValue(column.Accessor);
                    dbCommand.Parameters[name].Value = value ?? DBNull.Value;

                    if (operation.Context.PrimaryKeyMappings.Contains(column))
                        row[column.DestinationName] = value;
                }

                if (hasSubset)
                {
                    var subsetRow = subsetTable.NewRow();
                    subsetTable.Rows.Add(subsetRow);

                    foreach (var column in i.BulkOperation.Context.SynchronizeDeleteKeySubsetMappings)
                    {
                        var value = i.BatchIterator.GetValue(column.Accessor);
                        // Subset columns are named SubsetBulkOperation.SubsetPrefix plus the
                        // destination name, and each gets the current row's value for that
                        // mapping.
                        subsetRow[SubsetBulkOperation.SubsetPrefix + column.DestinationName] = value;
                    }
                }

                dbCommand.Parameters["@ZZZ_Index_" + (n - i.RowCount)].Value = n;
            }

            // Returning here keeps the general loop below from advancing the iterator a second
            // time over the same range.
            return;
        }

        // For other actions the same three parameter groups are filled without recording anything
        // in tables.
        for (int n = i.RowCount; n <= i.BatchOffset; n++)
        {
            i.BatchIterator.MoveNext();

            for (int j = 0; j < inserts.Count; j++)
            {
                var column = inserts[j];

                var name = "@i_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                dbCommand.Parameters[name].Value = i.BatchIterator.GetValue(column.Accessor) ?? DBNull.Value;
            }

            for (int j = 0; j < updates.Count; j++)
            {
                var column = updates[j];

                var name = "@u_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                dbCommand.Parameters[name].Value = i.BatchIterator.GetValue(column.Accessor) ?? DBNull.Value;
            }

            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var column = primaryKeys[j];

                var name = "@pk_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                dbCommand.Parameters[name].Value = i.BatchIterator.GetValue(column.Accessor) ?? DBNull.Value;
            }

            dbCommand.Parameters["@ZZZ_Index_" + (n - i.RowCount)].Value = n;
        }
    }

    /// <summary>
    /// Input value sets the commands "@" and "@pk" values.
    /// </summary>
    public void AssignUpdateParameterValues(BulkOperationContext i, DbCommand dbCommand)
    {
        var operation = i.BulkOperation;
        var updates = GetUpdateColumns(i);
        var primaryKeys = operation.Context.PrimaryKeyMappings;

        for (int n = i.RowCount; n <= i.BatchOffset; n++)
        {
            i.BatchIterator.MoveNext();

            // The soft delete flag sits in the loop condition, so in that mode no update value is
            // looked up, matching PrepareUpdateCommand, which created none. Key and index
            // parameters are still set.
            for (int j = 0; !operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete && j < updates.Count; j++)
            {
                var column = updates[j];

                var name = "@" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                dbCommand.Parameters[name].Value = i.BatchIterator.GetValue(column.Accessor) ?? DBNull.Value;
            }

            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var column = primaryKeys[j];

                var name = "@pk_" + i.BulkOperation.CommandParameterPrefix + (!i.BulkOperation.CommandParameterAddRowIndex ? ((n - i.RowCount) + "_") : (n + "_")) + j + i.BulkOperation.CommandParameterSuffix;

                dbCommand.Parameters[name].Value = i.BatchIterator.GetValue(column.Accessor) ?? DBNull.Value;
            }

            dbCommand.Parameters["@ZZZ_Index_" + (n - i.RowCount)].Value = n;
        }
    }

    /// <summary>
    /// Gets the column mapping "INSERT".
    /// </summary>
    public string BuildInsertColumnNames(BulkOperationContext i)
    {
        // An empty result counts as not cached, so a case with no insert columns recomputes the
        // list on every call.
        if (!string.IsNullOrEmpty(InsertColumnList))
            return InsertColumnList;

        // Follows GetInsertColumns order, which is also the order of the value parameters, so the
        // nth name pairs with the nth value.
        InsertColumnList = string.Join(", ", GetInsertColumns(i).Select(s => s.DestinationEscapedName));

        return InsertColumnList;
    }

    /// <summary>
    /// Gets the column mapping "INSERT FROM".
    /// </summary>
    public string BuildInsertStagingNames(BulkOperationContext i)
    {
        if (!string.IsNullOrEmpty(InsertStagingNames))
            return InsertStagingNames;

        List<ColumnMapping2> columns;

        // Picks the base list by the same KeepIdentity rule as GetInsertColumns but applies none
        // of its ignore filters, so an ignored column still appears here.
        if ((i.BulkOperation.Action == BulkOperationActionType.Merge && i.BulkOperation.MergeKeepIdentity) ||
            i.BulkOperation.Action == BulkOperationActionType.Synchronize && i.BulkOperation.SynchronizeKeepidentity ||
            i.BulkOperation.Action == BulkOperationActionType.Insert && i.BulkOperation.InsertKeepIdentity)
            columns = i.BulkOperation.Context.InsertColumnsWithIdentity;
        else
            columns = i.BulkOperation.Context.InsertColumns;

        // Each entry is the mapping's FormulaInsert when it has a non-empty one, and otherwise the
        // column's staging name.
        InsertStagingNames = string.Join(", ", columns.Select(s =>
        {
            if (s.Mapping != null)
            {
                if (!string.IsNullOrEmpty(s.Mapping.FormulaInsert))
                    return s.Mapping.FormulaInsert;
            }
            return s.StagingName;
        }));

        return InsertStagingNames;
    }

    /// <summary>
    /// Gets the column mapping "PRE" or "OLD" (for UPDATE and DELETE).
    /// </summary>
    public string BuildPreOutput(BulkOperationContext i)
    {
        if (!string.IsNullOrEmpty(PreOutputList))
            return PreOutputList;

        // Each deleted-output mapping becomes its escaped destination name AS its staging name,
        // and the entries are joined with commas.
        PreOutputList = string.Join(", ", i.BulkOperation.Context.OutputDeletedMappings.Select(s => $"{s.DestinationEscapedName} AS {s.StagingName}"));

        // "1" keeps the SELECT list valid when there is nothing to output, because the templates
        // always follow the action column with this list.
        if (string.IsNullOrEmpty(PreOutputList))
            PreOutputList = "1";

        return PreOutputList;
    }

    /// <summary>
    /// Gets the column mapping "POST" or "NEW" (for UPDATE and INSERT).
    /// </summary>
    public string BuildPostOutput(BulkOperationContext i)
    {
        var isIdentity = i.BulkOperation.Context.OutputInsertedMappings.Count == 1 && i.BulkOperation.Context.OutputInsertedMappings[0].DestinationColumn.IsIdentity;

        // For a plain Insert whose only output is an identity column, returns just the staging
        // name, which serves as the alias in InsertIdentityOutputTemplate. InsertIfNotExists
        // inserts and all other actions and shapes get the full list.
        if (i.BulkOperation.Action == BulkOperationActionType.Insert && isIdentity && !i.BulkOperation.InsertIfNotExists)
            return i.BulkOperation.Context.OutputInsertedMappings[0].StagingName;

        // Unlike the other Build helpers, this list is rebuilt on every call rather than returned
        // from PostOutputList.
        PostOutputList = string.Join(", ", i.BulkOperation.Context.OutputInsertedMappings.Select(s => $"{s.DestinationEscapedName} AS {s.StagingName}"));

        if (string.IsNullOrEmpty(PostOutputList))
            PostOutputList = "1";

        return PostOutputList;
    }

    /// <summary>
    /// Gets the column mapping from the "ON" of the current action.
    /// </summary>
    public string BuildPrimaryKeyJoin(BulkOperationContext i)
    {
        var operation = i.BulkOperation;
        // NULL-matching comparisons are requested only for keys of two or more columns with the
        // check enabled, the same rule the Prepare methods use.
        var useNullCheck = !operation.DisablePrimaryKeyNullCheck && operation.Context.PrimaryKeyMappings.Count > 1;

        // Each action keeps its own cached join, built on the first call for that action; later
        // changes to mappings or formulas are not picked up.
        if (operation.Action == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(InsertPrimaryKeyJoin))
            {
                // BuildKeyComparison looks up no formula for Insert, so this branch writes only
                // plain or NULL-matching column comparisons.
                if (useNullCheck)
                    InsertPrimaryKeyJoin = string.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(s => BuildKeyComparison(i, s)));
                else
                    InsertPrimaryKeyJoin = string.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(s => $"DestinationTable.{s.DestinationEscapedName} = StagingTable.{s.StagingName}"));

                if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
                    InsertPrimaryKeyJoin = InsertPrimaryKeyJoin + " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
            }

            return InsertPrimaryKeyJoin;
        }

        if (operation.Action == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdatePrimaryKeyJoin))
            {
                // Update always goes through BuildKeyComparison whatever useNullCheck says. Even a
                // one-column nullable key therefore gets the NULL-matching form here, and
                // FormulaPrimaryKeyUpdate applies in both cases.
                UpdatePrimaryKeyJoin = string.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(s => BuildKeyComparison(i, s)));

                if (!string.IsNullOrEmpty(operation.UpdatePrimaryKeyAndFormula))
                    UpdatePrimaryKeyJoin = UpdatePrimaryKeyJoin + " AND ( " + operation.UpdatePrimaryKeyAndFormula + " )";
            }

            return UpdatePrimaryKeyJoin;
        }

        if (operation.Action == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(DeletePrimaryKeyJoin))
            {
                if (useNullCheck)
                    DeletePrimaryKeyJoin = string.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(s => BuildKeyComparison(i, s)));
                else
                    DeletePrimaryKeyJoin = string.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(s =>
                    {
                        // Without the null check, a FormulaPrimaryKeyDelete replaces the staging
                        // side of the comparison for that column.
                        if (s.Mapping != null && !string.IsNullOrEmpty(s.Mapping.FormulaPrimaryKeyDelete))
                            return $"DestinationTable.{s.DestinationEscapedName} = {s.Mapping.FormulaPrimaryKeyDelete}";
                        return $"DestinationTable.{s.DestinationEscapedName} = StagingTable.{s.StagingName}";
                    }));

                if (!string.IsNullOrEmpty(operation.DeletePrimaryKeyAndFormula))
                    DeletePrimaryKeyJoin = DeletePrimaryKeyJoin + " AND ( " + operation.DeletePrimaryKeyAndFormula + " )";
            }

            return DeletePrimaryKeyJoin;
        }

        if (operation.Action == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergePrimaryKeyJoin))
            {
                if (useNullCheck)
                    MergePrimaryKeyJoin = string.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(s => BuildKeyComparison(i, s)));
                else
                    MergePrimaryKeyJoin = string.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(s =>
                    {
                        if (s.Mapping != null && !string.IsNullOrEmpty(s.Mapping.FormulaPrimaryKeyMerge))
                            return $"DestinationTable.{s.DestinationEscapedName} = {s.Mapping.FormulaPrimaryKeyMerge}";
                        return $"DestinationTable.{s.DestinationEscapedName} = StagingTable.{s.StagingName}";
                    }));

                if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
                    MergePrimaryKeyJoin = MergePrimaryKeyJoin + " AND ( " + operation.MergePrimaryKeyAndFormula + " )";
            }

            return MergePrimaryKeyJoin;
        }

        if (operation.Action == BulkOperationActionType.Synchronize)
        {
            // Unlike the other actions, Synchronize appends no AND formula to its join.
            if (string.IsNullOrEmpty(SynchronizePrimaryKeyJoin))
            {
                if (useNullCheck)
                    SynchronizePrimaryKeyJoin = string.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(s => BuildKeyComparison(i, s)));
                else
                    SynchronizePrimaryKeyJoin = string.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(s =>
                    {
                        if (s.Mapping != null && !string.IsNullOrEmpty(s.Mapping.FormulaPrimaryKeySynchronize))
                            return $"DestinationTable.{s.DestinationEscapedName} = {s.Mapping.FormulaPrimaryKeySynchronize}";
                        return $"DestinationTable.{s.DestinationEscapedName} = StagingTable.{s.StagingName}";
                    }));
            }

            return SynchronizePrimaryKeyJoin;
        }

        // Any action other than these five is rejected.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Parses a primary key column for the "ON" of the current action.
    /// </summary>
    public string BuildKeyComparison(BulkOperationContext i, ColumnMapping2 column)
    {
        var sql = string.Empty;

        // Only Delete, Merge, Update and Synchronize have a per-column key formula; Insert and any
        // other action leave it empty.
        var formula = string.Empty;
        if (column.Mapping != null)
        {
            if (i.BulkOperation.Action == BulkOperationActionType.Delete)
                formula = column.Mapping.FormulaPrimaryKeyDelete;
            else if (i.BulkOperation.Action == BulkOperationActionType.Merge)
                formula = column.Mapping.FormulaPrimaryKeyMerge;
            else if (i.BulkOperation.Action == BulkOperationActionType.Update)
                formula = column.Mapping.FormulaPrimaryKeyUpdate;
            else if (i.BulkOperation.Action == BulkOperationActionType.Synchronize)
                formula = column.Mapping.FormulaPrimaryKeySynchronize;
        }

        // With no formula, a nullable destination column gets the NULL-matching comparison, and a
        // null DestinationColumn counts as not nullable. A formula replaces the staging side
        // entirely and gets no NULL handling, giving DestinationTable.column = formula.
        if (string.IsNullOrEmpty(formula))
        {
            if (column.DestinationColumn != null && column.DestinationColumn.IsNullable)
                sql = $"(DestinationTable.{column.DestinationEscapedName} = StagingTable.{column.StagingName} OR (DestinationTable.{column.DestinationEscapedName} IS NULL AND StagingTable.{column.StagingName} IS NULL))";
            else
                sql = $"DestinationTable.{column.DestinationEscapedName} = StagingTable.{column.StagingName}";
        }
        else
        {
            sql = $"DestinationTable.{column.DestinationEscapedName} = {formula}";
        }

        return sql;
    }

    /// <summary>
    /// Gets the column mapping "SET FROM".
    /// </summary>
    public string BuildUpdateSetList(BulkOperationContext i)
    {
        if (!string.IsNullOrEmpty(UpdateSetList))
            return UpdateSetList;

        // FormulaUpdate is tested before UpdateIfNotNull here, the reverse of
        // PrepareUpdateCommand, and it is used as written without FormulaResolver. UpdateIfNotNull
        // keeps the destination value when the staging value is NULL, through ISNULL; all other
        // columns copy the staging value.
        UpdateSetList = string.Join(", ", GetUpdateColumns(i).Select(s =>
        {
            if (s.Mapping != null && !string.IsNullOrEmpty(s.Mapping.FormulaUpdate))
                return $"{s.DestinationEscapedName} = {s.Mapping.FormulaUpdate}";
            if (s.Mapping != null && s.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                return $"{s.DestinationEscapedName} = ISNULL(StagingTable.{s.StagingName}, DestinationTable.{s.DestinationEscapedName})";
            return $"{s.DestinationEscapedName} = StagingTable.{s.StagingName}";
        }));

        return UpdateSetList;
    }
}
