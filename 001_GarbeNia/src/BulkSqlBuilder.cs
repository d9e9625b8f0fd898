/*
 * Builds Firebird SQL text and ADO.NET parameters for batched insert, update, delete and merge
 * operations, where staging rows are a UNION ALL of single-row SELECTs from RDB$DATABASE. A
 * Prepare method picks a string template and fills its @(Model.…) tokens with fragments from the
 * Build methods. It then calls BindStagingSource, which creates one typed parameter per row and
 * column, and on some paths AddReturningParameters, which adds output parameters. The matching
 * Bind method must run afterwards on the same command: it walks batch.Destination once per row and
 * assigns values to the parameters by name. Parameter names follow
 * @{prefix}{row}_{column}{suffix}, so the column index used when a parameter is created and when
 * it is bound has to agree.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GarbeNia;

/// <summary>
/// Each template is plain text whose @(Model.Name) tokens are swapped by string.Replace, which
/// replaces every occurrence; a token that no Replace call targets stays in the final SQL
/// unchanged.
/// </summary>
internal class BulkSqlBuilder {
    /// <summary>
    /// SetAuditCommand fills this template; the WHERE receives BuildKeyAssignments, which names
    /// row-0 staging parameters.
    /// </summary>
    internal const string AuditSelect = "SELECT * FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.AuditPK)";
    internal const string DeletedOutputSelect = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string InsertedOutputSelect = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string InsertedRowIdSelect = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";
    internal const string InsertedRowSelect = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
    internal const string InsertedRowOrStagingSelect = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR ROWID = last_insert_rowid();";
    internal const string DeleteByKey = "DELETE  FROM @(Model.DestinationTableName)  AS DestinationTable\r\nWHERE @(Model.PrimaryKeyWhere)\r\n;";
    /// <summary>
    /// The staging subquery appears twice here; when BuildStagingUnionQuery fills a template,
    /// Replace covers every occurrence, so both copies get the same UNION ALL text and refer to one
    /// shared set of parameters.
    /// </summary>
    internal const string DeleteFromStagingJoin = "SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nDELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
    internal const string InsertFromStaging = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n@(Model.StagingTable)\r\n";
    internal const string InsertReturning = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\nVALUES (@(Model.InsertValues)) RETURNING @(Model.Returning)\r\n";
    internal const string InsertEmptyValues = "INSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList)\r\n;";
    internal const string InsertIdentityMySql = "\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n";
    internal const string InsertIdentityLockedMySql = "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;\r\n\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n\r\nUNLOCK TABLES;\r\n";
    internal const string MergeUpdateOnly = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n";
    internal const string UpdateReturning = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET @(Model.UpdateSetStagingNames)\r\nWHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.Returning)\r\n";
    internal const string UpdateFromStagingJoin = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nSET     @(Model.UpdateSetStagingNames);\r\n\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n";
    /// <summary>
    /// PrepareMergeCommand uses this when UpdateColumns is non-empty and MergeInsertOnly otherwise;
    /// ConcurrencyCondition sits right after WHEN MATCHED, so it must begin with AND or be empty.
    /// </summary>
    internal const string MergeUpsert = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )";
    /// <summary>
    /// Non-audit merge path: column and value lists come from AllColumns without ZZZ_Index,
    /// MATCHING lists the primary key columns, and the RETURNING token is filled later by
    /// AddReturningParameters.
    /// </summary>
    internal const string UpdateOrInsertFirebird = "UPDATE or INSERT INTO @(Model.DestinationTableName) \r\n(@(Model.MergeColumnNames))\r\nVALUES (@(Model.MergeValues))\r\nMATCHING (@(Model.MergeMatching)) RETURNING @(Model.Returning)";
    internal const string MergeInsertOnly = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )";
    internal const string MergeInsertWithOutput = "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";

    /// <summary>
    /// Compared against the numeric value of each column's DbType in BuildStagingUnionQuery; a
    /// value from 1 to 16 selects a CAST target, and any other value leaves the parameter without a
    /// CAST.
    /// </summary>
    private enum FirebirdDbType {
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
    /// Sets the command text only and adds no parameters, so the row-0 key parameters named by
    /// BuildKeyAssignments must already be on the command.
    /// </summary>
    public void SetAuditCommand(BulkBatch batch, DbCommand command) {
        BulkOperation bulkOperation = batch.Operation;

        string t = AuditSelect
            .Replace("@(Model.DestinationTableName)", bulkOperation.Context.TableName)
            .Replace("@(Model.AuditPK)", BuildKeyAssignments(batch));

        command.CommandText = t;
    }

    public string AddReturningParameters(BulkBatch batch, DbCommand command, string query) {
        if (batch.Operation.Context.OutputColumns.Count == 0) {
            return query.Replace("@(Model.Returning)", "1");
        }

        var item = batch.Operation.Context.OutputColumns;
        var names = new List<string>();

        for (int j = 0; j < item.Count; j++) {
            ColumnMapping2 columnInfo = item[j];

            string parameterName = "@out_" + columnInfo.EscapedName;

            DbParameter dbParameter = command.CreateParameter();
            dbParameter.ParameterName = parameterName;
            ParameterBinding.SetDbType(dbParameter, columnInfo.Column.DbType);
            dbParameter.Direction = ParameterDirection.Output;
            command.Parameters.Add(dbParameter);

            names.Add(columnInfo.EscapedName);
        }

        return query.Replace("@(Model.Returning)", string.Join(", ", names));
    }

    public string BuildKeyAssignments(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        var uis = bulkOperation.Context.PrimaryKeyColumns;
        List<string> parts = new();

        for (int j = 0; j < uis.Count; j++) {
            ColumnMapping2 columnInfo = uis[j];
            // The column index comes from AllColumns, not from the key list. That matches
            // the numbering of staging parameters built over AllColumns for Update and
            // Merge.
            var indexOf = bulkOperation.Context.AllColumns.IndexOf(columnInfo);

            // ZZZ_Index is skipped here, just as it is skipped when staging parameters are
            // created.
            if (columnInfo.Name != "ZZZ_Index") {
                string columnName = $"@{bulkOperation.CommandParameterPrefix}0_{indexOf}{bulkOperation.CommandParameterSuffix}";
                parts.Add($"DestinationTable.{columnInfo.EscapedName} = {columnName}");
            }
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Feeds the MATCHING clause of UpdateOrInsertFirebird; the key columns are listed in
    /// PrimaryKeyColumns order with no filtering of ZZZ_Index.
    /// </summary>
    public string BuildMergeMatchingList(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        var columns = String.Join(", ", bulkOperation.Context.PrimaryKeyColumns.Select(i => i.EscapedName));

        return columns;
    }

    /// <summary>
    /// Produces the VALUES list for UpdateOrInsertFirebird in the same order as
    /// BuildMergeColumnNames, since both filter AllColumns the same way; if the two orders
    /// diverged, values would land in the wrong columns.
    /// </summary>
    public string BuildMergeValues(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        var values = bulkOperation.Context.AllColumns.Where(x => x.Name != "ZZZ_Index").ToList();
        List<string> parts = new();

        int i = 0;
        for (int j = 0; j < values.Count; j++) {
            // i stays 0, so every column gets row index 0, or -RowCount when UseAbsoluteParameterIndex is
            // false. The values map to the first row's staging parameters only. The column index
            // is the position in AllColumns, as in the staging numbering.
            string columnName = $"@{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{bulkOperation.Context.AllColumns.IndexOf(values[j])}{bulkOperation.CommandParameterSuffix}";
            parts.Add(columnName);
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Concurrency columns are ANDed together and prefixed with AND. For Merge,
    /// MergeMatchedAndColumns are ANDed on and MergeMatchedOrColumns are added as one parenthesised
    /// OR group. For example, one concurrency column C plus OR columns X and Y give AND c AND (x OR
    /// y), with c, x and y being the formatter's text. With no columns at all the result is empty.
    /// </summary>
    public string BuildConcurrencyCondition(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        string condition = string.Join(" AND ", bulkOperation.Context.ConcurrencyColumns.Select(x => ColumnNameFormatter.FormatAndCondition(x)));
        // Only a non-empty join gets the leading AND, so an empty result leaves WHEN MATCHED THEN
        // intact.
        if (!string.IsNullOrEmpty(condition)) {
            condition = " AND " + condition;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Merge) {
            if (bulkOperation.Context.MergeMatchedAndColumns.Count > 0) {
                condition = condition + " AND " + string.Join(" AND ", bulkOperation.Context.MergeMatchedAndColumns.Select(x => ColumnNameFormatter.FormatAndCondition(x)));
            }

            if (bulkOperation.Context.MergeMatchedOrColumns.Count > 0) {
                condition = condition + " AND (" + string.Join(" OR ", bulkOperation.Context.MergeMatchedOrColumns.Select(x => ColumnNameFormatter.FormatOrCondition(x))) + ")";
            }
        }

        return condition;
    }

    /// <summary>
    /// The Delete branch ORs one parenthesised AND group per batch row. The key index j is the
    /// position in PrimaryKeyColumns, the same list ResolveStagingSource passes for Delete, so the
    /// names agree with the created parameters.
    /// </summary>
    public string BuildPrimaryKeyWhere(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        if (bulkOperation.ActionType == BulkOperationActionType.Delete) {
            var uis = bulkOperation.Context.PrimaryKeyColumns;
            List<string> rows = new();

            // Runs from RowCount to BatchNumber inclusive, the same bounds used when parameters
            // are created and bound. For example, RowCount 4, BatchNumber 5, relative indexing and
            // single key Id give (DestinationTable.Id = @p0_0) OR (DestinationTable.Id = @p1_0).
            for (int i = batch.RowCount; i <= batch.BatchNumber; i++) {
                List<string> parts = new();

                for (int j = 0; j < uis.Count; j++) {
                    ColumnMapping2 columnInfo = uis[j];

                    if (columnInfo.Name != "ZZZ_Index") {
                        string columnName = $"@{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{j}{bulkOperation.CommandParameterSuffix}";
                        parts.Add($"DestinationTable.{columnInfo.EscapedName} = {columnName}");
                    }
                }

                rows.Add("(" + string.Join(" AND ", parts) + ")");
            }

            return string.Join(" OR ", rows);
        }

        // Other action types get a single AND group whose parameter names carry a @PK_ lead ahead
        // of the prefix.
        var keys = bulkOperation.Context.PrimaryKeyColumns;
        List<string> keyParts = new();

        for (int j = 0; j < keys.Count; j++) {
            // i is fixed at 0, so with UseAbsoluteParameterIndex false the row part is -RowCount. It is 0
            // only for the first batch.
            int i = 0;
            ColumnMapping2 columnInfo = keys[j];

            if (columnInfo.Name != "ZZZ_Index") {
                string columnName = $"@PK_{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{j}{bulkOperation.CommandParameterSuffix}";
                keyParts.Add($"DestinationTable.{columnInfo.EscapedName} = {columnName}");
            }
        }

        return string.Join(" AND ", keyParts);
    }

    /// <summary>
    /// Lists one parameter per insert column for the VALUES of InsertReturning. j is the position
    /// in the same list that BuildInsertColumnNames and ResolveStagingSource use, and the row part
    /// comes from i, which is fixed at 0, so only one row's parameters are named.
    /// </summary>
    public string BuildInsertValues(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        List<string> values = new();

        var infos = bulkOperation.Context.InsertColumns;
        // InsertKeepIdentity switches to the list that includes the identity column; the same
        // switch appears in BuildInsertColumnNames, BuildInsertStagingNames, ResolveStagingSource
        // and BindRowValues, and all of them must stay in step.
        if (bulkOperation.InsertKeepIdentity) {
            infos = bulkOperation.Context.InsertColumnsWithIdentity;
        }

        int i = 0;
        for (int j = 0; j < infos.Count; j++) {
            string parameterName = $"@{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{j}{bulkOperation.CommandParameterSuffix}";
            values.Add(parameterName);
        }

        return string.Join(", ", values);
    }

    public string BuildMergeColumnNames(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        var columns = String.Join(", ", bulkOperation.Context.AllColumns.Where(i => i.Name != "ZZZ_Index").Select(i => i.EscapedName));

        return columns;
    }

    /// <summary>
    /// Builds a keyed DELETE for the batch; values are assigned later by BindDeleteParameters.
    /// </summary>
    public void PrepareDeleteCommand(BulkBatch batch, DbCommand command) {
        var sb = batch.Operation;

        string t = DeleteByKey
            .Replace("@(Model.DestinationTableName)", sb.Context.TableName)
            .Replace("@(Model.PrimaryKeyWhere)", BuildPrimaryKeyWhere(batch));

        // DeleteByKey has no staging token, so the text comes back unchanged, but this call still
        // adds the per-row key parameters that the WHERE from BuildPrimaryKeyWhere refers to.
        t = this.BindStagingSource(batch, command, t);

        command.CommandText = t;

    }

    public void PrepareInsertCommand(BulkBatch batch, DbCommand command) {
        var sb = batch.Operation;

        string t;
        // Any audit request, either the UseAudit flag or configured audit columns, selects the
        // staging INSERT ... SELECT form without RETURNING.
        if ((sb.UseAudit || sb.Context.AuditColumns.Count > 0)) {
            t = InsertFromStaging
                .Replace("@(Model.DestinationTableName)", sb.Context.TableName)
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch));

            t = this.BindStagingSource(batch, command, t);
            command.CommandText = t;
        }
        else {
            // The non-audit form is a single VALUES row with RETURNING; BuildReturningList fills
            // that token here.
            t = InsertReturning
                .Replace("@(Model.DestinationTableName)", sb.Context.TableName)
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch))
                .Replace("@(Model.InsertValues)", BuildInsertValues(batch))
                .Replace("@(Model.Returning)", BuildReturningList(batch));

            t = this.BindStagingSource(batch, command, t);
            // The RETURNING token is already replaced at this point, so AddReturningParameters
            // finds nothing to replace and only adds the output parameters.
            t = AddReturningParameters(batch, command, t);

            command.CommandText = t;
        }

    }

    /// <summary>
    /// The audit path runs MERGE with the staging union as its source; the other path runs UPDATE
    /// OR INSERT with row parameters and RETURNING.
    /// </summary>
    public void PrepareMergeCommand(BulkBatch batch, DbCommand command) {
        BulkOperation bulkOperation = batch.Operation;

        string t;

        if ((bulkOperation.UseAudit || bulkOperation.Context.AuditColumns.Count > 0)) {
            t = (bulkOperation.Context.UpdateColumns.Count > 0
                ? MergeUpsert
                : MergeInsertOnly)
                .Replace("@(Model.DestinationTableName)", bulkOperation.Context.TableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildStagingJoinCondition(batch))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetList(batch))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch))
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch))
                .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(batch));

            t = this.BindStagingSource(batch, command, t);
            command.CommandText = t;
        }
        else {
            t = UpdateOrInsertFirebird
                .Replace("@(Model.DestinationTableName)", bulkOperation.Context.TableName)
                .Replace("@(Model.MergeColumnNames)", BuildMergeColumnNames(batch))
                .Replace("@(Model.MergeValues)", BuildMergeValues(batch))
                .Replace("@(Model.MergeMatching)", BuildMergeMatchingList(batch));

            t = this.BindStagingSource(batch, command, t);
            // The RETURNING token is still present here, so AddReturningParameters both fills it
            // with escaped names and adds the output parameters.
            t = AddReturningParameters(batch, command, t);

            command.CommandText = t;
        }

    }

    /// <summary>
    /// Passes straight through to ResolveStagingSource; every Prepare method calls this one.
    /// </summary>
    public string BindStagingSource(BulkBatch batch, DbCommand command, string query) {
        query = ResolveStagingSource(batch, command, query);

        return query;
    }

    /// <summary>
    /// Picks the column list that the staging parameters are numbered over: insert columns (with
    /// identity when InsertKeepIdentity is set), key columns for Delete, and AllColumns for Update
    /// and Merge. Any other action returns the query unchanged and adds no parameters.
    /// </summary>
    public string ResolveStagingSource(BulkBatch batch, DbCommand command, string query) {
        BulkOperation bulkOperation = batch.Operation;

        if (bulkOperation.ActionType == BulkOperationActionType.Insert) {
            var infos = bulkOperation.Context.InsertColumns;
            if (bulkOperation.InsertKeepIdentity) {
                infos = bulkOperation.Context.InsertColumnsWithIdentity;
            }

            return BuildStagingUnionQuery(batch, command, infos, query);
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Delete) {
            return BuildStagingUnionQuery(batch, command, bulkOperation.Context.PrimaryKeyColumns, query);
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Update) {
            return BuildStagingUnionQuery(batch, command, bulkOperation.Context.AllColumns, query);
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Merge) {
            var infos = bulkOperation.Context.AllColumns;
            return BuildStagingUnionQuery(batch, command, infos, query);
        }

        return query;
    }

    public void ReserveStagingRows(BulkBatch batch, DbCommand command, List<ColumnMapping2> columns) {
    }

    /// <summary>
    /// For each batch row, emits one SELECT of cast parameters aliased to staging names, then joins
    /// the rows with UNION ALL. Each parameter is created here with its type and size but no value;
    /// the Bind methods set values later under the same name.
    /// </summary>
    public string BuildStagingUnionQuery(BulkBatch batch, DbCommand command, List<ColumnMapping2> infos, string vm) {
        var sb = batch.Operation;

        var selects = new List<string>();

        // For example, with RowCount 10, BatchNumber 11 and prefix p, relative indexing gives the
        // rows indexes 0 and 1, while UseAbsoluteParameterIndex gives them 10 and 11.
        for (int i = batch.RowCount; i <= batch.BatchNumber; i++) {
            var singleSelectLines = new List<string>();

            // j counts every entry of infos, including a skipped ZZZ_Index, so a list with
            // ZZZ_Index at position 0 produces names starting at _1; callers that build names must
            // use the same unfiltered position.
            for (int j = 0; j < infos.Count; j++) {

                var item = infos[j];
                if (item.Name != "ZZZ_Index") {

                    string parameterName = $"@{sb.CommandParameterPrefix}{(sb.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{j}{sb.CommandParameterSuffix}";
                    // The DbType's integer value is reused as a FirebirdDbType to choose the CAST,
                    // so each staging column gets an explicit SQL type.
                    var dbType = (FirebirdDbType)(int)item.Column.DbType;
                    string columnValue = $"{parameterName}";

                    if (dbType == FirebirdDbType.BigInt) {
                        columnValue = $"CAST({columnValue} AS BIGINT)";
                    }
                    else if (dbType == FirebirdDbType.Binary) {
                        // A Size of int.MaxValue becomes BLOB; any other size becomes CHAR of that
                        // length.
                        if (item.Column.Size == int.MaxValue) {
                            columnValue = $"CAST({columnValue} AS BLOB)";
                        }
                        else {
                            columnValue = $"CAST({columnValue} AS CHAR({item.Column.Size}))";
                        }
                    }
                    else if (dbType == FirebirdDbType.Boolean) {
                        columnValue = $"CAST({columnValue} AS BOOLEAN)";
                    }
                    else if (dbType == FirebirdDbType.Char) {
                        columnValue = $"CAST({columnValue} AS CHAR({item.Column.Size}))";
                    }
                    else if (dbType == FirebirdDbType.Date) {
                        columnValue = $"CAST({columnValue} AS DATE)";
                    }
                    else if (dbType == FirebirdDbType.Decimal) {
                        // Precision and Scale come from the column metadata; for example,
                        // precision 18 and scale 2 give DECIMAL(18, 2).
                        columnValue = $"CAST({columnValue} AS DECIMAL({item.Column.Precision}, {item.Column.Scale}))";
                    }
                    else if (dbType == FirebirdDbType.Double) {
                        columnValue = $"CAST({columnValue} AS DOUBLE PRECISION)";
                    }
                    else if (dbType == FirebirdDbType.Float) {
                        columnValue = $"CAST({columnValue} AS FLOAT)";
                    }
                    else if (dbType == FirebirdDbType.Guid) {
                        columnValue = $"CAST({columnValue} AS GUID)";
                    }
                    else if (dbType == FirebirdDbType.Integer) {
                        columnValue = $"CAST({columnValue} AS INT)";
                    }
                    else if (dbType == FirebirdDbType.Numeric) {
                        columnValue = $"CAST({columnValue} AS NUMERIC({item.Column.Precision}, {item.Column.Scale}))";
                    }
                    else if (dbType == FirebirdDbType.SmallInt) {
                        columnValue = $"CAST({columnValue} AS SMALLINT)";
                    }
                    else if (dbType == FirebirdDbType.Text) {
                        columnValue = $"CAST({columnValue} AS BLOB SUB_TYPE TEXT)";
                    }
                    else if (dbType == FirebirdDbType.Time) {
                        columnValue = $"CAST({columnValue} AS TIME)";
                    }
                    else if (dbType == FirebirdDbType.TimeStamp) {
                        columnValue = $"CAST({columnValue} AS TIMESTAMP)";
                    }
                    else if (dbType == FirebirdDbType.VarChar) {
                        columnValue = $"CAST({columnValue} AS VARCHAR({item.Column.Size}))";
                    }

                    singleSelectLines.Add($"{columnValue} AS {item.StagingName}");

                    DbParameter dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = parameterName;

                    ParameterBinding.SetDbType(dbParameter, item.Column.DbType);
                    // Size is copied from the column, including int.MaxValue.
                    dbParameter.Size = item.Column.Size;

                    command.Parameters.Add(dbParameter);
                }
            }

            // RDB$DATABASE is Firebird's one-row system table, so each SELECT yields exactly one
            // row.
            var singleSelect = $"SELECT " + string.Join(", ", singleSelectLines) + " FROM RDB$DATABASE";
            selects.Add(singleSelect);
        }

        // Rows are separated by a newline plus UNION ALL, which keeps duplicate rows, and the
        // result replaces every staging token in the template.
        var vaues = string.Join(Environment.NewLine + "UNION ALL ", selects);
        vm = vm.Replace("@(Model.StagingTable)", vaues);

        return vm;
    }

    /// <summary>
    /// Throws for every call, whatever the batch and command.
    /// </summary>
    public void ThrowUnsupported(BulkBatch batch, DbCommand command) {
        throw new Exception("Unsupported");
    }

    /// <summary>
    /// The audit path runs MERGE with WHEN MATCHED only over the staging union; the other path runs
    /// UPDATE ... RETURNING, whose RETURNING token is filled by AddReturningParameters.
    /// </summary>
    public void PrepareUpdateCommand(BulkBatch batch, DbCommand command) {
        BulkOperation bulkOperation = batch.Operation;

        string t;

        if ((bulkOperation.UseAudit || bulkOperation.Context.AuditColumns.Count > 0)) {
            t = MergeUpdateOnly
                .Replace("@(Model.DestinationTableName)", bulkOperation.Context.TableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildStagingJoinCondition(batch))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetList(batch))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch));

            t = this.BindStagingSource(batch, command, t);

            command.CommandText = t;
        }
        else {
            t = UpdateReturning
                .Replace("@(Model.DestinationTableName)", bulkOperation.Context.TableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildStagingJoinCondition(batch))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetList(batch));

            t = this.BindStagingSource(batch, command, t);
            t = AddReturningParameters(batch, command, t);

            command.CommandText = t;
        }
    }

    /// <summary>
    /// The Insert, Delete, Update and Merge bind entry points all route to BindRowParameters and
    /// then BindRowValues, which branches on ActionType rather than on which entry point was
    /// called.
    /// </summary>
    public void BindInsertParameters(BulkBatch batch, DbCommand command) {
        this.BindRowParameters(batch, command);
    }

    public void BindDeleteParameters(BulkBatch batch, DbCommand command) {
        this.BindRowParameters(batch, command);
    }

    public void BindUpdateParameters(BulkBatch batch, DbCommand command) {
        this.BindRowParameters(batch, command);
    }

    public void BindRowParameters(BulkBatch batch, DbCommand command) {
        this.BindRowValues(batch, command);
    }

    /// <summary>
    /// Must run after the matching Prepare method on the same command, because parameters are
    /// looked up by name. It must also run only once per batch, because each row advances
    /// batch.Destination with MoveNext.
    /// </summary>
    public void BindRowValues(BulkBatch batch, DbCommand command) {
        BulkOperation bulkOperation = batch.Operation;

        if (bulkOperation.ActionType == BulkOperationActionType.Insert) {
            var item = bulkOperation.Context.InsertColumns;
            if (bulkOperation.InsertKeepIdentity) {
                item = bulkOperation.Context.InsertColumnsWithIdentity;
            }

            for (int i = batch.RowCount; i <= batch.BatchNumber; i++) {
                // One MoveNext per row index keeps the source cursor aligned with rows RowCount
                // through BatchNumber, in order.
                batch.Destination.MoveNext();
                for (int j = 0; j < item.Count; j++) {
                    ColumnMapping2 columnInfo = item[j];

                    string parameterName = $"@{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{j}{bulkOperation.CommandParameterSuffix}";

                    // GetValue reads the column through its Binding; a null result becomes
                    // DBNull.Value, so the parameter sends SQL NULL.
                    var value = batch.Destination.GetValue(columnInfo.Binding);
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;
                }
            }
        }
        else if (bulkOperation.ActionType == BulkOperationActionType.Delete) {
            for (int i = batch.RowCount; i <= batch.BatchNumber; i++) {
                batch.Destination.MoveNext();
                // The key index j is the position in PrimaryKeyColumns, matching the Delete
                // staging list.
                var item = bulkOperation.Context.PrimaryKeyColumns;
                for (int j = 0; j < item.Count; j++) {
                    ColumnMapping2 columnInfo = item[j];

                    string parameterName = $"@{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{j}{bulkOperation.CommandParameterSuffix}";

                    var value = batch.Destination.GetValue(columnInfo.Binding);
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;
                }
            }
        }
        else if (bulkOperation.ActionType == BulkOperationActionType.Update) {
            var item = bulkOperation.Context.AllColumns;
            for (int i = batch.RowCount; i <= batch.BatchNumber; i++) {
                batch.Destination.MoveNext();
                for (int j = 0; j < item.Count; j++) {
                    ColumnMapping2 columnInfo = item[j];

                    // Update skips ZZZ_Index but keeps j from the full list, matching the
                    // gaps in the staging numbering.
                    if (columnInfo.Name != "ZZZ_Index") {
                        string parameterName = $"@{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{j}{bulkOperation.CommandParameterSuffix}";

                        var value = batch.Destination.GetValue(columnInfo.Binding);
                        command.Parameters[parameterName].Value = value ?? DBNull.Value;
                    }
                }
            }
        }
        else if (bulkOperation.ActionType == BulkOperationActionType.Merge) {
            // Merge filters ZZZ_Index out first; the parameter index is the column's position in
            // AllColumns, the unfiltered staging numbering used by BuildStagingUnionQuery.
            var item = bulkOperation.Context.AllColumns.Where(x => x.Name != "ZZZ_Index").ToList();
            for (int i = batch.RowCount; i <= batch.BatchNumber; i++) {
                batch.Destination.MoveNext();
                for (int j = 0; j < item.Count; j++) {
                    ColumnMapping2 columnInfo = item[j];

                    string parameterName = $"@{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{bulkOperation.Context.AllColumns.IndexOf(columnInfo)}{bulkOperation.CommandParameterSuffix}";

                    var value = batch.Destination.GetValue(columnInfo.Binding);
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;
                }
            }
        }
    }

    public void BindIdentityRange(BulkBatch batch, DbCommand command) {
        BulkOperation bulkOperation = batch.Operation;

        string parameterStart = $"@{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? batch.RowCount + "_" : "")}IndexStart{bulkOperation.CommandParameterSuffix}";
        string parameterEnd = $"@{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? batch.RowCount + "_" : "")}IndexEnd{bulkOperation.CommandParameterSuffix}";

        command.Parameters[parameterStart].Value = 0;
        command.Parameters[parameterEnd].Value = int.MaxValue;
    }

    public void BindMergeParameters(BulkBatch batch, DbCommand command) {
        this.BindRowParameters(batch, command);
    }

    /// <summary>
    /// The column order matches BuildInsertValues and the insert staging numbering.
    /// </summary>
    public string BuildInsertColumnNames(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        var infos = bulkOperation.Context.InsertColumns;
        if (bulkOperation.InsertKeepIdentity) {
            infos = bulkOperation.Context.InsertColumnsWithIdentity;
        }

        return string.Join(", ", infos.Select(i => i.EscapedName));
    }

    /// <summary>
    /// For each insert column, a non-empty FormulaInsert is written as-is in place of the staging
    /// column reference.
    /// </summary>
    public string BuildInsertStagingNames(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        var infos = bulkOperation.Context.InsertColumns;
        if (bulkOperation.InsertKeepIdentity) {
            infos = bulkOperation.Context.InsertColumnsWithIdentity;
        }

        return string.Join(", ", infos.Select(s => s.Mapping != null && !string.IsNullOrEmpty(s.Mapping.FormulaInsert)
            ? s.Mapping.FormulaInsert
            : s.StagingName));
    }

    /// <summary>
    /// Each output column becomes DestinationTable.name AS staging name; with no output columns the
    /// literal 1 keeps the clause non-empty.
    /// </summary>
    public string BuildReturningColumns(BulkBatch batch) {
        var returning = string.Join(", ", batch.Operation.Context.OutputColumns.Select(s => $"DestinationTable.{s.EscapedName} AS {s.StagingName}"));
        if (string.IsNullOrEmpty(returning)) {
            returning = "1";
        }

        return returning;
    }

    /// <summary>
    /// Insert returns bare escaped names, while other actions get the aliased DestinationTable form
    /// that BuildReturningColumns also produces; with no output columns the result is 1.
    /// </summary>
    public string BuildReturningList(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        if (bulkOperation.Context.OutputColumns.Count == 0) {
            return "1";
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Insert) {
            return string.Join(", ", bulkOperation.Context.OutputColumns.Select(s => s.EscapedName));
        }

        return string.Join(", ", bulkOperation.Context.OutputColumns.Select(s => $"DestinationTable.{s.EscapedName} AS {s.StagingName}"));
    }

    /// <summary>
    /// A per-action formula on the mapping overrides the key comparison. Otherwise several keys go
    /// through ColumnNameFormatter.FormatAndCondition, while a single key is compared with its
    /// staging column. Insert and any other unlisted action throw.
    /// </summary>
    public string BuildStagingJoinCondition(BulkBatch batch) {
        var sb = batch.Operation;

        bool uas = sb.UseAudit || sb.Context.AuditColumns.Count > 0;
        if (sb.ActionType == BulkOperationActionType.Update) {
            // Audit Update compares keys to row-0 staging parameters indexed by AllColumns
            // position, the same names that BuildKeyAssignments and BuildUpdateSetList use.
            if (uas) {
                List<string> parts = new();

                var uis = sb.Context.PrimaryKeyColumns;

                for (int j = 0; j < uis.Count; j++) {
                    int i = 0;
                    ColumnMapping2 columnInfo = uis[j];
                    var indexOf = sb.Context.AllColumns.IndexOf(columnInfo);

                    if (columnInfo.Name != "ZZZ_Index") {

                        string columnName = $"@{sb.CommandParameterPrefix}{(sb.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{indexOf}{sb.CommandParameterSuffix}";
                        string columnValue = $"{columnName}";

                        parts.Add($"DestinationTable.{columnInfo.EscapedName} = {columnValue}");
                    }
                }

                return string.Join(" AND ", parts);
            }
            else {
                var uis = sb.Context.PrimaryKeyColumns;
                // More than one key uses the formatter; exactly one key uses the plain
                // StagingTable comparison, and no keys at all give an empty string.
                if (uis.Count > 1) {
                    return string.Join(" AND ", uis.Select(i => i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaUpdate)
                        ? $"DestinationTable.{i.EscapedName} = {i.Mapping.FormulaUpdate}"
                        : ColumnNameFormatter.FormatAndCondition(i)));
                }

                return string.Join(" AND ", uis.Select(i => i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaUpdate)
                    ? $"DestinationTable.{i.EscapedName} = {i.Mapping.FormulaUpdate}"
                    : $"DestinationTable.{i.EscapedName} = StagingTable.{i.StagingName}"));
            }
        }
        else if (sb.ActionType == BulkOperationActionType.Delete) {
            var uis = sb.Context.PrimaryKeyColumns;
            if (uis.Count > 1) {
                return string.Join(" AND ", uis.Select(i => i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyDelete)
                    ? $"DestinationTable.{i.EscapedName} = {i.Mapping.FormulaPrimaryKeyDelete}"
                    : ColumnNameFormatter.FormatAndCondition(i)));
            }

            return string.Join(" AND ", uis.Select(i => i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyDelete)
                ? $"DestinationTable.{i.EscapedName} = {i.Mapping.FormulaPrimaryKeyDelete}"
                : $"DestinationTable.{i.EscapedName} = StagingTable.{i.StagingName}"));
        }
        else if (sb.ActionType == BulkOperationActionType.Merge) {
            var uis = sb.Context.PrimaryKeyColumns;
            if (uis.Count > 1) {
                return string.Join(" AND ", uis.Select(i => i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyMerge)
                    ? $"DestinationTable.{i.EscapedName} = {i.Mapping.FormulaPrimaryKeyMerge}"
                    : ColumnNameFormatter.FormatAndCondition(i)));
            }

            return string.Join(" AND ", uis.Select(i => i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyMerge)
                ? $"DestinationTable.{i.EscapedName} = {i.Mapping.FormulaPrimaryKeyMerge}"
                : $"DestinationTable.{i.EscapedName} = StagingTable.{i.StagingName}"));
        }
        else if (sb.ActionType == BulkOperationActionType.Synchronize) {
            var uis = sb.Context.PrimaryKeyColumns;
            if (uis.Count > 1) {
                return string.Join(" AND ", uis.Select(i => i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeySynchronize)
                    ? $"DestinationTable.{i.EscapedName} = {i.Mapping.FormulaPrimaryKeySynchronize}"
                    : ColumnNameFormatter.FormatAndCondition(i)));
            }

            return string.Join(" AND ", uis.Select(i => i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeySynchronize)
                ? $"DestinationTable.{i.EscapedName} = {i.Mapping.FormulaPrimaryKeySynchronize}"
                : $"DestinationTable.{i.EscapedName} = StagingTable.{i.StagingName}"));
        }

        throw new Exception("Unsupport Action!!!");
    }

    /// <summary>
    /// Audit Update assigns row-0 staging parameters indexed by AllColumns position. Every other
    /// case reads from the staging table, with UpdateIfNotNull checked before FormulaUpdate.
    /// </summary>
    public string BuildUpdateSetList(BulkBatch batch) {
        BulkOperation bulkOperation = batch.Operation;

        if (bulkOperation.ActionType == BulkOperationActionType.Update) {
            if (bulkOperation.UseAudit || bulkOperation.Context.AuditColumns.Count > 0) {
                var values = bulkOperation.Context.UpdateColumns.Where(i => i.Name != "ZZZ_Index").ToList();
                List<string> parts = new();

                for (int j = 0; j < values.Count; j++) {
                    int i = 0;
                    ColumnMapping2 columnInfo = values[j];

                    var indexOf = bulkOperation.Context.AllColumns.IndexOf(columnInfo);

                    string columnName = $"@{bulkOperation.CommandParameterPrefix}{(bulkOperation.UseAbsoluteParameterIndex ? i : i - batch.RowCount)}_{indexOf}{bulkOperation.CommandParameterSuffix}";
                    string columnValue = $"{columnName}";

                    parts.Add($"DestinationTable.{columnInfo.EscapedName} = {columnValue}");
                }

                return string.Join(", ", parts);
            }
            else {
                var eops = bulkOperation.Context.UpdateColumns;

                // UpdateIfNotNull wraps the staging value in IFNULL, so a NULL incoming value
                // keeps the destination's current value; a column with both settings gets the
                // IFNULL form because that test comes first.
                return string.Join(", ", eops.Select(i => i.Mapping != null && i.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull
                    ? $"DestinationTable.{i.EscapedName} = IFNULL(StagingTable.{i.StagingName}, DestinationTable.{i.EscapedName})"
                    : i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaUpdate)
                        ? $"DestinationTable.{i.EscapedName} = {i.Mapping.FormulaUpdate}"
                        : $"DestinationTable.{i.EscapedName} = StagingTable.{i.StagingName}"));
            }
        }
        else {
            // Non-Update actions such as Merge share the non-audit rules, whatever the audit
            // settings.
            var eops = bulkOperation.Context.UpdateColumns;

            return string.Join(", ", eops.Select(i => i.Mapping != null && i.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull
                ? $"DestinationTable.{i.EscapedName} = IFNULL(StagingTable.{i.StagingName}, DestinationTable.{i.EscapedName})"
                : i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaUpdate)
                    ? $"DestinationTable.{i.EscapedName} = {i.Mapping.FormulaUpdate}"
                    : $"DestinationTable.{i.EscapedName} = StagingTable.{i.StagingName}"));
        }
    }
}
