/*
 * Builds the SQL text and bind parameters for bulk delete, insert, update and output-select
 * commands, and for the temporary tables they use. Each statement comes from a string template
 * whose @(Model.X) placeholders are replaced with text derived from the OperationContext.
 * Statement methods fill a per-builder cache once, then on every call run ResolveBindings and
 * substitute the per-call table names. ResolveBindings turns the staging table into either a union
 * of one-row SELECTs with one parameter per cell (streaming stage) or a range read from a
 * temporary table bounded by two index parameters. ApplyValues later fills those parameters by
 * rebuilding the same names, so binding and value-setting must stay in step. Fragment helpers also
 * cache in public fields that nothing here clears, so the first context seen fixes the text for
 * later calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// A class building the commands of a bulk operation
/// </summary>
internal class BulkCommandBuilder
{
    /// <summary>
    /// Turns on explicit identity insertion for the destination table; the placeholder is replaced
    /// with the table name before execution.
    /// </summary>
    internal const string IdentityInsertOnSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON";
    internal const string IdentityInsertOffSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF";
    /// <summary>
    /// XML mapping document with placeholders for the table name, entity type and column mapping
    /// elements.
    /// </summary>
    internal const string MappingXmlTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"ZZZ_Projects\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";
    /// <summary>
    /// Deletes at most BatchSize destination rows that have no matching staging row. The double
    /// FROM is the DELETE ... FROM form, where the alias after DELETE names the target of the
    /// second FROM.
    /// </summary>
    internal const string DeleteMissingBatchSql = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";
    /// <summary>
    /// Same batch delete, but returns each removed row tagged 'DELETE' with ZZZ_INDEX -1, since a
    /// deleted row has no staging position to report.
    /// </summary>
    internal const string DeleteBatchOutputSql = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_INDEX,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";
    /// <summary>
    /// Deletes destination rows that have a matching staging row. The outer table is tied to the
    /// inner alias through rowid, so each outer row is tested against its own joined copy.
    /// </summary>
    internal const string DeleteNotInStagingSql = "DELETE  FROM @(Model.DestinationTableName) \r\nWHERE EXISTS (\r\n    SELECT 1 FROM @(Model.DestinationTableName) DestinationTable\r\n    INNER JOIN (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON\r\n        @(Model.PrimaryKeyStagingJoin)\r\n        AND @(Model.DestinationTableName).rowid = DestinationTable.rowid\r\n)";
    /// <summary>
    /// Plain insert of every staging row; the column list and the staging select list must have the
    /// same length and order.
    /// </summary>
    internal const string InsertSelectSql = "INSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Multitable INSERT ALL that writes each staged row to the destination and also records its
    /// ZZZ_INDEX with the sequence's currval in the identity table. This lets generated identity
    /// values be matched back to staging positions afterwards.
    /// </summary>
    internal const string InsertAllIdentitySql = "\r\nINSERT ALL\r\n  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n  VALUES (@(Model.InsertColumnNames))\r\n  INTO \"@(Model.IdentityTableName)\" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (\"ZZZ_INDEX\", @(Model.SequenceName).currval)\r\nSELECT  \"ZZZ_INDEX\", @(Model.InsertStagingNames)\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Inserts one row of defaults per staging row and records the sequence value per ZZZ_INDEX;
    /// only the first-column placeholder is filled, so all other columns take their defaults.
    /// </summary>
    internal const string InsertDefaultIdentitySql = "\r\nINSERT ALL\r\n  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)\r\n  INTO \"@(Model.IdentityTableName)\" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (\"ZZZ_INDEX\", @(Model.SequenceName).currval)\r\nSELECT  \"ZZZ_INDEX\"\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Single-row default insert with no staging table; used when there are no insert columns and
    /// no sequence output is needed.
    /// </summary>
    internal const string InsertDefaultSql = "INSERT INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";
    internal const string InsertAllDefaultOutputSql = "\r\nINSERT ALL\r\n  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)\r\n  INTO \"@(Model.IdentityTableName)\" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (\"ZZZ_INDEX\", @(Model.SequenceName).currval)\r\nSELECT  \"ZZZ_INDEX\", @(Model.InsertStagingNames)\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Multi-column update through a correlated subquery. The WHERE EXISTS limits the update to
    /// destination rows that have a staging match, so unmatched rows are not assigned the
    /// subquery's empty result.
    /// </summary>
    internal const string UpdateJoinSql = "UPDATE  @(Model.DestinationTableName) DestinationTable\r\nSET     (@(Model.UpdateSetFields)) = (\r\n    SELECT @(Model.UpdateSetValues)\r\n    FROM  (\r\n              @(Model.StagingTable)\r\n          ) StagingTable \r\n    WHERE\r\n     @(Model.PrimaryKeyStagingJoin)\r\n)\r\nWHERE EXISTS (SELECT 1\r\n             FROM (\r\n                      @(Model.StagingTable)\r\n                  ) StagingTable\r\n             WHERE\r\n             @(Model.PrimaryKeyStagingJoin))\r\n";
    internal const string InsertNotExistsSql = "\r\n        INSERT INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n        SELECT  @(Model.InsertStagingNames)\r\n        FROM    (@(Model.StagingTable)) StagingTable\r\n        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable \r\n        WHERE @(Model.PrimaryKeyStagingJoin))\r\n        ";
    internal const string InsertAllNotExistsSql = "\r\n        INSERT ALL\r\n          INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n          VALUES (@(Model.InsertColumnNames))\r\n          INTO \"@(Model.IdentityTableName)\" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (\"ZZZ_INDEX\", @(Model.SequenceName).currval)\r\n        SELECT  \"ZZZ_INDEX\", @(Model.InsertStagingNames)\r\n        FROM    (@(Model.StagingTable)) StagingTable\r\n        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable \r\n        WHERE @(Model.PrimaryKeyStagingJoin))\r\n        ";
    /// <summary>
    /// Same text as UpdateJoinSql, kept as a separate constant and cached separately by
    /// SetUpdateOutputText.
    /// </summary>
    internal const string UpdateJoinCopySql = "UPDATE  @(Model.DestinationTableName) DestinationTable\r\nSET     (@(Model.UpdateSetFields)) = (\r\n    SELECT @(Model.UpdateSetValues)\r\n    FROM  (\r\n              @(Model.StagingTable)\r\n          ) StagingTable \r\n    WHERE\r\n     @(Model.PrimaryKeyStagingJoin)\r\n)\r\nWHERE EXISTS (SELECT 1\r\n             FROM (\r\n                      @(Model.StagingTable)\r\n                  ) StagingTable\r\n             WHERE\r\n             @(Model.PrimaryKeyStagingJoin))\r\n";
    /// <summary>
    /// MERGE that updates matched rows and inserts unmatched ones. RowNumberCondition becomes "AND
    /// ZZZ_Row_Number = 1 " when row numbering applies, so only the latest staged row per key
    /// updates.
    /// </summary>
    internal const string MergeSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";
    /// <summary>
    /// Output variant of MergeSql that returns the merge action, the staging index and the old and
    /// new column values for each affected row.
    /// </summary>
    internal const string MergeOutputSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_INDEX,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";
    internal const string MergeInsertOnlySql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";
    internal const string MergeInsertOnlyOutputSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";
    /// <summary>
    /// Returns inserted rows by joining the identity table's sequence numbers to the identity
    /// column, and updated rows by joining the staging table on the keys. UNION drops rows
    /// duplicated across both halves.
    /// </summary>
    internal const string SelectOutputUnionSql = "SELECT \"ZZZ_INDEX\", 'INSERT' AS \"ZZZ_Action\", @(Model.OutputInserted)\r\nFROM @(Model.IdentityTableName) IdentityTable\r\nINNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.\"SEQUENCE_NUMBER\" = DestinationTable.@(Model.IdentityName)\r\nUNION SELECT \"ZZZ_INDEX\", 'UPDATE' AS \"ZZZ_action\", @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) DestinationTable\r\nINNER JOIN  (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)\r\n";
    /// <summary>
    /// A global temporary table with ON COMMIT PRESERVE ROWS keeps its rows across commits for the
    /// whole session, so identity pairs survive between separate commands.
    /// </summary>
    internal const string CreateIdentityTableSql = "CREATE GLOBAL TEMPORARY TABLE @(Model.IdentityTableName) (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS";
    internal const string TruncateIdentityTableSql = "TRUNCATE TABLE @(Model.IdentityTableName)";
    /// <summary>
    /// PL/SQL block that truncates before dropping, so the session holds no rows in the temporary
    /// table when the DROP runs.
    /// </summary>
    internal const string DropIdentityBlockSql = "\r\nBEGIN\r\n    EXECUTE IMMEDIATE 'TRUNCATE TABLE @(Model.IdentityTableName)';\r\n    EXECUTE IMMEDIATE 'DROP TABLE @(Model.IdentityTableName)';\r\nEND;";
    /// <summary>
    /// Maps each recorded sequence number back to its destination row and tags it with the staging
    /// ZZZ_INDEX it came from.
    /// </summary>
    internal const string SelectInsertedIdentitySql = "SELECT 'INSERT' AS \"ZZZ_Action\", \"ZZZ_INDEX\",  @(Model.OutputInserted)\r\nFROM @(Model.IdentityTableName) IdentityTable\r\nINNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.\"SEQUENCE_NUMBER\" = DestinationTable.@(Model.IdentityName)";
    internal const string CreateOutputTableSql = "CREATE GLOBAL TEMPORARY TABLE @(Model.OutputTableName) (RID NUMBER, IDX NUMBER) ON COMMIT PRESERVE ROWS";
    internal const string DropOutputTableSql = "DROP TABLE @(Model.OutputTableName)";
    /// <summary>
    /// Declares a table variable named by prefixing "@" to the temporary name, then uses SELECT
    /// INTO to create a real table with the same column layout.
    /// </summary>
    internal const string DeclareTempVariableSql = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName)";
    internal const string CreateTempTableSql = "CREATE GLOBAL TEMPORARY TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )  ON COMMIT PRESERVE ROWS";
    internal const string TruncateTempTableSql = "TRUNCATE TABLE @(Model.TemporaryTableName)";
    /// <summary>
    /// Keyed variant that gives the temporary table a clustered primary key on ZZZ_INDEX; the PK
    /// name uses the dot-stripped table name.
    /// </summary>
    internal const string CreateTempTableWithKeySql = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( ZZZ_INDEX ASC) )";
    internal const string SelectOutputRowsSql = "SELECT * FROM @(Model.OutputTableName)";
    internal const string DropTempTableStatementSql = "DROP TABLE @(Model.TemporaryTableName)";
    /// <summary>
    /// Reads one batch from the temporary table, with both bounds inclusive, ordered by staging
    /// position. With IndexStart 0 and IndexEnd 99 it reads positions 0 to 99, that is 100 rows.
    /// </summary>
    internal const string SelectTempRangeSql = "SELECT @(Model.TemporaryColumnAlias) FROM @(Model.TemporaryTableName)\r\nWHERE \"ZZZ_INDEX\" >= @(Model.IndexStart) AND \"ZZZ_INDEX\" <= @(Model.IndexEnd) ORDER BY \"ZZZ_INDEX\"";
    /// <summary>
    /// Numbers staged rows per primary key, newest ZZZ_Index first, so ZZZ_Row_Number = 1 marks the
    /// last row staged for each key.
    /// </summary>
    internal const string RowNumberStagingSql = "SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable\r\n";
    /// <summary>
    /// Action is filled with a literal such as DELETE or UPDATE and becomes the row label in the
    /// result.
    /// </summary>
    internal const string SelectDeletedOutputSql = "\r\nSELECT \"ZZZ_INDEX\", '@(Model.Action)' AS \"ZZZ_action\", @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) DestinationTable\r\nINNER JOIN  (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)\r\n";
    internal const string SelectInsertedOutputSql = "\r\nSELECT \"ZZZ_INDEX\", '@(Model.Action)' AS \"ZZZ_action\", @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) DestinationTable\r\nINNER JOIN  (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)\r\n";
    /// <summary>
    /// PL/SQL block that creates a fixed-name global temporary table only when the tab view does
    /// not already list it, so running it repeatedly does not fail on an existing table.
    /// </summary>
    internal const string EnsureSequenceIndexSql = "\r\ndeclare n number(10);\r\n\r\nbegin\r\n   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';\r\n\r\n   if (n = 0) then \r\n      execute immediate \r\n      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';\r\n   end if;\r\nend;\r\n";

    /// <summary>
    /// Applies a provider-specific type to a newly created parameter; it receives either the
    /// column's DbType or ParameterTypeCode.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter;
    /// <summary>
    /// Statement caches below hold templates in which only per-call names and staging bindings
    /// remain to be filled. A cache is refilled only while it is null or empty.
    /// </summary>
    public string DeleteSqlCache;
    public string InsertSqlCache;
    public string UpdateSqlCache;
    public string UpdateOutputSqlCache;
    public string InsertColumnCache;
    public string InsertStagingCache;
    public string DeletedOutputCache;
    public string InsertedOutputCache;
    public string TempTableDefCache;
    public string DropTempSqlCache;
    public string SelectOutputCache;
    /// <summary>
    /// Join caches are kept per action type, so each of Insert, Update, Delete, Merge and
    /// Synchronize keeps its own key-formula choice.
    /// </summary>
    public string JoinCache;
    public string DeleteJoinCache;
    public string MergeJoinCache;
    public string UpdateJoinCache;
    public string SyncJoinCache;
    public string DeletedColumnDefCache;
    public string InsertedColumnDefCache;
    public string UpdateSetFieldCache;
    public string SetValueCache;
    public string UpdateValueCache;
    public string ConcurrencyCache;
    /// <summary>
    /// Prefix written in front of every parameter name created or looked up by this builder; the
    /// SQL placeholders themselves are written with a literal ":".
    /// </summary>
    public string ParameterPrefix = ":";
    /// <summary>
    /// Passed to ParameterValueSetter in place of the column's DbType when that DbType's text is
    /// "Int".
    /// </summary>
    public int ParameterTypeCode = 112;

    public BulkCommandBuilder()
    {
        // The default setter targets the Oracle data provider; callers can replace the delegate
        // through the public field.
        ParameterValueSetter = ProviderParameterSetters.SetOracleDataAccessDbType;
    }

    /// <summary>
    /// Bulk Delete
    /// Parameters: None
    /// </summary>
    public void SetDeleteCommandText(OperationContext context, DbCommand command)
    {
        // Builds the template only once; later calls go straight to binding and name substitution.
        if (string.IsNullOrEmpty(DeleteSqlCache))
        {
            BulkOperation bulkOperation = context.BulkOperation;
            // Output is collected either on explicit request or when the operation context asks
            // for it.
            bool returnOutput = bulkOperation.ForceSelectOutput || bulkOperation.context.RequiresOutput;
            string cmdText = DeleteNotInStagingSql;
            // The row-number filter text matches what the MERGE templates expect, including the
            // trailing space before THEN.
            cmdText = cmdText.Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context)).Replace("@(Model.ConcurrencyCondition)", ConcurrencyCondition(context))
                .Replace("@(Model.RowNumberCondition)", bulkOperation.ApplyRowNumber ? "AND ZZZ_Row_Number = 1 " : "");

            // The deleted-column list is filled in before wrapping so the output table definition
            // and the statement agree on columns.
            if (returnOutput)
            {
                cmdText = cmdText.Replace("@(Model.OutputDeleted)", OutputDeletedColumns(context));
                cmdText = WrapWithOutputTable(context, cmdText, true, false);
            }

            // The cached text still holds the table-name and staging placeholders, so the same
            // cache serves batches with different ranges and names.
            DeleteSqlCache = cmdText;
        }

        // Bindings run on every call and add parameters each time. The output table is the
        // temporary name plus "z"; for "S.TMP1" that gives "S.TMP1z", and the PK name "STMP1z".
        command.CommandText = ResolveBindings(context, command, DeleteSqlCache, true)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Bulk Delete Output
    /// Parameters: None
    /// </summary>
    public void SetDeleteOutputText(OperationContext context, DbCommand command)
    {
        // Selects the destination rows joined to the staging batch, labeled DELETE, so they must
        // be read before the delete removes them.
        command.CommandText = SelectDeletedOutputSql
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.OutputDeleted)", OutputDeletedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context))
            .Replace("@(Model.Action)", "DELETE");
        // Adds no parameters, so the command must already hold parameters with the same generated
        // names before ApplyValues looks them up.
        command.CommandText = ResolveBindings(context, command, command.CommandText, false);
    }

    /// <summary>
    /// Drop Temporary Table
    /// Parameters: Name
    /// </summary>
    public void SetDropTempTableText(OperationContext context, DbCommand command, string name)
    {
        // The name is inserted verbatim, so it must already be a valid, qualified table name.
        string cmdText = DropTempTableStatementSql
            .Replace("@(Model.TemporaryTableName)", name);

        command.CommandText = cmdText;
    }

    /// <summary>
    /// Truncate Temporary Table
    /// Parameters: Name
    /// </summary>
    public void SetTruncateTempTableText(OperationContext context, DbCommand command, string name)
    {
        string cmdText = TruncateTempTableSql
            .Replace("@(Model.TemporaryTableName)", name);

        command.CommandText = cmdText;
    }

    /// <summary>
    /// Bulk Insert
    /// Parameters: None
    /// </summary>
    public void SetInsertCommandText(OperationContext context, DbCommand command)
    {
        // Cached per builder, so the first call's choices about output, sequence and columns fix
        // the insert text for every later batch.
        if (string.IsNullOrEmpty(InsertSqlCache))
        {
            BulkOperation bulkOperation = context.BulkOperation;
            // Here output depends on OutputMappings, not on the RequiresOutput flag used by
            // delete.
            bool returnOutput = context.BulkOperation.ForceSelectOutput || context.BulkOperation.context.OutputMappings.Count > 0;
            // Sequence capture is only chosen when output is needed, so returnSequence true always
            // implies returnOutput true.
            bool returnSequence = !string.IsNullOrEmpty(context.BulkOperation.context.DestinationTable.SequenceName) && returnOutput;
            string cmdText;

            // With no insert columns, each staged row still produces one row, built entirely from
            // defaults.
            if (bulkOperation.context.InsertColumns.Count > 0)
            {
                cmdText = returnSequence ? InsertAllIdentitySql : InsertSelectSql;
            }
            else
            {
                cmdText = returnSequence ? InsertDefaultIdentitySql : InsertDefaultSql;

                // A default insert must name at least one column; the identity column is preferred
                // because its default is generated.
                Column column = context.BulkOperation.context.DestinationTable.IdentityColumn;

                if (column == null)
                {
                    // Falls back to the first table column, which requires the destination table
                    // to have at least one column.
                    column = context.BulkOperation.context.DestinationTable.Columns[0];
                }

                cmdText = cmdText.Replace("@(Model.FirstColumn)", column.EscapedName);
            }

            // When InsertIfNotExists is off, the join is the always-false "1 = 2", so a NOT EXISTS
            // filter using it excludes no staging row.
            cmdText = cmdText.Replace("@(Model.InsertColumnNames)", InsertColumnNames(context))
                .Replace("@(Model.PrimaryKeyStagingJoin)", bulkOperation.InsertIfNotExists ? PrimaryKeyJoin(context) : "1 = 2")
                .Replace("@(Model.InsertStagingNames)", InsertStagingNames(context));

            if (returnOutput)
            {
                // SequenceName is only filled here, but since returnSequence implies returnOutput,
                // every INSERT ALL template chosen above receives it.
                cmdText = cmdText.Replace("@(Model.OutputInserted)", OutputInsertedColumns(context)).Replace("@(Model.SequenceName)", bulkOperation.context.DestinationTable.SequenceName);
                // Only the inserted-column side of the output table is defined for inserts.
                cmdText = WrapWithOutputTable(context, cmdText, false, true);
            }

            InsertSqlCache = cmdText;
        }

        // The identity table name is per context, so it is substituted after the cache along with
        // the other names.
        command.CommandText = ResolveBindings(context, command, InsertSqlCache, true)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Create Identity Table
    /// Parameters: None
    /// </summary>
    public void SetCreateIdentityTableText(OperationContext context, DbCommand command)
    {
        string cmdText = CreateIdentityTableSql
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName);

        command.CommandText = cmdText;
    }

    /// <summary>
    /// Select Inserted Identity
    /// Parameters: None
    /// </summary>
    public void SetSelectInsertedIdentityText(OperationContext context, DbCommand command)
    {
        // Dereferences IdentityColumn, so the destination table must have an identity column or
        // this throws NullReferenceException.
        string cmdText = SelectInsertedIdentitySql
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName)
            .Replace("@(Model.OutputInserted)", OutputInsertedColumns(context))
            .Replace("@(Model.IdentityName)", context.BulkOperation.context.DestinationTable.IdentityColumn.EscapedName);

        command.CommandText = cmdText;
    }

    /// <summary>
    /// Truncate Identity Table
    /// Parameters: None
    /// </summary>
    public void SetTruncateIdentityText(OperationContext context, DbCommand command)
    {
        string cmdText = TruncateIdentityTableSql
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName);

        command.CommandText = cmdText;
    }

    /// <summary>
    /// Drop Identity Table
    /// Parameters: None
    /// </summary>
    public void SetDropIdentityBlockText(OperationContext context, DbCommand command)
    {
        string cmdText = DropIdentityBlockSql
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName);

        command.CommandText = cmdText;
    }

    /// <summary>
    /// Bulk Update
    /// Parameters: None
    /// </summary>
    public void SetUpdateCommandText(OperationContext context, DbCommand command)
    {
        // Choosing UpdateJoinSql depends on InsertColumns being non-empty; otherwise a
        // default-value insert template is used instead.
        if (string.IsNullOrEmpty(UpdateSqlCache))
        {
            BulkOperation bulkOperation = context.BulkOperation;
            bool returnOutput = context.BulkOperation.ForceSelectOutput || context.BulkOperation.context.OutputMappings.Count > 0;
            bool returnSequence = !string.IsNullOrEmpty(context.BulkOperation.context.DestinationTable.SequenceName) && returnOutput;
            string cmdText;

            if (bulkOperation.context.InsertColumns.Count > 0)
            {
                cmdText = UpdateJoinSql;
            }
            else
            {
                cmdText = returnSequence ? InsertDefaultIdentitySql : InsertDefaultSql;
                // Same column choice as in SetInsertCommandText: the identity column if there is
                // one, otherwise the first column.
                Column column = context.BulkOperation.context.DestinationTable.IdentityColumn ?? context.BulkOperation.context.DestinationTable.Columns[0];
                cmdText = cmdText.Replace("@(Model.FirstColumn)", column.EscapedName)
                    .Replace("@(Model.SequenceName)", context.BulkOperation.context.DestinationTable.SequenceName);
            }

            // UpdateSetFieldList and UpdateSetValueList must list UpdateColumns in the same order,
            // because the SET assigns the tuple position by position.
            cmdText = cmdText.Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context))
                .Replace("@(Model.UpdateSetFields)", UpdateSetFieldList(context))
                .Replace("@(Model.UpdateSetValues)", UpdateSetValueList(context));
            UpdateSqlCache = cmdText;
        }

        // Staging bindings are resolved into both staging references of the update template, which
        // share the same parameter names.
        command.CommandText = ResolveBindings(context, command, UpdateSqlCache, true)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName);
    }

    /// <summary>
    /// Bulk Insert Not Exists
    /// Parameters: None
    /// </summary>
    public void SetInsertNotExistsText(OperationContext context, DbCommand command)
    {
        // Not cached: the template is rebuilt on every call, although each fragment it uses comes
        // from the helper caches.
        string cmdText = InsertNotExistsSql
            .Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context))
            .Replace("@(Model.InsertColumnNames)", InsertColumnNames(context))
            .Replace("@(Model.InsertStagingNames)", InsertStagingNames(context));
        // Adds no parameters, so the command must already carry parameters matching the generated
        // names.
        command.CommandText = ResolveBindings(context, command, cmdText, false).Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName);
    }

    /// <summary>
    /// Bulk Insert Not Exists Identity
    /// Parameters: None
    /// </summary>
    public void SetInsertAllNotExistsText(OperationContext context, DbCommand command)
    {
        // Combines the not-exists filter with identity capture, so only rows actually inserted get
        // a sequence entry in the identity table.
        string cmdText = InsertAllNotExistsSql
            .Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context))
            .Replace("@(Model.InsertColumnNames)", InsertColumnNames(context))
            .Replace("@(Model.InsertStagingNames)", InsertStagingNames(context))
            .Replace("@(Model.SequenceName)", context.BulkOperation.context.DestinationTable.SequenceName);
        command.CommandText = ResolveBindings(context, command, cmdText, false)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName);
    }

    /// <summary>
    /// Select Inserted and Updated Output
    /// Parameters: None
    /// </summary>
    public void SetSelectOutputUnionText(OperationContext context, DbCommand command)
    {
        // Requires a non-null IdentityColumn, as in SetSelectInsertedIdentityText, because the
        // inserted half joins on it.
        command.CommandText = SelectOutputUnionSql
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.OutputInserted)", OutputInsertedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context))
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName)
            .Replace("@(Model.IdentityName)", context.BulkOperation.context.DestinationTable.IdentityColumn.EscapedName);
        // Adds no parameters; the staging union reuses parameter names that must already exist on
        // the command.
        command.CommandText = ResolveBindings(context, command, command.CommandText, false);
    }

    /// <summary>
    /// Wraps a statement with the creation, selection and drop of the output table
    /// </summary>
    public string WrapWithOutputTable(OperationContext context, string sqlTemplate, bool addOutputDeleted, bool addOutputInserted)
    {
        // Wraps the statement only when ForceTriggerResolution is set and the action is Insert,
        // Merge, Update or Delete; otherwise it just clears the output-table placeholder.
        BulkOperation bulkOperation = context.BulkOperation;

        if (bulkOperation.ForceTriggerResolution)
        {
            if (bulkOperation.ActionType == BulkOperationActionType.Insert || bulkOperation.ActionType == BulkOperationActionType.Merge || bulkOperation.ActionType == BulkOperationActionType.Update || bulkOperation.ActionType == BulkOperationActionType.Delete)
            {
                // The definition is written for the temporary-table placeholders, so they are
                // renamed to the output-table ones, which the caller fills later with the
                // "z"-suffixed name.
                string createText = TempTableColumnDefs(context, addOutputDeleted, addOutputInserted)
                    .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                    .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");
                string selectText = SelectOutputTableSql(context);
                string dropText = DropTempTableSql(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");

                // The order create, statement, select, drop ensures the table exists before rows
                // are written into it and is dropped only after they are read.
                sqlTemplate = createText + Environment.NewLine + sqlTemplate + Environment.NewLine + selectText + Environment.NewLine + dropText;
                // Statements with an @(Model.OutputTable) placeholder have their output redirected
                // into the output table.
                sqlTemplate = sqlTemplate.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");

                return sqlTemplate;
            }
        }

        // Without wrapping, the placeholder becomes empty so no INTO clause is written.
        sqlTemplate = sqlTemplate.Replace("@(Model.OutputTable)", "");

        return sqlTemplate;
    }

    /// <summary>
    /// Replaces the staging table by its bound values
    /// </summary>
    public string ResolveBindings(OperationContext context, DbCommand command, string sqlTemplate, bool addParameters = true)
    {
        // The streaming stage binds every row value as a parameter; any other stage reads a range
        // from the already-filled temporary table.
        sqlTemplate = context.Stage == StageKind.Streaming ? BuildListBindings(context, command, sqlTemplate, addParameters) : BuildRangeBindings(context, command, sqlTemplate, addParameters);

        return sqlTemplate;
    }

    /// <summary>
    /// Staging table built from one parameter per value
    /// </summary>
    public string BuildListBindings(OperationContext context, DbCommand command, string sqlTemplate, bool addParameters)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        // Delete binds only the delete column set; BindRowValues must choose the same list so
        // names and columns match.
        List<ColumnMapping2> columns = context.BulkOperation.ActionType == BulkOperationActionType.Delete ? bulkOperation.context.DeleteTemporaryColumns : bulkOperation.context.TemporaryColumns;
        List<string> list = new List<string>();

        // Both bounds are inclusive: StartIndex 0 and EndIndex 2 give three one-row SELECTs.
        for (int index = context.StartIndex; index <= context.EndIndex; index++)
        {
            List<string> listSelect = new List<string>();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnMapping2 column = columns[columnIndex];
                // Without UseAbsoluteParameterIndex, the row part of a name is relative to StartIndex, so every
                // batch produces the same names (0_, 1_, ...) and the same command can be
                // re-bound. With UseAbsoluteParameterIndex, the absolute index keeps names unique when several
                // batches share one command. Example: StartIndex 100, row 102, column 3 gives "z_"
                // + prefix + "2_3" + suffix when not multiple, and "z_" + prefix + "102_3" +
                // suffix when multiple.
                string rowText = !context.BulkOperation.UseAbsoluteParameterIndex ? (index - context.StartIndex).ToString() + "_" : index.ToString() + "_";
                // With prefix "p", an empty suffix, relative row 2 and column 3, the name is
                // "z_p2_3".
                string parameterName = "z_" + context.BulkOperation.CommandParameterPrefix + rowText + columnIndex + context.BulkOperation.CommandParameterSuffix;

                // The staging index column is aliased in double quotes so it matches the quoted
                // "ZZZ_INDEX" references in the templates.
                if (column.StagingName == "ZZZ_INDEX")
                    listSelect.Add(":" + parameterName + " AS " + "\"" + column.StagingName + "\"");
                else
                    listSelect.Add(":" + parameterName + " AS " + column.StagingName);

                DbParameter parameter = command.CreateParameter();
                // The parameter's own name carries ParameterPrefix, while the SQL text uses ":"
                // directly; with the default prefix both read ":z_...".
                parameter.ParameterName = ParameterPrefix + parameterName;

                // Compares the type's text rather than its value and, for "Int", hands the setter
                // the numeric ParameterTypeCode instead.
                if (column.DestinationColumn.DbType.ToString() == "Int")
                    ParameterValueSetter(parameter, ParameterTypeCode);
                else
                    ParameterValueSetter(parameter, column.DestinationColumn.DbType);

                // Size comes from the destination column, so string and binary values are bound
                // with the column's declared length.
                parameter.Size = column.DestinationColumn.Size;

                // With addParameters false the parameter objects are built but dropped, so only
                // the SQL text is produced.
                if (addParameters)
                    command.Parameters.Add(parameter);
            }

            // FROM DUAL yields exactly one row per SELECT, giving one staging row per record.
            string cmdSelectColumn = "SELECT " + string.Join(", ", listSelect) + " FROM DUAL";
            list.Add(cmdSelectColumn);
        }

        // UNION ALL keeps every row, including exact duplicates, so each staging position appears
        // once.
        string finalSelect = string.Join(Environment.NewLine + "UNION ALL ", list);

        // Row numbering is skipped for inserts, where every staged row is inserted rather than
        // deduplicated per key.
        if (context.BulkOperation.ApplyRowNumber && context.BulkOperation.ActionType != BulkOperationActionType.Insert)
        {
            finalSelect = RowNumberStagingSql
                .Replace("@(Model.StagingTableTemplate)", finalSelect)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", context.BulkOperation.context.PrimaryKeyColumns.Select(x => x.StagingName)));
        }

        // Replace substitutes every occurrence, so templates that mention the staging table twice
        // get the whole union twice, using the same parameter names.
        sqlTemplate = sqlTemplate.Replace("@(Model.StagingTable)", finalSelect);

        return sqlTemplate;
    }

    /// <summary>
    /// Staging table read from a temporary table range
    /// </summary>
    public string BuildRangeBindings(OperationContext context, DbCommand command, string sqlTemplate, bool addParameters)
    {
        // With prefix "p", an empty suffix and absolute indexing at StartIndex 500, the names are
        // "p500_IndexStart" and "p500_IndexEnd"; otherwise "pIndexStart" and "pIndexEnd".
        string indexStartName = context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex.ToString() + "_" : "") + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string indexEndName = context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex.ToString() + "_" : "") + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;
        string commandText = SelectTempRangeSql;

        // The range select is wrapped in the row-number query before it is placed into the
        // statement, so ZZZ_Row_Number is available to the outer filter.
        if (context.BulkOperation.ApplyRowNumber && context.BulkOperation.ActionType != BulkOperationActionType.Insert)
        {
            commandText = RowNumberStagingSql
                .Replace("@(Model.StagingTableTemplate)", commandText)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", context.BulkOperation.context.PrimaryKeyColumns.Select(x => x.StagingName)));
        }

        // Columns are aliased from their temporary-table names to staging names, using the same
        // name choice as TempColumnCreate, so the read matches the table's definition.
        string cmdOutputCommand = context.BulkOperation.ActionType != BulkOperationActionType.Delete
            ? string.Join(", ", context.BulkOperation.context.TemporaryColumns.Select(x => (string.IsNullOrEmpty(x.OutputName) ? x.DestinationColumn.EscapedName : x.OutputName) + " " + x.StagingName))
            : string.Join(", ", context.BulkOperation.context.DeleteTemporaryColumns.Select(x => (string.IsNullOrEmpty(x.OutputName) ? x.DestinationColumn.EscapedName : x.OutputName) + " " + x.StagingName));

        // The staging table is inserted first, so the following replacements also fill the
        // placeholders that came in with the range select.
        sqlTemplate = sqlTemplate.Replace("@(Model.StagingTable)", commandText)
            .Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
            .Replace("@(Model.TemporaryColumnAlias)", cmdOutputCommand)
            .Replace("@(Model.IndexStart)", ":" + indexStartName)
            .Replace("@(Model.IndexEnd)", ":" + indexEndName);

        // Both bounds are Int32 parameters; their values are set later by BindRangeValues.
        if (addParameters)
        {
            DbParameter indexStartParameter = command.CreateParameter();
            indexStartParameter.ParameterName = ParameterPrefix + indexStartName;
            indexStartParameter.DbType = DbType.Int32;
            command.Parameters.Add(indexStartParameter);

            DbParameter indexEndParameter = command.CreateParameter();
            indexEndParameter.ParameterName = ParameterPrefix + indexEndName;
            indexEndParameter.DbType = DbType.Int32;
            command.Parameters.Add(indexEndParameter);
        }

        return sqlTemplate;
    }

    /// <summary>
    /// Bulk Delete by batch
    /// Parameters: None
    /// </summary>
    public void SetBatchDeleteText(OperationContext context, DbCommand command)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        // Only ForceSelectOutput switches to the output variant here; output mappings alone do
        // not.
        bool returnOutput = bulkOperation.ForceSelectOutput;
        string cmdText = returnOutput ? DeleteBatchOutputSql : DeleteMissingBatchSql;

        cmdText = cmdText.Replace("@(Model.DestinationTableName)", bulkOperation.context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context))
            .Replace("@(Model.BatchSize)", bulkOperation.context.BatchSize.ToString());
        // Bindings are resolved before the output columns are filled, and this always adds
        // parameters to the command.
        cmdText = ResolveBindings(context, command, cmdText, true);

        if (returnOutput)
        {
            cmdText = cmdText.Replace("@(Model.OutputDeleted)", OutputDeletedColumns(context));
            cmdText = WrapWithOutputTable(context, cmdText, true, false);
        }

        // Appends instead of assigning, so the caller can accumulate several statements in one
        // command; the text must be cleared before reusing the command.
        command.CommandText += cmdText;
    }

    /// <summary>
    /// Create Temporary Table
    /// Parameters: None
    /// </summary>
    public void SetCreateTempTableText(OperationContext context, DbCommand command)
    {
        // Keyed table for SQL Azure, table variable plus SELECT INTO for SQL Server, and a global
        // temporary table otherwise.
        string cmdText = context.BulkOperation.context.DestinationTable.IsSqlAzure ? CreateTempTableWithKeySql : context.BulkOperation.context.DestinationTable.IsSqlServer ? DeclareTempVariableSql : CreateTempTableSql;

        cmdText = cmdText.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
            .Replace("@(Model.TemporaryTableNamePK)", context.TemporaryTableName.Replace(".", ""))
            .Replace("@(Model.TemporaryTableColumnCreate)", TempColumnCreate(context));

        // Appended, so it can precede other statements built into the same command.
        command.CommandText += cmdText;
    }

    /// <summary>
    /// Drop Temporary Table
    /// Parameters: None
    /// </summary>
    public void AppendDropTempTableText(OperationContext context, DbCommand command)
    {
        string cmdText = DropTempTableStatementSql
            .Replace("@(Model.TemporaryTableName)", context.TemporaryTableName);

        command.CommandText += cmdText;
    }

    /// <summary>
    /// Truncate Temporary Table
    /// Parameters: None
    /// </summary>
    public void SetTruncateTempText(OperationContext context, DbCommand command)
    {
        string cmdText = TruncateTempTableSql
            .Replace("@(Model.TemporaryTableName)", context.TemporaryTableName);

        command.CommandText = cmdText;
    }

    /// <summary>
    /// Bulk Update with output
    /// Parameters: None
    /// </summary>
    public void SetUpdateOutputText(OperationContext context, DbCommand command)
    {
        // Cached separately from UpdateSqlCache, so the plain and output update texts can coexist
        // on one builder.
        if (string.IsNullOrEmpty(UpdateOutputSqlCache))
        {
            BulkOperation bulkOperation = context.BulkOperation;
            // Same output rule as insert: forced, or at least one output mapping.
            bool returnOutput = bulkOperation.ForceSelectOutput || bulkOperation.context.OutputMappings.Count > 0;
            string cmdText = UpdateJoinCopySql;
            cmdText = cmdText.Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context)).Replace("@(Model.ConcurrencyCondition)", ConcurrencyCondition(context))
                .Replace("@(Model.UpdateSetFields)", UpdateSetFieldList(context)).Replace("@(Model.UpdateSetValues)", UpdateSetValueList(context))
                .Replace("@(Model.RowNumberCondition)", bulkOperation.ApplyRowNumber ? "AND ZZZ_Row_Number = 1 " : "");

            if (returnOutput)
            {
                cmdText = cmdText.Replace("@(Model.OutputDeleted)", OutputDeletedColumns(context)).Replace("@(Model.OutputInserted)", OutputInsertedColumns(context));
                cmdText = WrapWithOutputTable(context, cmdText, true, true);
            }

            UpdateOutputSqlCache = cmdText;
        }

        // Same per-call substitution as delete, including the "z"-suffixed output table name.
        command.CommandText = ResolveBindings(context, command, UpdateOutputSqlCache, true)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Select Updated Inserted
    /// Parameters: None
    /// </summary>
    public void SetSelectUpdatedInsertedText(OperationContext context, DbCommand command)
    {
        // Reads current destination values for rows matched in the staging batch and labels them
        // UPDATE.
        command.CommandText = SelectInsertedOutputSql
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.OutputInserted)", OutputInsertedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context))
            .Replace("@(Model.Action)", "UPDATE");
        command.CommandText = ResolveBindings(context, command, command.CommandText, false);
    }

    /// <summary>
    /// Select Updated Deleted
    /// Parameters: None
    /// </summary>
    public void SetSelectUpdatedDeletedText(OperationContext context, DbCommand command)
    {
        // Uses the deleted-column list for the select list while labeling rows UPDATE.
        command.CommandText = SelectDeletedOutputSql
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.OutputDeleted)", OutputDeletedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context))
            .Replace("@(Model.Action)", "UPDATE");
        command.CommandText = ResolveBindings(context, command, command.CommandText, false);
    }

    /// <summary>
    /// Delete, insert, update and merge all fill their parameters the same way, through
    /// ApplyValues.
    /// </summary>
    public void ApplyDelete(OperationContext context, DbCommand command)
    {
        ApplyValues(context, command);
    }

    public void ApplyInsert(OperationContext context, DbCommand command)
    {
        ApplyValues(context, command);
    }

    public void ApplyUpdate(OperationContext context, DbCommand command)
    {
        ApplyValues(context, command);
    }

    /// <summary>
    /// Sets the parameter values of the current batch
    /// </summary>
    public void ApplyValues(OperationContext context, DbCommand command)
    {
        // Must match the stage used in ResolveBindings, since each branch looks up parameters
        // named by that binding scheme.
        if (context.Stage == StageKind.Streaming)
        {
            BindRowValues(context, command);
            return;
        }

        BindRangeValues(context, command);
    }

    /// <summary>
    /// Sets one parameter value per row and column
    /// </summary>
    public void BindRowValues(OperationContext context, DbCommand command)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        // Same column choice as BuildListBindings, so column positions and parameter names line
        // up.
        List<ColumnMapping2> columns = context.BulkOperation.ActionType == BulkOperationActionType.Delete ? bulkOperation.context.DeleteTemporaryColumns : bulkOperation.context.TemporaryColumns;

        // When a dictionary is supplied, values are read from the records only once, on the first
        // call while it is empty, and reused afterwards.
        if (context.ParameterValues != null)
        {
            Dictionary<string, object> values = (Dictionary<string, object>)context.ParameterValues;

            if (values.Count == 0)
            {
                for (int index = context.StartIndex; index <= context.EndIndex; index++)
                {
                    // Advances the record source one step per row and ignores the result, so the
                    // source must sit just before this batch's first record.
                    context.BatchRecords.MoveNext();

                    for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                    {
                        ColumnMapping2 column = columns[columnIndex];
                        string rowText = !context.BulkOperation.UseAbsoluteParameterIndex ? (index - context.StartIndex).ToString() + "_" : index.ToString() + "_";
                        // The same name as BuildListBindings builds, here including
                        // ParameterPrefix since it is used to look up the parameter.
                        string parameterName = ParameterPrefix + "z_" + context.BulkOperation.CommandParameterPrefix + rowText + columnIndex + context.BulkOperation.CommandParameterSuffix;
                        object value = context.BatchRecords.GetValue(column.Accessor);

                        // Null values become DBNull.Value so they bind as SQL NULL; a repeated
                        // name would make Dictionary.Add throw ArgumentException.
                        values.Add(parameterName, value ?? DBNull.Value);
                    }
                }
            }

            // Later calls take this path directly and do not advance BatchRecords.
            foreach (KeyValuePair<string, object> pair in values)
            {
                command.Parameters[pair.Key].Value = pair.Value;
            }

            return;
        }

        // Without a dictionary, every call reads the records again and sets each value directly.
        for (int index = context.StartIndex; index <= context.EndIndex; index++)
        {
            context.BatchRecords.MoveNext();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnMapping2 column = columns[columnIndex];
                string rowText = !context.BulkOperation.UseAbsoluteParameterIndex ? (index - context.StartIndex).ToString() + "_" : index.ToString() + "_";
                string parameterName = ParameterPrefix + "z_" + context.BulkOperation.CommandParameterPrefix + rowText + columnIndex + context.BulkOperation.CommandParameterSuffix;
                object value = context.BatchRecords.GetValue(column.Accessor);

                // Looks the parameter up by name, so it must have been added by a binding step
                // with addParameters true.
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// Sets the start and end index parameters
    /// </summary>
    public void BindRangeValues(OperationContext context, DbCommand command)
    {
        // Built like the names in BuildRangeBindings but with ParameterPrefix, matching the names
        // those parameters were created with.
        string name1 = ParameterPrefix + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex.ToString() + "_" : "") + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string name2 = ParameterPrefix + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex.ToString() + "_" : "") + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;

        // The bounds go straight into the inclusive range filter: StartIndex 0 and EndIndex 999
        // select 1000 rows.
        command.Parameters[name1].Value = context.StartIndex;
        command.Parameters[name2].Value = context.EndIndex;
    }

    /// <summary>
    /// Sets the start and end index parameters to the whole range
    /// </summary>
    public void BindEmptyRange(OperationContext context, DbCommand command)
    {
        // Names are built with "@" as prefix, so they must match parameters created under that
        // prefix.
        string name1 = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex.ToString() + "_" : "") + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string name2 = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex.ToString() + "_" : "") + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;

        // 0 to int.MaxValue covers every non-negative staging index, so the whole temporary table
        // is read.
        command.Parameters[name1].Value = 0;
        command.Parameters[name2].Value = int.MaxValue;
    }

    public void ApplyMerge(OperationContext context, DbCommand command)
    {
        ApplyValues(context, command);
    }

    /// <summary>
    /// Concurrency condition
    /// </summary>
    public string ConcurrencyCondition(OperationContext context)
    {
        if (string.IsNullOrEmpty(ConcurrencyCache))
        {
            // Each concurrency column compares destination to staging; with one column Ver staged
            // as Ver_s the result is "AND DestinationTable.Ver = StagingTable.Ver_s".
            ConcurrencyCache = string.Join(", ", context.BulkOperation.context.ConcurrencyColumns.Select(x => "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));

            // With no concurrency columns the result stays empty, so the check is rebuilt on each
            // call and adds no text.
            if (!string.IsNullOrEmpty(ConcurrencyCache))
                ConcurrencyCache = "AND " + ConcurrencyCache;
        }

        return ConcurrencyCache;
    }

    /// <summary>
    /// Insert column names
    /// </summary>
    public string InsertColumnNames(OperationContext context)
    {
        if (string.IsNullOrEmpty(InsertColumnCache))
        {
            // When the action's override flag is set, the identity-inclusive column list is used,
            // so explicit identity values are inserted.
            if (UseIdentityInsertColumns(context))
                InsertColumnCache = string.Join(", ", context.BulkOperation.context.InsertIdentityColumns.Select(x => x.DestinationName));
            else
                InsertColumnCache = string.Join(", ", context.BulkOperation.context.InsertColumns.Select(x => x.DestinationName));
        }

        return InsertColumnCache;
    }

    /// <summary>
    /// Insert staging names
    /// </summary>
    public string InsertStagingNames(OperationContext context)
    {
        if (string.IsNullOrEmpty(InsertStagingCache))
        {
            // Chooses the column list by the same rule as InsertColumnNames, so both lists have
            // the same length and order.
            List<ColumnMapping2> columns = UseIdentityInsertColumns(context) ? context.BulkOperation.context.InsertIdentityColumns : context.BulkOperation.context.InsertColumns;

            // A mapping's InsertFormula replaces the staging column in the same position, so it
            // keeps its alignment with InsertColumnNames.
            InsertStagingCache = string.Join(", ", columns.Select(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.InsertFormula) ? x.ColumnMapping.InsertFormula : x.StagingName));
        }

        return InsertStagingCache;
    }

    /// <summary>
    /// True only for Merge with MergeInsertOverride, Synchronize with SyncInsertOverride, or Insert
    /// with InsertOverride.
    /// </summary>
    private static bool UseIdentityInsertColumns(OperationContext context)
    {
        BulkOperation bulkOperation = context.BulkOperation;

        return (bulkOperation.ActionType == BulkOperationActionType.Merge && bulkOperation.MergeInsertOverride)
            || (bulkOperation.ActionType == BulkOperationActionType.Synchronize && bulkOperation.SyncInsertOverride)
            || (bulkOperation.ActionType == BulkOperationActionType.Insert && bulkOperation.InsertOverride);
    }

    /// <summary>
    /// Output deleted values
    /// </summary>
    public string OutputDeletedColumns(OperationContext context)
    {
        if (string.IsNullOrEmpty(DeletedOutputCache))
        {
            // Each column is read from the destination alias and renamed to its staging name, for
            // example "DestinationTable.Name AS Name_s".
            DeletedOutputCache = string.Join(", ", context.BulkOperation.context.DeletedOutputColumns.Select(x => "DestinationTable." + x.DestinationName + " AS " + x.StagingName));

            // "1" keeps the select or OUTPUT list valid when no deleted columns are requested.
            if (string.IsNullOrEmpty(DeletedOutputCache))
                DeletedOutputCache = "1";
        }

        return DeletedOutputCache;
    }

    /// <summary>
    /// Output inserted values
    /// </summary>
    public string OutputInsertedColumns(OperationContext context)
    {
        if (string.IsNullOrEmpty(InsertedOutputCache))
        {
            InsertedOutputCache = string.Join(", ", context.BulkOperation.context.InsertedOutputColumns.Select(x => "DestinationTable." + x.DestinationName + " AS " + x.StagingName));

            // Same "1" fallback as for deleted output, so templates never end with an empty column
            // list.
            if (string.IsNullOrEmpty(InsertedOutputCache))
                InsertedOutputCache = "1";
        }

        return InsertedOutputCache;
    }

    /// <summary>
    /// Create statement of the output table
    /// </summary>
    public string TempTableColumnDefs(OperationContext context, bool addOutputDeleted, bool addOutputInserted)
    {
        // Cached on first use, so the deleted and inserted flags of that first call decide the
        // columns for later calls.
        if (string.IsNullOrEmpty(TempTableDefCache))
        {
            string cmdText = context.BulkOperation.context.DestinationTable.IsSqlAzure ? CreateTempTableWithKeySql : CreateTempTableSql;
            List<string> insColumns = new List<string>();
            // Every output table starts with the action and staging-index columns, before any
            // value columns.
            insColumns.Add("[$action] VARCHAR(100) NULL");
            insColumns.Add("ZZZ_INDEX NUMBER(38) NULL");

            if (addOutputDeleted)
            {
                // A null list adds no columns; an empty list adds a single placeholder INT column
                // so that side still has a column.
                if (context.BulkOperation.context.DeletedOutputColumns != null)
                {
                    if (context.BulkOperation.context.DeletedOutputColumns.Count > 0)
                        insColumns.AddRange(context.BulkOperation.context.DeletedOutputColumns.Select(x => x.StagingName + " " + x.DestinationColumn.DataTypeName));
                    else
                        insColumns.Add("ZZZ_Deleted INT NULL");
                }
            }

            if (addOutputInserted)
            {
                if (context.BulkOperation.context.InsertedOutputColumns != null)
                {
                    if (context.BulkOperation.context.InsertedOutputColumns.Count > 0)
                        insColumns.AddRange(context.BulkOperation.context.InsertedOutputColumns.Select(x => x.StagingName + " " + x.DestinationColumn.DataTypeName));
                    else
                        insColumns.Add("ZZZ_Inserted INT NULL");
                }
            }

            // The table name placeholders remain, to be renamed by WrapWithOutputTable and filled
            // later by the caller.
            cmdText = cmdText.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", insColumns));
            TempTableDefCache = cmdText;
        }

        return TempTableDefCache;
    }

    /// <summary>
    /// Drop statement of the temporary table
    /// </summary>
    public string DropTempTableSql(OperationContext context)
    {
        if (string.IsNullOrEmpty(DropTempSqlCache))
        {
            // Caches the constant drop statement; its table name is filled in by the caller.
            DropTempSqlCache = DropTempTableStatementSql;
        }

        return DropTempSqlCache;
    }

    /// <summary>
    /// Select statement of the output table
    /// </summary>
    public string SelectOutputTableSql(OperationContext context)
    {
        if (string.IsNullOrEmpty(SelectOutputCache))
        {
            // Caches the constant select of the output table.
            SelectOutputCache = SelectOutputRowsSql;
        }

        return SelectOutputCache;
    }

    /// <summary>
    /// Join between the destination and the staging table on the primary keys
    /// </summary>
    public string PrimaryKeyJoin(OperationContext context)
    {
        // For composite keys each part is null-safe; a single key uses plain equality, and a
        // mapping's key formula replaces the staging side of its part.
        List<ColumnMapping2> primaryKeys = context.BulkOperation.context.PrimaryKeyColumns;

        if (context.BulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            // Insert has no key-formula option and always uses the plain or null-safe form.
            if (string.IsNullOrEmpty(JoinCache))
            {
                // With keys A and B, the parts are joined as "(...A...) AND (...B...)"; with no
                // keys the result is empty and rebuilt on each call.
                if (primaryKeys.Count > 1)
                    JoinCache = string.Join(" AND ", primaryKeys.Select(x => NullSafeJoin(x)));
                else
                    JoinCache = string.Join(" AND ", primaryKeys.Select(x => EqualityJoin(x)));
            }

            return JoinCache;
        }

        if (context.BulkOperation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdateJoinCache))
            {
                if (primaryKeys.Count > 1)
                    UpdateJoinCache = string.Join(" AND ", primaryKeys.Select(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.UpdateKeyFormula) ? ExpressionJoin(x, x.ColumnMapping.UpdateKeyFormula) : NullSafeJoin(x)));
                else
                    UpdateJoinCache = string.Join(" AND ", primaryKeys.Select(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.UpdateKeyFormula) ? ExpressionJoin(x, x.ColumnMapping.UpdateKeyFormula) : EqualityJoin(x)));
            }

            return UpdateJoinCache;
        }

        if (context.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(DeleteJoinCache))
            {
                if (primaryKeys.Count > 1)
                    DeleteJoinCache = string.Join(" AND ", primaryKeys.Select(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.DeleteKeyFormula) ? ExpressionJoin(x, x.ColumnMapping.DeleteKeyFormula) : NullSafeJoin(x)));
                else
                    DeleteJoinCache = string.Join(" AND ", primaryKeys.Select(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.DeleteKeyFormula) ? ExpressionJoin(x, x.ColumnMapping.DeleteKeyFormula) : EqualityJoin(x)));
            }

            return DeleteJoinCache;
        }

        if (context.BulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergeJoinCache))
            {
                if (primaryKeys.Count > 1)
                    MergeJoinCache = string.Join(" AND ", primaryKeys.Select(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.MergeKeyFormula) ? ExpressionJoin(x, x.ColumnMapping.MergeKeyFormula) : NullSafeJoin(x)));
                else
                    MergeJoinCache = string.Join(" AND ", primaryKeys.Select(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.MergeKeyFormula) ? ExpressionJoin(x, x.ColumnMapping.MergeKeyFormula) : EqualityJoin(x)));
            }

            return MergeJoinCache;
        }

        if (context.BulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(SyncJoinCache))
            {
                if (primaryKeys.Count > 1)
                    SyncJoinCache = string.Join(" AND ", primaryKeys.Select(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.SynchronizeKeyFormula) ? ExpressionJoin(x, x.ColumnMapping.SynchronizeKeyFormula) : NullSafeJoin(x)));
                else
                    SyncJoinCache = string.Join(" AND ", primaryKeys.Select(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.SynchronizeKeyFormula) ? ExpressionJoin(x, x.ColumnMapping.SynchronizeKeyFormula) : EqualityJoin(x)));
            }

            return SyncJoinCache;
        }

        // Any action type without its own branch, such as one not handled above, throws here.
        throw new Exception("Unsupported Action!!!");
    }

    private static string EqualityJoin(ColumnMapping2 column)
    {
        // Gives "DestinationTable.Id = StagingTable.Id_s" for key Id staged as Id_s.
        return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
    }

    private static string NullSafeJoin(ColumnMapping2 column)
    {
        // Since "=" with NULL is never true in SQL, the extra IS NULL pair lets rows with NULL on
        // both sides match.
        return "(DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName + " OR (DestinationTable." + column.DestinationName + " IS NULL AND StagingTable." + column.StagingName + " IS NULL))";
    }

    private static string ExpressionJoin(ColumnMapping2 column, string expression)
    {
        // The formula is inserted verbatim as the right-hand side and must be valid SQL in the
        // join's scope.
        return "DestinationTable." + column.DestinationName + " = " + expression;
    }

    /// <summary>
    /// Column definitions of the temporary table
    /// </summary>
    public string TempColumnCreate(OperationContext context)
    {
        // Delete builds its table from the delete column set; every other action uses
        // TemporaryColumns, each with its own cache.
        if (context.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(DeletedColumnDefCache))
            {
                // Each column is named by its OutputName, or by the escaped destination name when
                // that is empty, followed by its data type; BuildRangeBindings reads it under the
                // same name.
                DeletedColumnDefCache = string.Join(", ", context.BulkOperation.context.DeleteTemporaryColumns.Select(x => (string.IsNullOrEmpty(x.OutputName) ? x.DestinationColumn.EscapedName : x.OutputName) + " " + x.DestinationColumn.DataTypeName));
            }

            return DeletedColumnDefCache;
        }

        if (string.IsNullOrEmpty(InsertedColumnDefCache))
        {
            InsertedColumnDefCache = string.Join(", ", context.BulkOperation.context.TemporaryColumns.Select(x => (string.IsNullOrEmpty(x.OutputName) ? x.DestinationColumn.EscapedName : x.OutputName) + " " + x.DestinationColumn.DataTypeName));
        }

        return InsertedColumnDefCache;
    }

    /// <summary>
    /// Update set fields
    /// </summary>
    public string UpdateSetFieldList(OperationContext context)
    {
        if (string.IsNullOrEmpty(UpdateSetFieldCache))
        {
            // Only destination names, for the tuple form "SET (a, b) = (SELECT ...)"; the values
            // come from UpdateSetValueList in the same order.
            UpdateSetFieldCache = string.Join(", ", context.BulkOperation.context.UpdateColumns.Select(x => x.DestinationName));
        }

        return UpdateSetFieldCache;
    }

    /// <summary>
    /// Update set assignments
    /// </summary>
    public string UpdateSetFieldNames(OperationContext context)
    {
        if (string.IsNullOrEmpty(UpdateSetFieldCache))
        {
            // Builds "Column = value" assignments, one per update column, for SET clauses that
            // assign each column separately.
            UpdateSetFieldCache = string.Join(", ", context.BulkOperation.context.UpdateColumns.Select(x =>
            {
                // UpdateIfNotNull keeps the current value when the staged one is NULL, because
                // COALESCE returns its first non-NULL argument.
                if (x.ColumnMapping != null && x.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    return x.DestinationName + " = COALESCE(StagingTable." + x.StagingName + ", DestinationTable." + x.DestinationName + ")";

                // An UpdateFormula is used verbatim as the assigned expression.
                if (x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.UpdateFormula))
                    return x.DestinationName + " = " + x.ColumnMapping.UpdateFormula;

                return x.DestinationName + " = StagingTable." + x.StagingName;
            }));
        }

        return UpdateSetFieldCache;
    }

    /// <summary>
    /// Update set values
    /// </summary>
    public string UpdateSetValueList(OperationContext context)
    {
        if (string.IsNullOrEmpty(UpdateValueCache))
        {
            UpdateValueCache = string.Join(", ", context.BulkOperation.context.UpdateColumns.Select(x =>
            {
                // Here UpdateFormula is checked before UpdateIfNotNull, the reverse of the order in
                // UpdateSetFieldNames. The list must stay aligned, column by column, with
                // UpdateSetFieldList.
                if (x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.UpdateFormula))
                    return x.ColumnMapping.UpdateFormula;

                // Gives "COALESCE(StagingTable.X, DestinationTable.Col)", so a NULL staged value
                // leaves the column unchanged.
                if (x.ColumnMapping != null && x.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    return "COALESCE(StagingTable." + x.StagingName + ", DestinationTable." + x.DestinationName + ")";

                // Default: take the staged value as it is, including NULL.
                return "StagingTable." + x.StagingName;
            }));
        }

        return UpdateValueCache;
    }
}
