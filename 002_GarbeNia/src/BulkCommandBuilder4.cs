/*
 * Builds the SQL text and parameters for bulk insert, delete, update and merge commands in
 * Firebird-style SQL (RDB$DATABASE, UPDATE OR INSERT ... MATCHING), one batch of rows from
 * StartIndex to EndIndex at a time. An Execute...Command method fills a template's @(Model...)
 * placeholders from the clause builders, then calls ExpandStagingSource. That call turns the batch
 * into a UNION ALL of one-row selects and adds one typed parameter per row and column to the
 * command. The matching Execute...Batch method runs afterwards on the same command: through
 * DispatchBatch, BindBatchParameters steps through BatchRecords once per row and sets each value
 * on the parameter of the same name, so both sides must build names the same way (prefix, row
 * part, column position, suffix). When UseAudit is set or audit columns exist, the insert, merge
 * and update commands become single-row statements with RETURNING that name the first row's
 * parameters directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// Has no fields of its own; every method reads the batch range, the mappings and the naming
/// options from the OperationContext it is given, so one instance can serve any number of commands.
/// </summary>
internal class BulkCommandBuilder4
{
    /// <summary>
    /// Each template carries @(Model.Name) placeholders that the methods fill with String.Replace,
    /// which swaps every occurrence of the token; a placeholder with no Replace call stays in the
    /// SQL as literal text. This one reads back the full destination rows whose primary key equals
    /// the parameters named by BuildAuditKeyFilter.
    /// </summary>
    internal const string AuditLookupSql = "SELECT * FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.AuditPK)";
    /// <summary>
    /// Tags each destination row matched by the staging join as 'Deleted' and returns the PreOutput
    /// columns next to the row index; the next template is the same query with 'Inserted' and the
    /// PostOutput columns.
    /// </summary>
    internal const string DeletedOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string InsertedOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// ROWID and last_insert_rowid() refer to the row most recently inserted on the connection, so
    /// these three queries report one just-inserted row: the first returns only its row id under
    /// the PostOutput alias, the second reads its PostOutput columns, and the third also accepts
    /// rows that match the staging join.
    /// </summary>
    internal const string InsertedRowIdOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";
    internal const string InsertedRowOutputSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
    internal const string InsertedOutputOrRowSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR ROWID = last_insert_rowid();";
    /// <summary>
    /// Deletes through an explicit WHERE instead of a join, so the batch's key values must be
    /// written out in @(Model.PrimaryKeyWhere), which BuildPrimaryKeyWhere does as one OR group per
    /// row.
    /// </summary>
    internal const string DeleteWhereSql = "DELETE  FROM @(Model.DestinationTableName)  AS DestinationTable\r\nWHERE @(Model.PrimaryKeyWhere)\r\n;";
    /// <summary>
    /// The SELECT runs before the DELETE through the same join, so the deleted rows' columns are
    /// read while they still exist; both statements repeat the staging source, and one Replace
    /// fills both copies.
    /// </summary>
    internal const string DeleteJoinSql = "SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nDELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// The staging source is a SELECT, so this inserts one row per staged record in a single INSERT
    /// ... SELECT; for Insert, BuildInsertColumnNames and BuildStagingSource read the same column
    /// list, which keeps names and selected values in the same order.
    /// </summary>
    internal const string InsertFromStagingSql = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n@(Model.StagingTable)\r\n";
    /// <summary>
    /// Single-row form used for audited inserts: VALUES lists one parameter per column, and
    /// RETURNING hands the chosen columns back to the output parameters added by
    /// BindReturningParameters.
    /// </summary>
    internal const string InsertReturningSql = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\nVALUES (@(Model.InsertValues)) RETURNING @(Model.Returning)\r\n";
    /// <summary>
    /// Inserts the given value tuples without naming columns, so each tuple must supply every
    /// column of the table in table order.
    /// </summary>
    internal const string InsertEmptyValuesSql = "INSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList)\r\n;";
    /// <summary>
    /// Selects the identity as ZZZ_Index for the ids from LAST_INSERT_ID() up to but not including
    /// LAST_INSERT_ID() + row_count(); with a first id of 100 and 3 inserted rows it returns ids
    /// 100, 101 and 102 in order.
    /// </summary>
    internal const string MySqlInsertOutputSql = "\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n";
    /// <summary>
    /// Same insert and read-back, wrapped in a table lock; MySQL treats an alias as its own name
    /// under LOCK TABLES, which is why the table is locked for writing and its DestinationTable
    /// alias for reading.
    /// </summary>
    internal const string MySqlLockedInsertOutputSql = "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;\r\n\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n\r\nUNLOCK TABLES;\r\n";
    /// <summary>
    /// Update-only MERGE: a staged row with no matching destination row is ignored, and a matched
    /// row is updated only when the ConcurrencyCondition text, which starts with ' AND ' when
    /// present, also holds.
    /// </summary>
    internal const string MergeUpdateSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n";
    internal const string UpdateReturningSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET @(Model.UpdateSetStagingNames)\r\nWHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.Returning)\r\n";
    /// <summary>
    /// Three statements share one staging source: the first SELECT captures the matched rows' old
    /// values, the UPDATE joins and sets them, and the last SELECT reads the new values, so
    /// reordering them would swap old and new.
    /// </summary>
    internal const string UpdateJoinOutputSql = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nSET     @(Model.UpdateSetStagingNames);\r\n\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n";
    /// <summary>
    /// Upsert: matched rows are updated under the ConcurrencyCondition, and unmatched staged rows
    /// are inserted from the staging columns, or from an InsertFormula where
    /// BuildInsertStagingNames puts one.
    /// </summary>
    internal const string MergeUpsertSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )";
    /// <summary>
    /// Single-row upsert: the row whose MATCHING columns equal the given values is updated,
    /// otherwise a new row is inserted; RETURNING is filled later by BindReturningParameters.
    /// </summary>
    internal const string UpdateOrInsertSql = "UPDATE or INSERT INTO @(Model.DestinationTableName) \r\n(@(Model.MergeColumnNames))\r\nVALUES (@(Model.MergeValues))\r\nMATCHING (@(Model.MergeMatching)) RETURNING @(Model.Returning)";
    /// <summary>
    /// Insert-only MERGE: a staged row whose key already exists leaves the destination row
    /// untouched.
    /// </summary>
    internal const string MergeInsertSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )";
    /// <summary>
    /// Insert-only MERGE that also returns, through OUTPUT, the action, the staged row index and
    /// the before and after column lists of each affected row; WITH (HOLDLOCK) holds the key range
    /// for the statement between the match and the insert.
    /// </summary>
    internal const string MergeHoldLockOutputSql = "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";

    /// <summary>
    /// Sets only the command text: the filter names parameters, but this method creates none of
    /// them.
    /// </summary>
    public void PrepareAuditCommand(OperationContext context, DbCommand command)
    {
        string query = AuditLookupSql
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.AuditPK)", BuildAuditKeyFilter(context));

        command.CommandText = query;
    }

    public string BindReturningParameters(OperationContext context, DbCommand command, string commandText)
    {
        if (context.BulkOperation.context.OutputMappings.Count == 0)
        {
            // Remove Output
            return commandText.Replace("@(Model.Returning)", "1");
        }

        List<ColumnMapping2> columnMappingList = context.BulkOperation.context.OutputMappings;

        int index = 0;

        List<string> outputList = new List<string>();

        for (index = 0; index < columnMappingList.Count; ++index)
        {
            var columnMapping = columnMappingList[index];

            string parameterOutName = "@out_" + columnMapping.DestinationName;

            outputList.Add(columnMapping.DestinationName);

            DbParameter parameter = command.CreateParameter();
            parameter.Direction = ParameterDirection.Output;
            parameter.ParameterName = parameterOutName;
            // The output parameter is typed from the destination column's DbType through the same
            // provider setter that types the staged input parameters.
            ProviderParameterSetters.SetFirebirdDbType(parameter, columnMapping.DestinationColumn.DbType);
            command.Parameters.Add(parameter);
        }

        string output = String.Join(", ", outputList);

        // When the caller has already replaced @(Model.Returning), as ExecuteInsertCommand does
        // with BuildReturningClause, this Replace finds nothing, and adding the output parameters
        // is the only effect.
        return commandText.Replace("@(Model.Returning)", output);
    }

    public string BuildAuditKeyFilter(OperationContext context)
    {
        List<ColumnMapping2> columnMappingList = context.BulkOperation.context.PrimaryKeyColumns;
        List<string> andList = new List<string>();
        int index = 0;

        while (index < columnMappingList.Count)
        {
            var columnMapping = columnMappingList[index];

            var columnMappingIndex = context.BulkOperation.context.StagingColumns.IndexOf(columnMapping);

            if (columnMapping.Name != "ZZZ_Index")
            {
                // The row part here is the literal 0 whatever UseAbsoluteParameterIndex says; it
                // equals the relative name of the batch's first row.
                string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + "0_" + columnMappingIndex + context.BulkOperation.CommandParameterSuffix;
                andList.Add("DestinationTable." + columnMapping.DestinationName + " = " + parameterName);
            }

            ++index;
        }

        string where = String.Join(" AND ", andList);
        return where;
    }

    /// <summary>
    /// Lists every primary key destination name, in key order, for the MATCHING clause of UPDATE OR
    /// INSERT.
    /// </summary>
    public string BuildMergeMatching(OperationContext context)
    {
        return String.Join(", ", context.BulkOperation.context.PrimaryKeyColumns.Select(i => i.DestinationName));
    }

    /// <summary>
    /// Gives the VALUES list of the single-row UPDATE OR INSERT: one parameter per staging column
    /// other than ZZZ_Index, in the order BuildMergeColumnNames lists the names, so each value
    /// lines up with its column. Each name uses the column's position in the full StagingColumns
    /// list.
    /// </summary>
    public string BuildMergeValues(OperationContext context)
    {
        List<ColumnMapping2> columnMappingList = context.BulkOperation.context.StagingColumns.Where(i => i.Name != "ZZZ_Index").ToList();

        List<string> valueList = new List<string>();

        int index = 0;
        while (index < columnMappingList.Count)
        {
            // stagingIndex equals StartIndex, so the relative row part is always 0_ and the
            // absolute one is StartIndex. With StagingColumns [ZZZ_Index, Id, Name], prefix p and
            // StartIndex 5 the list is '@p0_1, @p0_2' when relative and '@p5_1, @p5_2' when
            // absolute, the same names BuildStagingUnionQuery gives that row.
            int stagingIndex = context.StartIndex;

            if (columnMappingList[index].Name != "ZZZ_Index")
            {
                string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (stagingIndex - context.StartIndex).ToString() + "_" : stagingIndex.ToString() + "_") + context.BulkOperation.context.StagingColumns.IndexOf(columnMappingList[index]) + context.BulkOperation.CommandParameterSuffix;
                valueList.Add(parameterName);
            }

            ++index;
        }

        return String.Join(", ", valueList);
    }

    /// <summary>
    /// The result follows WHEN MATCHED in the MERGE templates, so any non-empty result starts with
    /// ' AND ', and an empty one leaves a plain WHEN MATCHED THEN. Concurrency columns use plain
    /// equality, which is not true when either side is NULL.
    /// </summary>
    public string BuildConcurrencyCondition(OperationContext context)
    {
        string concurrencyCondition = String.Join(" AND ", context.BulkOperation.context.ConcurrencyColumns.Select(i => "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName));

        if (String.IsNullOrEmpty(concurrencyCondition) is false)
            concurrencyCondition = " AND " + concurrencyCondition;

        // Only Merge adds the matched conditions. Each AND column must be equal, or NULL on both
        // sides. The OR columns form one group that holds when at least one of them differs, with
        // NULL against a value counting as a difference, so a row whose OR columns are all
        // unchanged is not updated.
        if (context.BulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (context.BulkOperation.context.MatchedAndConditionColumns.Count > 0)
            {
                concurrencyCondition = concurrencyCondition + " AND " + String.Join(" AND ", context.BulkOperation.context.MatchedAndConditionColumns.Select(i =>
                    String.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", i.DestinationName, i.StagingName)));
            }

            if (context.BulkOperation.context.MatchedOrConditionColumns.Count > 0)
            {
                concurrencyCondition = concurrencyCondition + " AND (" + String.Join(" OR ", context.BulkOperation.context.MatchedOrConditionColumns.Select(i =>
                    String.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", i.DestinationName, i.StagingName))) + ")";
            }
        }

        return concurrencyCondition;
    }

    /// <summary>
    /// For Delete every batch row is written out: each row's keys become an AND group of parameter
    /// comparisons, and the groups are joined with OR. The column part is the key's position in
    /// PrimaryKeyColumns, the same list BuildStagingUnionQuery uses to name the Delete parameters.
    /// </summary>
    public string BuildPrimaryKeyWhere(OperationContext context)
    {
        if (context.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            List<ColumnMapping2> columnMappingList = context.BulkOperation.context.PrimaryKeyColumns;
            List<string> orList = new List<string>();

            for (int stagingIndex = context.StartIndex; stagingIndex <= context.EndIndex; ++stagingIndex)
            {
                List<string> andList = new List<string>();
                int index = 0;

                while (index < columnMappingList.Count)
                {
                    var columnMapping = columnMappingList[index];

                    if (columnMapping.Name != "ZZZ_Index")
                    {
                        // With keys A and B, prefix p, no suffix, relative naming and rows 10 to
                        // 11 the result is '(DestinationTable.A = @p0_0 AND DestinationTable.B =
                        // @p0_1) OR (DestinationTable.A = @p1_0 AND DestinationTable.B = @p1_1)';
                        // when EndIndex is below StartIndex the loop never runs and the result is
                        // empty.
                        string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (stagingIndex - context.StartIndex).ToString() + "_" : stagingIndex.ToString() + "_") + index + context.BulkOperation.CommandParameterSuffix;
                        andList.Add("DestinationTable." + columnMapping.DestinationName + " = " + parameterName);
                    }

                    ++index;
                }

                orList.Add("(" + String.Join(" AND ", andList) + ")");
            }

            string where = String.Join(" OR ", orList);
            return where;
        }
        else
        {
            // Other actions get one AND list whose names start with @PK_ and use a row index fixed
            // at 0.
            List<ColumnMapping2> columnMappingList = context.BulkOperation.context.PrimaryKeyColumns;
            List<string> andList = new List<string>();
            int index = 0;

            while (index < columnMappingList.Count)
            {
                int stagingIndex = 0;
                var columnMapping = columnMappingList[index];

                if (columnMapping.Name != "ZZZ_Index")
                {
                    // Relative naming makes the row part 0 minus StartIndex, so StartIndex 3 with
                    // prefix p yields @PK_p-3_0 for the first key, while absolute naming always
                    // gives @PK_p0_0.
                    string parameterName = "@PK_" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (stagingIndex - context.StartIndex).ToString() + "_" : stagingIndex.ToString() + "_") + index + context.BulkOperation.CommandParameterSuffix;
                    andList.Add("DestinationTable." + columnMapping.DestinationName + " = " + parameterName);
                }

                ++index;
            }

            return String.Join(" AND ", andList);
        }
    }

    /// <summary>
    /// Lists one parameter per insert column for the single-row INSERT ... VALUES. The names use
    /// the batch's first row and the column position, as BuildStagingUnionQuery names that row.
    /// </summary>
    public string BuildInsertValues(OperationContext context)
    {
        List<string> valueList = new List<string>();

        List<ColumnMapping2> columnMappingList = context.BulkOperation.context.InsertColumns;
        // The list is chosen the same way as in BuildInsertColumnNames and BuildStagingSource, so
        // VALUES and the column list have the same length and order.
        if (context.BulkOperation.InsertKeepIdentity)
            columnMappingList = context.BulkOperation.context.InsertColumnsWithIdentity;

        int stagingIndex = context.StartIndex;

        for (int index = 0; index < columnMappingList.Count; ++index)
        {
            // With four insert columns, prefix p and relative naming this gives '@p0_0, @p0_1,
            // @p0_2, @p0_3'.
            string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (stagingIndex - context.StartIndex).ToString() + "_" : stagingIndex.ToString() + "_") + index + context.BulkOperation.CommandParameterSuffix;
            valueList.Add(parameterName);
        }

        string insertValue = String.Join(", ", valueList);

        return insertValue;
    }

    public string BuildMergeColumnNames(OperationContext context)
    {
        // Staging columns without ZZZ_Index, in StagingColumns order, which BuildMergeValues
        // follows for the values.
        return String.Join(", ", context.BulkOperation.context.StagingColumns.Where(i => i.Name != "ZZZ_Index").Select(i => i.DestinationName));
    }

    public void ExecuteDeleteCommand(OperationContext context, DbCommand command)
    {
        string commandText = DeleteWhereSql
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyWhere)", BuildPrimaryKeyWhere(context));

        // DeleteWhereSql has no staging placeholder, so the text stays the same; the call is still
        // needed because it adds the per-row key parameters that the WHERE from
        // BuildPrimaryKeyWhere names.
        commandText = ExpandStagingSource(context, command, commandText);

        command.CommandText = commandText;
    }

    public void ExecuteInsertCommand(OperationContext context, DbCommand command)
    {
        // Without audit, the whole batch goes into one INSERT ... SELECT over the staging union.
        // With UseAudit or any audit column, a single-row INSERT ... VALUES ... RETURNING is used
        // instead; its VALUES name the first row's parameters, while ExpandStagingSource still
        // creates parameters for every row of the range.
        if ((context.BulkOperation.UseAudit || context.BulkOperation.context.AuditColumns.Count > 0) is false)
        {
            string commandText = InsertFromStagingSql
                .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context));

            commandText = ExpandStagingSource(context, command, commandText);

            command.CommandText = commandText;
        }
        else
        {
            string commandText = InsertReturningSql
                .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
                .Replace("@(Model.InsertValues)", BuildInsertValues(context))
                .Replace("@(Model.Returning)", BuildReturningClause(context));

            commandText = ExpandStagingSource(context, command, commandText);

            // RETURNING was already filled by BuildReturningClause above, so this call only adds
            // the @out_ output parameters.
            commandText = BindReturningParameters(context, command, commandText);

            command.CommandText = commandText;
        }
    }

    public void ExecuteMergeCommand(OperationContext context, DbCommand command)
    {
        if ((context.BulkOperation.UseAudit || context.BulkOperation.context.AuditColumns.Count > 0) is false)
        {
            // An empty update column list picks the insert-only MERGE, which has no WHEN MATCHED
            // branch; Replace calls for tokens the chosen template lacks change nothing.
            string commandText = context.BulkOperation.context.UpdateColumns.Count > 0 ? MergeUpsertSql : MergeInsertSql;

            commandText = commandText
                .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildActionWhereClause(context))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
                .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(context));

            commandText = ExpandStagingSource(context, command, commandText);

            command.CommandText = commandText;
        }
        else
        {
            // Audit merges use the single-row UPDATE OR INSERT built from the first row's
            // parameters; ExpandStagingSource adds the parameters for all staging columns of every
            // row, and BindReturningParameters then fills RETURNING and adds the output
            // parameters.
            string commandText = UpdateOrInsertSql
                .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
                .Replace("@(Model.MergeColumnNames)", BuildMergeColumnNames(context))
                .Replace("@(Model.MergeValues)", BuildMergeValues(context))
                .Replace("@(Model.MergeMatching)", BuildMergeMatching(context));

            commandText = ExpandStagingSource(context, command, commandText);

            commandText = BindReturningParameters(context, command, commandText);

            command.CommandText = commandText;
        }
    }

    /// <summary>
    /// The Execute methods call this after their other Replace calls; it is the step that adds the
    /// input parameters to the command.
    /// </summary>
    public string ExpandStagingSource(OperationContext context, DbCommand command, string commandText)
    {
        commandText = BuildStagingSource(context, command, commandText);
        return commandText;
    }

    /// <summary>
    /// Picks the columns staged for the action: the insert columns, with identity when
    /// InsertKeepIdentity is set, only the primary key for Delete, and all staging columns for
    /// Update and Merge. Any other action type, such as Synchronize, gets the text back unchanged
    /// and adds no parameters.
    /// </summary>
    public string BuildStagingSource(OperationContext context, DbCommand command, string commandText)
    {
        if (context.BulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            List<ColumnMapping2> columnMappingList = context.BulkOperation.context.InsertColumns;
            if (context.BulkOperation.InsertKeepIdentity)
                columnMappingList = context.BulkOperation.context.InsertColumnsWithIdentity;

            return BuildStagingUnionQuery(context, command, columnMappingList, commandText);
        }
        else if (context.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            return BuildStagingUnionQuery(context, command, context.BulkOperation.context.PrimaryKeyColumns, commandText);
        }
        else if (context.BulkOperation.ActionType == BulkOperationActionType.Update)
        {
            return BuildStagingUnionQuery(context, command, context.BulkOperation.context.StagingColumns, commandText);
        }
        else if (context.BulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            List<ColumnMapping2> columnMappingList = context.BulkOperation.context.StagingColumns;
            return BuildStagingUnionQuery(context, command, columnMappingList, commandText);
        }

        return commandText;
    }

    public void ExecuteEmptyBatch(OperationContext context, DbCommand command, List<ColumnMapping2> columnMappingList)
    {

    }

    public string BuildStagingUnionQuery(OperationContext context, DbCommand command, List<ColumnMapping2> columnMappingList, string commandText)
    {
        List<string> unionList = new List<string>();
        for (int stagingIndex = context.StartIndex; stagingIndex <= context.EndIndex; ++stagingIndex)
        {
            List<string> selectList = new List<string>();
            ColumnMapping2 columnMapping = null;
            int index = 0;
            while (index < columnMappingList.Count)
            {
                columnMapping = columnMappingList[index];

                if (columnMapping.Name != "ZZZ_Index")
                {
                    // Name is prefix + row + "_" + column position + suffix. With prefix "p",
                    // empty suffix, StartIndex 100, row 102 and column 3, this gives "@p2_3" when
                    // UseAbsoluteParameterIndex is false and "@p102_3" when it is true. The
                    // position counts ZZZ_Index columns too, so the numbers can have gaps where
                    // that column is skipped.
                    string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (stagingIndex - context.StartIndex).ToString() + "_" : stagingIndex.ToString() + "_") + index + context.BulkOperation.CommandParameterSuffix;
                    string parameterCast = parameterName;
                    int databaseType = (int)columnMapping.DestinationColumn.DbType;

                    // The integer value of the column's DbType picks the SQL type written into
                    // CAST, and a value with no case leaves the bare parameter. Sized types take
                    // Size and the decimal types take Precision and Scale from the destination
                    // column, so the staged columns carry the destination's length and scale.
                    switch (databaseType)
                    {
                        case 1:
                            parameterCast = "CAST(" + parameterCast + " AS " + "BIGINT" + ")";
                            break;
                        case 2:
                            // A Size of int.MaxValue is cast to BLOB, so that size is never
                            // written out as a CHAR length.
                            if (columnMapping.DestinationColumn.Size == int.MaxValue)
                                parameterCast = "CAST(" + parameterCast + " AS " + "BLOB" + ")";
                            else
                                parameterCast = "CAST(" + parameterCast + " AS " + "CHAR(" + columnMapping.DestinationColumn.Size + ")" + ")";
                            break;
                        case 3:
                            parameterCast = "CAST(" + parameterCast + " AS " + "BOOLEAN" + ")";
                            break;
                        case 4:
                            parameterCast = "CAST(" + parameterCast + " AS " + "CHAR(" + columnMapping.DestinationColumn.Size + ")" + ")";
                            break;
                        case 5:
                            parameterCast = "CAST(" + parameterCast + " AS " + "DATE" + ")";
                            break;
                        case 6:
                            parameterCast = "CAST(" + parameterCast + " AS " + "DECIMAL(" + columnMapping.DestinationColumn.Precision + ", " + columnMapping.DestinationColumn.Scale + ")" + ")";
                            break;
                        case 7:
                            parameterCast = "CAST(" + parameterCast + " AS " + "DOUBLE PRECISION" + ")";
                            break;
                        case 8:
                            parameterCast = "CAST(" + parameterCast + " AS " + "FLOAT" + ")";
                            break;
                        case 9:
                            parameterCast = "CAST(" + parameterCast + " AS " + "GUID" + ")";
                            break;
                        case 10:
                            parameterCast = "CAST(" + parameterCast + " AS " + "INT" + ")";
                            break;
                        case 11:
                            parameterCast = "CAST(" + parameterCast + " AS " + "NUMERIC(" + columnMapping.DestinationColumn.Precision + ", " + columnMapping.DestinationColumn.Scale + ")" + ")";
                            break;
                        case 12:
                            parameterCast = "CAST(" + parameterCast + " AS " + "SMALLINT" + ")";
                            break;
                        case 13:
                            parameterCast = "CAST(" + parameterCast + " AS " + "BLOB SUB_TYPE TEXT" + ")";
                            break;
                        case 14:
                            parameterCast = "CAST(" + parameterCast + " AS " + "TIME" + ")";
                            break;
                        case 15:
                            parameterCast = "CAST(" + parameterCast + " AS " + "TIMESTAMP" + ")";
                            break;
                        case 16:
                            parameterCast = "CAST(" + parameterCast + " AS " + "VARCHAR(" + columnMapping.DestinationColumn.Size + ")" + ")";
                            break;
                    }

                    selectList.Add(parameterCast + " AS " + columnMapping.StagingName);

                    // Parameters are created here with type and size but no value;
                    // BindBatchParameters later finds each one by this same name and sets its
                    // value, so the naming in both places must stay identical.
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = parameterName;
                    ProviderParameterSetters.SetFirebirdDbType(parameter, columnMapping.DestinationColumn.DbType);
                    parameter.Size = columnMapping.DestinationColumn.Size;
                    command.Parameters.Add(parameter);
                }

                ++index;
            }

            string union = "SELECT " + String.Join(", ", selectList) + " FROM RDB$DATABASE";
            unionList.Add(union);
        }

        // Rows are separated by a new line and UNION ALL, which keeps duplicates, so two identical
        // staged records still give two rows; an empty range replaces the placeholder with an
        // empty string.
        string stagingTable = String.Join(Environment.NewLine + "UNION ALL ", unionList);

        commandText = commandText.Replace("@(Model.StagingTable)", stagingTable);

        return commandText;
    }

    public void ExecuteUnsupported(OperationContext context, DbCommand command)
    {
        // Throws a plain Exception with the message Unsupported on every call, whatever the
        // context holds.
        throw new Exception("Unsupported");
    }

    public void ExecuteMergeUpdateCommand(OperationContext context, DbCommand command)
    {
        // Without audit, matched rows are updated through an update-only MERGE over the staging
        // union. With audit, a single-row UPDATE ... WHERE ... RETURNING is used, whose SET and
        // WHERE parts name the first row's parameters when the action type is Update;
        // ExpandStagingSource then adds the parameters and BindReturningParameters fills
        // RETURNING.
        if ((context.BulkOperation.UseAudit || context.BulkOperation.context.AuditColumns.Count > 0) is false)
        {
            string commandText = MergeUpdateSql
                .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildActionWhereClause(context))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context));

            commandText = ExpandStagingSource(context, command, commandText);

            command.CommandText = commandText;
        }
        else
        {
            string commandText = UpdateReturningSql
                .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildActionWhereClause(context))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context));

            commandText = ExpandStagingSource(context, command, commandText);

            commandText = BindReturningParameters(context, command, commandText);

            command.CommandText = commandText;
        }
    }

    public void ExecuteInsertBatch(OperationContext context, DbCommand command)
    {
        // The insert, delete, update and merge batch methods all call DispatchBatch, so the
        // operation's ActionType decides what is bound, not which of these methods is called.
        DispatchBatch(context, command);
    }

    public void ExecuteDeleteBatch(OperationContext context, DbCommand command)
    {
        DispatchBatch(context, command);
    }

    public void ExecuteUpdateBatch(OperationContext context, DbCommand command)
    {
        DispatchBatch(context, command);
    }

    public void DispatchBatch(OperationContext context, DbCommand command)
    {
        BindBatchParameters(context, command);
    }

    /// <summary>
    /// Moves through BatchRecords once per row from StartIndex to EndIndex and copies each mapped
    /// value into the parameter of the same name that BuildStagingUnionQuery added, writing
    /// DBNull.Value for null. Each MoveNext must land on the record for that row, so the reader has
    /// to sit just before the batch's first record; no parameters are bound for Synchronize.
    /// </summary>
    public void BindBatchParameters(OperationContext context, DbCommand command)
    {
        if (context.BulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            List<ColumnMapping2> columnMappingList = context.BulkOperation.context.InsertColumns;
            if (context.BulkOperation.InsertKeepIdentity)
                columnMappingList = context.BulkOperation.context.InsertColumnsWithIdentity;

            // The insert list is chosen the same way as in BuildStagingSource, so the column
            // positions in the names match the staged parameters.
            for (int staginIndex = context.StartIndex; staginIndex <= context.EndIndex; ++staginIndex)
            {
                context.BatchRecords.MoveNext();

                int index = 0;

                while (index < columnMappingList.Count)
                {
                    var columnMapping = columnMappingList[index];

                    string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (staginIndex - context.StartIndex).ToString() + "_" : staginIndex.ToString() + "_") + index + context.BulkOperation.CommandParameterSuffix;
                    object value = context.BatchRecords.GetValue(columnMapping.Accessor);

                    // Fix NULL value to DBNull
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;

                    ++index;
                }
            }

            return;
        }

        if (context.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            for (int staginIndex = context.StartIndex; staginIndex <= context.EndIndex; ++staginIndex)
            {
                context.BatchRecords.MoveNext();

                // Delete binds only the primary key values, at their positions in
                // PrimaryKeyColumns; these match the parameters BuildStagingUnionQuery created
                // from that list and the names BuildPrimaryKeyWhere writes.
                List<ColumnMapping2> columnMappingList = context.BulkOperation.context.PrimaryKeyColumns;

                int index = 0;

                while (index < columnMappingList.Count)
                {
                    var columnMapping = columnMappingList[index];

                    string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (staginIndex - context.StartIndex).ToString() + "_" : staginIndex.ToString() + "_") + index + context.BulkOperation.CommandParameterSuffix;
                    object value = context.BatchRecords.GetValue(columnMapping.Accessor);

                    // Fix NULL value to DBNull
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;

                    ++index;
                }
            }

            return;
        }

        if (context.BulkOperation.ActionType == BulkOperationActionType.Update)
        {
            List<ColumnMapping2> columnMappingList = context.BulkOperation.context.StagingColumns;

            for (int staginIndex = context.StartIndex; staginIndex <= context.EndIndex; ++staginIndex)
            {
                context.BatchRecords.MoveNext();

                int index = 0;

                while (index < columnMappingList.Count)
                {
                    var columnMapping = columnMappingList[index];

                    // ZZZ_Index columns are skipped, but the column number still counts them, so
                    // the names match the gaps left by BuildStagingUnionQuery.
                    if (columnMapping.Name != "ZZZ_Index")
                    {
                        string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (staginIndex - context.StartIndex).ToString() + "_" : staginIndex.ToString() + "_") + index + context.BulkOperation.CommandParameterSuffix;
                        object value = context.BatchRecords.GetValue(columnMapping.Accessor);

                        // Fix NULL value to DBNull
                        command.Parameters[parameterName].Value = value ?? DBNull.Value;
                    }

                    ++index;
                }
            }

            return;
        }

        if (context.BulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            // ZZZ_Index is removed from the list; each name takes the column's position in
            // StagingColumns, as the staging select and BuildMergeValues do.
            List<ColumnMapping2> columnMappingList = context.BulkOperation.context.StagingColumns.Where(i => i.Name != "ZZZ_Index").ToList();

            for (int staginIndex = context.StartIndex; staginIndex <= context.EndIndex; ++staginIndex)
            {
                context.BatchRecords.MoveNext();

                int index = 0;

                while (index < columnMappingList.Count)
                {
                    var columnMapping = columnMappingList[index];

                    string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (staginIndex - context.StartIndex).ToString() + "_" : staginIndex.ToString() + "_") + context.BulkOperation.context.StagingColumns.IndexOf(columnMapping) + context.BulkOperation.CommandParameterSuffix;
                    object value = context.BatchRecords.GetValue(columnMapping.Accessor);

                    // Fix NULL value to DBNull
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;

                    ++index;
                }
            }
        }
    }

    /// <summary>
    /// Sets the index range parameters to 0 and int.MaxValue, so the range covers every
    /// non-negative index. Here the StartIndex part appears in the name only when
    /// UseAbsoluteParameterIndex is true. Both parameters must already exist, or the indexer
    /// throws.
    /// </summary>
    public void BindIdentityParameters(OperationContext context, DbCommand command)
    {
        // With prefix p, no suffix and StartIndex 4 this looks up @p4_IndexStart and @p4_IndexEnd
        // under absolute naming, and @pIndexStart and @pIndexEnd otherwise.
        string minIndexParameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex.ToString() + "_" : "") + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string maxIndexParameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex.ToString() + "_" : "") + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;

        command.Parameters[minIndexParameterName].Value = 0;
        command.Parameters[maxIndexParameterName].Value = int.MaxValue;
    }

    public void ExecuteMergeBatch(OperationContext context, DbCommand command)
    {
        DispatchBatch(context, command);
    }

    public string BuildInsertColumnNames(OperationContext context)
    {
        // Uses the same list and order as BuildStagingSource and BuildInsertValues for Insert, so
        // each staged or VALUES position fills the column named at that position.
        List<ColumnMapping2> columnMappingList = context.BulkOperation.context.InsertColumns;
        if (context.BulkOperation.InsertKeepIdentity)
            columnMappingList = context.BulkOperation.context.InsertColumnsWithIdentity;

        string insertColumnNames = String.Join(", ", columnMappingList.Select(i => i.DestinationName));

        return insertColumnNames;
    }

    public string BuildInsertStagingNames(OperationContext context)
    {
        // Values side of the MERGE insert branch; it reads the same list as
        // BuildInsertColumnNames, so the nth value goes into the nth column.
        List<ColumnMapping2> columnMappingList = context.BulkOperation.context.InsertColumns;
        if (context.BulkOperation.InsertKeepIdentity)
            columnMappingList = context.BulkOperation.context.InsertColumnsWithIdentity;

        string insertStagingNames = String.Join(", ", columnMappingList.Select(i =>
        {
            // An InsertFormula is placed as raw SQL in the VALUES list instead of the staged
            // column.
            if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.InsertFormula) is false)
                return i.ColumnMapping.InsertFormula;

            return i.StagingName;
        }));

        return insertStagingNames;
    }

    public string BuildReturningList(OperationContext context)
    {
        // Each returning column is read from DestinationTable and aliased to its staging name;
        // with no returning columns the result is 1, so the clause still holds a valid expression.
        var columnMappingList = context.BulkOperation.context.ReturningColumns;
        var output = String.Join(", ", columnMappingList.Select(i => "DestinationTable." + i.DestinationName + " AS " + i.StagingName));

        if (String.IsNullOrEmpty(output))
            output = "1";

        return output;
    }

    public string BuildReturningClause(OperationContext context)
    {
        // With no output mappings, RETURNING gets the constant 1.
        if (context.BulkOperation.context.OutputMappings.Count == 0)
        {
            return "1";
        }
        // Insert names stay bare because InsertReturningSql gives the table no DestinationTable
        // alias; other actions qualify each name with DestinationTable and alias it to its staging
        // name.
        if (context.BulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            var output = String.Join(", ", context.BulkOperation.context.OutputMappings.Select(i => i.DestinationName));
            return output;
        }
        else
        {
            var output = String.Join(", ", context.BulkOperation.context.OutputMappings.Select(i => "DestinationTable." + i.DestinationName + " AS " + i.StagingName));
            return output;
        }
    }

    public string BuildActionWhereClause(OperationContext context)
    {
        // Builds the condition that joins DestinationTable to StagingTable for the current action,
        // and throws for any action not listed. A key whose mapping holds that action's formula is
        // compared with that raw SQL instead of the staged column.
        bool useAuditPK = context.BulkOperation.UseAudit || context.BulkOperation.context.AuditColumns.Count > 0;

        if (context.BulkOperation.ActionType == BulkOperationActionType.Update)
        {
            if (useAuditPK is false)
            {
                // With more than one key column, each comparison also counts NULL on both sides as
                // a match, so a composite key with a NULL part can still find its row; a single
                // key uses plain equality. Keys A and B with staging names SA and SB give
                // '(DestinationTable.A = StagingTable.SA OR (DestinationTable.A IS NULL AND
                // StagingTable.SA IS NULL)) AND' followed by the same group for B.
                if (context.BulkOperation.context.PrimaryKeyColumns.Count > 1)
                    return String.Join(" AND ", context.BulkOperation.context.PrimaryKeyColumns.Select(i =>
                    {
                        if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.UpdateKeyFormula) is false)
                            return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.UpdateKeyFormula;

                        return "(DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName + " OR (DestinationTable." + i.DestinationName + " IS NULL AND StagingTable." + i.StagingName + " IS NULL))";
                    }));
                else
                    return String.Join(" AND ", context.BulkOperation.context.PrimaryKeyColumns.Select(i =>
                    {
                        if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.UpdateKeyFormula) is false)
                            return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.UpdateKeyFormula;

                        return "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName;
                    }));
            }
            else
            {
                // Audit updates have no staging source, so the key is compared against parameters
                // named by the batch's first row and the column's position in StagingColumns.
                List<string> whereList = new List<string>();
                List<ColumnMapping2> columnMappingList = context.BulkOperation.context.PrimaryKeyColumns;
                int index = 0;
                while (index < columnMappingList.Count)
                {
                    int stagingIndex = context.StartIndex;

                    var columnMapping = columnMappingList[index];

                    var columnMappingIndex = context.BulkOperation.context.StagingColumns.IndexOf(columnMapping);

                    if (columnMapping.Name != "ZZZ_Index")
                    {
                        // With StagingColumns [ZZZ_Index, Id, Name], key Id, prefix p and relative
                        // naming this gives 'DestinationTable.Id = @p0_1', the same name
                        // BuildStagingUnionQuery gives Id in the first row.
                        string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (stagingIndex - context.StartIndex).ToString() + "_" : stagingIndex.ToString() + "_") + columnMappingIndex.ToString() + context.BulkOperation.CommandParameterSuffix;
                        whereList.Add("DestinationTable." + columnMapping.DestinationName + " = " + parameterName);
                    }

                    ++index;
                }
                return String.Join(" AND ", whereList);
            }
        }
        else if (context.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            // Delete, Merge and Synchronize follow the same two patterns as Update, but each reads
            // its own formula: DeleteKeyFormula, MergeKeyFormula or SynchronizeKeyFormula.
            if (context.BulkOperation.context.PrimaryKeyColumns.Count > 1)
                return String.Join(" AND ", context.BulkOperation.context.PrimaryKeyColumns.Select(i =>
                {
                    if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.DeleteKeyFormula) is false)
                        return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.DeleteKeyFormula;

                    return "(DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName + " OR (DestinationTable." + i.DestinationName + " IS NULL AND StagingTable." + i.StagingName + " IS NULL))";
                }));
            else
                return String.Join(" AND ", context.BulkOperation.context.PrimaryKeyColumns.Select(i =>
                {
                    if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.DeleteKeyFormula) is false)
                        return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.DeleteKeyFormula;

                    return "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName;
                }));
        }
        else if (context.BulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (context.BulkOperation.context.PrimaryKeyColumns.Count > 1)
                return String.Join(" AND ", context.BulkOperation.context.PrimaryKeyColumns.Select(i =>
                {
                    if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.MergeKeyFormula) is false)
                        return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.MergeKeyFormula;

                    return "(DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName + " OR (DestinationTable." + i.DestinationName + " IS NULL AND StagingTable." + i.StagingName + " IS NULL))";
                }));
            else
                return String.Join(" AND ", context.BulkOperation.context.PrimaryKeyColumns.Select(i =>
                {
                    if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.MergeKeyFormula) is false)
                        return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.MergeKeyFormula;

                    return "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName;
                }));
        }
        else if (context.BulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (context.BulkOperation.context.PrimaryKeyColumns.Count > 1)
                return String.Join(" AND ", context.BulkOperation.context.PrimaryKeyColumns.Select(i =>
                {
                    if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.SynchronizeKeyFormula) is false)
                        return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.SynchronizeKeyFormula;

                    return "(DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName + " OR (DestinationTable." + i.DestinationName + " IS NULL AND StagingTable." + i.StagingName + " IS NULL))";
                }));
            else
                return String.Join(" AND ", context.BulkOperation.context.PrimaryKeyColumns.Select(i =>
                {
                    if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.SynchronizeKeyFormula) is false)
                        return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.SynchronizeKeyFormula;

                    return "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName;
                }));
        }
        // Reached for any action type the branches above do not handle, including Insert.
        throw new Exception("Unsupport Action!!!");
    }

    /// <summary>
    /// Builds the SET list. UpdateIfNotNull keeps the existing value when the staged one is NULL,
    /// and an UpdateFormula replaces the staged value outright.
    /// </summary>
    public string BuildUpdateSetClause(OperationContext context)
    {
        // The UpdateIfNotNull check runs before the UpdateFormula check, so a column with both
        // gets the IFNULL form and its UpdateFormula is not used.
        if (context.BulkOperation.ActionType == BulkOperationActionType.Update)
        {
            if ((context.BulkOperation.UseAudit || context.BulkOperation.context.AuditColumns.Count > 0) is false)
            {
                return String.Join(", ", context.BulkOperation.context.UpdateColumns.Select(i =>
                {
                    if (i.ColumnMapping != null && i.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                        return "DestinationTable." + i.DestinationName + " = IFNULL(StagingTable." + i.StagingName + ", DestinationTable." + i.DestinationName + ")";

                    if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.UpdateFormula) is false)
                        return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.UpdateFormula;

                    return "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName;
                }));
            }
            else
            {
                // For audit updates, each SET value is bound to the parameter at the column's
                // StagingColumns position for the batch's first row, because the single-row UPDATE
                // has no StagingTable to reference.
                var updateColumnList = context.BulkOperation.context.UpdateColumns.Where(i => i.Name != "ZZZ_Index").ToList();

                List<string> updateList = new List<string>();

                int updateIndex = 0;
                while (updateIndex < updateColumnList.Count)
                {
                    int staginIndex = context.StartIndex;

                    var updateColumnMapping = updateColumnList[updateIndex];

                    if (updateColumnMapping.Name != "ZZZ_Index")
                    {
                        int columnMappingIndex = context.BulkOperation.context.StagingColumns.IndexOf(updateColumnMapping);

                        // With StagingColumns [ZZZ_Index, Id, Name, Price], update columns Name
                        // and Price, prefix p and relative naming this gives
                        // 'DestinationTable.Name = @p0_2, DestinationTable.Price = @p0_3'.
                        string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex is false ? (staginIndex - context.StartIndex).ToString() + "_" : staginIndex.ToString() + "_") + (columnMappingIndex).ToString() + context.BulkOperation.CommandParameterSuffix;
                        updateList.Add("DestinationTable." + updateColumnMapping.DestinationName + " = " + parameterName);
                    }

                    ++updateIndex;
                }

                string updateStagingNames = String.Join(", ", updateList);

                return updateStagingNames;
            }
        }
        else
        {
            // Every action other than Update builds the same SET list as the non-audit Update
            // branch, reading the staged values through StagingTable names.
            return String.Join(", ", context.BulkOperation.context.UpdateColumns.Select(i =>
            {
                if (i.ColumnMapping != null && i.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    return "DestinationTable." + i.DestinationName + " = IFNULL(StagingTable." + i.StagingName + ", DestinationTable." + i.DestinationName + ")";

                if (i.ColumnMapping != null && String.IsNullOrEmpty(i.ColumnMapping.UpdateFormula) is false)
                    return "DestinationTable." + i.DestinationName + " = " + i.ColumnMapping.UpdateFormula;

                return "DestinationTable." + i.DestinationName + " = StagingTable." + i.StagingName;
            }));
        }
    }
}
