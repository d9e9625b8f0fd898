/*
 * Builds the SQL text for bulk delete, insert, update and output-reading steps by filling the
 * @(Model.…) placeholders in the string templates below with column lists, key joins and table
 * names taken from a BulkOperationContext. Each Build… method splices in a staging source through
 * BuildStagingCommand: for Oracle an inline UNION ALL of SELECT … FROM DUAL rows whose values are
 * bind parameters, otherwise a ZZZ_INDEX range read from a temporary table. Most statement text
 * and column lists are cached in instance fields on first use, so one instance serves one
 * operation, and per-batch names are substituted after the cached text is read. A Build… call that
 * adds parameters has to come before the matching Bind… call, which looks those parameters up by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// SQL is assembled only with string Replace calls, so replacing a placeholder a template does not
/// contain changes nothing, and a placeholder left unreplaced stays in the text as written.
/// </summary>
internal class BulkSqlBuilder3
{

    /// <summary>
    /// SQL Server statements that allow, then stop, explicit values in the destination's identity
    /// column; the table placeholder must be filled before use.
    /// </summary>
    internal const string IdentityInsertOn = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON";

    internal const string IdentityInsertOff = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF";

    /// <summary>
    /// Mapping document in the LINQ to SQL mapping namespace, filled with the destination table,
    /// the entity type and pre-built column mapping elements.
    /// </summary>
    internal const string MappingXmlTemplate =
        @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<Database Name=""ZZZ_Projects"" xmlns=""http://schemas.microsoft.com/linqtosql/mapping/2007"">
	<Table Name=""@(Model.DestinationTableName)"" Member=""@(Model.EntityType)"">
		<Type Name=""@(Model.EntityType)"">
			@(Model.ColumnMappings)
		</Type>
	</Table>
</Database>";

    /// <summary>
    /// Deletes at most BatchSize destination rows whose key has no match among the staging rows, so
    /// removing every such row takes repeated runs when there are more than BatchSize of them.
    /// </summary>
    internal const string DeleteNotExistsTemplate =
        @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
;";

    /// <summary>
    /// Same filter as DeleteNotExistsTemplate, but each deleted row is also returned; those rows
    /// exist only in the destination, so ZZZ_INDEX is set to -1 instead of a staging index.
    /// </summary>
    internal const string DeleteWithOutputTemplate =
            @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable
OUTPUT
    'DELETE' AS [$action],
    -1 AS ZZZ_INDEX,
    @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
;";


    /// <summary>
    /// Deletes destination rows that match a staging row on the key; the inner query aliases the
    /// same table as DestinationTable, so the outer row is tied to the joined copy through Oracle's
    /// rowid pseudo-column.
    /// </summary>
    internal const string DeleteJoinTemplate =
         @"DELETE  FROM @(Model.DestinationTableName) 
WHERE EXISTS (
    SELECT 1 FROM @(Model.DestinationTableName) DestinationTable
    INNER JOIN (
            @(Model.StagingTable)
        ) StagingTable ON
        @(Model.PrimaryKeyStagingJoin)
        AND @(Model.DestinationTableName).rowid = DestinationTable.rowid
)";


    /// <summary>
    /// InsertColumnNames and InsertStagingNames must hold the same number of entries in the same
    /// order, because they pair up by position.
    /// </summary>
    internal const string InsertSelectTemplate =
@"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (@(Model.StagingTable))";

    /// <summary>
    /// Oracle multi-table insert: each staging row goes into the destination and, in the same
    /// statement, its ZZZ_INDEX and the sequence's current value go into the identity table, which
    /// SelectInsertedOutputSql later joins back to the destination to map generated keys to staging
    /// rows.
    /// </summary>
    internal const string InsertAllIdentityTemplate =
@"
INSERT ALL
  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
  VALUES (@(Model.InsertColumnNames))
  INTO ""@(Model.IdentityTableName)"" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (""ZZZ_INDEX"", @(Model.SequenceName).currval)
SELECT  ""ZZZ_INDEX"", @(Model.InsertStagingNames)
FROM    (@(Model.StagingTable))";

    /// <summary>
    /// Used when there are no insert columns: each staging row inserts a row of defaults, while
    /// ZZZ_INDEX and the sequence's current value are still recorded so the new rows can be traced.
    /// </summary>
    internal const string InsertAllDefaultTemplate =
@"
INSERT ALL
  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)
  INTO ""@(Model.IdentityTableName)"" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (""ZZZ_INDEX"", @(Model.SequenceName).currval)
SELECT  ""ZZZ_INDEX""
FROM    (@(Model.StagingTable))";

    /// <summary>
    /// Inserts one row of defaults; it has no staging placeholder, so the staged rows do not appear
    /// in the statement.
    /// </summary>
    internal const string InsertDefaultTemplate =
@"INSERT INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";

    internal const string InsertAllDefaultOutputTemplate =
@"
INSERT ALL
  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)
  INTO ""@(Model.IdentityTableName)"" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (""ZZZ_INDEX"", @(Model.SequenceName).currval)
SELECT  ""ZZZ_INDEX"", @(Model.InsertStagingNames)
FROM    (@(Model.StagingTable))";

    /// <summary>
    /// The row-value SET takes its values from the staging row with the same key; the outer WHERE
    /// EXISTS repeats the join so destination rows without a staged match are left out instead of
    /// having the subquery yield no row for them.
    /// </summary>
    internal const string UpdateFromStagingTemplate =
@"UPDATE  @(Model.DestinationTableName) DestinationTable
SET     (@(Model.UpdateSetFields)) = (
    SELECT @(Model.UpdateSetValues)
    FROM  (
              @(Model.StagingTable)
          ) StagingTable 
    WHERE
     @(Model.PrimaryKeyStagingJoin)
)
WHERE EXISTS (SELECT 1
             FROM (
                      @(Model.StagingTable)
                  ) StagingTable
             WHERE
             @(Model.PrimaryKeyStagingJoin))
";

    /// <summary>
    /// Inserts only staging rows whose key is absent from the destination; when the key join is the
    /// never-true 1 = 2, NOT EXISTS holds for every row and all staging rows are inserted.
    /// </summary>
    internal const string InsertNotExistsTemplate =
@"
        INSERT INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
        SELECT  @(Model.InsertStagingNames)
        FROM    (@(Model.StagingTable)) StagingTable
        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable 
        WHERE @(Model.PrimaryKeyStagingJoin))
        ";

    /// <summary>
    /// INSERT ALL form of InsertNotExistsTemplate that also writes ZZZ_INDEX and the sequence's
    /// current value into the identity table for each inserted row.
    /// </summary>
    internal const string InsertAllNotExistsTemplate =
@"
        INSERT ALL
          INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
          VALUES (@(Model.InsertColumnNames))
          INTO ""@(Model.IdentityTableName)"" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (""ZZZ_INDEX"", @(Model.SequenceName).currval)
        SELECT  ""ZZZ_INDEX"", @(Model.InsertStagingNames)
        FROM    (@(Model.StagingTable)) StagingTable
        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable 
        WHERE @(Model.PrimaryKeyStagingJoin))
        ";

    /// <summary>
    /// Update text used by BuildUpdateMergeCommand; it has the same shape as
    /// UpdateFromStagingTemplate.
    /// </summary>
    internal const string UpdateFromStagingAltTemplate =
@"UPDATE  @(Model.DestinationTableName) DestinationTable
SET     (@(Model.UpdateSetFields)) = (
    SELECT @(Model.UpdateSetValues)
    FROM  (
              @(Model.StagingTable)
          ) StagingTable 
    WHERE
     @(Model.PrimaryKeyStagingJoin)
)
WHERE EXISTS (SELECT 1
             FROM (
                      @(Model.StagingTable)
                  ) StagingTable
             WHERE
             @(Model.PrimaryKeyStagingJoin))
";

    /// <summary>
    /// RowNumberCondition sits directly before THEN, so its filled value must end in a space ("AND
    /// ZZZ_Row_Number = 1 ") or be empty; with duplicates allowed only the ranked-first staging row
    /// of each key updates the match.
    /// </summary>
    internal const string MergeTemplate =
@"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition)THEN
    UPDATE
    SET     @(Model.UpdateSetStagingNames)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
;";

    /// <summary>
    /// The OUTPUT clause returns the merge action, the staging ZZZ_INDEX and the old and new column
    /// values, so each result row can be matched to the entity that produced it.
    /// </summary>
    internal const string MergeOutputTemplate =
@"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition)THEN
    UPDATE
    SET     @(Model.UpdateSetStagingNames)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
OUTPUT
    $action,
    StagingTable.ZZZ_INDEX,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
;";

    /// <summary>
    /// Merge that only inserts staging rows without a key match; matched destination rows are left
    /// unchanged.
    /// </summary>
    internal const string MergeInsertOnlyTemplate =
@"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
;";


    internal const string MergeInsertOutputTemplate =
@"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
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
    /// Labels rows found through the identity table as INSERT and rows joined on the key as UPDATE;
    /// UNION drops rows that are identical in every column, label included.
    /// </summary>
    internal const string SelectIdentityOutputUnion =
@"SELECT ""ZZZ_INDEX"", 'INSERT' AS ""ZZZ_Action"", @(Model.OutputInserted)
FROM @(Model.IdentityTableName) IdentityTable
INNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.""SEQUENCE_NUMBER"" = DestinationTable.@(Model.IdentityName)
UNION SELECT ""ZZZ_INDEX"", 'UPDATE' AS ""ZZZ_action"", @(Model.OutputInserted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
";


    /// <summary>
    /// Global temporary table with ON COMMIT PRESERVE ROWS: its rows stay for the session across
    /// commits until truncated, which is why TruncateIdentityTableSql exists.
    /// </summary>
    internal const string CreateIdentityTableSql =
@"CREATE GLOBAL TEMPORARY TABLE @(Model.IdentityTableName) (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS";

    internal const string TruncateIdentityTableSql =
@"TRUNCATE TABLE @(Model.IdentityTableName)";

    /// <summary>
    /// Truncating first releases this session's rows, which Oracle requires before a global
    /// temporary table holding preserved rows can be dropped; both statements run inside one PL/SQL
    /// block.
    /// </summary>
    internal const string DropIdentityTablesSql =
        @"
BEGIN
    EXECUTE IMMEDIATE 'TRUNCATE TABLE @(Model.IdentityTableName)';
    EXECUTE IMMEDIATE 'DROP TABLE @(Model.IdentityTableName)';
END;";


    /// <summary>
    /// Reads back rows inserted through the INSERT ALL templates by joining the recorded sequence
    /// numbers to the destination's identity column, each labelled INSERT with its staging
    /// ZZZ_INDEX.
    /// </summary>
    internal const string SelectInsertedOutputSql =
@"SELECT 'INSERT' AS ""ZZZ_Action"", ""ZZZ_INDEX"",  @(Model.OutputInserted)
FROM @(Model.IdentityTableName) IdentityTable
INNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.""SEQUENCE_NUMBER"" = DestinationTable.@(Model.IdentityName)";



    /// <summary>
    /// Session-scoped table with a row id and an index column; its name comes from the
    /// OutputTableName placeholder.
    /// </summary>
    internal const string CreateOutputTableSql =
@"CREATE GLOBAL TEMPORARY TABLE @(Model.OutputTableName) (RID NUMBER, IDX NUMBER) ON COMMIT PRESERVE ROWS";

    internal const string DropOutputTableSql =
@"DROP TABLE @(Model.OutputTableName)";


    /// <summary>
    /// The doubled @ yields a table variable name of "@" plus the temporary table name; the SELECT
    /// INTO then creates a real table with the same columns and no rows.
    /// </summary>
    internal const string DeclareTempTableSql =
@"DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName)";

    internal const string CreateTempTableSql =
@"CREATE GLOBAL TEMPORARY TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )  ON COMMIT PRESERVE ROWS";

    internal const string TruncateTempTableSql =
@"TRUNCATE TABLE @(Model.TemporaryTableName)";

    /// <summary>
    /// Permanent staging table whose primary key is on ZZZ_INDEX; the constraint name uses the
    /// dot-free form of the table name.
    /// </summary>
    internal const string CreateTempTablePkSql =
@"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( ZZZ_INDEX ASC) )";


    internal const string SelectOutputTableSql =
@"SELECT * FROM @(Model.OutputTableName)";

    internal const string DropTempTableSql =
@"DROP TABLE @(Model.TemporaryTableName)";


    /// <summary>
    /// Reads the staged rows whose ZZZ_INDEX lies in the inclusive range between the two index
    /// parameters, in index order.
    /// </summary>
    internal const string SelectTempRangeSql =
@"SELECT @(Model.TemporaryColumnAlias) FROM @(Model.TemporaryTableName)
WHERE ""ZZZ_INDEX"" >= @(Model.IndexStart) AND ""ZZZ_INDEX"" <= @(Model.IndexEnd) ORDER BY ""ZZZ_INDEX""";

    /// <summary>
    /// Ranks rows sharing a primary key by descending ZZZ_Index, so the last staged row per key
    /// gets 1: rows with index 3 and 7 for the same key rank 7 as 1 and 3 as 2.
    /// </summary>
    internal const string RowNumberStagingSql =
@"SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable
";

    /// <summary>
    /// Returns the destination's current values for every row matching the staging key, labelled
    /// with the action placed in the Action placeholder.
    /// </summary>
    internal const string SelectDeletedOutputSql =
@"
SELECT ""ZZZ_INDEX"", '@(Model.Action)' AS ""ZZZ_action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
";

    /// <summary>
    /// Same join as SelectDeletedOutputSql, but lists the OutputInserted columns instead of
    /// OutputDeleted.
    /// </summary>
    internal const string SelectActionOutputSql =
@"
SELECT ""ZZZ_INDEX"", '@(Model.Action)' AS ""ZZZ_action"", @(Model.OutputInserted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
";

    /// <summary>
    /// PL/SQL block that creates the sequence index table only when the table catalogue has no
    /// table of that name, so running it again does nothing.
    /// </summary>
    internal const string EnsureSequenceIndexSql =
        @"
declare n number(10);

begin
   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";

    /// <summary>
    /// Prepended to every parameter's own name and used again when parameters are looked up for
    /// binding; the SQL text always refers to them with ":".
    /// </summary>
    public string ParameterPrefix = ":";
    /// <summary>
    /// Passed to ParameterValueSetter in place of a column's default value when that value's text
    /// is "Int".
    /// </summary>
    public int ParameterTypeCode = 112;
    /// <summary>
    /// Receives each new staging parameter and a type value to apply to it.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter;

    /// <summary>
    /// Lazily filled caches: each holds generated SQL text from the first call that needed it, and
    /// nothing in this class clears them, so they reflect the first context they were built from.
    /// </summary>
    public string DeleteSqlCache;
    public string InsertSqlCache;
    public string UpdateSqlCache;
    public string UpdateMergeSqlCache;
    public string InsertColumnsCache;
    public string InsertStagingCache;
    public string OutputDeletedCache;
    public string OutputInsertedCache;
    public string TempTableCreateCache;
    public string DropTempCache;
    public string SelectOutputCache;
    public string PrimaryKeyJoinCache;
    public string DeleteKeyCache;
    public string MergeKeyCache;
    public string UpdateKeyCache;
    public string SyncKeyCache;
    public string OutputColumnListCache;
    public string KeyColumnListCache;
    public string SetFieldsCache;
    public string SetFieldsAltCache;
    public string SetValuesCache;
    public string ConcurrencyCache;

    public BulkSqlBuilder3()
    {
        // The parameter setter is fixed to the Oracle setter here; it can be replaced afterwards
        // since the field is public.
        ParameterValueSetter = ProviderParameterSetters.SetOracleDbType;
    }

    public void BuildDeleteCommand(BulkOperationContext context, DbCommand command)
    {
        // The statement is built once per instance from the first context seen; later calls reuse
        // it and only redo the staging splice and the per-call names below.
        if (string.IsNullOrEmpty(DeleteSqlCache))
        {
            var operation = context.Operation;
            // Output is wanted for auditing or when the model asks for deleted values.
            var hasOutput = operation.UseAudit || operation.Model.HasDeleteOutput;

            var sql = DeleteJoinTemplate;
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                     .Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context))
                     .Replace("@(Model.RowNumberCondition)", operation.IsDuplicateKeyAllowed ? "AND ZZZ_Row_Number = 1 " : "");

            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context));
                sql = WrapWithOutputScript(context, sql, true, false);
            }

            DeleteSqlCache = sql;
        }

        // Staging goes in first and the destination and output table names after, so those names
        // never enter the cache; the output table is BaseTableName plus "z", and its key form also
        // drops dots, so "dbo.T1" gives "dbo.T1z" and "dboT1z".
        command.CommandText = BuildStagingCommand(context, command, DeleteSqlCache, true)
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    public void BuildDeleteOutputQuery(BulkOperationContext context, DbCommand command)
    {
        // Rebuilt on every call, not cached, and the destination name is filled before the staging
        // splice.
        command.CommandText = SelectDeletedOutputSql
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName)
            .Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.Action)", "DELETE");
        // addParameters is false, so the command must already hold the staging parameters, for
        // example from an earlier delete build on the same command, before binding.
        command.CommandText = BuildStagingCommand(context, command, command.CommandText, false);
    }

    public void DropTempTable(BulkOperationContext context, DbCommand command, string tableName)
    {
        // Uses the table name passed in rather than the context's BaseTableName.
        command.CommandText = DropTempTableSql.Replace("@(Model.TemporaryTableName)", tableName);
    }

    public void TruncateTempTable(BulkOperationContext context, DbCommand command, string tableName)
    {
        command.CommandText = TruncateTempTableSql.Replace("@(Model.TemporaryTableName)", tableName);
    }

    public void BuildInsertCommand(BulkOperationContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(InsertSqlCache))
        {
            var operation = context.Operation;
            var hasOutput = operation.UseAudit || operation.Model.ReturnColumns.Count > 0;
            // The sequence path is taken only when the table names a sequence and output is
            // wanted, since the sequence numbers exist only to map inserted rows back.
            var useSequence = !string.IsNullOrEmpty(operation.Model.Table.SequenceName) && hasOutput;

            string sql;
            // With insert columns the statement copies staged values; without them it inserts
            // defaults through a single column.
            if (operation.Model.InsertColumns.Count > 0)
            {
                sql = useSequence ? InsertAllIdentityTemplate : InsertSelectTemplate;
            }
            else
            {
                sql = useSequence ? InsertAllDefaultTemplate : InsertDefaultTemplate;
                // The identity column is preferred and otherwise the table's first column; its
                // DataTypeName is what fills the column slot.
                var firstColumn = operation.Model.Table.IdentityColumn ?? operation.Model.Table.Columns[0];
                sql = sql.Replace("@(Model.FirstColumn)", firstColumn.DataTypeName);
            }

            // When UsePrimaryKeyJoin is off, the join placeholder, where a template has one,
            // becomes the never-true 1 = 2.
            sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
                     .Replace("@(Model.PrimaryKeyStagingJoin)", !operation.UsePrimaryKeyJoin ? "1 = 2" : GetPrimaryKeyStagingJoin(context))
                     .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context));

            if (hasOutput)
            {
                // SequenceName is filled only on this output path, which is also the only path
                // where useSequence can be true.
                sql = sql.Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
                         .Replace("@(Model.SequenceName)", operation.Model.Table.SequenceName);
                sql = WrapWithOutputScript(context, sql, false, true);
            }

            InsertSqlCache = sql;
        }

        // The identity table name comes from SequenceIndexTableName and, like the other names, is
        // filled after the cached text is read.
        command.CommandText = BuildStagingCommand(context, command, InsertSqlCache, true)
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName)
            .Replace("@(Model.IdentityTableName)", context.SequenceIndexTableName)
            .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    public void CreateIdentityTable(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = CreateIdentityTableSql.Replace("@(Model.IdentityTableName)", context.SequenceIndexTableName);
    }

    public void SelectIdentityInserted(BulkOperationContext context, DbCommand command)
    {
        // The table must have an identity column; dereferencing a null IdentityColumn here throws.
        command.CommandText = SelectInsertedOutputSql
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName)
            .Replace("@(Model.IdentityTableName)", context.SequenceIndexTableName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
            .Replace("@(Model.IdentityName)", context.Operation.Model.Table.IdentityColumn.DataTypeName);
    }

    public void TruncateIdentityTable(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = TruncateIdentityTableSql.Replace("@(Model.IdentityTableName)", context.SequenceIndexTableName);
    }

    public void DropIdentityTables(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = DropIdentityTablesSql.Replace("@(Model.IdentityTableName)", context.SequenceIndexTableName);
    }

    public void BuildUpdateCommand(BulkOperationContext context, DbCommand command)
    {
        // Cached like the delete and insert text; the staging splice and destination name are
        // redone per call.
        if (string.IsNullOrEmpty(UpdateSqlCache))
        {
            var operation = context.Operation;
            var hasOutput = operation.UseAudit || operation.Model.ReturnColumns.Count > 0;
            var useSequence = !string.IsNullOrEmpty(operation.Model.Table.SequenceName) && hasOutput;

            string sql;
            if (operation.Model.InsertColumns.Count > 0)
            {
                // Uses the same InsertColumns test as BuildInsertCommand to choose between the
                // update template and the default-insert templates.
                sql = UpdateFromStagingTemplate;
            }
            else
            {
                sql = useSequence ? InsertAllDefaultTemplate : InsertDefaultTemplate;
            }

            // No output wrapping and no row-number filter are applied on this path.
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                     .Replace("@(Model.UpdateSetFields)", GetUpdateSetFields(context))
                     .Replace("@(Model.UpdateSetValues)", GetUpdateSetValues(context));

            UpdateSqlCache = sql;
        }

        command.CommandText = BuildStagingCommand(context, command, UpdateSqlCache, true)
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName);
    }

    public void BuildInsertNotExistsCommand(BulkOperationContext context, DbCommand command)
    {
        // Rebuilt on every call and staged with addParameters false, so the staging parameters
        // must already be on the command.
        var sql = InsertNotExistsTemplate
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
            .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context));

        command.CommandText = BuildStagingCommand(context, command, sql, false)
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName);
    }

    public void BuildInsertAllNotExistsCommand(BulkOperationContext context, DbCommand command)
    {
        // SequenceName is filled here, while IdentityTableName and the destination name are filled
        // after the staging splice.
        var sql = InsertAllNotExistsTemplate
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
            .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context))
            .Replace("@(Model.SequenceName)", context.Operation.Model.Table.SequenceName);

        command.CommandText = BuildStagingCommand(context, command, sql, false)
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName)
            .Replace("@(Model.IdentityTableName)", context.SequenceIndexTableName);
    }

    public void SelectMergeOutputUnion(BulkOperationContext context, DbCommand command)
    {
        // Both halves of the union share the same output column list and key join; the identity
        // column name feeds the join on SEQUENCE_NUMBER.
        command.CommandText = SelectIdentityOutputUnion
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.IdentityTableName)", context.SequenceIndexTableName)
            .Replace("@(Model.IdentityName)", context.Operation.Model.Table.IdentityColumn.DataTypeName);
        // No parameters are added, so the command must already carry the staging parameters.
        command.CommandText = BuildStagingCommand(context, command, command.CommandText, false);
    }

    /// <summary>
    /// Decides from the table's flags and the action whether results must pass through an output
    /// table; if so the statement is surrounded by create, select and drop statements, and the
    /// caller later fills the OutputTableName placeholders.
    /// </summary>
    public string WrapWithOutputScript(BulkOperationContext context, string sql, bool includeDeleted, bool includeInserted)
    {
        var operation = context.Operation;
        var table = operation.Model.Table;
        var actionType = operation.ActionType;

        bool useOutputTable;
        // An Insert or Merge uses the output table when the table requires it for inserts;
        // otherwise the update flag covers Update and Merge and the delete flag covers Delete.
        if (table.RequiresOutputTableForInsert && (actionType == BulkOperationActionType.Insert || actionType == BulkOperationActionType.Merge))
        {
            useOutputTable = true;
        }
        else
        {
            useOutputTable = (table.RequiresOutputTableForUpdate && (actionType == BulkOperationActionType.Update || actionType == BulkOperationActionType.Merge))
                             || (table.RequiresOutputTableForDelete && actionType == BulkOperationActionType.Delete);
        }

        if (!useOutputTable)
        {
            // Without an output table the placeholder is simply removed, so the statement returns
            // its results directly.
            return sql.Replace("@(Model.OutputTable)", "");
        }

        // The temporary-table definition is reused for the output table by renaming its name
        // placeholders, which the caller replaces later.
        var createTable = BuildTempTableDefinition(context, includeDeleted, includeInserted)
            .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
            .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");
        var selectOutput = GetSelectOutputSql(context);
        var dropTable = GetDropTempTableSql(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");

        // The script runs in this order: create, the statement, read back, drop; the read must
        // come before the drop.
        sql = createTable + Environment.NewLine + sql + Environment.NewLine + selectOutput + Environment.NewLine + dropTable;
        // Where a statement has the OutputTable placeholder, its results are directed into the
        // output table.
        return sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
    }

    public string BuildStagingCommand(BulkOperationContext context, DbCommand command, string sql, bool addParameters = true)
    {
        // Oracle gets inline bind-parameter rows; any other provider reads an index range from the
        // temporary table.
        return context.Provider == DatabaseKind.Oracle
            ? BuildStagingRowsSql(context, command, sql, addParameters)
            : BuildIndexRangeSql(context, command, sql, addParameters);
    }

    public string BuildStagingRowsSql(BulkOperationContext context, DbCommand command, string sql, bool addParameters)
    {
        var operation = context.Operation;
        // Delete stages only the DeleteColumns; every other action stages the full StagingColumns.
        var columns = operation.ActionType == BulkOperationActionType.Delete ? operation.Model.DeleteColumns : operation.Model.StagingColumns;
        var rows = new List<string>();

        // Rows run from EndIndex up to StartIndex inclusive: EndIndex 0 and StartIndex 2 give
        // three rows, and EndIndex above StartIndex gives none and an empty staging text.
        for (var rowIndex = context.EndIndex; rowIndex <= context.StartIndex; rowIndex++)
        {
            var selects = new List<string>();

            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                // Names join "z_", the operation prefix, the absolute or batch-relative row
                // number, the column position and the suffix: prefix "p", rows 10 to 11, two
                // columns and no suffix give z_p0_0, z_p0_1, z_p1_0, z_p1_1, or z_p10_0 onward
                // when indexed.
                var name = "z_" + operation.ParameterNamePrefix
                           + (operation.IsParameterIndexed ? rowIndex + "_" : (rowIndex - context.EndIndex) + "_")
                           + columnIndex + operation.CommandParameterSuffix;

                // ZZZ_INDEX is aliased in double quotes so it keeps its exact case, matching the
                // quoted "ZZZ_INDEX" references in the templates.
                if (column.SourceName == "ZZZ_INDEX")
                {
                    selects.Add(":" + name + " AS " + "\"" + column.SourceName + "\"");
                }
                else
                {
                    selects.Add(":" + name + " AS " + column.SourceName);
                }

                var parameter = command.CreateParameter();
                // The SQL refers to ":" plus the name while the parameter itself is named
                // ParameterPrefix plus the name; with the default prefix ":" the two agree.
                parameter.ParameterName = ParameterPrefix + name;

                // A default value whose text is "Int" is replaced by ParameterTypeCode; any other
                // default value goes to the setter as it is.
                if (column.Column.DefaultValue.ToString() == "Int")
                {
                    ParameterValueSetter(parameter, ParameterTypeCode);
                }
                else
                {
                    ParameterValueSetter(parameter, column.Column.DefaultValue);
                }

                // The parameter size is taken from the column's Scale.
                parameter.Size = column.Column.Scale;

                // When addParameters is false the parameters built above are discarded, and only
                // the SQL text is produced.
                if (addParameters)
                {
                    command.Parameters.Add(parameter);
                }
            }

            // Each staged row becomes one SELECT from DUAL with one bind parameter per column.
            rows.Add("SELECT " + string.Join(", ", selects) + " FROM DUAL");
        }

        // Rows are stacked with UNION ALL so duplicates among staged rows are kept.
        var stagingTable = string.Join(Environment.NewLine + "UNION ALL ", rows);

        // Inserts skip the ranking; other actions wrap the rows so each key's last staged row
        // ranks 1.
        if (operation.IsDuplicateKeyAllowed && operation.ActionType != BulkOperationActionType.Insert)
        {
            stagingTable = RowNumberStagingSql
                .Replace("@(Model.StagingTableTemplate)", stagingTable)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.Model.PrimaryKeys.Select(x => x.SourceName)));
        }

        // Only the StagingTable placeholder is filled here; other placeholders stay for the
        // caller.
        return sql.Replace("@(Model.StagingTable)", stagingTable);
    }

    public string BuildIndexRangeSql(BulkOperationContext context, DbCommand command, string sql, bool addParameters)
    {
        var operation = context.Operation;
        // When parameters are indexed the batch's EndIndex becomes part of the name, so "p" with
        // EndIndex 100 gives p100_IndexStart and p100_IndexEnd.
        var indexPart = operation.IsParameterIndexed ? context.EndIndex + "_" : "";
        var indexStartName = operation.ParameterNamePrefix + indexPart + "IndexStart" + operation.CommandParameterSuffix;
        var indexEndName = operation.ParameterNamePrefix + indexPart + "IndexEnd" + operation.CommandParameterSuffix;

        var stagingTable = SelectTempRangeSql;

        // The same ranking as in BuildStagingRowsSql, applied around the range query.
        if (operation.IsDuplicateKeyAllowed && operation.ActionType != BulkOperationActionType.Insert)
        {
            stagingTable = RowNumberStagingSql
                .Replace("@(Model.StagingTableTemplate)", stagingTable)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.Model.PrimaryKeys.Select(x => x.SourceName)));
        }

        var columns = operation.ActionType == BulkOperationActionType.Delete ? operation.Model.DeleteColumns : operation.Model.StagingColumns;
        // Each staged column is selected from its DestinationName, or its DefaultExpression when
        // that name is empty, and aliased to its SourceName.
        var columnAlias = string.Join(", ", columns.Select(x => (string.IsNullOrEmpty(x.DestinationName) ? x.Column.DefaultExpression : x.DestinationName) + " " + x.SourceName));

        // The range query is placed first so its own placeholders, the table name, column list and
        // index parameters, can then be filled in the combined text.
        sql = sql.Replace("@(Model.StagingTable)", stagingTable)
                 .Replace("@(Model.TemporaryTableName)", context.BaseTableName)
                 .Replace("@(Model.TemporaryColumnAlias)", columnAlias)
                 .Replace("@(Model.IndexStart)", ":" + indexStartName)
                 .Replace("@(Model.IndexEnd)", ":" + indexEndName);

        // The two Int32 parameters are created without values; BindIndexParameters or
        // BindIndexRangeDefaults sets them later.
        if (addParameters)
        {
            var indexStart = command.CreateParameter();
            indexStart.ParameterName = ParameterPrefix + indexStartName;
            indexStart.DbType = DbType.Int32;
            command.Parameters.Add(indexStart);

            var indexEnd = command.CreateParameter();
            indexEnd.ParameterName = ParameterPrefix + indexEndName;
            indexEnd.DbType = DbType.Int32;
            command.Parameters.Add(indexEnd);
        }

        return sql;
    }

    /// <summary>
    /// Not cached: the batch delete is rebuilt and appended to whatever text the command already
    /// has.
    /// </summary>
    public void BuildDeleteBatchCommand(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        var hasOutput = operation.UseAudit;

        // Only auditing turns on the OUTPUT form here, unlike BuildDeleteCommand, which also
        // checks the model's delete-output flag.
        var sql = hasOutput ? DeleteWithOutputTemplate : DeleteNotExistsTemplate;
        sql = sql.Replace("@(Model.DestinationTableName)", operation.Model.DestinationTableName)
                 .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                 .Replace("@(Model.BatchSize)", operation.Model.BatchSize.ToString());
        // The staging parameters are added on every call, so each call adds a new set to the
        // command.
        sql = BuildStagingCommand(context, command, sql, true);

        if (hasOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context));
            // The output table names are filled right away because the batch text is not cached.
            sql = WrapWithOutputScript(context, sql, true, false)
                .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
                .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
        }

        // Appending lets several statements be gathered into one command text.
        command.CommandText += sql;
    }

    public void CreateTempTableCommand(BulkOperationContext context, DbCommand command)
    {
        var table = context.Operation.Model.Table;

        string sql;
        // A permanent keyed table is chosen first, then a table variable, and otherwise a
        // session-scoped temporary table.
        if (table.UsePermanentTempTable)
        {
            sql = CreateTempTablePkSql;
        }
        else if (table.UseTableVariable)
        {
            sql = DeclareTempTableSql;
        }
        else
        {
            sql = CreateTempTableSql;
        }

        // The same column list is used whichever form is chosen; the key constraint name uses the
        // dot-free table name.
        sql = sql.Replace("@(Model.TemporaryTableName)", context.BaseTableName)
                 .Replace("@(Model.TemporaryTableNamePK)", context.BaseTableName.Replace(".", ""))
                 .Replace("@(Model.TemporaryTableColumnCreate)", GetOutputColumnList(context));

        // Appended, so the create can be combined with other statements in one command.
        command.CommandText += sql;
    }

    public void DropTempTableCommand(BulkOperationContext context, DbCommand command)
    {
        // Appended, unlike DropTempTable and TruncateTempTableCommand, which replace the command
        // text.
        command.CommandText += DropTempTableSql.Replace("@(Model.TemporaryTableName)", context.BaseTableName);
    }

    public void TruncateTempTableCommand(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = TruncateTempTableSql.Replace("@(Model.TemporaryTableName)", context.BaseTableName);
    }

    public void BuildUpdateMergeCommand(BulkOperationContext context, DbCommand command)
    {
        // Built once per instance; it includes the concurrency condition, row-number filter and,
        // if needed, output wrapping with both deleted and inserted columns.
        if (string.IsNullOrEmpty(UpdateMergeSqlCache))
        {
            var operation = context.Operation;
            var hasOutput = operation.UseAudit || operation.Model.ReturnColumns.Count > 0;

            var sql = UpdateFromStagingAltTemplate;
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                     .Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context))
                     .Replace("@(Model.UpdateSetFields)", GetUpdateSetFields(context))
                     .Replace("@(Model.UpdateSetValues)", GetUpdateSetValues(context))
                     .Replace("@(Model.RowNumberCondition)", operation.IsDuplicateKeyAllowed ? "AND ZZZ_Row_Number = 1 " : "");

            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context))
                         .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context));
                // Both deleted and inserted columns go into the output table definition, but that
                // definition is cached from its first build.
                sql = WrapWithOutputScript(context, sql, true, true);
            }

            UpdateMergeSqlCache = sql;
        }

        command.CommandText = BuildStagingCommand(context, command, UpdateMergeSqlCache, true)
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    public void SelectUpdatedOutput(BulkOperationContext context, DbCommand command)
    {
        // The destination's values after the update are read back and labelled UPDATE; no
        // parameters are added.
        command.CommandText = SelectActionOutputSql
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.Action)", "UPDATE");
        command.CommandText = BuildStagingCommand(context, command, command.CommandText, false);
    }

    public void SelectUpdatedDeletedOutput(BulkOperationContext context, DbCommand command)
    {
        // Reads the destination's current values under the OutputDeleted column list, still
        // labelled UPDATE, with no parameters added.
        command.CommandText = SelectDeletedOutputSql
            .Replace("@(Model.DestinationTableName)", context.Operation.Model.DestinationTableName)
            .Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.Action)", "UPDATE");
        command.CommandText = BuildStagingCommand(context, command, command.CommandText, false);
    }

    public void BindBatchParameters(BulkOperationContext context, DbCommand command)
    {
        // The batch, row, key and value binders all share BindParameters, so they behave the same
        // way.
        BindParameters(context, command);
    }

    public void BindRowParameters(BulkOperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindKeyParameters(BulkOperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindParameters(BulkOperationContext context, DbCommand command)
    {
        // Oracle binds one value per staged cell; other providers bind only the two index bounds.
        if (context.Provider == DatabaseKind.Oracle)
        {
            BindParameterValues(context, command);
            return;
        }

        BindIndexParameters(context, command);
    }

    public void BindParameterValues(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        // Column choice must match BuildStagingRowsSql, or the names looked up here will not exist
        // on the command.
        var columns = operation.ActionType == BulkOperationActionType.Delete ? operation.Model.DeleteColumns : operation.Model.StagingColumns;

        // A non-null Target is treated as a name-to-value dictionary that keeps the bound values
        // between calls.
        if (context.Target != null)
        {
            var values = (Dictionary<string, object>)context.Target;

            // The dictionary is filled only while empty; once filled, later calls rebind the
            // stored values without moving context.Keys.
            if (values.Count == 0)
            {
                for (var rowIndex = context.EndIndex; rowIndex <= context.StartIndex; rowIndex++)
                {
                    // context.Keys is advanced once per staged row, so rows are read in the order
                    // the index range walks them.
                    context.Keys.MoveNext();

                    for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                    {
                        var column = columns[columnIndex];
                        var name = ParameterPrefix + "z_" + operation.ParameterNamePrefix
                                   + (operation.IsParameterIndexed ? rowIndex + "_" : (rowIndex - context.EndIndex) + "_")
                                   + columnIndex + operation.CommandParameterSuffix;
                        var value = context.Keys.GetValue(column.Accessor);
                        // A null value is stored as DBNull.Value, which the provider sends as SQL
                        // NULL.
                        values.Add(name, value ?? DBNull.Value);
                    }
                }
            }

            foreach (var pair in values)
            {
                // Every stored pair is bound by name, so each name must exist on the command or
                // the lookup fails.
                command.Parameters[pair.Key].Value = pair.Value;
            }

            return;
        }

        // Without a dictionary the values are read and bound directly on each call.
        for (var rowIndex = context.EndIndex; rowIndex <= context.StartIndex; rowIndex++)
        {
            context.Keys.MoveNext();

            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                var name = ParameterPrefix + "z_" + operation.ParameterNamePrefix
                           + (operation.IsParameterIndexed ? rowIndex + "_" : (rowIndex - context.EndIndex) + "_")
                           + columnIndex + operation.CommandParameterSuffix;
                var value = context.Keys.GetValue(column.Accessor);
                // The name is built exactly as in BuildStagingRowsSql, including ParameterPrefix,
                // so it finds the parameter created there.
                command.Parameters[name].Value = value ?? DBNull.Value;
            }
        }
    }

    public void BindIndexParameters(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        var indexPart = operation.IsParameterIndexed ? context.EndIndex + "_" : "";
        var indexStartName = ParameterPrefix + operation.ParameterNamePrefix + indexPart + "IndexStart" + operation.CommandParameterSuffix;
        var indexEndName = ParameterPrefix + operation.ParameterNamePrefix + indexPart + "IndexEnd" + operation.CommandParameterSuffix;

        // The range is inclusive and runs from EndIndex to StartIndex: EndIndex 100 and StartIndex
        // 199 select ZZZ_INDEX 100 through 199.
        command.Parameters[indexStartName].Value = context.EndIndex;
        command.Parameters[indexEndName].Value = context.StartIndex;
    }

    /// <summary>
    /// Binding 0 to int.MaxValue makes the range cover every staged row. Like
    /// BindIndexParameters, these names are looked up with ParameterPrefix.
    /// </summary>
    public void BindIndexRangeDefaults(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        // EndIndex still shapes the names when parameters are indexed, so they match those made by
        // BuildIndexRangeSql for the same EndIndex.
        var indexPart = operation.IsParameterIndexed ? context.EndIndex + "_" : "";
        var indexStartName = ParameterPrefix + operation.ParameterNamePrefix + indexPart + "IndexStart" + operation.CommandParameterSuffix;
        var indexEndName = ParameterPrefix + operation.ParameterNamePrefix + indexPart + "IndexEnd" + operation.CommandParameterSuffix;

        command.Parameters[indexStartName].Value = 0;
        command.Parameters[indexEndName].Value = int.MaxValue;
    }

    public void BindValueParameters(BulkOperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public string GetConcurrencyCondition(BulkOperationContext context)
    {
        // An empty result leaves the cache empty, so with no concurrency columns it is rebuilt,
        // still empty, on each call.
        if (string.IsNullOrEmpty(ConcurrencyCache))
        {
            // Each concurrency column compares the destination expression to the staging source
            // name.
            ConcurrencyCache = string.Join(", ", context.Operation.Model.ConcurrencyColumns.Select(x => "DestinationTable." + x.Expression + " = StagingTable." + x.SourceName));

            if (!string.IsNullOrEmpty(ConcurrencyCache))
            {
                // The leading AND lets the condition follow an existing join directly.
                ConcurrencyCache = "AND " + ConcurrencyCache;
            }
        }

        return ConcurrencyCache;
    }

    public string GetInsertColumnNames(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(InsertColumnsCache))
        {
            // Keep-identity settings for Merge, Synchronize and Insert add the identity column to
            // the insert list.
            var columns = UseIdentityColumns(context.Operation)
                ? context.Operation.Model.InsertColumnsWithIdentity
                : context.Operation.Model.InsertColumns;

            InsertColumnsCache = string.Join(", ", columns.Select(x => x.Expression));
        }

        return InsertColumnsCache;
    }

    public string GetInsertStagingNames(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(InsertStagingCache))
        {
            var columns = UseIdentityColumns(context.Operation)
                ? context.Operation.Model.InsertColumnsWithIdentity
                : context.Operation.Model.InsertColumns;

            // A non-empty insert formula takes the place of the staging column name at the same
            // position, so the two lists stay aligned.
            InsertStagingCache = string.Join(", ", columns.Select(x =>
                x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsert) ? x.Mapping.FormulaInsert : x.SourceName));
        }

        return InsertStagingCache;
    }

    public string GetOutputDeletedColumns(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(OutputDeletedCache))
        {
            // Each column reads the destination expression under its source name alias.
            OutputDeletedCache = string.Join(", ", context.Operation.Model.OutputDeletedColumns.Select(x => "DestinationTable." + x.Expression + " AS " + x.SourceName));

            if (string.IsNullOrEmpty(OutputDeletedCache))
            {
                // "1" stands in when there are no columns, so the select list is never empty, and
                // being non-empty it stays cached.
                OutputDeletedCache = "1";
            }
        }

        return OutputDeletedCache;
    }

    public string GetOutputInsertedColumns(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(OutputInsertedCache))
        {
            // Same pattern as the deleted list, over the inserted output columns.
            OutputInsertedCache = string.Join(", ", context.Operation.Model.OutputInsertedColumns.Select(x => "DestinationTable." + x.Expression + " AS " + x.SourceName));

            if (string.IsNullOrEmpty(OutputInsertedCache))
            {
                OutputInsertedCache = "1";
            }
        }

        return OutputInsertedCache;
    }

    public string BuildTempTableDefinition(BulkOperationContext context, bool includeDeleted, bool includeInserted)
    {
        // Cached on first use, so later calls return the same text whatever includeDeleted and
        // includeInserted are.
        if (string.IsNullOrEmpty(TempTableCreateCache))
        {
            var model = context.Operation.Model;
            var sql = model.Table.UsePermanentTempTable ? CreateTempTablePkSql : CreateTempTableSql;

            var columns = new List<string>();
            // The action and staging index columns always come first, in the order the OUTPUT
            // templates list them.
            columns.Add("[$action] VARCHAR(100) NULL");
            columns.Add("ZZZ_INDEX NUMBER(38) NULL");

            if (includeDeleted && model.OutputDeletedColumns != null)
            {
                if (model.OutputDeletedColumns.Count > 0)
                {
                    // Each output column is declared as its SourceName followed by its column's
                    // ColumnName.
                    columns.AddRange(model.OutputDeletedColumns.Select(x => x.SourceName + " " + x.Column.ColumnName));
                }
                else
                {
                    // A placeholder column is used when deleted output is requested but there are
                    // no deleted columns.
                    columns.Add("ZZZ_Deleted INT NULL");
                }
            }

            if (includeInserted && model.OutputInsertedColumns != null)
            {
                if (model.OutputInsertedColumns.Count > 0)
                {
                    columns.AddRange(model.OutputInsertedColumns.Select(x => x.SourceName + " " + x.Column.ColumnName));
                }
                else
                {
                    columns.Add("ZZZ_Inserted INT NULL");
                }
            }

            TempTableCreateCache = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columns));
        }

        return TempTableCreateCache;
    }

    public string GetDropTempTableSql(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(DropTempCache))
        {
            DropTempCache = DropTempTableSql;
        }

        return DropTempCache;
    }

    public string GetSelectOutputSql(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(SelectOutputCache))
        {
            SelectOutputCache = SelectOutputTableSql;
        }

        return SelectOutputCache;
    }

    /// <summary>
    /// Each action keeps its own cached join, since keys may carry an action-specific formula.
    /// </summary>
    public string GetPrimaryKeyStagingJoin(BulkOperationContext context)
    {
        var operation = context.Operation;
        var keys = operation.Model.PrimaryKeys;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(PrimaryKeyJoinCache))
            {
                // With more than one key each comparison also matches two NULLs: keys Id and Code
                // give (DestinationTable.Id = StagingTable.Id OR (DestinationTable.Id IS NULL AND
                // StagingTable.Id IS NULL)) AND the same for Code.
                var nullSafe = keys.Count > 1;
                // Insert ignores key formulas and always compares to the staging columns.
                PrimaryKeyJoinCache = string.Join(" AND ", keys.Select(x => KeyJoin(x, null, nullSafe)));
            }

            return PrimaryKeyJoinCache;
        }

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdateKeyCache))
            {
                var nullSafe = keys.Count > 1;
                UpdateKeyCache = string.Join(" AND ", keys.Select(x => KeyJoin(x, x.Mapping?.FormulaUpdateKey, nullSafe)));
            }

            return UpdateKeyCache;
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(DeleteKeyCache))
            {
                var nullSafe = keys.Count > 1;
                DeleteKeyCache = string.Join(" AND ", keys.Select(x => KeyJoin(x, x.Mapping?.FormulaDeleteKey, nullSafe)));
            }

            return DeleteKeyCache;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergeKeyCache))
            {
                var nullSafe = keys.Count > 1;
                MergeKeyCache = string.Join(" AND ", keys.Select(x => KeyJoin(x, x.Mapping?.FormulaMergeKey, nullSafe)));
            }

            return MergeKeyCache;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(SyncKeyCache))
            {
                var nullSafe = keys.Count > 1;
                SyncKeyCache = string.Join(" AND ", keys.Select(x => KeyJoin(x, x.Mapping?.FormulaSynchronizeKey, nullSafe)));
            }

            return SyncKeyCache;
        }

        // Any action not listed above stops the build with an exception.
        throw new Exception("Unsupported Action!!!");
    }

    public string GetOutputColumnList(BulkOperationContext context)
    {
        if (context.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(OutputColumnListCache))
            {
                // Each staged column is declared by its DestinationName, or its DefaultExpression
                // when empty, followed by its ColumnName; deletes use the smaller DeleteColumns
                // set.
                OutputColumnListCache = string.Join(", ", context.Operation.Model.DeleteColumns.Select(x =>
                    (string.IsNullOrEmpty(x.DestinationName) ? x.Column.DefaultExpression : x.DestinationName) + " " + x.Column.ColumnName));
            }

            return OutputColumnListCache;
        }

        if (string.IsNullOrEmpty(KeyColumnListCache))
        {
            KeyColumnListCache = string.Join(", ", context.Operation.Model.StagingColumns.Select(x =>
                (string.IsNullOrEmpty(x.DestinationName) ? x.Column.DefaultExpression : x.DestinationName) + " " + x.Column.ColumnName));
        }

        return KeyColumnListCache;
    }

    public string GetUpdateSetFields(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(SetFieldsCache))
        {
            // Only the destination expressions, for the left side of the row-value SET.
            SetFieldsCache = string.Join(", ", context.Operation.Model.UpdateColumns.Select(x => x.Expression));
        }

        return SetFieldsCache;
    }

    public string GetUpdateSetFieldsAlt(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(SetFieldsAltCache))
        {
            // Pairs each column with its value as "expression = value".
            SetFieldsAltCache = string.Join(", ", context.Operation.Model.UpdateColumns.Select(x => x.Expression + " = " + GetSetValue(x)));
        }

        return SetFieldsAltCache;
    }

    public string GetUpdateSetValues(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(SetValuesCache))
        {
            // Values come in the same order as GetUpdateSetFields, so each lands in its matching
            // column.
            SetValuesCache = string.Join(", ", context.Operation.Model.UpdateColumns.Select(GetSetValue));
        }

        return SetValuesCache;
    }

    private static bool UseIdentityColumns(BulkOperation operation)
    {
        // Identity values are copied only when the keep-identity flag for the current action is
        // set.
        return (operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity)
               || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity)
               || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity);
    }

    private static string KeyJoin(ColumnDescriptor column, string formula, bool nullSafe)
    {
        // A formula replaces the staging side of the comparison entirely.
        if (!string.IsNullOrEmpty(formula))
        {
            return "DestinationTable." + column.Expression + " = " + formula;
        }

        if (nullSafe)
        {
            return "(DestinationTable." + column.Expression + " = StagingTable." + column.SourceName
                   + " OR (DestinationTable." + column.Expression + " IS NULL AND StagingTable." + column.SourceName + " IS NULL))";
        }

        return "DestinationTable." + column.Expression + " = StagingTable." + column.SourceName;
    }

    private static string GetSetValue(ColumnDescriptor column)
    {
        // A coalesce mapping keeps the destination value when the staged value is NULL; it is
        // checked before any update formula.
        if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.Coalesce)
        {
            return "COALESCE(StagingTable." + column.SourceName + ", DestinationTable." + column.Expression + ")";
        }

        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
        {
            return column.Mapping.FormulaUpdate;
        }

        // Without a mapping formula the staged value is used as it is.
        return "StagingTable." + column.SourceName;
    }
}
