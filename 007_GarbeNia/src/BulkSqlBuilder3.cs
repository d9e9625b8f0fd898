/*
 * Builds Firebird SQL text and its parameters for bulk insert, update, delete and merge from a
 * BulkContext. A Prepare method picks a template, fills its @(Model.Name) tokens through the Build
 * helpers, and then calls ApplyStagingTable. That step turns the rows from CurrentIndex through
 * MaxIndex into a UNION ALL of one-row SELECTs over casted parameters, and it creates each of
 * those parameters on the command. The Bind methods then advance CurrentData once per row and set
 * those same parameters, found by name. Every part shares one naming rule: prefix, row part,
 * column position in a chosen list, then suffix. So Prepare must run before Bind on the same
 * command, and the builders and binders must all read the same column list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// The class keeps no fields; all state comes from the BulkContext and DbCommand passed to each
/// call. Because of that, a builder and its binder stay in step only by reading the same column
/// list with the same index rule.
/// </summary>
internal class BulkSqlBuilder3
{
    /// <summary>
    /// Each template holds @(Model.Name) tokens that the builders replace with ordinary string
    /// Replace calls. A token that no Replace call targets is left in the SQL exactly as written.
    /// </summary>
    internal const string AuditSelectSql = "SELECT * FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.AuditPK)";
    internal const string DeletedAuditSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string InsertedAuditSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string InsertedRowIdSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";
    internal const string InsertedRowSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
    internal const string InsertedKeyOrRowSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR ROWID = last_insert_rowid();";
    /// <summary>
    /// This template has no staging token. Its WHERE gets one parameter group per row from
    /// BuildDeleteWhere, and ApplyStagingTable still runs so that those parameters are declared on
    /// the command.
    /// </summary>
    internal const string DeleteSql = "DELETE  FROM @(Model.DestinationTableName)  AS DestinationTable\r\nWHERE @(Model.PrimaryKeyWhere)\r\n;";
    internal const string DeleteOutputSql = "SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nDELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// An insert with no RETURNING clause: the staging UNION ALL becomes the SELECT that feeds
    /// every row of the batch in one statement.
    /// </summary>
    internal const string InsertSelectSql = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n@(Model.StagingTable)\r\n";
    /// <summary>
    /// A single-row insert. VALUES takes the first row's parameters from BuildInsertValues, and
    /// RETURNING lists the columns read back through output parameters.
    /// </summary>
    internal const string InsertReturningSql = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\nVALUES (@(Model.InsertValues)) RETURNING @(Model.Returning)\r\n";
    internal const string InsertEmptyValuesSql = "INSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList)\r\n;";
    internal const string InsertIdentitySelectSql = "\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n";
    internal const string LockedInsertSql = "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;\r\n\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n\r\nUNLOCK TABLES;\r\n";
    /// <summary>
    /// An update-only MERGE. Rows that fail the WHEN MATCHED condition are left unchanged because
    /// the statement has no other WHEN branch.
    /// </summary>
    internal const string MergeUpdateSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n";
    /// <summary>
    /// A parameter-based UPDATE with RETURNING; its SET and WHERE both refer to the first row's
    /// parameters only.
    /// </summary>
    internal const string UpdateReturningSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET @(Model.UpdateSetStagingNames)\r\nWHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.Returning)\r\n";
    internal const string UpdateOutputSql = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nSET     @(Model.UpdateSetStagingNames);\r\n\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n";
    /// <summary>
    /// Chosen when TypedColumns is non-empty: matched rows are updated and unmatched rows inserted
    /// in one MERGE.
    /// </summary>
    internal const string MergeUpdateInsertSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )";
    /// <summary>
    /// Firebird's UPDATE OR INSERT updates the row whose MATCHING columns equal the given values,
    /// or inserts a row when none does, then returns the listed columns.
    /// </summary>
    internal const string UpdateOrInsertSql = "UPDATE or INSERT INTO @(Model.DestinationTableName) \r\n(@(Model.MergeColumnNames))\r\nVALUES (@(Model.MergeValues))\r\nMATCHING (@(Model.MergeMatching)) RETURNING @(Model.Returning)";
    /// <summary>
    /// Chosen when TypedColumns is empty, so there is nothing to update and only unmatched rows are
    /// inserted.
    /// </summary>
    internal const string MergeInsertSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )";
    internal const string MergeOutputSql = "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";

    /// <summary>
    /// BuildStagingUnion compares these numbers with SchemaColumn.DbType through an int cast. A
    /// DbType whose integer value equals a member's number gets that member's CAST, and any other
    /// value gets no CAST.
    /// </summary>
    private enum FirebirdDbType
    {
        BigInt = 1,
        Binary = 2,
        Boolean = 3,
        Char = 4,
        Date = 5,
        Decimal = 6,
        Double = 7,
        Float = 8,
        Guid = 9,
        Integer = 10,
        Numeric = 11,
        SmallInt = 12,
        Text = 13,
        Time = 14,
        TimeStamp = 15,
        VarChar = 16
    }

    /// <summary>
    /// The WHERE clause is filled from BuildUpdateAssignments, so it uses parameter names for the
    /// batch's first row only.
    /// </summary>
    public void SetAuditCommand(BulkContext context, DbCommand command)
    {
        // The text is the same as AuditSelectSql. The WHERE part is the comma-joined list from
        // BuildUpdateAssignments, which reads names only and adds no parameters to the command.
        string query = "SELECT * FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.AuditPK)";

        BulkOperation bulk = context.Operation;
        query = query
            .Replace("@(Model.DestinationTableName)", bulk.Context.TargetName)
            .Replace("@(Model.AuditPK)", BuildUpdateAssignments(context));
        command.CommandText = query;
    }

    public string ApplyReturningParameters(BulkContext context, DbCommand command, string query)
    {
        if (context.Operation.Context.InputColumns.Count == 0)
        {
            return query.Replace("@(Model.Returning)", "1");
        }

        var result = new List<string>();

        var outputMapping = context.Operation.Context.InputColumns;

        foreach (var mapping in outputMapping)
        {
            var parameterName = "@out_" + mapping.DbTypeName;

            var parameter = command.CreateParameter();
            parameter.ParameterName = parameterName;
            ProviderParameterSetters.SetFirebirdDbType(parameter, mapping.SchemaColumn.DbType);
            parameter.Direction = ParameterDirection.Output;
            command.Parameters.Add(parameter);

            result.Add(mapping.DbTypeName);
        }

        query = query.Replace("@(Model.Returning)", string.Join(", ", result));

        return query;
    }

    /// <summary>
    /// The parameter index is the column's position in AddedColumns, not in ConvertedColumns, so
    /// each name matches the one BuildStagingUnion declares for that column. The row part names the
    /// batch's first row as BuildStagingUnion does: "0_", or CurrentIndex with absolute indexing.
    /// </summary>
    public string BuildUpdateAssignments(BulkContext context)
    {
        BulkOperation bulk = context.Operation;
        var mappings = bulk.Context.ConvertedColumns;
        var listMapping = new List<string>();

        foreach (var mapping in mappings)
        {
            var index = bulk.Context.AddedColumns.IndexOf(mapping);

            // The ZZZ_Index column gets no assignment, so it adds neither an entry nor a
            // separator.
            if (mapping.CollationName != "ZZZ_Index")
            {
                // Example: with CommandParameterName "p", an empty suffix and relative indexing, a
                // column NAME at AddedColumns position 2 gives "DestinationTable.NAME = @p0_2".
                // With absolute indexing and CurrentIndex 40 the name becomes "@p40_2".
                var parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? context.CurrentIndex : 0) + "_" + index + bulk.CommandParameterSuffix;
                listMapping.Add("DestinationTable." + mapping.DbTypeName + " = " + parameterName);
            }
        }

        return string.Join(", ", listMapping);
    }

    /// <summary>
    /// Lists the DbTypeName of every ConvertedColumns entry, the same list BuildPrimaryKeyJoin
    /// compares, as the MATCHING columns of UPDATE OR INSERT. No ZZZ_Index filter is applied here.
    /// </summary>
    public string BuildMergeMatching(BulkContext context)
    {
        return string.Join(", ", context.Operation.Context.ConvertedColumns.Select(i => i.DbTypeName));
    }

    /// <summary>
    /// Produces parameter names for one row only, the batch's first row. The index counts only the
    /// columns left after ZZZ_Index is removed, so it runs from 0 to n-1 with no gaps.
    /// </summary>
    public string BuildMergeValues(BulkContext context)
    {
        BulkOperation bulk = context.Operation;
        var list = bulk.Context.AddedColumns.Where(i => i.CollationName != "ZZZ_Index").ToList();
        var result = new List<string>();

        for (int index = 0; index < list.Count; index++)
        {
            var rowIndex = context.CurrentIndex;
            // With relative indexing the row part is CurrentIndex minus CurrentIndex, so it is "0_"
            // as in BuildStagingUnion.
            var parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + bulk.Context.AddedColumns.IndexOf(list[index]) + bulk.CommandParameterSuffix;
            result.Add(parameterName);
        }

        return string.Join(", ", result);
    }

    /// <summary>
    /// Returns either an empty string or text that starts with " AND ", because it is pasted right
    /// after WHEN MATCHED in the MERGE templates. Example: a concurrency column VERSION gives " AND
    /// DestinationTable.VERSION = StagingTable.VERSION". With no columns at all, the result is
    /// empty and the clause reads WHEN MATCHED THEN.
    /// </summary>
    public string BuildConcurrencyCondition(BulkContext context)
    {
        BulkOperation bulk = context.Operation;

        var condition = string.Join(" AND ", bulk.Context.ConcurrencyColumns.Select(i => "DestinationTable." + i.DbTypeName + " = StagingTable." + i.ColumnName));
        // The leading AND is added only when something was joined, so an empty concurrency list
        // leaves no dangling AND.
        if (!string.IsNullOrEmpty(condition))
        {
            condition = " AND " + condition;
        }

        // MergeMatchedAndConditionColumns and MergeMatchedAndOneNotConditionColumns checks are added only for Merge; for Update only the
        // ConcurrencyColumns equalities apply.
        if (bulk.ActionType == BulkOperationActionType.Merge)
        {
            // This part carries its own leading AND, so it works whether or not the concurrency
            // part was empty. Each column must be equal or NULL on both sides, because a plain =
            // is not true when both sides are NULL.
            if (bulk.Context.MergeMatchedAndConditionColumns.Count > 0)
            {
                condition = condition + " AND " + string.Join(" AND ", bulk.Context.MergeMatchedAndConditionColumns.Select(i => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", i.DbTypeName, i.ColumnName)));
            }

            if (bulk.Context.MergeMatchedAndOneNotConditionColumns.Count > 0)
            {
                // NULL-safe "differs": exactly one side NULL, or both set and not equal. Any
                // differing MergeMatchedAndOneNotConditionColumns column is enough to satisfy this group.
                condition = condition + " AND (" + string.Join(" OR ", bulk.Context.MergeMatchedAndOneNotConditionColumns.Select(i => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", i.DbTypeName, i.ColumnName))) + ")";
            }
        }

        return condition;
    }

    public string BuildDeleteWhere(BulkContext context)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.ActionType == BulkOperationActionType.Delete)
        {
            var mappings = bulk.Context.ConvertedColumns;
            var listRow = new List<string>();

            // Runs from CurrentIndex through MaxIndex inclusive, the same range for which
            // BuildStagingUnion declares parameters.
            for (var rowIndex = context.CurrentIndex; rowIndex <= context.MaxIndex; rowIndex++)
            {
                var listMapping = new List<string>();

                // The loop index keeps counting past the skipped ZZZ_Index column, so the
                // indexes used here match BuildStagingUnion and BindAllValues, which number the
                // same ConvertedColumns list.
                for (int index = 0; index < mappings.Count; index++)
                {
                    var mapping = mappings[index];
                    if (mapping.CollationName != "ZZZ_Index")
                    {
                        var parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + index + bulk.CommandParameterSuffix;
                        listMapping.Add("DestinationTable." + mapping.DbTypeName + " = " + parameterName);
                    }
                }

                listRow.Add("(" + string.Join(" AND ", listMapping) + ")");
            }

            return string.Join(" OR ", listRow);
        }

        // For other actions: one comparison per ConvertedColumns entry, joined with AND. The names
        // start with "@PK_", and the row part comes from a fixed rowIndex of 0. With absolute
        // indexing the row part is "0_". With relative indexing it is 0 minus CurrentIndex, so
        // CurrentIndex 0 and a column at position 1 give "@PK_p0_1".
        var primaryKeys = bulk.Context.ConvertedColumns;
        var result = new List<string>();

        for (int index = 0; index < primaryKeys.Count; index++)
        {
            var rowIndex = 0;
            var mapping = primaryKeys[index];
            if (mapping.CollationName != "ZZZ_Index")
            {
                var parameterName = "@PK_" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + index + bulk.CommandParameterSuffix;
                result.Add("DestinationTable." + mapping.DbTypeName + " = " + parameterName);
            }
        }

        return string.Join(" AND ", result);
    }

    /// <summary>
    /// Uses the same column list as BuildInsertColumnNames, so the VALUES entries line up one to
    /// one with the column names. The names are for the batch's first row only.
    /// </summary>
    public string BuildInsertValues(BulkContext context)
    {
        BulkOperation bulk = context.Operation;
        var result = new List<string>();

        var list = bulk.Context.SkippedColumns;
        // InsertKeepIdentity switches to ExpressionColumns. BuildInsertColumnNames,
        // BuildInsertStagingNames, ResolveStagingTable and BindAllValues make the same choice, so
        // names, values and bound parameters stay aligned.
        if (bulk.InsertKeepIdentity)
        {
            list = bulk.Context.ExpressionColumns;
        }

        var rowIndex = context.CurrentIndex;
        // The index is the position in the list, with no ZZZ_Index filter; BindAllValues names
        // insert parameters the same way.
        for (int index = 0; index < list.Count; index++)
        {
            var parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + index + bulk.CommandParameterSuffix;
            result.Add(parameterName);
        }

        return string.Join(", ", result);
    }

    /// <summary>
    /// Uses the same filtered AddedColumns list, in the same order, as BuildMergeValues, so column
    /// i here pairs with value i there.
    /// </summary>
    public string BuildMergeColumnNames(BulkContext context)
    {
        var list = context.Operation.Context.AddedColumns.Where(i => i.CollationName != "ZZZ_Index");
        return string.Join(", ", list.Select(i => i.DbTypeName));
    }

    /// <summary>
    /// Fills the delete template first; ApplyStagingTable then declares one parameter per column
    /// per row. The template holds no staging token, so that step leaves the text itself unchanged.
    /// </summary>
    public void PrepareDeleteCommand(BulkContext context, DbCommand command)
    {
        BulkOperation bulk = context.Operation;

        string query = DeleteSql
            .Replace("@(Model.DestinationTableName)", bulk.Context.TargetName)
            .Replace("@(Model.PrimaryKeyWhere)", BuildDeleteWhere(context));

        query = ApplyStagingTable(context, command, query);

        command.CommandText = query;
    }

    public void PrepareInsertCommand(BulkContext context, DbCommand command)
    {
        string query;

        BulkOperation bulk = context.Operation;

        // Without audit or default columns, the whole batch goes through one INSERT ... SELECT
        // over the staging union. Otherwise a single-row INSERT with RETURNING is built so that
        // values can be read back through output parameters.
        if (!(bulk.UseAudit || bulk.Context.DefaultColumns.Count > 0))
        {
            query = InsertSelectSql
            .Replace("@(Model.DestinationTableName)", bulk.Context.TargetName)
            .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context));

            query = ApplyStagingTable(context, command, query);

            command.CommandText = query;
        }
        else
        {
            query = InsertReturningSql
            .Replace("@(Model.DestinationTableName)", bulk.Context.TargetName)
            .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
            .Replace("@(Model.InsertValues)", BuildInsertValues(context))
            .Replace("@(Model.Returning)", this.BuildReturningColumns(context));

            // Declares parameters for every row from CurrentIndex to MaxIndex, though the VALUES
            // list names only the first row's parameters.
            query = ApplyStagingTable(context, command, query);
            // BuildReturningColumns has already filled the RETURNING token, so this call only adds
            // the output parameters.
            query = ApplyReturningParameters(context, command, query);

            command.CommandText = query;
        }
    }

    public void PrepareMergeCommand(BulkContext context, DbCommand command)
    {
        BulkOperation bulk = context.Operation;

        string query;
        if (!(bulk.UseAudit || bulk.Context.DefaultColumns.Count > 0))
        {
            // An empty TypedColumns list leaves nothing to update, so the insert-only template is
            // used. Its missing SET and concurrency tokens make those Replace calls find nothing.
            query = bulk.Context.TypedColumns.Count > 0 ? MergeUpdateInsertSql : MergeInsertSql;

            query = query
            .Replace("@(Model.DestinationTableName)", bulk.Context.TargetName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
            .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
            .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
            .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
            .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(context));

            query = ApplyStagingTable(context, command, query);

            command.CommandText = query;
        }
        else
        {
            // With audit or default columns, UPDATE OR INSERT is used for the first row's values,
            // matched on the ConvertedColumns names. Its RETURNING list and output parameters are
            // filled by ApplyReturningParameters below.
            query = UpdateOrInsertSql
            .Replace("@(Model.DestinationTableName)", bulk.Context.TargetName)
            .Replace("@(Model.MergeColumnNames)", BuildMergeColumnNames(context))
            .Replace("@(Model.MergeValues)", BuildMergeValues(context))
            .Replace("@(Model.MergeMatching)", BuildMergeMatching(context));

            query = ApplyStagingTable(context, command, query);
            query = ApplyReturningParameters(context, command, query);

            command.CommandText = query;
        }
    }

    /// <summary>
    /// A thin wrapper over ResolveStagingTable, called by every Prepare method. It must run before
    /// any Bind call, because binding looks up by name the parameters that this step creates.
    /// </summary>
    public string ApplyStagingTable(BulkContext context, DbCommand command, string query)
    {
        query = ResolveStagingTable(context, command, query);
        return query;
    }

    /// <summary>
    /// Chooses the column list whose positions become parameter indexes: the insert list for
    /// Insert, ConvertedColumns for Delete, and AddedColumns for Update and Merge. Any other action
    /// returns the query unchanged and declares no parameters.
    /// </summary>
    public string ResolveStagingTable(BulkContext context, DbCommand command, string query)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.ActionType == BulkOperationActionType.Insert)
        {
            var list = bulk.Context.SkippedColumns;
            if (bulk.InsertKeepIdentity)
            {
                list = bulk.Context.ExpressionColumns;
            }

            return BuildStagingUnion(context, command, list, query);
        }

        if (bulk.ActionType == BulkOperationActionType.Delete)
        {
            return BuildStagingUnion(context, command, bulk.Context.ConvertedColumns, query);
        }

        if (bulk.ActionType == BulkOperationActionType.Update)
        {
            return BuildStagingUnion(context, command, bulk.Context.AddedColumns, query);
        }

        if (bulk.ActionType == BulkOperationActionType.Merge)
        {
            return BuildStagingUnion(context, command, bulk.Context.AddedColumns, query);
        }

        return query;
    }

    public void ReserveStagingRows(BulkContext context, DbCommand command, List<ColumnMappingState> mappings)
    {
    }

    public string BuildStagingUnion(BulkContext context, DbCommand command, List<ColumnMappingState> listOutputInsert, string query)
    {
        BulkOperation bulk = context.Operation;

        var innerQueryList = new List<string>();

        var rowIndex = context.CurrentIndex;
        for (; rowIndex <= context.MaxIndex; rowIndex++)
        {
            var innerSelectList = new List<string>();

            for (int indexParameter = 0; indexParameter < listOutputInsert.Count; indexParameter++)
            {
                var mapping = listOutputInsert[indexParameter];
                // ZZZ_Index gets neither a select column nor a parameter. indexParameter still
                // advances, so later columns keep their full-list positions in their names.
                if (mapping.CollationName == "ZZZ_Index")
                {
                    continue;
                }

                var postOutputParameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + indexParameter + bulk.CommandParameterSuffix;

                var selectColumn = postOutputParameterName;

                // The CAST gives each selected parameter an explicit SQL type, with size,
                // precision or scale taken from the schema column. A DbType that no case matches
                // leaves the bare parameter.
                switch ((FirebirdDbType)(int)mapping.SchemaColumn.DbType)
                {
                    case FirebirdDbType.BigInt:
                        selectColumn = $"CAST({selectColumn} AS BIGINT)";
                        break;

                    case FirebirdDbType.Binary:
                        // A Size of int.MaxValue maps to BLOB; any other size maps to CHAR of that
                        // length.
                        if (mapping.SchemaColumn.Size == int.MaxValue)
                        {
                            selectColumn = $"CAST({selectColumn} AS BLOB)";
                        }
                        else
                        {
                            selectColumn = $"CAST({selectColumn} AS CHAR({mapping.SchemaColumn.Size}))";
                        }

                        break;

                    case FirebirdDbType.Boolean:
                        selectColumn = $"CAST({selectColumn} AS BOOLEAN)";
                        break;

                    case FirebirdDbType.Char:
                        selectColumn = $"CAST({selectColumn} AS CHAR({mapping.SchemaColumn.Size}))";
                        break;

                    case FirebirdDbType.Date:
                        selectColumn = $"CAST({selectColumn} AS DATE)";
                        break;

                    case FirebirdDbType.Decimal:
                        selectColumn = $"CAST({selectColumn} AS DECIMAL({mapping.SchemaColumn.Precision}, {mapping.SchemaColumn.Scale}))";
                        break;

                    case FirebirdDbType.Double:
                        selectColumn = $"CAST({selectColumn} AS DOUBLE PRECISION)";
                        break;

                    case FirebirdDbType.Float:
                        selectColumn = $"CAST({selectColumn} AS FLOAT)";
                        break;

                    case FirebirdDbType.Guid:
                        selectColumn = $"CAST({selectColumn} AS GUID)";
                        break;

                    case FirebirdDbType.Integer:
                        selectColumn = $"CAST({selectColumn} AS INT)";
                        break;

                    case FirebirdDbType.Numeric:
                        selectColumn = $"CAST({selectColumn} AS NUMERIC({mapping.SchemaColumn.Precision}, {mapping.SchemaColumn.Scale}))";
                        break;

                    case FirebirdDbType.SmallInt:
                        selectColumn = $"CAST({selectColumn} AS SMALLINT)";
                        break;

                    case FirebirdDbType.Text:
                        selectColumn = $"CAST({selectColumn} AS BLOB SUB_TYPE TEXT)";
                        break;

                    case FirebirdDbType.Time:
                        selectColumn = $"CAST({selectColumn} AS TIME)";
                        break;

                    case FirebirdDbType.TimeStamp:
                        selectColumn = $"CAST({selectColumn} AS TIMESTAMP)";
                        break;

                    case FirebirdDbType.VarChar:
                        selectColumn = $"CAST({selectColumn} AS VARCHAR({mapping.SchemaColumn.Size}))";
                        break;
                }

                // The alias is the column's ColumnName, which is the name that the join, SET and
                // INSERT clauses use after "StagingTable.".
                innerSelectList.Add(selectColumn + " AS " + mapping.ColumnName);

                var parameter = command.CreateParameter();
                parameter.ParameterName = postOutputParameterName;
                ProviderParameterSetters.SetFirebirdDbType(parameter, mapping.SchemaColumn.DbType);
                // Size is copied for every type, including types whose CAST carries no length.
                parameter.Size = mapping.SchemaColumn.Size;
                command.Parameters.Add(parameter);
            }

            var queryTemplate = "SELECT " + string.Join(", ", innerSelectList) + " FROM RDB$DATABASE";
            innerQueryList.Add(queryTemplate);
        }

        // With no rows, where MaxIndex is below CurrentIndex, the join yields an empty string. If
        // the query has no staging token, Replace leaves the text unchanged, but the parameters
        // added above stay on the command.
        var query2 = string.Join(Environment.NewLine + "UNION ALL ", innerQueryList);
        query = query.Replace("@(Model.StagingTable)", query2);

        return query;
    }

    /// <summary>
    /// Throws a plain Exception on every call, whatever the arguments.
    /// </summary>
    public void ThrowUnsupported(BulkContext context, DbCommand command)
    {
        throw new Exception("Unsupported");
    }

    /// <summary>
    /// An update-only MERGE over the staging union is used without audit or default columns.
    /// Otherwise a single-row UPDATE ... RETURNING is built on the first row's parameters. The
    /// RETURNING template has no concurrency token, so BuildConcurrencyCondition is called only on
    /// the MERGE path.
    /// </summary>
    public void PrepareUpdateCommand(BulkContext context, DbCommand command)
    {
        BulkOperation bulk = context.Operation;

        string query;
        if (!(bulk.UseAudit || bulk.Context.DefaultColumns.Count > 0))
        {
            query = MergeUpdateSql
            .Replace("@(Model.DestinationTableName)", bulk.Context.TargetName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
            .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
            .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context));

            query = ApplyStagingTable(context, command, query);
            command.CommandText = query;
        }
        else
        {
            query = UpdateReturningSql
            .Replace("@(Model.DestinationTableName)", bulk.Context.TargetName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
            .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context));

            query = ApplyStagingTable(context, command, query);
            query = ApplyReturningParameters(context, command, query);
            command.CommandText = query;
        }
    }

    /// <summary>
    /// This method, BindDeleteValues, BindUpdateValues and BindMergeParameters all lead to
    /// BindAllValues. That method picks its behaviour from ActionType, not from the entry point
    /// that was called.
    /// </summary>
    public void BindInsertValues(BulkContext context, DbCommand command)
    {
        this.BindValues(context, command);
    }

    public void BindDeleteValues(BulkContext context, DbCommand command)
    {
        this.BindValues(context, command);
    }

    public void BindUpdateValues(BulkContext context, DbCommand command)
    {
        this.BindValues(context, command);
    }

    public void BindValues(BulkContext context, DbCommand command)
    {
        this.BindAllValues(context, command);
    }

    /// <summary>
    /// Sets values on parameters that a Prepare method has already declared on this command, using
    /// the same name rule. It calls CurrentData.MoveNext once per row from CurrentIndex to
    /// MaxIndex, so the reader must sit just before the batch's first row and ends on its last.
    /// Null values become DBNull.Value.
    /// </summary>
    public void BindAllValues(BulkContext context, DbCommand command)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.ActionType == BulkOperationActionType.Insert)
        {
            var mappings = bulk.Context.SkippedColumns;
            if (bulk.InsertKeepIdentity)
            {
                mappings = bulk.Context.ExpressionColumns;
            }

            for (var rowIndex = context.CurrentIndex; rowIndex <= context.MaxIndex; rowIndex++)
            {
                // Advancing before reading keeps CurrentData on the row whose number is rowIndex.
                context.CurrentData.MoveNext();

                // Every column in the insert list is bound here with no ZZZ_Index check,
                // while BuildStagingUnion skips that column when declaring parameters.
                for (int index = 0; index < mappings.Count; index++)
                {
                    var mapping = mappings[index];
                    var parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + index + bulk.CommandParameterSuffix;
                    var value = context.CurrentData.GetValue(mapping.Reference);
                    var parameter = command.Parameters[parameterName];
                    parameter.Value = value ?? DBNull.Value;
                }
            }

            return;
        }

        if (bulk.ActionType == BulkOperationActionType.Delete)
        {
            for (var rowIndex = context.CurrentIndex; rowIndex <= context.MaxIndex; rowIndex++)
            {
                context.CurrentData.MoveNext();

                // Delete binds every ConvertedColumns position, the same indexes that
                // BuildStagingUnion and BuildDeleteWhere use for this list.
                var mappings = bulk.Context.ConvertedColumns;
                for (int index = 0; index < mappings.Count; index++)
                {
                    var mapping = mappings[index];
                    var parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + index + bulk.CommandParameterSuffix;
                    var value = context.CurrentData.GetValue(mapping.Reference);
                    var parameter = command.Parameters[parameterName];
                    parameter.Value = value ?? DBNull.Value;
                }
            }

            return;
        }

        if (bulk.ActionType == BulkOperationActionType.Update)
        {
            var mappings = bulk.Context.AddedColumns;
            for (var rowIndex = context.CurrentIndex; rowIndex <= context.MaxIndex; rowIndex++)
            {
                context.CurrentData.MoveNext();

                for (int index = 0; index < mappings.Count; index++)
                {
                    var mapping = mappings[index];
                    // Update skips ZZZ_Index just as BuildStagingUnion does for AddedColumns. It
                    // keeps the full-list index, so the names match the declared parameters.
                    if (mapping.CollationName != "ZZZ_Index")
                    {
                        var parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + index + bulk.CommandParameterSuffix;
                        var value = context.CurrentData.GetValue(mapping.Reference);
                        var parameter = command.Parameters[parameterName];
                        parameter.Value = value ?? DBNull.Value;
                    }
                }
            }

            return;
        }

        if (bulk.ActionType == BulkOperationActionType.Merge)
        {
            // The list is filtered, and each name takes the column's position in AddedColumns,
            // the index BuildStagingUnion and BuildMergeValues use.
            var mappings = bulk.Context.AddedColumns.Where(i => i.CollationName != "ZZZ_Index").ToList();

            for (var rowIndex = context.CurrentIndex; rowIndex <= context.MaxIndex; rowIndex++)
            {
                context.CurrentData.MoveNext();

                for (int index = 0; index < mappings.Count; index++)
                {
                    var mapping = mappings[index];
                    var parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + bulk.Context.AddedColumns.IndexOf(mapping) + bulk.CommandParameterSuffix;
                    var value = context.CurrentData.GetValue(mapping.Reference);
                    var parameter = command.Parameters[parameterName];
                    parameter.Value = value ?? DBNull.Value;
                }
            }
        }
    }

    public void PrepareIndexRange(BulkContext context, DbCommand command)
    {
        BulkOperation bulk = context.Operation;

        string parameterName;
        parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? context.CurrentIndex + "_" : "") + "IndexStart" + bulk.CommandParameterSuffix;

        string parameterNameEnd;
        parameterNameEnd = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? context.CurrentIndex + "_" : "") + "IndexEnd" + bulk.CommandParameterSuffix;

        command.Parameters[parameterName].Value = 0;
        command.Parameters[parameterNameEnd].Value = int.MaxValue;
    }

    public void BindMergeParameters(BulkContext context, DbCommand command)
    {
        this.BindValues(context, command);
    }

    /// <summary>
    /// Joins the DbTypeName of each entry in the insert list, with no ZZZ_Index filter. The order
    /// matches BuildInsertValues and BuildInsertStagingNames.
    /// </summary>
    public string BuildInsertColumnNames(BulkContext context)
    {
        var list = context.Operation.Context.SkippedColumns;
        if (context.Operation.InsertKeepIdentity)
        {
            list = context.Operation.Context.ExpressionColumns;
        }

        return string.Join(", ", list.Select(i => i.DbTypeName));
    }

    /// <summary>
    /// Each value is the column's staging name, unless its Mapping has a non-empty FormulaInsert;
    /// that formula is then pasted verbatim as the SQL expression in the VALUES list.
    /// </summary>
    public string BuildInsertStagingNames(BulkContext context)
    {
        var list = context.Operation.Context.SkippedColumns;
        if (context.Operation.InsertKeepIdentity)
        {
            list = context.Operation.Context.ExpressionColumns;
        }

        return string.Join(", ", list.Select(i => i.Mapping == null || string.IsNullOrEmpty(i.Mapping.FormulaInsert) ? i.ColumnName : i.Mapping.FormulaInsert));
    }

    /// <summary>
    /// Returns "1" when OutputColumns is empty, so a SELECT list built from it still has one
    /// expression.
    /// </summary>
    public string BuildSelectColumns(BulkContext context)
    {
        var result = string.Join(", ", context.Operation.Context.OutputColumns.Select(i => "DestinationTable." + i.DbTypeName + " AS " + i.ColumnName));
        if (string.IsNullOrEmpty(result))
        {
            result = "1";
        }

        return result;
    }

    /// <summary>
    /// Returns "1" when there are no input columns. Insert gets bare DbTypeName names, because the
    /// insert templates give the table no DestinationTable alias. Other actions qualify each column
    /// with DestinationTable and alias it to its ColumnName.
    /// </summary>
    public string BuildReturningColumns(BulkContext context)
    {
        if (context.Operation.Context.InputColumns.Count == 0)
        {
            return "1";
        }

        if (context.Operation.ActionType == BulkOperationActionType.Insert)
        {
            return string.Join(", ", context.Operation.Context.InputColumns.Select(i => i.DbTypeName));
        }

        return string.Join(", ", context.Operation.Context.InputColumns.Select(i => "DestinationTable." + i.DbTypeName + " AS " + i.ColumnName));
    }

    /// <summary>
    /// Builds the condition that pairs destination rows with staging rows over ConvertedColumns,
    /// using the per-action FormulaPrimaryKey override when a column's Mapping has one. With more
    /// than one column, each plain comparison also accepts NULL on both sides. With a single column
    /// it is plain equality, so a NULL key never matches. Insert and any action not listed throw.
    /// </summary>
    public string BuildPrimaryKeyJoin(BulkContext context)
    {
        var listMapping = new List<string>();

        BulkOperation bulk = context.Operation;

        // This is the same test the Prepare methods use to pick their RETURNING form, so the
        // Update branch below matches the template that PrepareUpdateCommand chose.
        var useAuditOrOutput = bulk.UseAudit
                               || bulk.Context.DefaultColumns.Count > 0;

        if (bulk.ActionType == BulkOperationActionType.Update)
        {
            // Single-row UPDATE ... RETURNING reads keys from parameters instead of the staging
            // table, so each key compares to its parameter for the batch's first row. Its index is
            // the column's position in AddedColumns, the same numbering the staging union uses.
            if (useAuditOrOutput)
            {
                var mappings = bulk.Context.ConvertedColumns;
                for (int index = 0; index < mappings.Count; index++)
                {
                    var rowIndex = context.CurrentIndex;
                    var mapping = mappings[index];
                    var columnIndex = bulk.Context.AddedColumns.IndexOf(mapping);

                    if (mapping.CollationName != "ZZZ_Index")
                    {
                        var parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + columnIndex + bulk.CommandParameterSuffix;
                        listMapping.Add("DestinationTable." + mapping.DbTypeName + " = " + parameterName);
                    }
                }

                return string.Join(" AND ", listMapping);
            }

            // Example with columns A and B: "(DestinationTable.A = StagingTable.A OR
            // (DestinationTable.A IS NULL AND StagingTable.A IS NULL)) AND (...)", with the same
            // pattern for B.
            if (bulk.Context.ConvertedColumns.Count > 1)
            {
                return string.Join(" AND ", bulk.Context.ConvertedColumns.Select(mapping =>
                {
                    if (mapping.Mapping != null)
                    {
                        if (!string.IsNullOrEmpty(mapping.Mapping.FormulaPrimaryKeyUpdate))
                        {
                            // A formula replaces the staging side and is pasted verbatim, so it
                            // gets a plain = with no NULL handling, even for multi-column keys.
                            return "DestinationTable." + mapping.DbTypeName + " = " + mapping.Mapping.FormulaPrimaryKeyUpdate;
                        }
                    }

                    return "(DestinationTable." + mapping.DbTypeName + " = StagingTable." + mapping.ColumnName + " OR (DestinationTable." + mapping.DbTypeName + " IS NULL AND StagingTable." + mapping.ColumnName + " IS NULL))";
                }));
            }

            return string.Join(" AND ", bulk.Context.ConvertedColumns.Select(mapping =>
            {
                if (mapping.Mapping != null)
                {
                    if (!string.IsNullOrEmpty(mapping.Mapping.FormulaPrimaryKeyUpdate))
                    {
                        return "DestinationTable." + mapping.DbTypeName + " = " + mapping.Mapping.FormulaPrimaryKeyUpdate;
                    }
                }

                return "DestinationTable." + mapping.DbTypeName + " = StagingTable." + mapping.ColumnName;
            }));
        }

        if (bulk.ActionType == BulkOperationActionType.Delete)
        {
            if (bulk.Context.ConvertedColumns.Count > 1)
            {
                return string.Join(" AND ", bulk.Context.ConvertedColumns.Select(mapping =>
                {
                    if (mapping.Mapping != null)
                    {
                        if (!string.IsNullOrEmpty(mapping.Mapping.FormulaPrimaryKeyDelete))
                        {
                            return "DestinationTable." + mapping.DbTypeName + " = " + mapping.Mapping.FormulaPrimaryKeyDelete;
                        }
                    }

                    return "(DestinationTable." + mapping.DbTypeName + " = StagingTable." + mapping.ColumnName + " OR (DestinationTable." + mapping.DbTypeName + " IS NULL AND StagingTable." + mapping.ColumnName + " IS NULL))";
                }));
            }

            return string.Join(" AND ", bulk.Context.ConvertedColumns.Select(mapping =>
            {
                if (mapping.Mapping != null)
                {
                    if (!string.IsNullOrEmpty(mapping.Mapping.FormulaPrimaryKeyDelete))
                    {
                        return "DestinationTable." + mapping.DbTypeName + " = " + mapping.Mapping.FormulaPrimaryKeyDelete;
                    }
                }

                return "DestinationTable." + mapping.DbTypeName + " = StagingTable." + mapping.ColumnName;
            }));
        }

        if (bulk.ActionType == BulkOperationActionType.Merge)
        {
            if (bulk.Context.ConvertedColumns.Count > 1)
            {
                return string.Join(" AND ", bulk.Context.ConvertedColumns.Select(mapping =>
                {
                    if (mapping.Mapping != null)
                    {
                        if (!string.IsNullOrEmpty(mapping.Mapping.FormulaPrimaryKeyMerge))
                        {
                            return "DestinationTable." + mapping.DbTypeName + " = " + mapping.Mapping.FormulaPrimaryKeyMerge;
                        }
                    }

                    return "(DestinationTable." + mapping.DbTypeName + " = StagingTable." + mapping.ColumnName + " OR (DestinationTable." + mapping.DbTypeName + " IS NULL AND StagingTable." + mapping.ColumnName + " IS NULL))";
                }));
            }

            return string.Join(" AND ", bulk.Context.ConvertedColumns.Select(mapping =>
            {
                if (mapping.Mapping != null)
                {
                    if (!string.IsNullOrEmpty(mapping.Mapping.FormulaPrimaryKeyMerge))
                    {
                        return "DestinationTable." + mapping.DbTypeName + " = " + mapping.Mapping.FormulaPrimaryKeyMerge;
                    }
                }

                return "DestinationTable." + mapping.DbTypeName + " = StagingTable." + mapping.ColumnName;
            }));
        }

        if (bulk.ActionType == BulkOperationActionType.Synchronize)
        {
            if (bulk.Context.ConvertedColumns.Count > 1)
            {
                return string.Join(" AND ", bulk.Context.ConvertedColumns.Select(mapping =>
                {
                    if (mapping.Mapping != null)
                    {
                        if (!string.IsNullOrEmpty(mapping.Mapping.FormulaPrimaryKeySynchronize))
                        {
                            return "DestinationTable." + mapping.DbTypeName + " = " + mapping.Mapping.FormulaPrimaryKeySynchronize;
                        }
                    }

                    return "(DestinationTable." + mapping.DbTypeName + " = StagingTable." + mapping.ColumnName + " OR (DestinationTable." + mapping.DbTypeName + " IS NULL AND StagingTable." + mapping.ColumnName + " IS NULL))";
                }));
            }

            return string.Join(" AND ", bulk.Context.ConvertedColumns.Select(mapping =>
            {
                if (mapping.Mapping != null)
                {
                    if (!string.IsNullOrEmpty(mapping.Mapping.FormulaPrimaryKeySynchronize))
                    {
                        return "DestinationTable." + mapping.DbTypeName + " = " + mapping.Mapping.FormulaPrimaryKeySynchronize;
                    }
                }

                return "DestinationTable." + mapping.DbTypeName + " = StagingTable." + mapping.ColumnName;
            }));
        }

        // Reached by Insert and by any other action not handled above.
        throw new Exception("Unsupport Action!!!");
    }

    /// <summary>
    /// Builds the SET list over TypedColumns. The staging form copies StagingTable.ColumnName, uses
    /// FormulaUpdate verbatim when it is set, or for UpdateIfNotNull wraps the value in IFNULL so
    /// that a NULL staging value keeps the current one. Update with audit or default columns
    /// assigns the first row's parameters instead.
    /// </summary>
    public string BuildUpdateSetClause(BulkContext context)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.ActionType == BulkOperationActionType.Update)
        {
            if (!(bulk.UseAudit || bulk.Context.DefaultColumns.Count > 0))
            {
                return string.Join(", ", bulk.Context.TypedColumns.Select(i =>
                {
                    // UpdateIfNotNull is checked before FormulaUpdate, so when both are set the
                    // IFNULL form wins.
                    if (i.Mapping != null && i.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    {
                        return "DestinationTable." + i.DbTypeName + " = IFNULL(StagingTable." + i.ColumnName + ", DestinationTable." + i.DbTypeName + ")";
                    }

                    if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaUpdate))
                    {
                        return "DestinationTable." + i.DbTypeName + " = " + i.Mapping.FormulaUpdate;
                    }

                    return "DestinationTable." + i.DbTypeName + " = StagingTable." + i.ColumnName;
                }));
            }

            // For the parameter-based UPDATE, each SET value is the parameter for the batch's first
            // row, numbered by the column's AddedColumns position so it matches the parameter the
            // staging union declares.
            var list = bulk.Context.TypedColumns.Where(i => i.CollationName != "ZZZ_Index").ToList();
            var listMapping = new List<string>();
            foreach (var mapping in list)
            {
                var rowIndex = context.CurrentIndex;
                var index = bulk.Context.AddedColumns.IndexOf(mapping);
                // Example: with relative indexing and a column X at AddedColumns position 3, the
                // assignment reads "DestinationTable.X = @p0_3".
                var parameterName = "@" + bulk.CommandParameterName + (bulk.UseAbsoluteParameterIndex ? rowIndex + "_" : (rowIndex - context.CurrentIndex) + "_") + index + bulk.CommandParameterSuffix;
                var value = parameterName;
                listMapping.Add($"DestinationTable.{mapping.DbTypeName} = {value}");
            }

            return string.Join(", ", listMapping);
        }

        // Merge and every other non-Update action reach this staging form whatever their audit or
        // default settings. PrepareMergeCommand calls it only on its MERGE path.
        return string.Join(", ", bulk.Context.TypedColumns.Select(i =>
        {
            if (i.Mapping != null && i.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
            {
                return "DestinationTable." + i.DbTypeName + " = IFNULL(StagingTable." + i.ColumnName + ", DestinationTable." + i.DbTypeName + ")";
            }

            if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaUpdate))
            {
                return "DestinationTable." + i.DbTypeName + " = " + i.Mapping.FormulaUpdate;
            }

            return "DestinationTable." + i.DbTypeName + " = StagingTable." + i.ColumnName;
        }));
    }
}
