/*
 * Builds Firebird command text and parameters for bulk insert, update, delete and merge batches by
 * replacing @(Model.X) placeholders in string templates. Each Build*Command method picks a
 * template by whether audit or output columns are wanted and fills it with fragments from the
 * helper builders. It then calls BuildStagingTableSource, which turns rows StartIndex..EndIndex
 * into a UNION ALL of one-row SELECTs and creates one typed parameter per row and non-ZZZ_Index
 * column. Parameter names follow one scheme, "@" + ConnectionStringName + row part + "_" + column
 * index + CommandParameterSuffix, which the Bind* methods rebuild to set each value from the
 * source reader. A command must therefore be built before it is bound, and builders and binders
 * must use the same column list and index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// Represents the class responsible for Firebird Bulk operations.
/// </summary>
internal class BulkSqlBuilder2
{
    /// <summary>
    /// Filled by BuildAuditSelectCommand; the AuditPK placeholder becomes the AND-joined key
    /// equalities from BuildAuditPredicate, so the select reads back the destination row whose key
    /// matches the first row's key parameters.
    /// </summary>
    internal const string AuditSelectTemplate = @"SELECT * FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.AuditPK)";

    /// <summary>
    /// Lists the rows a delete would touch, with ZZZ_Index and the label 'Deleted' under the quoted
    /// "$action" column ahead of the PreOutput columns, matched through the staging join.
    /// </summary>
    internal const string DeleteOutputTemplate = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS ""$action"", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

    /// <summary>
    /// Same shape as the delete output, but labels rows 'Inserted' and selects the PostOutput
    /// columns.
    /// </summary>
    internal const string InsertOutputTemplate = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

    /// <summary>
    /// Reads no table: the value of last_insert_rowid() itself is returned as the single PostOutput
    /// column.
    /// </summary>
    internal const string InsertOutputLastRowIdTemplate = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", last_insert_rowid() AS @(Model.PostOutput);";

    /// <summary>
    /// Reads back only the row whose ROWID equals last_insert_rowid().
    /// </summary>
    internal const string InsertOutputRowIdTemplate = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";

    /// <summary>
    /// Matches a row either through the staging key join or as the row with the last inserted
    /// ROWID.
    /// </summary>
    internal const string InsertOutputStagingOrRowIdTemplate = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR ROWID = last_insert_rowid();";

    /// <summary>
    /// Filled by BuildDeleteCommand; PrimaryKeyWhere becomes one parenthesised key group per batch
    /// row joined by OR, so one statement removes the whole batch. The template has no StagingTable
    /// placeholder, so the staging pass only adds the parameters the WHERE refers to.
    /// </summary>
    internal const string DeleteTemplate = @"DELETE  FROM @(Model.DestinationTableName)  AS DestinationTable
WHERE @(Model.PrimaryKeyWhere)
;";

    /// <summary>
    /// The SELECT runs before the DELETE over the same staging join, so the reported rows are read
    /// while they still exist.
    /// </summary>
    internal const string DeleteFromStagingTemplate = @"SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);

DELETE  DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;";

    /// <summary>
    /// StagingTable becomes a UNION ALL of one-row SELECTs, so one INSERT ... SELECT writes the
    /// whole batch; the SELECT's columns are matched to the column list by position.
    /// </summary>
    internal const string InsertSelectTemplate = @"INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
@(Model.StagingTable)
";

    /// <summary>
    /// One VALUES row of parameters with RETURNING; AddReturningParameters registers one output
    /// parameter per returned column.
    /// </summary>
    internal const string InsertReturningTemplate = @"INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
VALUES (@(Model.InsertValues)) RETURNING @(Model.Returning)
";

    /// <summary>
    /// Has no column list, so each value tuple in EmptyValueList must cover the table's columns in
    /// table order.
    /// </summary>
    internal const string InsertEmptyValuesTemplate = @"INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList)
;";

    /// <summary>
    /// Inserts, then reads back the new rows by identity range. Example: LAST_INSERT_ID() 100 and
    /// row_count() 3 select identities 100, 101 and 102, in that order.
    /// </summary>
    internal const string InsertIdentitySelectTemplate = @"
INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList);

SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);
";

    /// <summary>
    /// Same insert and read-back as the template above, wrapped in table locks so that no other
    /// session writes to the table between the insert and the range select.
    /// </summary>
    internal const string InsertIdentityLockTemplate = @"LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;

INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList);

SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);

UNLOCK TABLES;
";

    /// <summary>
    /// MERGE with only a WHEN MATCHED branch, so staging rows without a matching key are ignored.
    /// The concurrency condition starts with " AND " when non-empty, which makes it an extra match
    /// condition.
    /// </summary>
    internal const string MergeUpdateTemplate = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.ConcurrencyCondition) THEN
    UPDATE
    SET     @(Model.UpdateSetStagingNames)
";

    /// <summary>
    /// Single-row UPDATE keyed by parameters; the Returning placeholder is filled later by
    /// AddReturningParameters.
    /// </summary>
    internal const string UpdateReturningTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET @(Model.UpdateSetStagingNames)
WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.Returning)
";

    /// <summary>
    /// Three statements: old values, the update through the staging join, then new values. The
    /// first SELECT must come before the UPDATE to see the old values.
    /// </summary>
    internal const string UpdateOutputTemplate = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);

UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
SET     @(Model.UpdateSetStagingNames);

SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);
";

    /// <summary>
    /// Updates matched rows and inserts unmatched ones in one statement; used by BuildMergeCommand
    /// when there are columns to set.
    /// </summary>
    internal const string MergeInsertUpdateTemplate = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.ConcurrencyCondition) THEN
    UPDATE
    SET     @(Model.UpdateSetStagingNames)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )";

    /// <summary>
    /// Firebird UPDATE OR INSERT: the row is matched on the MATCHING columns, updated if found and
    /// inserted if not, with one row of value parameters.
    /// </summary>
    internal const string UpdateOrInsertTemplate = @"UPDATE or INSERT INTO @(Model.DestinationTableName) 
(@(Model.MergeColumnNames))
VALUES (@(Model.MergeValues))
MATCHING (@(Model.MergeMatching)) RETURNING @(Model.Returning)";

    /// <summary>
    /// Insert-only merge: a staging row is inserted only when no destination row matches its key.
    /// </summary>
    internal const string MergeInsertTemplate = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )";

    /// <summary>
    /// Insert-only merge under HOLDLOCK whose OUTPUT clause returns $action, ZZZ_Index and the
    /// deleted and inserted columns.
    /// </summary>
    internal const string MergeHoldLockTemplate = @"MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
;";

    /// <summary>
    /// Create the audit reader command.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command to set.</param>
    public void BuildAuditSelectCommand(BulkContext context, DbCommand connection)
    {
        // <parameters>
        var bulkOperation = context.BulkOperation;
        // </parameters>

        var sql = AuditSelectTemplate
            .Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
            .Replace("@(Model.AuditPK)", BuildAuditPredicate(context));

        // <execute>
        connection.CommandText = sql;
        // </execute>
    }

    /// <summary>
    /// Adds the output parameters and replaces the RETURNING part.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command used.</param>
    /// <param name="sql">The current sql to execute.</param>
    /// <returns>The new sql command text</returns>
    public string AddReturningParameters(BulkContext context, DbCommand connection, string sql)
    {
        // With no returning columns, the placeholder becomes the constant 1 so no placeholder is
        // left in the text, and no output parameters are created.
        if (context.BulkOperation.Context.ReturningProperties.Count == 0)
        {
            return sql.Replace("@(Model.Returning)", "1");
        }

        var columns = context.BulkOperation.Context.ReturningProperties;
        var returningList = new List<string>();

        for (var index = 0; index < columns.Count; index++)
        {
            var column = columns[index];

            // Example: returning column ID gives the output parameter @out_ID.
            var parameterName = "@out_" + column.ColumnName;

            var parameter = connection.CreateParameter();
            parameter.ParameterName = parameterName;
            // The provider type comes from the column's storage DbType, and Output direction lets
            // the provider write the returned value back into this parameter.
            ProviderParameterSetters.SetFirebirdDbType(parameter, column.StorageType.DbType);
            parameter.Direction = ParameterDirection.Output;

            connection.Parameters.Add(parameter);

            returningList.Add(column.ColumnName);
        }

        // In BuildInsertCommand the placeholder was already replaced by BuildReturningClause, so
        // there this Replace changes nothing and only the parameters are added; for UPDATE and
        // UPDATE OR INSERT the column list is written here.
        var returning = string.Join(", ", returningList);

        return sql.Replace("@(Model.Returning)", returning);
    }

    /// <summary>
    /// Gets the audit WHERE condition on the primary key.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The audit condition.</returns>
    public string BuildAuditPredicate(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;
        var columns = bulkOperation.Context.PrimaryKeyProperties;
        var lines = new List<string>();

        for (var index = 0; index < columns.Count; index++)
        {
            var column = columns[index];
            // The position in UpdateProperties is the index BuildStagingUnionSource uses when it
            // stages UpdateProperties for an update or merge, so the names match.
            var parameterIndex = bulkOperation.Context.UpdateProperties.IndexOf(column);

            // ZZZ_Index gets no predicate, just as the staging select creates no parameter for it.
            if (column.PropertyName == "ZZZ_Index")
            {
                continue;
            }

            // The batch's first row names the key, as BuildStagingUnionSource names it.
            var parameterName = string.Concat("@", bulkOperation.ConnectionStringName, bulkOperation.SkipCache ? context.StartIndex : 0, "_", parameterIndex, bulkOperation.CommandParameterSuffix);

            // Example: keys Id and Code at UpdateProperties positions 1 and 2,
            // ConnectionStringName X, SkipCache off, empty suffix: DestinationTable.Id = @X0_1,
            // then DestinationTable.Code = @X0_2.
            lines.Add("DestinationTable." + column.ColumnName + " = " + parameterName);
        }

        // Joined with AND, so every key column must match; an empty key list gives an empty
        // string.
        return string.Join(" AND ", lines);
    }

    /// <summary>
    /// Gets a merge matching part.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The primary key column names.</returns>
    public string BuildMergeMatchingList(BulkContext context)
    {
        var list = context.BulkOperation.Context.PrimaryKeyProperties;

        // Comma-joined primary key column names in list order, used as the MATCHING list of UPDATE
        // OR INSERT.
        return string.Join(", ", list.Select(i => i.ColumnName));
    }

    /// <summary>
    /// Gets the merge values part.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The parameter names of the merge values.</returns>
    public string BuildMergeValues(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;
        // Filtered exactly as in BuildMergeColumnNames, so the VALUES list and the column list
        // have the same length and order.
        var list = bulkOperation.Context.UpdateProperties.Where(i => i.PropertyName != "ZZZ_Index").ToList();
        var values = new List<string>();
        // counter stays at StartIndex, so only the batch's first row is named: the row part is
        // StartIndex with SkipCache and 0 without.
        var counter = context.StartIndex;

        for (var index = 0; index < list.Count; index++)
        {
            if (list[index].PropertyName == "ZZZ_Index")
            {
                continue;
            }

            //parameter metadata
            var parameterName = string.Concat("@", bulkOperation.ConnectionStringName,
                bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_",
                bulkOperation.Context.UpdateProperties.IndexOf(list[index]), bulkOperation.CommandParameterSuffix);

            // The column index comes from the unfiltered UpdateProperties, matching what the
            // staging select registered. Example: UpdateProperties [ZZZ_Index, Id, Name] with X
            // and SkipCache off give @X0_1 and @X0_2.
            values.Add(parameterName);
        }

        return string.Join(", ", values);
    }

    /// <summary>
    /// Gets the concurrency condition of the MATCHED part.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The concurrency condition.</returns>
    public string BuildConcurrencyCondition(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;

        // Example: concurrency column Version with output name V gives "DestinationTable.Version =
        // StagingTable.V"; several columns are joined by AND.
        var condition = string.Join(" AND ", bulkOperation.Context.ConcurrencyCheckPropertyList.Select(c => "DestinationTable." + c.ColumnName + " = StagingTable." + c.OutputName));

        if (!string.IsNullOrEmpty(condition))
        {
            // The leading " AND " attaches the condition to WHEN MATCHED in the templates; an
            // empty condition stays empty and leaves plain WHEN MATCHED.
            condition = " AND " + condition;
        }

        // Only merges add the matched-and and matched-or conditions; other actions get just the
        // concurrency checks.
        if (bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (bulkOperation.Context.MatchedAndConditionProperties.Count > 0)
            {
                // Null-safe equality: a column matches when both sides are NULL or both are equal,
                // so NULL against NULL counts as unchanged.
                condition = condition + " AND " + string.Join(" AND ", bulkOperation.Context.MatchedAndConditionProperties.Select(
                    c => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.ColumnName, c.OutputName)));
            }

            if (bulkOperation.Context.MatchedOrConditionProperties.Count > 0)
            {
                // The OR group is true when at least one listed column differs, counting NULL
                // against non-NULL as a difference, so a merge can be limited to rows that
                // actually changed.
                condition = condition + " AND (" + string.Join(" OR ", bulkOperation.Context.MatchedOrConditionProperties.Select(
                    c => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.ColumnName, c.OutputName))) + ")";
            }
        }

        return condition;
    }

    /// <summary>
    /// Gets the primary key WHERE part.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The primary key condition.</returns>
    public string BuildPrimaryKeyWhere(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;

        // For a delete, one key group per batch row is built, since the delete statement has no
        // staging join.
        if (bulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            var list = bulkOperation.Context.PrimaryKeyProperties;
            var lines = new List<string>();

            // The row part follows the staging scheme. Example: rows 10..11 with SkipCache off
            // give row parts 0 and 1; with SkipCache on, 10 and 11.
            for (var counter = context.StartIndex; counter <= context.EndIndex; counter++)
            {
                var keyList = new List<string>();

                for (var index = 0; index < list.Count; index++)
                {
                    var column = list[index];

                    if (column.PropertyName == "ZZZ_Index")
                    {
                        continue;
                    }

                    //parameter metadata
                    var parameterName = string.Concat("@", bulkOperation.ConnectionStringName,
                        bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_",
                        index, bulkOperation.CommandParameterSuffix);

                    // index is the position in PrimaryKeyProperties, the same list and loop index
                    // BuildStagingUnionSource uses for a delete, so the staging pass creates
                    // exactly the parameters named here.
                    keyList.Add("DestinationTable." + column.ColumnName + " = " + parameterName);
                }

                lines.Add("(" + string.Join(" AND ", keyList) + ")");
            }

            // Example: two rows and key Id give (DestinationTable.Id = @X0_0) OR
            // (DestinationTable.Id = @X1_0).
            return string.Join(" OR ", lines);
        }
        else
        {
            // Other actions get a single AND-joined key condition whose names carry the @PK_
            // prefix, with the row counter held at 0.
            var list = bulkOperation.Context.PrimaryKeyProperties;
            var keyList = new List<string>();
            var counter = 0;

            for (var index = 0; index < list.Count; index++)
            {
                var column = list[index];

                if (column.PropertyName == "ZZZ_Index")
                {
                    continue;
                }

                //parameter metadata
                var parameterName = string.Concat("@PK_", bulkOperation.ConnectionStringName,
                    bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_",
                    index, bulkOperation.CommandParameterSuffix);

                keyList.Add("DestinationTable." + column.ColumnName + " = " + parameterName);
            }

            return string.Join(" AND ", keyList);
        }
    }

    /// <summary>
    /// Gets the insert values part.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The parameter names of the insert values.</returns>
    public string BuildInsertValues(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;
        var values = new List<string>();
        var list = bulkOperation.Context.InsertProperties;

        // With InsertKeepIdentity the list that includes the identity column is used, matching
        // BuildInsertColumnNames and the staging select.
        if (bulkOperation.InsertKeepIdentity)
        {
            list = bulkOperation.Context.InsertIdentityProperties;
        }

        // counter is never advanced, so the VALUES list names only the first row's parameters.
        var counter = context.StartIndex;

        for (var index = 0; index < list.Count; index++)
        {
            //parameter metadata
            var parameterName = string.Concat("@", bulkOperation.ConnectionStringName,
                bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_",
                index, bulkOperation.CommandParameterSuffix);

            values.Add(parameterName);
        }

        // Example: three insert columns, X, SkipCache off: @X0_0, @X0_1, @X0_2.
        return string.Join(", ", values);
    }

    /// <summary>
    /// Gets the merge column names.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The merge column names.</returns>
    public string BuildMergeColumnNames(BulkContext context)
    {
        // Leaves out ZZZ_Index so the column list lines up with BuildMergeValues.
        var list = context.BulkOperation.Context.UpdateProperties.Where(i => i.PropertyName != "ZZZ_Index");

        return string.Join(", ", list.Select(i => i.ColumnName));
    }

    /// <summary>
    /// Defines the DELETE command.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command to set.</param>
    public void BuildDeleteCommand(BulkContext context, DbCommand connection)
    {
        // <parameters>
        var bulkOperation = context.BulkOperation;
        // </parameters>

        var sql = DeleteTemplate
            .Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyWhere)", BuildPrimaryKeyWhere(context));

        // <execute>
        sql = BuildStagingTableSource(context, connection, sql);

        // By this point the staging pass has run only for its parameters: the delete template has
        // no StagingTable placeholder, so the text is unchanged, but one parameter per row and key
        // column now exists for the WHERE and for BindDeleteParameters.
        connection.CommandText = sql;
        // </execute>
    }

    /// <summary>
    /// Defines the INSERT command.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command to set.</param>
    public void BuildInsertCommand(BulkContext context, DbCommand connection)
    {
        // <parameters>
        var bulkOperation = context.BulkOperation;

        string sql;
        // </parameters>

        // <execute>
        if (!(bulkOperation.UseAudit || bulkOperation.Context.OutputProperties.Count > 0))
        {
            // Without audit or output, one INSERT ... SELECT over the staged rows covers the whole
            // batch.
            sql = InsertSelectTemplate.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context));

            // Replaces StagingTable and creates the typed parameters that BindInsertParameters
            // fills later.
            sql = BuildStagingTableSource(context, connection, sql);

            connection.CommandText = sql;

            return;
        }

        // With audit or output, a single-row INSERT ... VALUES ... RETURNING is built from the
        // first row's parameters.
        sql = InsertReturningTemplate.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
            .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
            .Replace("@(Model.InsertValues)", BuildInsertValues(context))
            .Replace("@(Model.Returning)", BuildReturningClause(context));

        // The Returning placeholder is already gone here, so this call only adds the @out_ output
        // parameters.
        sql = AddReturningParameters(context, connection, sql);
        // The template has no StagingTable placeholder, so the text stays the same, but value
        // parameters are still created for every row of the batch.
        sql = BuildStagingTableSource(context, connection, sql);

        connection.CommandText = sql;
        // </execute>
    }

    /// <summary>
    /// Defines the MERGE command.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command to set.</param>
    public void BuildMergeCommand(BulkContext context, DbCommand connection)
    {
        // <parameters>
        var bulkOperation = context.BulkOperation;

        string sql;
        // </parameters>

        // <execute>
        if (!(bulkOperation.UseAudit || bulkOperation.Context.OutputProperties.Count > 0))
        {
            // With no columns to set, the insert-only merge is used. Example: UpdateSetProperties
            // empty means existing keys are left untouched and only missing keys are inserted.
            sql = bulkOperation.Context.UpdateSetProperties.Count > 0 ? MergeInsertUpdateTemplate : MergeInsertTemplate;

            // Replace ignores placeholders the chosen template lacks, so the insert-only template
            // can go through the same chain.
            sql = sql.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoinCondition(context))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
                .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(context));

            // The USING source becomes the UNION ALL of staged rows, so one MERGE handles the
            // whole batch.
            sql = BuildStagingTableSource(context, connection, sql);

            connection.CommandText = sql;

            return;
        }

        // With audit or output, UPDATE OR INSERT is used with one row of parameters and primary
        // key matching; Returning is left for AddReturningParameters.
        sql = UpdateOrInsertTemplate.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
            .Replace("@(Model.MergeColumnNames)", BuildMergeColumnNames(context))
            .Replace("@(Model.MergeValues)", BuildMergeValues(context))
            .Replace("@(Model.MergeMatching)", BuildMergeMatchingList(context));

        sql = AddReturningParameters(context, connection, sql);
        // Adds staging parameters for every batch row; UPDATE OR INSERT has no StagingTable
        // placeholder, so the text is unchanged.
        sql = BuildStagingTableSource(context, connection, sql);

        connection.CommandText = sql;
        // </execute>
    }

    /// <summary>
    /// Sets the staging table source.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command used.</param>
    /// <param name="sql">The current sql to execute.</param>
    /// <returns>The new sql command text</returns>
    public string BuildStagingTableSource(BulkContext context, DbCommand connection, string sql)
    {
        // Single entry point used by all the command builders; the choice of columns per action is
        // made in BuildStagingSourceForAction.
        sql = BuildStagingSourceForAction(context, connection, sql);

        return sql;
    }

    /// <summary>
    /// Sets the staging table source for the current action.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command used.</param>
    /// <param name="sql">The current sql to execute.</param>
    /// <returns>The new sql command text</returns>
    public string BuildStagingSourceForAction(BulkContext context, DbCommand connection, string sql)
    {
        var bulkOperation = context.BulkOperation;

        // Inserts stage the same list as BuildInsertColumnNames, so the positional INSERT ...
        // SELECT lines up.
        if (bulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            var columns = bulkOperation.Context.InsertProperties;

            if (bulkOperation.InsertKeepIdentity)
            {
                columns = bulkOperation.Context.InsertIdentityProperties;
            }

            return BuildStagingUnionSource(context, connection, columns, sql);
        }

        // Deletes stage only key columns, with the same indexes that BuildPrimaryKeyWhere names.
        if (bulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            return BuildStagingUnionSource(context, connection, bulkOperation.Context.PrimaryKeyProperties, sql);
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Update)
        {
            return BuildStagingUnionSource(context, connection, bulkOperation.Context.UpdateProperties, sql);
        }

        // Merges stage UpdateProperties, whose positions BuildMergeValues and the merge binder
        // also use.
        if (bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            var columns = bulkOperation.Context.UpdateProperties;

            return BuildStagingUnionSource(context, connection, columns, sql);
        }

        // Any other action type gets no staging rows and no parameters, and the text is returned
        // as it is.
        return sql;
    }

    /// <summary>
    /// Prepares the staging rows.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command used.</param>
    /// <param name="columns">The staging columns.</param>
    public void PrepareStagingRows(BulkContext context, DbCommand connection, List<ColumnMapping2> columns)
    {
    }

    /// <summary>
    /// Creates the staging parameters and the staging select of every row.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command used.</param>
    /// <param name="columns">The staging columns.</param>
    /// <param name="sql">The current sql to execute.</param>
    /// <returns>The new sql command text</returns>
    public string BuildStagingUnionSource(BulkContext context, DbCommand connection, List<ColumnMapping2> columns, string sql)
    {
        var bulkOperation = context.BulkOperation;
        List<string> lines = new List<string>();

        // One SELECT per batch row, inclusive of EndIndex. If EndIndex is below StartIndex there
        // are no rows and the placeholder becomes an empty string.
        for (var counter = context.StartIndex; counter <= context.EndIndex; counter++)
        {
            List<string> selectList = new List<string>();

            for (var index = 0; index < columns.Count; index++)
            {
                var column = columns[index];

                // ZZZ_Index is neither selected nor given a parameter, but its index position
                // stays used, so later names skip that number.
                if (column.PropertyName == "ZZZ_Index")
                {
                    continue;
                }

                //parameter metadata
                var parameterName = string.Concat("@", bulkOperation.ConnectionStringName,
                    bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_",
                    index, bulkOperation.CommandParameterSuffix);

                // Each parameter is wrapped in a CAST so every column of the UNION ALL has a fixed
                // SQL type; DbType values not listed below leave the bare parameter.
                string value = parameterName;

                switch ((int)column.StorageType.DbType)
                {
                    // BigInt
                    case 1:
                        {
                            value = "CAST(" + value + " AS BIGINT)";

                            break;
                        }

                    // Binary
                    case 2:
                        {
                            // Size int.MaxValue marks unbounded binary, which becomes BLOB;
                            // otherwise a fixed CHAR of that size is used. Example: Size 16 gives
                            // CAST(@X0_2 AS CHAR(16)).
                            if (column.StorageType.Size == int.MaxValue)
                            {
                                value = "CAST(" + value + " AS BLOB)";
                            }
                            else
                            {
                                value = "CAST(" + value + " AS CHAR(" + column.StorageType.Size.ToString() + "))";
                            }

                            break;
                        }

                    // Boolean
                    case 3:
                        {
                            value = "CAST(" + value + " AS BOOLEAN)";

                            break;
                        }

                    // Char
                    case 4:
                        {
                            value = "CAST(" + value + " AS CHAR(" + column.StorageType.Size.ToString() + "))";

                            break;
                        }

                    // Date
                    case 5:
                        {
                            value = "CAST(" + value + " AS DATE)";

                            break;
                        }

                    // Decimal
                    case 6:
                        {
                            // Precision and scale come from the storage type. Example: 18 and 4
                            // give DECIMAL(18, 4).
                            value = "CAST(" + value + " AS DECIMAL(" + column.StorageType.Precision.ToString() + ", " + column.StorageType.Scale.ToString() + "))";

                            break;
                        }

                    // Double
                    case 7:
                        {
                            value = "CAST(" + value + " AS DOUBLE PRECISION)";

                            break;
                        }

                    // Float
                    case 8:
                        {
                            value = "CAST(" + value + " AS FLOAT)";

                            break;
                        }

                    // Guid
                    case 9:
                        {
                            value = "CAST(" + value + " AS GUID)";

                            break;
                        }

                    // Integer
                    case 10:
                        {
                            value = "CAST(" + value + " AS INT)";

                            break;
                        }

                    // Numeric
                    case 11:
                        {
                            value = "CAST(" + value + " AS NUMERIC(" + column.StorageType.Precision.ToString() + ", " + column.StorageType.Scale.ToString() + "))";

                            break;
                        }

                    // SmallInt
                    case 12:
                        {
                            value = "CAST(" + value + " AS SMALLINT)";

                            break;
                        }

                    // Text
                    case 13:
                        {
                            value = "CAST(" + value + " AS BLOB SUB_TYPE TEXT)";

                            break;
                        }

                    // Time
                    case 14:
                        {
                            value = "CAST(" + value + " AS TIME)";

                            break;
                        }

                    // TimeStamp
                    case 15:
                        {
                            value = "CAST(" + value + " AS TIMESTAMP)";

                            break;
                        }

                    // VarChar
                    case 16:
                        {
                            value = "CAST(" + value + " AS VARCHAR(" + column.StorageType.Size.ToString() + "))";

                            break;
                        }
                }

                // OutputName is the staging column name that the join, set and insert builders
                // refer to as StagingTable.<OutputName>.
                selectList.Add(value + " AS " + column.OutputName);

                var parameter = connection.CreateParameter();
                // The parameter gets the same name as in the SELECT text, so the Bind* methods can
                // find it by rebuilding the name; Size is copied for every type.
                ProviderParameterSetters.SetFirebirdDbType(parameter, column.StorageType.DbType);
                parameter.ParameterName = parameterName;
                parameter.Size = column.StorageType.Size;

                connection.Parameters.Add(parameter);
            }

            // RDB$DATABASE is Firebird's one-row system table, so each SELECT yields exactly one
            // row.
            var line = "SELECT " + string.Join(", ", selectList) + " FROM RDB$DATABASE";

            lines.Add(line);
        }

        // Example: rows 5..6, SkipCache off, columns Id (Integer) and Name (VarChar 20) give
        // SELECT CAST(@X0_0 AS INT) AS ..., CAST(@X0_1 AS VARCHAR(20)) AS ... FROM RDB$DATABASE,
        // then UNION ALL with the same for row part 1, and four parameters in all.
        var newValues = string.Join(Environment.NewLine + "UNION ALL ", lines);

        // If the template has no StagingTable placeholder, the text is unchanged but the
        // parameters above have still been added.
        sql = sql.Replace("@(Model.StagingTable)", newValues);

        return sql;
    }

    /// <summary>
    /// Throws for an unsupported command.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command used.</param>
    public void ThrowUnsupported(BulkContext context, DbCommand connection)
    {
        // Throws for every context and command.
        throw new Exception("Unsupported");
    }

    /// <summary>
    /// Defines the UPDATE command.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command to set.</param>
    public void BuildUpdateCommand(BulkContext context, DbCommand connection)
    {
        // <parameters>
        var bulkOperation = context.BulkOperation;

        string sql;
        // </parameters>

        // <execute>
        if (!(bulkOperation.UseAudit || bulkOperation.Context.OutputProperties.Count > 0))
        {
            // Without audit or output, an update is written as a MATCHED-only MERGE over the
            // staged rows, so one statement updates the whole batch.
            sql = MergeUpdateTemplate.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoinCondition(context))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context));

            sql = BuildStagingTableSource(context, connection, sql);

            connection.CommandText = sql;

            return;
        }

        // With audit or output, a single-row UPDATE ... RETURNING is built, whose key and SET
        // parts name only the first row's parameters.
        sql = UpdateReturningTemplate.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoinCondition(context))
            .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context));

        // Fills Returning and adds one @out_ parameter per returned column.
        sql = AddReturningParameters(context, connection, sql);
        // Creates the value parameters for every batch row; the UPDATE template has no
        // StagingTable placeholder, so the text is unchanged.
        sql = BuildStagingTableSource(context, connection, sql);

        connection.CommandText = sql;
        // </execute>
    }

    /// <summary>
    /// Gets the default result.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>Always null.</returns>
    public BulkQuery GetDefaultResult(BulkContext context)
    {
        // Returns null for every context.
        return null;
    }

    /// <summary>
    /// Sets the parameter values of the INSERT command.
    /// </summary>
    public void BindInsertParameters(BulkContext context, DbCommand connection)
    {
        // The Insert, Update, Merge and Delete binders all delegate to the same code; the
        // operation's ActionType, not which binder is called, decides which columns are read.
        BindCommandParameters(context, connection);
    }

    /// <summary>
    /// Sets the parameter values of the UPDATE command.
    /// </summary>
    public void BindUpdateParameters(BulkContext context, DbCommand connection)
    {
        BindCommandParameters(context, connection);
    }

    /// <summary>
    /// Sets the parameter values of the MERGE command.
    /// </summary>
    public void BindMergeParameters(BulkContext context, DbCommand connection)
    {
        BindCommandParameters(context, connection);
    }

    /// <summary>
    /// Sets the parameter values of the command.
    /// </summary>
    public void BindCommandParameters(BulkContext context, DbCommand connection)
    {
        BindCommandParameterValues(context, connection);
    }

    /// <summary>
    /// Perform the required task after the parameters has been set.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command used.</param>
    public void BindCommandParameterValues(BulkContext context, DbCommand connection)
    {
        var bulkOperation = context.BulkOperation;

        // Each branch rebuilds the names with the same list and index as the staging pass, so it
        // sets the parameters that pass created.
        if (bulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            var insertList = bulkOperation.Context.InsertProperties;

            if (bulkOperation.InsertKeepIdentity)
            {
                insertList = bulkOperation.Context.InsertIdentityProperties;
            }

            // Rows StartIndex..EndIndex are bound in order, one reader step per row.
            for (var counter = context.StartIndex; counter <= context.EndIndex; counter++)
            {
                // The reader is advanced once per row before reading, so it must sit just before
                // the batch's first source row when binding starts.
                context.SourceReader.MoveNext();

                for (var index = 0; index < insertList.Count; index++)
                {
                    var column = insertList[index];

                    //parameter metadata
                    var parameterName = string.Concat("@", bulkOperation.ConnectionStringName,
                        bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_", index, bulkOperation.CommandParameterSuffix);
                    // Values are read by the source property name, not by position.
                    var parameterValue = context.SourceReader.GetValue(column.SourcePropertyName);

                    // null is sent as DBNull.Value, the ADO.NET marker for SQL NULL.
                    connection.Parameters[parameterName].Value = parameterValue == null ? DBNull.Value : parameterValue;
                }
            }

            return;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            // Same row walk as inserts, but reading the key columns that BuildPrimaryKeyWhere and
            // the staging pass named.
            for (var counter = context.StartIndex; counter <= context.EndIndex; counter++)
            {
                context.SourceReader.MoveNext();

                var list = bulkOperation.Context.PrimaryKeyProperties;

                for (var index = 0; index < list.Count; index++)
                {
                    var column = list[index];

                    //parameter metadata
                    var parameterName = string.Concat("@", bulkOperation.ConnectionStringName,
                        bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_", index, bulkOperation.CommandParameterSuffix);
                    var parameterValue = context.SourceReader.GetValue(column.SourcePropertyName);

                    connection.Parameters[parameterName].Value = parameterValue == null ? DBNull.Value : parameterValue;
                }
            }

            return;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Update)
        {
            // Updates bind UpdateProperties, the list the staging pass used for this action.
            var list = bulkOperation.Context.UpdateProperties;

            for (var counter = context.StartIndex; counter <= context.EndIndex; counter++)
            {
                context.SourceReader.MoveNext();

                for (var index = 0; index < list.Count; index++)
                {
                    var column = list[index];

                    // Skipped like in the staging select, which made no parameter for ZZZ_Index;
                    // the index keeps its gap, so ZZZ_Index at position 0 leaves names starting at
                    // _1.
                    if (column.PropertyName == "ZZZ_Index")
                    {
                        continue;
                    }

                    //parameter metadata
                    var parameterName = string.Concat("@", bulkOperation.ConnectionStringName,
                        bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_", index, bulkOperation.CommandParameterSuffix);
                    var parameterValue = context.SourceReader.GetValue(column.SourcePropertyName);

                    connection.Parameters[parameterName].Value = parameterValue == null ? DBNull.Value : parameterValue;
                }
            }

            return;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            List<ColumnMapping2> list = bulkOperation.ActionType == BulkOperationActionType.Delete ? bulkOperation.Context.DeleteProperties : bulkOperation.Context.UpdateProperties;

            // ZZZ_Index is removed from the list. Each parameter index is the column's position in
            // UpdateProperties, the same index the staging select used.
            list = list.Where(i => i.PropertyName != "ZZZ_Index").ToList();

            // Same row walk; because of the filter above, the index comes from IndexOf rather than
            // from the loop counter.
            for (var counter = context.StartIndex; counter <= context.EndIndex; counter++)
            {
                context.SourceReader.MoveNext();

                for (var index = 0; index < list.Count; index++)
                {
                    var column = list[index];

                    //parameter metadata
                    var parameterName = string.Concat("@", bulkOperation.ConnectionStringName,
                        bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_", bulkOperation.Context.UpdateProperties.IndexOf(column), bulkOperation.CommandParameterSuffix);
                    // The value comes from the source property, while the parameter name uses the
                    // column's UpdateProperties position.
                    var parameterValue = context.SourceReader.GetValue(column.SourcePropertyName);

                    connection.Parameters[parameterName].Value = parameterValue == null ? DBNull.Value : parameterValue;
                }
            }
        }
    }

    /// <summary>
    /// Sets the index range parameters.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <param name="connection">The command used.</param>
    public void BindIdentityRangeParameters(BulkContext context, DbCommand connection)
    {
        var bulkOperation = context.BulkOperation;

        // Names carry no row part without SkipCache. Example: X, SkipCache off, empty suffix give
        // @XIndexStart and @XIndexEnd; with SkipCache and StartIndex 20, @X20_IndexStart.
        var lastIndexStart = "@" + bulkOperation.ConnectionStringName +
                             (bulkOperation.SkipCache ? context.StartIndex.ToString() + "_" : "") +
                             "IndexStart" + bulkOperation.CommandParameterSuffix;
        var lastIndexEnd = "@" + bulkOperation.ConnectionStringName +
                           (bulkOperation.SkipCache ? context.StartIndex.ToString() + "_" : "") +
                           "IndexEnd" + bulkOperation.CommandParameterSuffix;

        // 0 to int.MaxValue covers every non-negative index, so no row is filtered out by the
        // range; both parameters must already be on the command.
        connection.Parameters[lastIndexStart].Value = 0;
        connection.Parameters[lastIndexEnd].Value = int.MaxValue;
    }

    /// <summary>
    /// Sets the parameter values of the DELETE command.
    /// </summary>
    public void BindDeleteParameters(BulkContext context, DbCommand connection)
    {
        BindCommandParameters(context, connection);
    }

    /// <summary>
    /// Gets the list of insert column names.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The list of insert column names.</returns>
    public string BuildInsertColumnNames(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;
        var list = bulkOperation.Context.InsertProperties;

        // Same list choice as BuildInsertValues and the staging pass, so column names, values and
        // staged columns stay in the same order.
        if (bulkOperation.InsertKeepIdentity)
        {
            list = bulkOperation.Context.InsertIdentityProperties;
        }

        // Every entry is listed, including any ZZZ_Index column, in list order.
        return string.Join(", ", list.Select(i => i.ColumnName));
    }

    /// <summary>
    /// Gets the list of insert staging names.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The list of insert staging names.</returns>
    public string BuildInsertStagingNames(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;
        var list = bulkOperation.Context.InsertProperties;

        if (bulkOperation.InsertKeepIdentity)
        {
            list = bulkOperation.Context.InsertIdentityProperties;
        }

        return string.Join(", ", list.Select(i =>
        {
            // An insert formula is copied into the SQL as it stands, in place of the staging
            // column.
            if (i.FormulaMapping != null && !string.IsNullOrEmpty(i.FormulaMapping.InsertFormula))
            {
                return i.FormulaMapping.InsertFormula;
            }

            // Otherwise the staging column name is used, which BuildStagingUnionSource gives as
            // the alias of each staged value.
            return i.OutputName;
        }));
    }

    /// <summary>
    /// Gets the output columns using their alias.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The output columns.</returns>
    public string BuildReturningColumns(BulkContext context)
    {
        // Example: column Id with output name OId gives "DestinationTable.Id AS OId"; several
        // columns are joined by commas.
        var columns = string.Join(", ", context.BulkOperation.Context.OutputAliasProperties.Select(i => "DestinationTable." + i.ColumnName + " AS " + i.OutputName));

        // With no alias columns the constant 1 is returned, so a select list is never empty.
        if (string.IsNullOrEmpty(columns))
        {
            columns = "1";
        }

        return columns;
    }

    /// <summary>
    /// Gets the RETURNING part.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The returning columns.</returns>
    public string BuildReturningClause(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;

        // With no returning columns the clause is the constant 1, as in AddReturningParameters.
        if (bulkOperation.Context.ReturningProperties.Count == 0)
        {
            return "1";
        }

        // An INSERT returns bare column names, since its statement gives the target table no
        // alias.
        if (bulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            return string.Join(", ", bulkOperation.Context.ReturningProperties.Select(i => i.ColumnName));
        }

        // Other actions qualify columns with the DestinationTable alias and rename them to their
        // output names.
        return string.Join(", ", bulkOperation.Context.ReturningProperties.Select(i => "DestinationTable." + i.ColumnName + " AS " + i.OutputName));
    }

    /// <summary>
    /// Gets the primary key join between the destination and the staging table.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The join condition.</returns>
    public string BuildPrimaryKeyJoinCondition(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;
        // Output decides the style: without it the condition joins to StagingTable columns; with
        // it, to the first row's parameters.
        var useOutput = bulkOperation.UseAudit || bulkOperation.Context.OutputProperties.Count > 0;

        if (bulkOperation.ActionType == BulkOperationActionType.Update)
        {
            if (!useOutput)
            {
                // For composite keys each part is null-safe, so a row whose key column is NULL on
                // both sides still matches. Example: keys A and B give two such groups joined by
                // AND.
                if (bulkOperation.Context.PrimaryKeyProperties.Count > 1)
                {
                    return string.Join(" AND ", bulkOperation.Context.PrimaryKeyProperties.Select(c =>
                    {
                        // A key formula replaces the staging side and is copied into the SQL as it
                        // stands.
                        if (c.FormulaMapping != null && !string.IsNullOrEmpty(c.FormulaMapping.UpdateKeyFormula))
                        {
                            return string.Concat("DestinationTable.", c.ColumnName, " = " + c.FormulaMapping.UpdateKeyFormula);
                        }

                        return "(DestinationTable." + c.ColumnName + " = StagingTable." + c.OutputName + " OR (DestinationTable." + c.ColumnName + " IS NULL AND StagingTable." + c.OutputName + " IS NULL))";
                    }));
                }

                return string.Join(" AND ", bulkOperation.Context.PrimaryKeyProperties.Select(c =>
                {
                    if (c.FormulaMapping != null && !string.IsNullOrEmpty(c.FormulaMapping.UpdateKeyFormula))
                    {
                        return string.Concat("DestinationTable.", c.ColumnName, " = " + c.FormulaMapping.UpdateKeyFormula);
                    }

                    // A single key uses plain equality, so a NULL key on either side never
                    // matches.
                    return "DestinationTable." + c.ColumnName + " = StagingTable." + c.OutputName;
                }));
            }

            var list = bulkOperation.Context.PrimaryKeyProperties;
            var lines = new List<string>();
            // counter stays at StartIndex, so the parameter names are those of the first batch
            // row, as in BuildUpdateSetClause.
            var counter = context.StartIndex;

            for (var index = 0; index < list.Count; index++)
            {
                var column = list[index];
                // Key parameters are looked up by their position in UpdateProperties, the list
                // staged for updates.
                var parameterIndex = bulkOperation.Context.UpdateProperties.IndexOf(column);

                if (column.PropertyName == "ZZZ_Index")
                {
                    continue;
                }

                //parameter metadata
                var parameterName = string.Concat("@", bulkOperation.ConnectionStringName,
                    bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_",
                    parameterIndex, bulkOperation.CommandParameterSuffix);

                lines.Add("DestinationTable." + column.ColumnName + " = " + parameterName);
            }

            return string.Join(" AND ", lines);
        }

        // Delete, Merge and Synchronize follow the same rules as the update join, each with its
        // own key formula field.
        if (bulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (bulkOperation.Context.PrimaryKeyProperties.Count > 1)
            {
                return string.Join(" AND ", bulkOperation.Context.PrimaryKeyProperties.Select(c =>
                {
                    if (c.FormulaMapping != null && !string.IsNullOrEmpty(c.FormulaMapping.DeleteKeyFormula))
                    {
                        return string.Concat("DestinationTable.", c.ColumnName, " = " + c.FormulaMapping.DeleteKeyFormula);
                    }

                    return "(DestinationTable." + c.ColumnName + " = StagingTable." + c.OutputName + " OR (DestinationTable." + c.ColumnName + " IS NULL AND StagingTable." + c.OutputName + " IS NULL))";
                }));
            }

            return string.Join(" AND ", bulkOperation.Context.PrimaryKeyProperties.Select(c =>
            {
                if (c.FormulaMapping != null && !string.IsNullOrEmpty(c.FormulaMapping.DeleteKeyFormula))
                {
                    return string.Concat("DestinationTable.", c.ColumnName, " = " + c.FormulaMapping.DeleteKeyFormula);
                }

                return "DestinationTable." + c.ColumnName + " = StagingTable." + c.OutputName;
            }));
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (bulkOperation.Context.PrimaryKeyProperties.Count > 1)
            {
                return string.Join(" AND ", bulkOperation.Context.PrimaryKeyProperties.Select(c =>
                {
                    if (c.FormulaMapping != null && !string.IsNullOrEmpty(c.FormulaMapping.MergeKeyFormula))
                    {
                        return string.Concat("DestinationTable.", c.ColumnName, " = " + c.FormulaMapping.MergeKeyFormula);
                    }

                    return "(DestinationTable." + c.ColumnName + " = StagingTable." + c.OutputName + " OR (DestinationTable." + c.ColumnName + " IS NULL AND StagingTable." + c.OutputName + " IS NULL))";
                }));
            }

            return string.Join(" AND ", bulkOperation.Context.PrimaryKeyProperties.Select(c =>
            {
                if (c.FormulaMapping != null && !string.IsNullOrEmpty(c.FormulaMapping.MergeKeyFormula))
                {
                    return string.Concat("DestinationTable.", c.ColumnName, " = " + c.FormulaMapping.MergeKeyFormula);
                }

                return "DestinationTable." + c.ColumnName + " = StagingTable." + c.OutputName;
            }));
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (bulkOperation.Context.PrimaryKeyProperties.Count > 1)
            {
                return string.Join(" AND ", bulkOperation.Context.PrimaryKeyProperties.Select(c =>
                {
                    if (c.FormulaMapping != null && !string.IsNullOrEmpty(c.FormulaMapping.SynchronizeKeyFormula))
                    {
                        return string.Concat("DestinationTable.", c.ColumnName, " = " + c.FormulaMapping.SynchronizeKeyFormula);
                    }

                    return "(DestinationTable." + c.ColumnName + " = StagingTable." + c.OutputName + " OR (DestinationTable." + c.ColumnName + " IS NULL AND StagingTable." + c.OutputName + " IS NULL))";
                }));
            }

            return string.Join(" AND ", bulkOperation.Context.PrimaryKeyProperties.Select(c =>
            {
                if (c.FormulaMapping != null && !string.IsNullOrEmpty(c.FormulaMapping.SynchronizeKeyFormula))
                {
                    return string.Concat("DestinationTable.", c.ColumnName, " = " + c.FormulaMapping.SynchronizeKeyFormula);
                }

                return "DestinationTable." + c.ColumnName + " = StagingTable." + c.OutputName;
            }));
        }

        // Any other action type has no join rule and throws.
        throw new Exception("Unsupport Action!!!");
    }

    /// <summary>
    /// Gets the update SET part.
    /// </summary>
    /// <param name="context">The current operation context.</param>
    /// <returns>The update SET part.</returns>
    public string BuildUpdateSetClause(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;

        if (bulkOperation.ActionType == BulkOperationActionType.Update)
        {
            // Without output, SET assignments read from StagingTable through
            // BuildUpdateAssignment.
            if (!(bulkOperation.UseAudit || bulkOperation.Context.OutputProperties.Count > 0))
            {
                return string.Join(", ", bulkOperation.Context.UpdateSetProperties.Select(c => BuildUpdateAssignment(c)));
            }

            // With output, assignments use the first row's parameters, named by their position in
            // UpdateProperties as the staging select named them.
            var list = bulkOperation.Context.UpdateSetProperties.Where(i => i.PropertyName != "ZZZ_Index").ToList();
            var lines = new List<string>();
            // counter stays at StartIndex. Example: SkipCache off and column Name at
            // UpdateProperties position 2 give "DestinationTable.Name = @X0_2".
            var counter = context.StartIndex;

            for (var index = 0; index < list.Count; index++)
            {
                var column = list[index];

                if (column.PropertyName == "ZZZ_Index")
                {
                    continue;
                }

                var parameterIndex = bulkOperation.Context.UpdateProperties.IndexOf(column);

                //parameter metadata
                var parameterName = string.Concat("@", bulkOperation.ConnectionStringName,
                    bulkOperation.SkipCache ? counter.ToString() + "_" : (counter - context.StartIndex).ToString() + "_",
                    parameterIndex, bulkOperation.CommandParameterSuffix);

                lines.Add("DestinationTable." + column.ColumnName + " = " + parameterName);
            }

            return string.Join(", ", lines);
        }

        // Merges and other actions always use staging-column assignments, whether or not output is
        // requested.
        return string.Join(", ", bulkOperation.Context.UpdateSetProperties.Select(c => BuildUpdateAssignment(c)));
    }

    /// <summary>
    /// Builds one SET assignment: UpdateIfNotNull keeps the current value when the staged one is
    /// NULL; otherwise an update formula, copied into the SQL as it stands, takes precedence over
    /// the staged value. Example: column Name with output name N gives "DestinationTable.Name =
    /// IFNULL(StagingTable.N, DestinationTable.Name)" in the first case and "DestinationTable.Name
    /// = StagingTable.N" in the plain case.
    /// </summary>
    private static string BuildUpdateAssignment(ColumnMapping2 column)
    {
        if (column.FormulaMapping != null && column.FormulaMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
        {
            return "DestinationTable." + column.ColumnName + " = IFNULL(StagingTable." + column.OutputName + ", DestinationTable." + column.ColumnName + ")";
        }

        if (column.FormulaMapping != null && !string.IsNullOrEmpty(column.FormulaMapping.UpdateFormula))
        {
            return "DestinationTable." + column.ColumnName + " = " + column.FormulaMapping.UpdateFormula;
        }

        return "DestinationTable." + column.ColumnName + " = StagingTable." + column.OutputName;
    }
}
