/*
 * Builds the SQL text and parameters of batched bulk delete, insert, update and merge commands by
 * filling @(Model.X) placeholders in SQL templates with string.Replace. A batch covers context
 * rows EndIndex through StartIndex. BindStagingRows turns those rows into a UNION ALL of typed
 * parameter selects and adds one typed parameter per non-index cell. AssignRowValues later walks
 * context.Keys once per row and fills those parameters, finding them by the same names. The
 * insert, update and merge builders each pick a template by action and by whether audit or output
 * columns call for a RETURNING form, which binds only the batch's first row and adds output
 * parameters. Every parameter name comes from BuildParameterName, and the binders look up the
 * parameters that the command builders created on the same command.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using GarbeNia;

/// <summary>
/// Holds no instance state; every method reads the operation and row range from the
/// BulkOperationContext it is given and writes into the DbCommand passed in.
/// </summary>
internal class BulkSqlBuilder
{
    /// <summary>
    /// Selects whole destination rows whose keys equal the first batch row's parameters;
    /// BuildAuditCommand fills the WHERE with an AND chain of DestinationTable.Key = parameter
    /// terms.
    /// </summary>
    internal const string AuditSelectTemplate = @"SELECT * FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.AuditPK)";

    /// <summary>
    /// These one-row selects tag their output with a ZZZ_Index value and a quoted "$action" column
    /// of Deleted or Inserted; the three Inserted forms differ in how the new row is found: by key
    /// match, by ROWID = last_insert_rowid(), or by either.
    /// </summary>
    internal const string DeletedOutputSelectTemplate = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS ""$action"", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string InsertedOutputSelectTemplate = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string InsertedRowIdSelectTemplate = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", last_insert_rowid() AS @(Model.PostOutput);";
    internal const string InsertedRowByRowIdTemplate = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
    internal const string InsertedOrRowIdSelectTemplate = @"SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS ""$action"", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR ROWID = last_insert_rowid();";

    /// <summary>
    /// Deletes by the OR of per-row key groups that BuildPrimaryKeyWhere writes; it has no
    /// StagingTable placeholder, so staging resolution on it only adds parameters.
    /// </summary>
    internal const string DeleteByKeyTemplate = @"DELETE  FROM @(Model.DestinationTableName)  AS DestinationTable
WHERE @(Model.PrimaryKeyWhere)
;";

    /// <summary>
    /// Two statements: the SELECT reads the matched rows with their staging ZZZ_Index before the
    /// DELETE removes them, so swapping the order would lose the old values. The staging source
    /// appears twice and is expanded identically in both places.
    /// </summary>
    internal const string DeleteWithOutputTemplate = @"SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, @(Model.OutputDeleted)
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
    /// The staging UNION ALL text replaces the placeholder on its own line and serves as the
    /// INSERT's source query, so all batch rows go in with one statement.
    /// </summary>
    internal const string InsertFromStagingTemplate = @"INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
@(Model.StagingTable)
";

	/// <summary>
	/// Single-row insert: VALUES names the first batch row's parameters and RETURNING lists the
	/// columns read back.
	/// </summary>
	internal const string InsertReturningTemplate = @"INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
VALUES (@(Model.InsertValues)) RETURNING @(Model.Returning)
";

	/// <summary>
	/// Inserts the tuples of a prebuilt value list with no column list, so each tuple must follow
	/// the table's column order.
	/// </summary>
	internal const string InsertEmptyValuesTemplate = @"INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList)
;";

    /// <summary>
    /// Reads back the inserted rows by identity range, from LAST_INSERT_ID() up to but not
    /// including LAST_INSERT_ID() plus row_count(). With a first id of 100 and 3 rows that is 100,
    /// 101 and 102, which holds only when the ids are consecutive. The identity value itself is
    /// output as ZZZ_Index.
    /// </summary>
    internal const string InsertMySqlTemplate = @"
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
	/// Same as the template above, run inside a table lock held until UNLOCK TABLES; the lock list
	/// names both the table and the DestinationTable alias because the SELECT reads through the
	/// alias.
	/// </summary>
	internal const string InsertMySqlLockedTemplate = @"LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;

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
    /// Update-only merge: staging rows with no match are left alone. ConcurrencyCondition is either
    /// empty or starts with AND, so it extends WHEN MATCHED directly.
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
	/// Update with RETURNING. BuildUpdateCommand fills its key match and SET list with first-row
	/// parameters rather than staging columns, and AppendReturningValues fills the RETURNING
	/// placeholder.
	/// </summary>
	internal const string UpdateReturningTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET @(Model.UpdateSetStagingNames)
WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.Returning)
";

    /// <summary>
    /// Three statements in order: a before-image SELECT, the joined UPDATE, and an after-image
    /// SELECT over the same keys. Both SELECTs tag rows with UPDATE and the staging ZZZ_Index, so
    /// old and new values can be paired.
    /// </summary>
    internal const string UpdateWithOutputTemplate = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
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
    /// Full upsert: matched rows that pass the concurrency condition are updated, and unmatched
    /// ones are inserted from InsertStagingNames, which may hold formulas in place of staging
    /// columns.
    /// </summary>
    internal const string MergeUpsertTemplate = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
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
    /// UPDATE OR INSERT uses the MATCHING columns, filled with the primary key list, to choose
    /// update or insert for the single row given in VALUES, then returns the listed columns.
    /// </summary>
    internal const string FirebirdUpdateOrInsertTemplate = @"UPDATE or INSERT INTO @(Model.DestinationTableName) 
(@(Model.MergeColumnNames))
VALUES (@(Model.MergeValues))
MATCHING (@(Model.MergeMatching)) RETURNING @(Model.Returning)";

    /// <summary>
    /// Insert-only merge. BuildMergeCommand picks it when no columns are to be updated, since an
    /// empty SET list would leave the statement incomplete.
    /// </summary>
    internal const string MergeInsertOnlyTemplate = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )";

    /// <summary>
    /// Insert-only merge with a held lock on the destination and an OUTPUT clause that returns the
    /// action, the staging ZZZ_Index, and the deleted and inserted column lists.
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
    /// Marks the batch index column by its Formula. Columns whose Formula equals this value are
    /// left out of key matches and staging selects, and out of value assignment for update and
    /// merge.
    /// </summary>
    private const string IndexColumnFormula = "ZZZ_Index";

    /// <summary>
    /// CastParameter matches a column's ProviderDbType against these codes; a code not listed here
    /// leaves the parameter uncast.
    /// </summary>
    private enum FirebirdTypeCode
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
    /// Fills only CommandText and adds no parameters. The first-row parameters it names, positioned
    /// by StagingColumns, are the ones the update and merge staging binding creates.
    /// </summary>
    public void BuildAuditCommand(BulkOperationContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;
        string sql = AuditSelectTemplate
            .Replace("@(Model.DestinationTableName)", operation.TableInfo.DestinationTableName)
            .Replace("@(Model.AuditPK)", BuildAuditKeyAssignments(context));
        command.CommandText = sql;
    }

    public string AppendReturningValues(BulkOperationContext context, DbCommand command, string sql)
    {
        if (context.Operation.TableInfo.ReturningColumns.Count == 0)
        {
            return sql.Replace("@(Model.Returning)", "1");
        }

        List<ColumnDescriptor> columns = context.Operation.TableInfo.ReturningColumns;
        List<string> returningNames = new List<string>();

        for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            ColumnDescriptor column = columns[columnIndex];
            string parameterName = "@out_" + column.Expression;

            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = parameterName;
            ProviderParameterSetters.SetFirebirdDbType(parameter, column.Column.ProviderDbType);
            parameter.Direction = ParameterDirection.Output;
            command.Parameters.Add(parameter);

            returningNames.Add(column.Expression);
        }

        return sql.Replace("@(Model.Returning)", string.Join(", ", returningNames));
    }

    /// <summary>
    /// The audit query compares each key against the batch's first-row parameter for that column's
    /// position in StagingColumns. The index column is left out of the comparison.
    /// </summary>
    public string BuildAuditKeyAssignments(BulkOperationContext context)
    {
        List<ColumnDescriptor> keyColumns = context.Operation.TableInfo.PrimaryKeyColumns;
        List<string> assignments = new List<string>();

        for (int keyIndex = 0; keyIndex < keyColumns.Count; keyIndex++)
        {
            ColumnDescriptor column = keyColumns[keyIndex];
            // Uses the position in StagingColumns rather than in the key list, since update and
            // merge parameters are named by that position.
            int columnIndex = context.Operation.TableInfo.StagingColumns.IndexOf(column);
            if (column.Formula == IndexColumnFormula)
            {
                continue;
            }

            // The batch's first row names the key, as the update's key match does, so the audit
            // lookup always reads the first row of the command.
            string parameterName = BuildParameterName(context, "@", context.EndIndex, columnIndex);
            assignments.Add("DestinationTable." + column.Expression + " = " + parameterName);
        }

        return string.Join(" AND ", assignments);
    }

    /// <summary>
    /// Comma list of primary key expressions, used as the MATCHING clause of UPDATE OR INSERT.
    /// </summary>
    public string BuildMatchingColumnList(BulkOperationContext context)
    {
        List<ColumnDescriptor> keyColumns = context.Operation.TableInfo.PrimaryKeyColumns;
        return string.Join(", ", keyColumns.Select(column => column.Expression));
    }

    public string BuildMergeValueParameters(BulkOperationContext context)
    {
        List<ColumnDescriptor> columns = context.Operation.TableInfo.StagingColumns
            .Where(column => column.Formula != IndexColumnFormula)
            .ToList();
        List<string> values = new List<string>();

        for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            values.Add(BuildParameterName(context, "@", context.EndIndex, context.Operation.TableInfo.StagingColumns.IndexOf(columns[columnIndex])));
        }

        return string.Join(", ", values);
    }

    /// <summary>
    /// Returns text appended straight after WHEN MATCHED: empty when nothing applies, otherwise
    /// starting with AND. ConditionColumns give plain equality. For merge only,
    /// EqualConditionColumns and NotEqualConditionColumns add the NULL-aware checks below.
    /// </summary>
    public string BuildConcurrencyCondition(BulkOperationContext context)
    {
        BulkOperation operation = context.Operation;
        string condition = string.Join(" AND ", operation.TableInfo.ConditionColumns
            .Select(column => "DestinationTable." + column.Expression + " = StagingTable." + column.SourceName));

        if (!string.IsNullOrEmpty(condition))
        {
            condition = " AND " + condition;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (operation.TableInfo.EqualConditionColumns.Count > 0)
            {
                // Each column gets a NULL-safe equality, so two NULLs count as equal, which plain
                // = would not do.
                condition = condition + " AND " + string.Join(" AND ", operation.TableInfo.EqualConditionColumns
                    .Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.Expression, column.SourceName)));
            }

            if (operation.TableInfo.NotEqualConditionColumns.Count > 0)
            {
                // One parenthesized OR group is true when any listed column differs, counting NULL
                // against non-NULL as a difference, so rows with no changes are not updated.
                condition = condition + " AND (" + string.Join(" OR ", operation.TableInfo.NotEqualConditionColumns
                    .Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.Expression, column.SourceName))) + ")";
            }
        }

        return condition;
    }

    public string BuildPrimaryKeyWhere(BulkOperationContext context)
    {
        List<ColumnDescriptor> keyColumns = context.Operation.TableInfo.PrimaryKeyColumns;

        if (context.Operation.ActionType == BulkOperationActionType.Delete)
        {
            List<string> rowConditions = new List<string>();

            for (int rowIndex = context.EndIndex; rowIndex <= context.StartIndex; rowIndex++)
            {
                List<string> conditions = new List<string>();

                for (int columnIndex = 0; columnIndex < keyColumns.Count; columnIndex++)
                {
                    ColumnDescriptor column = keyColumns[columnIndex];
                    if (column.Formula == IndexColumnFormula)
                    {
                        continue;
                    }

                    string parameterName = BuildParameterName(context, "@", rowIndex, columnIndex);
                    conditions.Add("DestinationTable." + column.Expression + " = " + parameterName);
                }

                rowConditions.Add("(" + string.Join(" AND ", conditions) + ")");
            }

            return string.Join(" OR ", rowConditions);
        }

        // Other actions get a single AND chain of key equalities whose parameters use the @PK_
        // marker and row value 0.
        List<string> keyConditions = new List<string>();

        for (int columnIndex = 0; columnIndex < keyColumns.Count; columnIndex++)
        {
            ColumnDescriptor column = keyColumns[columnIndex];
            if (column.Formula == IndexColumnFormula)
            {
                continue;
            }

            string parameterName = BuildParameterName(context, "@PK_", 0, columnIndex);
            keyConditions.Add("DestinationTable." + column.Expression + " = " + parameterName);
        }

        return string.Join(" AND ", keyConditions);
    }

    /// <summary>
    /// Names the EndIndex row's parameter for each insert column by its position in that list, the
    /// same positions BindStagingRows uses for insert, so the VALUES list covers one row only.
    /// </summary>
    public string BuildInsertValueParameters(BulkOperationContext context)
    {
        List<string> values = new List<string>();
        List<ColumnDescriptor> columns = GetInsertColumns(context);

        for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            values.Add(BuildParameterName(context, "@", context.EndIndex, columnIndex));
        }

        return string.Join(", ", values);
    }

    /// <summary>
    /// Lists non-index staging columns in StagingColumns order, the same order
    /// BuildMergeValueParameters uses, so the column and value lists line up.
    /// </summary>
    public string BuildMergeColumnList(BulkOperationContext context)
    {
        IEnumerable<ColumnDescriptor> columns = context.Operation.TableInfo.StagingColumns
            .Where(column => column.Formula != IndexColumnFormula);
        return string.Join(", ", columns.Select(column => column.Expression));
    }

    /// <summary>
    /// The delete template has no staging placeholder, so ResolveStagingTable leaves the text
    /// unchanged and only creates the per-row key parameters that BuildPrimaryKeyWhere names.
    /// </summary>
    public void BuildDeleteCommand(BulkOperationContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;
        string sql = DeleteByKeyTemplate
            .Replace("@(Model.DestinationTableName)", operation.TableInfo.DestinationTableName)
            .Replace("@(Model.PrimaryKeyWhere)", BuildPrimaryKeyWhere(context));
        sql = ResolveStagingTable(context, command, sql);
        command.CommandText = sql;
    }

    public void BuildInsertCommand(BulkOperationContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;
        // Audit or any output column switches to the single-row RETURNING form; otherwise the
        // whole batch goes in through the staging UNION ALL.
        bool useReturning = operation.UseAudit || operation.TableInfo.OutputColumns.Count > 0;

        if (!useReturning)
        {
            string sql = InsertFromStagingTemplate
                .Replace("@(Model.DestinationTableName)", operation.TableInfo.DestinationTableName)
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnList(context));
            sql = ResolveStagingTable(context, command, sql);
            command.CommandText = sql;
            return;
        }

        string returningSql = InsertReturningTemplate
            .Replace("@(Model.DestinationTableName)", operation.TableInfo.DestinationTableName)
            .Replace("@(Model.InsertColumnNames)", BuildInsertColumnList(context))
            .Replace("@(Model.InsertValues)", BuildInsertValueParameters(context))
            .Replace("@(Model.Returning)", BuildReturningClause(context));
        // The template has no staging placeholder; this call adds the typed parameters for every
        // batch row, and VALUES uses those of the first row.
        returningSql = ResolveStagingTable(context, command, returningSql);
        // BuildReturningClause has already filled the placeholder, so this call only adds the
        // @out_ output parameters.
        returningSql = AppendReturningValues(context, command, returningSql);
        command.CommandText = returningSql;
    }

    public void BuildMergeCommand(BulkOperationContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;
        bool useReturning = operation.UseAudit || operation.TableInfo.OutputColumns.Count > 0;

        if (!useReturning)
        {
            // An empty UpdateSetColumns would leave SET with nothing after it, so the insert-only
            // template is used instead.
            string sql = operation.TableInfo.UpdateSetColumns.Count > 0 ? MergeUpsertTemplate : MergeInsertOnlyTemplate;
            sql = sql
                .Replace("@(Model.DestinationTableName)", operation.TableInfo.DestinationTableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnList(context))
                .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(context));
            sql = ResolveStagingTable(context, command, sql);
            command.CommandText = sql;
            return;
        }

        // Returning form: one UPDATE OR INSERT row built from the first batch row's parameters and
        // matched on the key columns. AppendReturningValues fills RETURNING and adds the output
        // parameters.
        string returningSql = FirebirdUpdateOrInsertTemplate
            .Replace("@(Model.DestinationTableName)", operation.TableInfo.DestinationTableName)
            .Replace("@(Model.MergeColumnNames)", BuildMergeColumnList(context))
            .Replace("@(Model.MergeValues)", BuildMergeValueParameters(context))
            .Replace("@(Model.MergeMatching)", BuildMatchingColumnList(context));
        returningSql = ResolveStagingTable(context, command, returningSql);
        returningSql = AppendReturningValues(context, command, returningSql);
        command.CommandText = returningSql;
    }

    /// <summary>
    /// Delegates to BuildStagingSource. Callers use it to expand the staging placeholder, and for
    /// templates without one, only for the parameters it adds.
    /// </summary>
    public string ResolveStagingTable(BulkOperationContext context, DbCommand command, string sql)
    {
        sql = BuildStagingSource(context, command, sql);
        return sql;
    }

    /// <summary>
    /// Picks the columns staged for the action: insert columns for insert, primary keys for delete,
    /// and all staging columns for update and merge. Any other action, Synchronize included, gets
    /// the text back unchanged and no parameters.
    /// </summary>
    public string BuildStagingSource(BulkOperationContext context, DbCommand command, string sql)
    {
        BulkOperation operation = context.Operation;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            return BindStagingRows(context, command, GetInsertColumns(context), sql);
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            return BindStagingRows(context, command, operation.TableInfo.PrimaryKeyColumns, sql);
        }

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            return BindStagingRows(context, command, operation.TableInfo.StagingColumns, sql);
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            return BindStagingRows(context, command, operation.TableInfo.StagingColumns, sql);
        }

        return sql;
    }

    public void NoOpBatchBinding(BulkOperationContext context, DbCommand command, List<ColumnDescriptor> columns)
    {
    }

    /// <summary>
    /// Builds one SELECT per batch row, each cell a cast parameter aliased to the column's source
    /// name, and joins them with UNION ALL into an inline table. Rows run from EndIndex through
    /// StartIndex inclusive; if EndIndex exceeds StartIndex, the staging text is empty. Each cell
    /// also gets a typed, sized parameter with no value yet. Three rows of two non-index columns
    /// give three SELECTs and six parameters.
    /// </summary>
    public string BindStagingRows(BulkOperationContext context, DbCommand command, List<ColumnDescriptor> columns, string sql)
    {
        List<string> rowSelects = new List<string>();

        for (int rowIndex = context.EndIndex; rowIndex <= context.StartIndex; rowIndex++)
        {
            List<string> selectColumns = new List<string>();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnDescriptor column = columns[columnIndex];
                if (column.Formula == IndexColumnFormula)
                {
                    continue;
                }

                // columnIndex also counts skipped index columns, so names keep each column's
                // position in the list passed in, matching the other name builders.
                string parameterName = BuildParameterName(context, "@", rowIndex, columnIndex);
                selectColumns.Add(CastParameter(parameterName, column) + " AS " + column.SourceName);

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                ProviderParameterSetters.SetFirebirdDbType(parameter, column.Column.ProviderDbType);
                parameter.Size = column.Column.Size;
                command.Parameters.Add(parameter);
            }

            // RDB$DATABASE is a one-row system table, so each SELECT yields exactly one row.
            rowSelects.Add("SELECT " + string.Join(", ", selectColumns) + " FROM RDB$DATABASE");
        }

        string stagingTable = string.Join(Environment.NewLine + "UNION ALL ", rowSelects);
        return sql.Replace("@(Model.StagingTable)", stagingTable);
    }

    /// <summary>
    /// Throws on every call, whatever the arguments.
    /// </summary>
    public void ThrowUnsupportedOperation(BulkOperationContext context, DbCommand command)
    {
        throw new Exception("Unsupported");
    }

    public void BuildUpdateCommand(BulkOperationContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;
        bool useReturning = operation.UseAudit || operation.TableInfo.OutputColumns.Count > 0;

        if (!useReturning)
        {
            // Without returning, the update is a merge with only WHEN MATCHED, joining the staging
            // UNION ALL on the keys.
            string sql = MergeUpdateTemplate
                .Replace("@(Model.DestinationTableName)", operation.TableInfo.DestinationTableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context));
            sql = ResolveStagingTable(context, command, sql);
            command.CommandText = sql;
            return;
        }

        // The returning form updates the first batch row only: the key match and the SET list both
        // name that row's parameters.
        string returningSql = UpdateReturningTemplate
            .Replace("@(Model.DestinationTableName)", operation.TableInfo.DestinationTableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
            .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context));
        returningSql = ResolveStagingTable(context, command, returningSql);
        returningSql = AppendReturningValues(context, command, returningSql);
        command.CommandText = returningSql;
    }

    /// <summary>
    /// The insert, update, merge and delete binders all end in AssignParameterValues, which
    /// branches on the action itself.
    /// </summary>
    public void BindInsertParameters(BulkOperationContext context, DbCommand command)
    {
        SetParameterValues(context, command);
    }

    public void BindUpdateParameters(BulkOperationContext context, DbCommand command)
    {
        SetParameterValues(context, command);
    }

    public void BindMergeParameters(BulkOperationContext context, DbCommand command)
    {
        SetParameterValues(context, command);
    }

    public void SetParameterValues(BulkOperationContext context, DbCommand command)
    {
        AssignParameterValues(context, command);
    }

    /// <summary>
    /// Fills values for the parameters the command builders created, choosing the same column list
    /// per action as BuildStagingSource. Actions other than the four handled here set nothing.
    /// </summary>
    public void AssignParameterValues(BulkOperationContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            AssignRowValues(context, command, GetInsertColumns(context), false);
            return;
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            AssignRowValues(context, command, operation.TableInfo.PrimaryKeyColumns, false);
            return;
        }

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            AssignRowValues(context, command, operation.TableInfo.StagingColumns, true);
            return;
        }

        if (operation.ActionType != BulkOperationActionType.Merge)
        {
            return;
        }

        // The index column is skipped while assigning, so positions here match the ones that
        // BindStagingRows gives the staging columns.
        AssignRowValues(context, command, operation.TableInfo.StagingColumns, true);
    }

    public void SetIndexRangeParameters(BulkOperationContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;
        string rowPart = operation.UseRowIndexInParameterName ? context.EndIndex + "_" : "";
        string startParameterName = "@" + operation.ParameterPrefix + rowPart + "IndexStart" + operation.CommandParameterSuffix;
        string endParameterName = "@" + operation.ParameterPrefix + rowPart + "IndexEnd" + operation.CommandParameterSuffix;

        command.Parameters[startParameterName].Value = 0;
        command.Parameters[endParameterName].Value = int.MaxValue;
    }

    public void BindDeleteParameters(BulkOperationContext context, DbCommand command)
    {
        SetParameterValues(context, command);
    }

    /// <summary>
    /// GetInsertColumns decides whether the identity column is included, so the column list,
    /// staging selects and value names all use one list.
    /// </summary>
    public string BuildInsertColumnList(BulkOperationContext context)
    {
        List<ColumnDescriptor> columns = GetInsertColumns(context);
        return string.Join(", ", columns.Select(column => column.Expression));
    }

    /// <summary>
    /// For each insert column, uses the mapping's InsertFormula when it is set, otherwise the
    /// staging column's source name.
    /// </summary>
    public string BuildInsertStagingNames(BulkOperationContext context)
    {
        List<ColumnDescriptor> columns = GetInsertColumns(context);
        return string.Join(", ", columns.Select(column =>
            column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.InsertFormula)
                ? column.Mapping.InsertFormula
                : column.SourceName));
    }

    /// <summary>
    /// Falls back to 1 when SelectColumns is empty, so the select list is never empty.
    /// </summary>
    public string BuildOutputExpression(BulkOperationContext context)
    {
        string output = string.Join(", ", context.Operation.TableInfo.SelectColumns
            .Select(column => "DestinationTable." + column.Expression + " AS " + column.SourceName));

        if (string.IsNullOrEmpty(output))
        {
            output = "1";
        }

        return output;
    }

    /// <summary>
    /// Insert output uses bare column expressions because InsertReturningTemplate gives the table
    /// no alias; other actions qualify by DestinationTable and rename to the source name. With no
    /// returning columns, 1 fills RETURNING.
    /// </summary>
    public string BuildReturningClause(BulkOperationContext context)
    {
        List<ColumnDescriptor> columns = context.Operation.TableInfo.ReturningColumns;

        if (columns.Count == 0)
        {
            return "1";
        }

        if (context.Operation.ActionType == BulkOperationActionType.Insert)
        {
            return string.Join(", ", columns.Select(column => column.Expression));
        }

        return string.Join(", ", columns.Select(column => "DestinationTable." + column.Expression + " AS " + column.SourceName));
    }

    /// <summary>
    /// The key match depends on the action. Update without returning, delete, merge and synchronize
    /// compare each key to the staging column or to the action's mapping formula. Update with
    /// returning compares to the first batch row's parameters. Any other action, insert included,
    /// throws.
    /// </summary>
    public string BuildPrimaryKeyJoin(BulkOperationContext context)
    {
        BulkOperation operation = context.Operation;
        bool useReturning = operation.UseAudit || operation.TableInfo.OutputColumns.Count > 0;
        List<ColumnDescriptor> keyColumns = operation.TableInfo.PrimaryKeyColumns;

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (!useReturning)
            {
                return string.Join(" AND ", keyColumns.Select(column => BuildKeyAssignment(column, column.Mapping?.MatchFormula)));
            }

            List<string> conditions = new List<string>();

            for (int keyIndex = 0; keyIndex < keyColumns.Count; keyIndex++)
            {
                ColumnDescriptor column = keyColumns[keyIndex];
                // Position in StagingColumns, the list update binds, so the name matches the
                // parameter that was created.
                int columnIndex = operation.TableInfo.StagingColumns.IndexOf(column);
                if (column.Formula == IndexColumnFormula)
                {
                    continue;
                }

                string parameterName = BuildParameterName(context, "@", context.EndIndex, columnIndex);
                conditions.Add("DestinationTable." + column.Expression + " = " + parameterName);
            }

            return string.Join(" AND ", conditions);
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            return string.Join(" AND ", keyColumns.Select(column => BuildKeyAssignment(column, column.Mapping?.DeleteFormula)));
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            return string.Join(" AND ", keyColumns.Select(column => BuildKeyAssignment(column, column.Mapping?.MergeFormula)));
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            return string.Join(" AND ", keyColumns.Select(column => BuildKeyAssignment(column, column.Mapping?.SynchronizeFormula)));
        }

        throw new Exception("Unsupport Action!!!");
    }

    /// <summary>
    /// Outside the update returning path, each SET column becomes an assignment from the staging
    /// row or a mapping formula. For update with returning, each non-index SET column is assigned
    /// the first batch row's parameter, named by its StagingColumns position.
    /// </summary>
    public string BuildUpdateSetClause(BulkOperationContext context)
    {
        BulkOperation operation = context.Operation;

        if (operation.ActionType != BulkOperationActionType.Update)
        {
            return string.Join(", ", operation.TableInfo.UpdateSetColumns.Select(BuildUpdateSetAssignment));
        }

        bool useReturning = operation.UseAudit || operation.TableInfo.OutputColumns.Count > 0;

        if (!useReturning)
        {
            return string.Join(", ", operation.TableInfo.UpdateSetColumns.Select(BuildUpdateSetAssignment));
        }

        List<ColumnDescriptor> columns = operation.TableInfo.UpdateSetColumns
            .Where(column => column.Formula != IndexColumnFormula)
            .ToList();
        List<string> assignments = new List<string>();

        for (int setIndex = 0; setIndex < columns.Count; setIndex++)
        {
            ColumnDescriptor column = columns[setIndex];
            int columnIndex = operation.TableInfo.StagingColumns.IndexOf(column);
            string parameterName = BuildParameterName(context, "@", context.EndIndex, columnIndex);
            assignments.Add("DestinationTable." + column.Expression + " = " + parameterName);
        }

        return string.Join(", ", assignments);
    }

    /// <summary>
    /// InsertKeepIdentity swaps in the list that includes the identity column.
    /// </summary>
    private static List<ColumnDescriptor> GetInsertColumns(BulkOperationContext context)
    {
        List<ColumnDescriptor> columns = context.Operation.TableInfo.InsertColumns;
        if (context.Operation.InsertKeepIdentity)
        {
            columns = context.Operation.TableInfo.InsertColumnsWithIdentity;
        }

        return columns;
    }

    private static string BuildParameterName(BulkOperationContext context, string marker, int rowIndex, int columnIndex)
    {
        BulkOperation operation = context.Operation;
        string rowPart = operation.UseRowIndexInParameterName ? rowIndex + "_" : (rowIndex - context.EndIndex) + "_";
        return marker + operation.ParameterPrefix + rowPart + columnIndex + operation.CommandParameterSuffix;
    }

    /// <summary>
    /// Advances context.Keys once per row before reading it, so the enumerator must sit just before
    /// the batch's first row and finishes on its last. Each value is read through the column's
    /// Accessor, and null becomes DBNull.Value. Parameters are found by name, so BindStagingRows
    /// must already have created them from the same column list.
    /// </summary>
    private static void AssignRowValues(BulkOperationContext context, DbCommand command, List<ColumnDescriptor> columns, bool skipIndexColumn)
    {
        for (int rowIndex = context.EndIndex; rowIndex <= context.StartIndex; rowIndex++)
        {
            context.Keys.MoveNext();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnDescriptor column = columns[columnIndex];
                // Skipped index columns keep their positions, matching the names BindStagingRows
                // gave.
                if (skipIndexColumn && column.Formula == IndexColumnFormula)
                {
                    continue;
                }

                string parameterName = BuildParameterName(context, "@", rowIndex, columnIndex);
                object value = context.Keys.GetValue(column.Accessor);
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    private static string CastParameter(string parameterName, ColumnDescriptor column)
    {
        switch ((FirebirdTypeCode)(int)column.Column.ProviderDbType)
        {
            case FirebirdTypeCode.BigInt:
                return "CAST(" + parameterName + " AS BIGINT)";
            case FirebirdTypeCode.Binary:
                // A Size of int.MaxValue sends a binary column to BLOB; any other size casts it to
                // CHAR of that size.
                if (column.Column.Size == int.MaxValue)
                {
                    return "CAST(" + parameterName + " AS BLOB)";
                }
                return "CAST(" + parameterName + " AS CHAR(" + column.Column.Size + "))";
            case FirebirdTypeCode.Boolean:
                return "CAST(" + parameterName + " AS BOOLEAN)";
            case FirebirdTypeCode.Char:
                return "CAST(" + parameterName + " AS CHAR(" + column.Column.Size + "))";
            case FirebirdTypeCode.Date:
                return "CAST(" + parameterName + " AS DATE)";
            case FirebirdTypeCode.Decimal:
                return "CAST(" + parameterName + " AS DECIMAL(" + column.Column.Precision + ", " + column.Column.Scale + "))";
            case FirebirdTypeCode.Double:
                return "CAST(" + parameterName + " AS DOUBLE PRECISION)";
            case FirebirdTypeCode.Float:
                return "CAST(" + parameterName + " AS FLOAT)";
            case FirebirdTypeCode.Guid:
                return "CAST(" + parameterName + " AS GUID)";
            case FirebirdTypeCode.Integer:
                return "CAST(" + parameterName + " AS INT)";
            case FirebirdTypeCode.Numeric:
                return "CAST(" + parameterName + " AS NUMERIC(" + column.Column.Precision + ", " + column.Column.Scale + "))";
            case FirebirdTypeCode.SmallInt:
                return "CAST(" + parameterName + " AS SMALLINT)";
            case FirebirdTypeCode.Text:
                return "CAST(" + parameterName + " AS BLOB SUB_TYPE TEXT)";
            case FirebirdTypeCode.Time:
                return "CAST(" + parameterName + " AS TIME)";
            case FirebirdTypeCode.TimeStamp:
                return "CAST(" + parameterName + " AS TIMESTAMP)";
            case FirebirdTypeCode.VarChar:
                return "CAST(" + parameterName + " AS VARCHAR(" + column.Column.Size + "))";
            default:
                return parameterName;
        }
    }

    /// <summary>
    /// A non-empty formula replaces the staging column as the right-hand side; with none, the key
    /// is matched to StagingTable's source-named column.
    /// </summary>
    private static string BuildKeyAssignment(ColumnDescriptor column, string formula)
    {
        if (!string.IsNullOrEmpty(formula))
        {
            return "DestinationTable." + column.Expression + " = " + formula;
        }

        return "DestinationTable." + column.Expression + " = StagingTable." + column.SourceName;
    }

    /// <summary>
    /// IgnoreNull is checked before UpdateFormula and wins over it: IFNULL keeps the destination's
    /// current value when the staging value is NULL. Otherwise a set UpdateFormula supplies the new
    /// value, and failing that the staging column does.
    /// </summary>
    private static string BuildUpdateSetAssignment(ColumnDescriptor column)
    {
        if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.IgnoreNull)
        {
            return "DestinationTable." + column.Expression + " = IFNULL(StagingTable." + column.SourceName + ", DestinationTable." + column.Expression + ")";
        }

        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.UpdateFormula))
        {
            return "DestinationTable." + column.Expression + " = " + column.Mapping.UpdateFormula;
        }

        return "DestinationTable." + column.Expression + " = StagingTable." + column.SourceName;
    }
}
