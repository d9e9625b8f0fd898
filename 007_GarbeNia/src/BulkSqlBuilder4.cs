/*
 * Produces SQL text for bulk delete, insert, update, merge and synchronize operations, mostly in
 * Oracle syntax, by filling "@(Model.X)" placeholders in string templates, and creates and binds
 * the DbParameters that text names. Each Prepare method builds its statement once into a Cached
 * field. Every call then runs BuildStatementSql to insert the current batch's staging source and
 * fills in the per-context table names. The Bind methods must run afterwards on the same command,
 * because they rebuild the same parameter names to look up and assign values. Other methods
 * create, truncate and drop the temporary, identity and output tables those statements use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// One instance holds the cached text for a single operation's settings. Nothing resets the Cached
/// fields, so reusing an instance with a different column layout, action type or key set returns
/// the text built for the first one.
/// </summary>
internal class BulkSqlBuilder4
{
    /// <summary>
    /// Templates mark their inputs as "@(Model.Name)" tokens that callers fill with plain string
    /// Replace. Values go in verbatim, so names and formulas must already be valid SQL, and a token
    /// with no matching Replace call stays in the text as written.
    /// </summary>
    internal const string SetIdentityInsertOn = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON";
    internal const string SetIdentityInsertOff = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF";
    /// <summary>
    /// XML mapping document whose table name, entity type and column mapping elements are left as
    /// tokens for a caller to fill.
    /// </summary>
    internal const string LinqToSqlMappingXml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"ZZZ_Projects\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";
    /// <summary>
    /// Removes up to BatchSize destination rows that have no matching row in the staging source.
    /// AppendDeleteBatchCommand fills in the size and key join and appends this text to the
    /// command.
    /// </summary>
    internal const string DeleteBatchTopTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";
    /// <summary>
    /// Same batched delete with an OUTPUT list that tags each removed row with the action text
    /// DELETE and a ZZZ_INDEX of -1. The row was removed because no staging row matched it, so
    /// there is no source index to report.
    /// </summary>
    internal const string DeleteBatchOutputTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_INDEX,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";
    /// <summary>
    /// Deletes destination rows that match a staging row on the key join. The EXISTS subquery joins
    /// back to the outer table through rowid, which ties each candidate to the exact row being
    /// deleted.
    /// </summary>
    internal const string DeleteMatchedTemplate = "DELETE  FROM @(Model.DestinationTableName) \r\nWHERE EXISTS (\r\n    SELECT 1 FROM @(Model.DestinationTableName) DestinationTable\r\n    INNER JOIN (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON\r\n        @(Model.PrimaryKeyStagingJoin)\r\n        AND @(Model.DestinationTableName).rowid = DestinationTable.rowid\r\n)";
    /// <summary>
    /// Plain INSERT ... SELECT whose SELECT list must line up column for column with the INSERT
    /// list. GetInsertColumnNames and GetInsertStagingNames pick the same column set to keep that
    /// order.
    /// </summary>
    internal const string InsertSelectTemplate = "INSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Multi-table insert: each staging row goes into the destination and also writes its ZZZ_INDEX
    /// and the sequence's currval into the identity table. Generated key values can then be joined
    /// back to the source row that produced them, as SetIdentityInsertOutputCommand does.
    /// </summary>
    internal const string InsertAllIdentityOracleTemplate = "\r\nINSERT ALL\r\n  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n  VALUES (@(Model.InsertColumnNames))\r\n  INTO \"@(Model.IdentityTableName)\" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (\"ZZZ_INDEX\", @(Model.SequenceName).currval)\r\nSELECT  \"ZZZ_INDEX\", @(Model.InsertStagingNames)\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Variant for when there are no insert columns: each staging row inserts default into a single
    /// column and still records its ZZZ_INDEX and sequence value in the identity table.
    /// </summary>
    internal const string InsertAllDefaultIdentityTemplate = "\r\nINSERT ALL\r\n  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)\r\n  INTO \"@(Model.IdentityTableName)\" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (\"ZZZ_INDEX\", @(Model.SequenceName).currval)\r\nSELECT  \"ZZZ_INDEX\"\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Single-row insert of default into one column, chosen when there are no insert columns and no
    /// sequence output is needed.
    /// </summary>
    internal const string InsertDefaultValuesTemplate = "INSERT INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";
    internal const string InsertAllDefaultIdentityWithStagingTemplate = "\r\nINSERT ALL\r\n  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)\r\n  INTO \"@(Model.IdentityTableName)\" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (\"ZZZ_INDEX\", @(Model.SequenceName).currval)\r\nSELECT  \"ZZZ_INDEX\", @(Model.InsertStagingNames)\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Oracle-style multi-column update. The correlated subquery supplies the new values for each
    /// row, and the WHERE EXISTS limits the update to rows that have a staging match; without it, a
    /// subquery that finds no row would set the listed columns to NULL. The staging source appears
    /// twice, and one Replace fills both copies.
    /// </summary>
    internal const string UpdateSetSubqueryTemplate = "UPDATE  @(Model.DestinationTableName) DestinationTable\r\nSET     (@(Model.UpdateSetFields)) = (\r\n    SELECT @(Model.UpdateSetValues)\r\n    FROM  (\r\n              @(Model.StagingTable)\r\n          ) StagingTable \r\n    WHERE\r\n     @(Model.PrimaryKeyStagingJoin)\r\n)\r\nWHERE EXISTS (SELECT 1\r\n             FROM (\r\n                      @(Model.StagingTable)\r\n                  ) StagingTable\r\n             WHERE\r\n             @(Model.PrimaryKeyStagingJoin))\r\n";
    /// <summary>
    /// Inserts only the staging rows that have no destination row matching the key join, so rows
    /// already present are skipped.
    /// </summary>
    internal const string InsertNotExistsTemplate = "\r\n        INSERT INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n        SELECT  @(Model.InsertStagingNames)\r\n        FROM    (@(Model.StagingTable)) StagingTable\r\n        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable \r\n        WHERE @(Model.PrimaryKeyStagingJoin))\r\n        ";
    /// <summary>
    /// Combines the not-exists filter with the INSERT ALL form, so ZZZ_INDEX and the sequence
    /// currval are recorded in the identity table only for rows that are actually inserted.
    /// </summary>
    internal const string InsertAllNotExistsTemplate = "\r\n        INSERT ALL\r\n          INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n          VALUES (@(Model.InsertColumnNames))\r\n          INTO \"@(Model.IdentityTableName)\" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (\"ZZZ_INDEX\", @(Model.SequenceName).currval)\r\n        SELECT  \"ZZZ_INDEX\", @(Model.InsertStagingNames)\r\n        FROM    (@(Model.StagingTable)) StagingTable\r\n        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable \r\n        WHERE @(Model.PrimaryKeyStagingJoin))\r\n        ";
    /// <summary>
    /// Same text as UpdateSetSubqueryTemplate. PrepareUpdateWithOutputCommand fills it and may wrap
    /// it in output-table statements.
    /// </summary>
    internal const string UpdateFromStagingTemplate = "UPDATE  @(Model.DestinationTableName) DestinationTable\r\nSET     (@(Model.UpdateSetFields)) = (\r\n    SELECT @(Model.UpdateSetValues)\r\n    FROM  (\r\n              @(Model.StagingTable)\r\n          ) StagingTable \r\n    WHERE\r\n     @(Model.PrimaryKeyStagingJoin)\r\n)\r\nWHERE EXISTS (SELECT 1\r\n             FROM (\r\n                      @(Model.StagingTable)\r\n                  ) StagingTable\r\n             WHERE\r\n             @(Model.PrimaryKeyStagingJoin))\r\n";
    /// <summary>
    /// RowNumberCondition is either empty or "AND ZZZ_Row_Number = 1 " with a trailing space, which
    /// keeps THEN separated. Under the ROW_NUMBER wrapper this lets only the highest-indexed
    /// staging row per key update a matched row.
    /// </summary>
    internal const string MergeTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";
    /// <summary>
    /// Adds an OUTPUT clause that returns, for each affected row, the merge action, the staging
    /// ZZZ_INDEX, and the old and new column values.
    /// </summary>
    internal const string MergeOutputTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_INDEX,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";
    internal const string MergeInsertOnlyTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";
    internal const string MergeInsertOnlyOutputTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";
    /// <summary>
    /// Rebuilds merge output without an OUTPUT clause. Inserted rows are found through the identity
    /// table's sequence numbers and updated rows through the key join, and each is tagged with its
    /// ZZZ_INDEX and action text. UNION, unlike UNION ALL, also drops duplicate result rows.
    /// </summary>
    internal const string MergeOutputSelectTemplate = "SELECT \"ZZZ_INDEX\", 'INSERT' AS \"ZZZ_Action\", @(Model.OutputInserted)\r\nFROM @(Model.IdentityTableName) IdentityTable\r\nINNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.\"SEQUENCE_NUMBER\" = DestinationTable.@(Model.IdentityName)\r\nUNION SELECT \"ZZZ_INDEX\", 'UPDATE' AS \"ZZZ_action\", @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) DestinationTable\r\nINNER JOIN  (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)\r\n";
    /// <summary>
    /// Identity table of ZZZ_INDEX and SEQUENCE_NUMBER pairs. ON COMMIT PRESERVE ROWS keeps its
    /// rows for the whole session, so rows written by an insert remain readable after later commits
    /// in the same session.
    /// </summary>
    internal const string CreateIdentityTempTableSql = "CREATE GLOBAL TEMPORARY TABLE @(Model.IdentityTableName) (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS";
    internal const string TruncateIdentityTableSql = "TRUNCATE TABLE @(Model.IdentityTableName)";
    /// <summary>
    /// Truncates before dropping, because a session-preserved global temporary table that still
    /// holds rows in the session cannot be dropped. EXECUTE IMMEDIATE runs both DDL statements from
    /// one PL/SQL block.
    /// </summary>
    internal const string DropIdentityTableBlockSql = "\r\nBEGIN\r\n    EXECUTE IMMEDIATE 'TRUNCATE TABLE @(Model.IdentityTableName)';\r\n    EXECUTE IMMEDIATE 'DROP TABLE @(Model.IdentityTableName)';\r\nEND;";
    internal const string IdentityInsertOutputSelectSql = "SELECT 'INSERT' AS \"ZZZ_Action\", \"ZZZ_INDEX\",  @(Model.OutputInserted)\r\nFROM @(Model.IdentityTableName) IdentityTable\r\nINNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.\"SEQUENCE_NUMBER\" = DestinationTable.@(Model.IdentityName)";
    internal const string CreateOutputTempTableSql = "CREATE GLOBAL TEMPORARY TABLE @(Model.OutputTableName) (RID NUMBER, IDX NUMBER) ON COMMIT PRESERVE ROWS";
    internal const string DropOutputTableSql = "DROP TABLE @(Model.OutputTableName)";
    internal const string DeclareTemporaryTableVariableSql = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName)";
    internal const string CreateTemporaryTableSql = "CREATE GLOBAL TEMPORARY TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )  ON COMMIT PRESERVE ROWS";
    internal const string TruncateTemporaryTableSql = "TRUNCATE TABLE @(Model.TemporaryTableName)";
    /// <summary>
    /// Regular table with a clustered primary key on ZZZ_INDEX. TemporaryTableNamePK is the table
    /// name with dots removed, so the constraint name is one identifier: schema.tmp gives
    /// PK_schematmp.
    /// </summary>
    internal const string CreateTemporaryTablePrimaryKeySql = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( ZZZ_INDEX ASC) )";
    internal const string SelectOutputTableSql = "SELECT * FROM @(Model.OutputTableName)";
    internal const string DropTemporaryTableSql = "DROP TABLE @(Model.TemporaryTableName)";
    /// <summary>
    /// Reads one batch from the temporary table. The ZZZ_INDEX bounds are inclusive bind
    /// parameters, ORDER BY keeps rows in source order, and TemporaryColumnAlias renames each
    /// stored column to its ColumnName.
    /// </summary>
    internal const string SelectTemporaryRangeSql = "SELECT @(Model.TemporaryColumnAlias) FROM @(Model.TemporaryTableName)\r\nWHERE \"ZZZ_INDEX\" >= @(Model.IndexStart) AND \"ZZZ_INDEX\" <= @(Model.IndexEnd) ORDER BY \"ZZZ_INDEX\"";
    /// <summary>
    /// Numbers rows within each key with the highest ZZZ_Index first, so ZZZ_Row_Number = 1 marks
    /// the last occurrence of each key. If staging rows 3 and 7 share a key, row 7 gets 1 and row 3
    /// gets 2.
    /// </summary>
    internal const string RowNumberPartitionSql = "SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable\r\n";
    /// <summary>
    /// Selects the current destination values of every row matching the staging source, tagged with
    /// the staging ZZZ_INDEX and the Action text. The next template does the same with the
    /// inserted-column list.
    /// </summary>
    internal const string DeleteOutputSelectSql = "\r\nSELECT \"ZZZ_INDEX\", '@(Model.Action)' AS \"ZZZ_action\", @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) DestinationTable\r\nINNER JOIN  (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)\r\n";
    internal const string InsertOutputSelectSql = "\r\nSELECT \"ZZZ_INDEX\", '@(Model.Action)' AS \"ZZZ_action\", @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) DestinationTable\r\nINNER JOIN  (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)\r\n";
    /// <summary>
    /// PL/SQL block that creates the session-preserved sequence index table only when the tab
    /// dictionary view counts no table by that name. It can therefore run repeatedly without
    /// failing on an existing table.
    /// </summary>
    internal const string EnsureSequenceIndexTableSql = "\r\ndeclare n number(10);\r\n\r\nbegin\r\n   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';\r\n\r\n   if (n = 0) then \r\n      execute immediate \r\n      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';\r\n   end if;\r\nend;\r\n";

    /// <summary>
    /// Applied to each row parameter with either DefaultDbTypeValue or the column's DbType.
    /// Assigning another delegate changes how every row parameter is typed.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter = ProviderParameterSetters.SetOracleDbType;

    /// <summary>
    /// Prepended to every DbParameter name and to every name the Bind methods look up. The SQL text
    /// always uses a literal colon, so with the default value both sides read :name.
    /// </summary>
    public string ParameterPrefix = ":";
    /// <summary>
    /// Passed to ParameterValueSetter in place of the schema DbType when that DbType's ToString()
    /// is "Int".
    /// </summary>
    public int DefaultDbTypeValue = 112;

    /// <summary>
    /// Text caches filled lazily: each is built the first time it is null or empty and then reused
    /// for the instance's lifetime. Statement caches keep the table-name tokens unfilled so they
    /// work for any context. An empty result, such as a concurrency condition with no columns, is
    /// rebuilt on every call.
    /// </summary>
    public string CachedDeleteSql;
    public string CachedInsertSql;
    public string CachedUpsertSql;
    public string CachedUpdateSql;
    public string CachedMergeColumnList;
    public string CachedInsertStagingNames;
    public string CachedOutputDeletedColumns;
    public string CachedOutputInsertedColumns;
    public string CachedTemporaryTableColumns;
    public string CachedDropTableSql;
    public string CachedSelectOutputSql;
    public string CachedPrimaryKeyJoin;
    public string CachedPrimaryKeyJoinDelete;
    public string CachedPrimaryKeyJoinMerge;
    public string CachedPrimaryKeyJoinUpdate;
    public string CachedPrimaryKeyJoinSynchronize;
    public string CachedDeleteTemporaryColumns;
    public string CachedTemporaryColumns;
    public string CachedUpdateSetFields;
    public string CachedUnusedSetFields;
    public string CachedUpdateSetValues;
    public string CachedConcurrencyCondition;

    /// <summary>
    /// Builds the key-matched delete once and caches it. hasOutput is true when rows-affected
    /// validation is on or the context is transactional, and then the output columns and
    /// output-table wrapping are added. Every call then fills in the staging source and parameters
    /// for CurrentIndex through MaxIndex.
    /// </summary>
    public void PrepareDeleteCommand(BulkContext context, DbCommand cmd)
    {
        if (string.IsNullOrEmpty(CachedDeleteSql))
        {
            BulkOperation bulk = context.Operation;
            bool hasOutput = bulk.RequiresRowsAffectedValidation || bulk.Context.IsTransactional;

            string MergeCommandText = DeleteMatchedTemplate;
            MergeCommandText = MergeCommandText.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                .Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context))
                .Replace("@(Model.RowNumberCondition)", bulk.UseRowNumber ? "AND ZZZ_Row_Number = 1 " : "");

            if (hasOutput)
            {
                MergeCommandText = MergeCommandText.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context));
                MergeCommandText = AppendOutputTableStatements(context, MergeCommandText, true, false);
            }

            CachedDeleteSql = MergeCommandText;
        }

        // Table names are filled after the cached text is reused because they depend on the
        // context. The output table is the temporary table name plus z, and its PK name also drops
        // dots: s.tmp gives s.tmpz and stmpz.
        cmd.CommandText = BuildStatementSql(context, cmd, CachedDeleteSql, true)
            .Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Selects the old values of the matched destination rows, tagged DELETE. addParameters is
    /// false, so the bind parameters this text names must already exist on cmd.
    /// </summary>
    public void SetDeleteOutputCommand(BulkContext context, DbCommand cmd)
    {
        cmd.CommandText = DeleteOutputSelectSql.Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName)
            .Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.Action)", "DELETE");
        cmd.CommandText = BuildStatementSql(context, cmd, cmd.CommandText, false);
    }

    /// <summary>
    /// Builds a DROP for the table named by the caller, not the context's temporary table; context
    /// is not read here or in the truncate variant below.
    /// </summary>
    public void SetDropTableCommand(BulkContext context, DbCommand cmd, string tableName)
    {
        string MergeCommandText = DropTemporaryTableSql.Replace("@(Model.TemporaryTableName)", tableName);
        cmd.CommandText = MergeCommandText;
    }

    public void SetTruncateTableCommand(BulkContext context, DbCommand cmd, string tableName)
    {
        string MergeCommandText = TruncateTemporaryTableSql.Replace("@(Model.TemporaryTableName)", tableName);
        cmd.CommandText = MergeCommandText;
    }

    /// <summary>
    /// Chooses one of four insert forms once and caches it. hasOutput holds when rows-affected
    /// validation is on or the table has default columns, and useSequence also needs a sequence
    /// name, so the INSERT ALL forms are used only when output is wanted. Non-empty SkippedColumns
    /// selects the forms with column lists. Otherwise the default-value forms fill the identity
    /// column, or the first schema column when there is none.
    /// </summary>
    public void PrepareInsertCommand(BulkContext context, DbCommand cmd)
    {
        if (string.IsNullOrEmpty(CachedInsertSql))
        {
            BulkOperation bulk = context.Operation;
            bool hasOutput = context.Operation.RequiresRowsAffectedValidation || context.Operation.Context.DefaultColumns.Count > 0;
            // & on two bools evaluates both sides but gives the same result as &&. Because
            // useSequence implies hasOutput, SequenceName is always filled below whenever an
            // INSERT ALL template is chosen.
            bool useSequence = !string.IsNullOrEmpty(context.Operation.Context.SchemaTable.SequenceName) & hasOutput;

            string MergeCommandText;
            if (bulk.Context.SkippedColumns.Count > 0)
            {
                MergeCommandText = useSequence ? InsertAllIdentityOracleTemplate : InsertSelectTemplate;
            }
            else
            {
                MergeCommandText = useSequence ? InsertAllDefaultIdentityTemplate : InsertDefaultValuesTemplate;

                var firstColumn = context.Operation.Context.SchemaTable.IdentityColumn;
                if (firstColumn == null)
                    firstColumn = context.Operation.Context.SchemaTable.Columns[0];

                MergeCommandText = MergeCommandText.Replace("@(Model.FirstColumn)", firstColumn.EscapedName);
            }

            // Without UseTempDB the key join becomes the always-false predicate 1 = 2. Column
            // names and staging names are drawn from the same column set, so the INSERT and SELECT
            // lists stay aligned.
            MergeCommandText = MergeCommandText.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
                .Replace("@(Model.PrimaryKeyStagingJoin)", bulk.UseTempDB ? GetPrimaryKeyStagingJoin(context) : "1 = 2")
                .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context));

            if (hasOutput)
            {
                MergeCommandText = MergeCommandText.Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context)).Replace("@(Model.SequenceName)", bulk.Context.SchemaTable.SequenceName);
                MergeCommandText = AppendOutputTableStatements(context, MergeCommandText, false, true);
            }

            CachedInsertSql = MergeCommandText;
        }
        // IdentityTableName is filled per call along with the other names, since it comes from the
        // context.
        cmd.CommandText = BuildStatementSql(context, cmd, CachedInsertSql, true).Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName).Replace("@(Model.IdentityTableName)", context.IdentityTableName).Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z").Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Creates the identity table that the INSERT ALL templates write ZZZ_INDEX and sequence
    /// numbers into; it must exist before those inserts run.
    /// </summary>
    public void SetCreateIdentityTableCommand(BulkContext context, DbCommand cmd)
    {
        var IdentityCommandText = CreateIdentityTempTableSql.Replace("@(Model.IdentityTableName)", context.IdentityTableName);
        cmd.CommandText = IdentityCommandText;
    }

    /// <summary>
    /// Reads back inserted rows by joining identity-table sequence numbers to the destination
    /// identity column, which pairs each row's output values with its source ZZZ_INDEX.
    /// IdentityColumn must be set, because its EscapedName is read without a check.
    /// </summary>
    public void SetIdentityInsertOutputCommand(BulkContext context, DbCommand cmd)
    {
        string MergeCommandText = IdentityInsertOutputSelectSql.Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName)
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
            .Replace("@(Model.IdentityName)", context.Operation.Context.SchemaTable.IdentityColumn.EscapedName);
        cmd.CommandText = MergeCommandText;
    }

    /// <summary>
    /// Clears the identity table's rows for the session while keeping the table for reuse.
    /// </summary>
    public void SetTruncateIdentityCommand(BulkContext context, DbCommand cmd)
    {
        var IdentityCommandText = TruncateIdentityTableSql.Replace("@(Model.IdentityTableName)", context.IdentityTableName);
        cmd.CommandText = IdentityCommandText;
    }

    /// <summary>
    /// Truncates and drops the context's identity table in one block.
    /// </summary>
    public void SetDropIdentityCommand(BulkContext context, DbCommand cmd)
    {
        var IdentityCommandText = DropIdentityTableBlockSql.Replace("@(Model.IdentityTableName)", context.IdentityTableName);
        cmd.CommandText = IdentityCommandText;
    }

    /// <summary>
    /// Caches its text in CachedUpsertSql. When SkippedColumns is non-empty it uses the
    /// correlated-subquery update. Otherwise it takes the default-value insert text and fills in
    /// its first column and sequence name here. The keys, set fields and set values are then filled
    /// into whichever template was chosen.
    /// </summary>
    public void PrepareUpdateCommand(BulkContext context, DbCommand cmd)
    {
        if (string.IsNullOrEmpty(CachedUpsertSql))
        {
            BulkOperation bulk = context.Operation;
            bool hasOutput = context.Operation.RequiresRowsAffectedValidation || context.Operation.Context.DefaultColumns.Count > 0;
            bool useSequence = !string.IsNullOrEmpty(context.Operation.Context.SchemaTable.SequenceName) & hasOutput;

            string MergeCommandText;
            if (bulk.Context.SkippedColumns.Count > 0)
            {
                MergeCommandText = UpdateSetSubqueryTemplate;
            }
            else
            {
                MergeCommandText = useSequence ? InsertAllDefaultIdentityTemplate : InsertDefaultValuesTemplate;
                // ?? picks the identity column when there is one, else the first schema column, so
                // the schema must list at least one column.
                var firstColumn = context.Operation.Context.SchemaTable.IdentityColumn ?? context.Operation.Context.SchemaTable.Columns[0];
                MergeCommandText = MergeCommandText.Replace("@(Model.FirstColumn)", firstColumn.EscapedName)
                    .Replace("@(Model.SequenceName)", bulk.Context.SchemaTable.SequenceName);
            }

            // SET fields and SELECT values both come from TypedColumns in the same order, so
            // position n in UpdateSetFields receives value n from UpdateSetValues.
            MergeCommandText = MergeCommandText.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                .Replace("@(Model.UpdateSetFields)", GetUpdateSetFields(context))
                .Replace("@(Model.UpdateSetValues)", GetUpdateSetValues(context));

            CachedUpsertSql = MergeCommandText;
        }

        cmd.CommandText = BuildStatementSql(context, cmd, CachedUpsertSql, true)
            .Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName)
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName);
    }

    /// <summary>
    /// Not cached, so it is rebuilt on every call. addParameters is false, so only text is
    /// produced, and the staging parameters it names must already be on cmd.
    /// </summary>
    public void PrepareInsertNotExistsCommand(BulkContext context, DbCommand cmd)
    {
        string MergeCommandText = InsertNotExistsTemplate;
        MergeCommandText = MergeCommandText.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
            .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context));
        cmd.CommandText = BuildStatementSql(context, cmd, MergeCommandText, false).Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName);
    }

    /// <summary>
    /// Same as the method above, with INSERT ALL. It needs the identity table to exist and the
    /// schema's sequence name to be set.
    /// </summary>
    public void PrepareInsertAllNotExistsCommand(BulkContext context, DbCommand cmd)
    {
        string MergeCommandText = InsertAllNotExistsTemplate;
        MergeCommandText = MergeCommandText.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
            .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context))
            .Replace("@(Model.SequenceName)", context.Operation.Context.SchemaTable.SequenceName);
        cmd.CommandText = BuildStatementSql(context, cmd, MergeCommandText, false).Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName).Replace("@(Model.IdentityTableName)", context.IdentityTableName);
    }

    /// <summary>
    /// Combines inserted rows found through the identity table with updated rows found through the
    /// key join. IdentityColumn and the identity table are required, and addParameters is false as
    /// in the other output selects.
    /// </summary>
    public void SetMergeOutputCommand(BulkContext context, DbCommand cmd)
    {
        cmd.CommandText = MergeOutputSelectTemplate.Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.IdentityTableName)", context.IdentityTableName)
            .Replace("@(Model.IdentityName)", context.Operation.Context.SchemaTable.IdentityColumn.EscapedName);
        cmd.CommandText = BuildStatementSql(context, cmd, cmd.CommandText, false);
    }

    /// <summary>
    /// Only when ForceTriggerResolution is set and the action is insert, merge, update or delete is
    /// the statement wrapped as: create output table, statement, select from output table, drop
    /// output table, joined by newlines. In that case the OutputTable token becomes an INTO clause.
    /// In every other case the token is removed, so nothing unfilled remains.
    /// </summary>
    public string AppendOutputTableStatements(BulkContext context, string str, bool includeDeleted, bool includeInserted)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.ForceTriggerResolution)
        {
            if (bulk.ActionType == BulkOperationActionType.Insert || bulk.ActionType == BulkOperationActionType.Merge || bulk.ActionType == BulkOperationActionType.Update || bulk.ActionType == BulkOperationActionType.Delete)
            {
                // Temporary-table tokens in the create statement are renamed to output-table
                // tokens. BuildIndexRangeSql fills TemporaryTableName across the whole text, so
                // without this rename the output statements would point at the staging table. The
                // Prepare methods later fill OutputTableName.
                var createOutput = GetTemporaryTableColumns(context, includeDeleted, includeInserted).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)").Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");
                var selectOutput = GetSelectOutputSql(context);
                // The drop statement gets the same rename. The select statement already uses
                // OutputTableName.
                var dropOutput = GetDropTableSql(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");

                str = createOutput + Environment.NewLine + str + Environment.NewLine + selectOutput + Environment.NewLine + dropOutput;
                str = str.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");

                return str;
            }
        }

        str = str.Replace("@(Model.OutputTable)", "");
        return str;
    }

    /// <summary>
    /// The Execute kind inlines the batch's values as bind parameters. Any other kind reads the
    /// batch from the temporary table by ZZZ_INDEX range. Both fill only the staging-related tokens
    /// and leave destination and output names to the caller.
    /// </summary>
    public string BuildStatementSql(BulkContext context, DbCommand cmd, string MergeCommandText, bool addParameters = true)
    {
        MergeCommandText = context.Kind == ActionKind.Execute
            ? BuildUnionValuesSql(context, cmd, MergeCommandText, addParameters)
            : BuildIndexRangeSql(context, cmd, MergeCommandText, addParameters);
        return MergeCommandText;
    }

    /// <summary>
    /// Builds one SELECT ... FROM DUAL per row from CurrentIndex to MaxIndex inclusive and joins
    /// the rows with UNION ALL. Delete uses ReorderedColumns and other actions use AddedColumns.
    /// BindRowParameters makes the same choice, so column indexes agree between the two.
    /// </summary>
    public string BuildUnionValuesSql(BulkContext context, DbCommand cmd, string MergeCommandText, bool addParameters)
    {
        BulkOperation bulk = context.Operation;
        List<ColumnMappingState> columns = context.Operation.ActionType == BulkOperationActionType.Delete ? bulk.Context.ReorderedColumns : bulk.Context.AddedColumns;
        var rows = new List<string>();

        for (int rowIndex = context.CurrentIndex; rowIndex <= context.MaxIndex; rowIndex++)
        {
            var values = new List<string>();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnMappingState column = columns[columnIndex];

                // The row part of the name counts from the batch start unless
                // UseAbsoluteParameterIndex is set. With CurrentIndex 10 and an empty command
                // prefix and suffix, row 11 column 1 is z_1_1, or z_11_1 with absolute indexing.
                // The text gets :z_1_1 and the parameter gets ParameterPrefix plus z_1_1.
                string rowText = (context.Operation.UseAbsoluteParameterIndex ? rowIndex : rowIndex - context.CurrentIndex).ToString() + "_";
                string parameterName = string.Concat("z_", context.Operation.CommandParameterPrefix, rowText, columnIndex, context.Operation.CommandParameterSuffix);

                // ZZZ_INDEX is quoted to match the templates, which select and insert "ZZZ_INDEX"
                // in quotes.
                if (column.ColumnName == "ZZZ_INDEX")
                    values.Add(string.Concat(":", parameterName, " AS ", "\"" + column.ColumnName + "\""));
                else
                    values.Add(":" + parameterName + " AS " + column.ColumnName);

                DbParameter parameter = cmd.CreateParameter();
                parameter.ParameterName = ParameterPrefix + parameterName;

                // Compares the enum's name text rather than its value. An Int column gets
                // DefaultDbTypeValue and any other column gets its schema DbType, both through
                // ParameterValueSetter.
                if (column.SchemaColumn.DbType.ToString() == "Int")
                    ParameterValueSetter(parameter, DefaultDbTypeValue);
                else
                    ParameterValueSetter(parameter, column.SchemaColumn.DbType);

                parameter.Size = column.SchemaColumn.Size;

                // With addParameters false the parameter is still created and typed but discarded,
                // so the command must already carry parameters with these names.
                if (addParameters)
                    cmd.Parameters.Add(parameter);
            }

            rows.Add("SELECT " + string.Join(", ", values) + " FROM DUAL");
        }

        string stagingTable = string.Join(Environment.NewLine + "UNION ALL ", rows);

        // Insert never gets the ROW_NUMBER wrapper. Other actions get it when UseRowNumber is set,
        // partitioned by the ConvertedColumns names, the same columns GetPrimaryKeyStagingJoin
        // matches on.
        if (context.Operation.UseRowNumber && context.Operation.ActionType != BulkOperationActionType.Insert)
        {
            stagingTable = RowNumberPartitionSql.Replace("@(Model.StagingTableTemplate)", stagingTable)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", context.Operation.Context.ConvertedColumns.Select(c => c.ColumnName)));
        }

        // Replace fills every StagingTable token, so templates that name the source twice receive
        // two copies of the rows, and both copies share one parameter set.
        MergeCommandText = MergeCommandText.Replace("@(Model.StagingTable)", stagingTable);
        return MergeCommandText;
    }

    /// <summary>
    /// Reads the batch from the temporary table instead of inlining values. The text gets two bind
    /// parameters for the inclusive ZZZ_INDEX bounds, which BindRangeParameters later sets to
    /// CurrentIndex and MaxIndex. With UseAbsoluteParameterIndex the names carry the batch start,
    /// for example 5_IndexStart, so each batch start gives distinct names.
    /// </summary>
    public string BuildIndexRangeSql(BulkContext context, DbCommand cmd, string MergeCommandText, bool addParameters)
    {
        string indexStartName = context.Operation.CommandParameterPrefix + (context.Operation.UseAbsoluteParameterIndex ? context.CurrentIndex.ToString() + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
        string indexEndName = context.Operation.CommandParameterPrefix + (context.Operation.UseAbsoluteParameterIndex ? context.CurrentIndex.ToString() + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;
        string stagingTable = SelectTemporaryRangeSql;

        if (context.Operation.UseRowNumber && context.Operation.ActionType != BulkOperationActionType.Insert)
        {
            stagingTable = RowNumberPartitionSql.Replace("@(Model.StagingTableTemplate)", stagingTable)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", context.Operation.Context.ConvertedColumns.Select(c => c.ColumnName)));
        }

        // Uses the same naming rule as GetTemporaryColumnList, so each selected column exists in
        // the temporary table. Each one is renamed to the ColumnName that joins and set lists
        // reference as StagingTable.ColumnName.
        string columnAlias = context.Operation.ActionType != BulkOperationActionType.Delete
            ? string.Join(", ", context.Operation.Context.AddedColumns.Select(c => (string.IsNullOrEmpty(c.DataTypeName) ? c.SchemaColumn.EscapedName : c.DataTypeName) + " " + c.ColumnName))
            : string.Join(", ", context.Operation.Context.ReorderedColumns.Select(c => (string.IsNullOrEmpty(c.DataTypeName) ? c.SchemaColumn.EscapedName : c.DataTypeName) + " " + c.ColumnName));

        // StagingTable is filled first, so the table name, alias and index tokens inside the
        // inserted range select, wrapped or not, are filled by the Replace calls that follow.
        MergeCommandText = MergeCommandText.Replace("@(Model.StagingTable)", stagingTable)
            .Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
            .Replace("@(Model.TemporaryColumnAlias)", columnAlias)
            .Replace("@(Model.IndexStart)", ":" + indexStartName)
            .Replace("@(Model.IndexEnd)", ":" + indexEndName);

        if (addParameters)
        {
            DbParameter indexStart = cmd.CreateParameter();
            indexStart.ParameterName = ParameterPrefix + indexStartName;
            // Index bounds are always Int32, unlike row parameters, which are typed through
            // ParameterValueSetter.
            indexStart.DbType = DbType.Int32;
            cmd.Parameters.Add(indexStart);

            DbParameter indexEnd = cmd.CreateParameter();
            indexEnd.ParameterName = ParameterPrefix + indexEndName;
            indexEnd.DbType = DbType.Int32;
            cmd.Parameters.Add(indexEnd);
        }

        return MergeCommandText;
    }

    /// <summary>
    /// Appends a batched delete of destination rows missing from the staging source to whatever
    /// text cmd already holds. It is not cached, and staging parameters are always added. With
    /// rows-affected validation it uses the OUTPUT form and applies the output-table wrapping after
    /// the staging source is filled.
    /// </summary>
    public void AppendDeleteBatchCommand(BulkContext context, DbCommand cmd)
    {
        BulkOperation bulk = context.Operation;
        bool runUpdateCountOrOutput = bulk.RequiresRowsAffectedValidation;

        string MergeCommandText = runUpdateCountOrOutput ? DeleteBatchOutputTemplate : DeleteBatchTopTemplate;
        MergeCommandText = MergeCommandText.Replace("@(Model.DestinationTableName)", bulk.Context.TargetName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.BatchSize)", bulk.Context.BatchSize.ToString());
        MergeCommandText = BuildStatementSql(context, cmd, MergeCommandText, true);

        if (runUpdateCountOrOutput)
        {
            MergeCommandText = MergeCommandText.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context));
            MergeCommandText = AppendOutputTableStatements(context, MergeCommandText, true, false);
        }

        cmd.CommandText = cmd.CommandText + MergeCommandText;
    }

    /// <summary>
    /// Appends the staging table creation. IsSqlAzure takes precedence over UseTableVariable, which
    /// takes precedence over a session-preserved global temporary table. Column definitions come
    /// from GetTemporaryColumnList for the current action.
    /// </summary>
    public void PrepareCreateTemporaryTableCommand(BulkContext context, DbCommand cmd)
    {
        var str = context.Operation.Context.SchemaTable.IsSqlAzure
            ? CreateTemporaryTablePrimaryKeySql
            : (context.Operation.Context.SchemaTable.UseTableVariable ? DeclareTemporaryTableVariableSql : CreateTemporaryTableSql);

        str = str.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
            .Replace("@(Model.TemporaryTableNamePK)", context.TemporaryTableName.Replace(".", ""))
            .Replace("@(Model.TemporaryTableColumnCreate)", GetTemporaryColumnList(context));

        cmd.CommandText = cmd.CommandText + str;
    }

    /// <summary>
    /// Appends a drop of the context's temporary table to the existing command text.
    /// </summary>
    public void AppendDropTableCommand(BulkContext context, DbCommand cmd)
    {
        string MergeCommandText = DropTemporaryTableSql.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName);
        cmd.CommandText = cmd.CommandText + MergeCommandText;
    }

    /// <summary>
    /// Replaces the command text with a truncate of the context's temporary table, emptying it for
    /// the next load.
    /// </summary>
    public void SetTruncateTemporaryCommand(BulkContext context, DbCommand cmd)
    {
        string MergeCommandText = TruncateTemporaryTableSql.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName);
        cmd.CommandText = MergeCommandText;
    }

    /// <summary>
    /// Caches in CachedUpdateSql, separately from CachedUpsertSql. Output columns are added when
    /// rows-affected validation is on or the table has default columns. The wrapping then receives
    /// both the deleted and inserted column sets, so the output table holds columns for old and new
    /// values.
    /// </summary>
    public void PrepareUpdateWithOutputCommand(BulkContext context, DbCommand cmd)
    {
        if (string.IsNullOrEmpty(CachedUpdateSql))
        {
            BulkOperation bulk = context.Operation;
            bool runUpdateCountOrOutput = bulk.RequiresRowsAffectedValidation || bulk.Context.DefaultColumns.Count > 0;

            string MergeCommandText = UpdateFromStagingTemplate;
            MergeCommandText = MergeCommandText.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                .Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context))
                .Replace("@(Model.UpdateSetFields)", GetUpdateSetFields(context))
                .Replace("@(Model.UpdateSetValues)", GetUpdateSetValues(context))
                .Replace("@(Model.RowNumberCondition)", bulk.UseRowNumber ? "AND ZZZ_Row_Number = 1 " : "");

            if (runUpdateCountOrOutput)
            {
                MergeCommandText = MergeCommandText.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context)).Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context));
                MergeCommandText = AppendOutputTableStatements(context, MergeCommandText, true, true);
            }

            CachedUpdateSql = MergeCommandText;
        }

        cmd.CommandText = BuildStatementSql(context, cmd, CachedUpdateSql, true)
            .Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Selects the matched rows' current values from InputColumns, tagged UPDATE, without adding
    /// parameters.
    /// </summary>
    public void SetUpdateOutputInsertedCommand(BulkContext context, DbCommand cmd)
    {
        cmd.CommandText = InsertOutputSelectSql.Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.Action)", "UPDATE");
        cmd.CommandText = BuildStatementSql(context, cmd, cmd.CommandText, false);
    }

    /// <summary>
    /// Same selection using OutputColumns, also tagged UPDATE.
    /// </summary>
    public void SetUpdateOutputDeletedCommand(BulkContext context, DbCommand cmd)
    {
        cmd.CommandText = DeleteOutputSelectSql.Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName)
            .Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.Action)", "UPDATE");
        cmd.CommandText = BuildStatementSql(context, cmd, cmd.CommandText, false);
    }

    /// <summary>
    /// Delete, insert, update and merge binding all go through BindParameters with no differences.
    /// </summary>
    public void BindDeleteParameters(BulkContext context, DbCommand cmd)
    {
        BindParameters(context, cmd);
    }

    public void BindInsertParameters(BulkContext context, DbCommand cmd)
    {
        BindParameters(context, cmd);
    }

    public void BindUpdateParameters(BulkContext context, DbCommand cmd)
    {
        BindParameters(context, cmd);
    }

    /// <summary>
    /// Must mirror BuildStatementSql: the Execute kind binds per-row values, and every other kind
    /// binds only the two index bounds.
    /// </summary>
    public void BindParameters(BulkContext context, DbCommand cmd)
    {
        if (context.Kind == ActionKind.Execute)
        {
            BindRowParameters(context, cmd);
            return;
        }

        BindRangeParameters(context, cmd);
    }

    /// <summary>
    /// Advances CurrentData once per row from CurrentIndex to MaxIndex, so the reader must sit just
    /// before the batch's first row; MoveNext's result is not checked. Values are read by column
    /// Reference, and null becomes DBNull.Value.
    /// </summary>
    public void BindRowParameters(BulkContext context, DbCommand cmd)
    {
        BulkOperation bulk = context.Operation;
        List<ColumnMappingState> columns = context.Operation.ActionType == BulkOperationActionType.Delete ? bulk.Context.ReorderedColumns : bulk.Context.AddedColumns;

        // When ParameterValues is supplied and empty, the first call reads the batch's values and
        // saves them under their full parameter names. A later call with it already filled skips
        // the reader and assigns the saved values, so the same batch can be bound again without
        // reading data.
        if (context.ParameterValues != null)
        {
            var parameterValues = context.ParameterValues;

            if (parameterValues.Count == 0)
            {
                for (int rowIndex = context.CurrentIndex; rowIndex <= context.MaxIndex; rowIndex++)
                {
                    context.CurrentData.MoveNext();

                    for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                    {
                        ColumnMappingState column = columns[columnIndex];

                        string rowText = (context.Operation.UseAbsoluteParameterIndex ? rowIndex : rowIndex - context.CurrentIndex).ToString() + "_";
                        // Same name as in BuildUnionValuesSql with ParameterPrefix in front, so it
                        // equals the created parameter's ParameterName. For batch-relative row 0,
                        // column 2 and the default prefix the name is :z_0_2.
                        string parameterName = string.Concat(ParameterPrefix, "z_", context.Operation.CommandParameterPrefix, rowText, columnIndex, context.Operation.CommandParameterSuffix);
                        object value = context.CurrentData.GetValue(column.Reference);

                        parameterValues.Add(parameterName, value ?? DBNull.Value);
                    }
                }
            }

            foreach (KeyValuePair<string, object> parameterValue in parameterValues)
            {
                cmd.Parameters[parameterValue.Key].Value = parameterValue.Value;
            }

            return;
        }

        // Without saved values, each row is read and assigned straight to the command's
        // parameters.
        for (int rowIndex = context.CurrentIndex; rowIndex <= context.MaxIndex; rowIndex++)
        {
            context.CurrentData.MoveNext();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnMappingState column = columns[columnIndex];

                string rowText = (context.Operation.UseAbsoluteParameterIndex ? rowIndex : rowIndex - context.CurrentIndex).ToString() + "_";
                string parameterName = string.Concat(ParameterPrefix, "z_", context.Operation.CommandParameterPrefix, rowText, columnIndex, context.Operation.CommandParameterSuffix);
                object value = context.CurrentData.GetValue(column.Reference);

                cmd.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// Recomputes the names built in BuildIndexRangeSql and binds the inclusive range. For
    /// CurrentIndex 100 and MaxIndex 199 the select reads ZZZ_INDEX 100 through 199.
    /// </summary>
    public void BindRangeParameters(BulkContext context, DbCommand cmd)
    {
        string rowText = context.Operation.UseAbsoluteParameterIndex ? context.CurrentIndex.ToString() + "_" : "";
        string indexStartName = string.Concat(ParameterPrefix, context.Operation.CommandParameterPrefix, rowText, "IndexStart", context.Operation.CommandParameterSuffix);
        string indexEndName = string.Concat(ParameterPrefix, context.Operation.CommandParameterPrefix, rowText, "IndexEnd", context.Operation.CommandParameterSuffix);

        cmd.Parameters[indexStartName].Value = context.CurrentIndex;
        cmd.Parameters[indexEndName].Value = context.MaxIndex;
    }

    /// <summary>
    /// Binds the widest range, 0 through int.MaxValue, so every stored index qualifies. These names
    /// use an @ prefix rather than ParameterPrefix, so they match only parameters created with @
    /// names.
    /// </summary>
    public void BindRangeParametersNamed(BulkContext context, DbCommand cmd)
    {
        string rowText = context.Operation.UseAbsoluteParameterIndex ? context.CurrentIndex.ToString() + "_" : "";
        string indexStartName = string.Concat("@", context.Operation.CommandParameterPrefix, rowText, "IndexStart", context.Operation.CommandParameterSuffix);
        string indexEndName = string.Concat("@", context.Operation.CommandParameterPrefix, rowText, "IndexEnd", context.Operation.CommandParameterSuffix);

        cmd.Parameters[indexStartName].Value = 0;
        cmd.Parameters[indexEndName].Value = int.MaxValue;
    }

    public void BindMergeParameters(BulkContext context, DbCommand cmd)
    {
        BindParameters(context, cmd);
    }

    /// <summary>
    /// Compares each concurrency column between destination and staging. "AND " is prefixed only
    /// when there is at least one column, so the text can extend an existing condition. With no
    /// columns the result is empty and is rebuilt on every call.
    /// </summary>
    public string GetConcurrencyCondition(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedConcurrencyCondition))
        {
            CachedConcurrencyCondition = string.Join(", ", context.Operation.Context.ConcurrencyColumns.Select(c => "DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName));

            if (!string.IsNullOrEmpty(CachedConcurrencyCondition))
                CachedConcurrencyCondition = "AND " + CachedConcurrencyCondition;
        }

        return CachedConcurrencyCondition;
    }

    /// <summary>
    /// ExpressionColumns are used when the current action's own expression flag is set, for merge,
    /// synchronize or insert; otherwise SkippedColumns are used. GetInsertStagingNames applies the
    /// same test, which keeps the two lists aligned.
    /// </summary>
    public string GetInsertColumnNames(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedMergeColumnList))
        {
            BulkOperation bulk = context.Operation;
            if (bulk.ActionType == BulkOperationActionType.Merge && bulk.UseMergeExpressionColumns || bulk.ActionType == BulkOperationActionType.Synchronize && bulk.UseSynchronizeExpressionColumns || bulk.ActionType == BulkOperationActionType.Insert && bulk.UseInsertExpressionColumns)
                CachedMergeColumnList = string.Join(", ", bulk.Context.ExpressionColumns.Select(c => c.DbTypeName));
            else
                CachedMergeColumnList = string.Join(", ", bulk.Context.SkippedColumns.Select(c => c.DbTypeName));
        }

        return CachedMergeColumnList;
    }

    /// <summary>
    /// Staging side of the insert. A non-empty FormulaInsert replaces the staging column name at
    /// its position, so the formula supplies that destination column's value.
    /// </summary>
    public string GetInsertStagingNames(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedInsertStagingNames))
        {
            BulkOperation bulk = context.Operation;
            List<ColumnMappingState> columns;
            if (bulk.ActionType == BulkOperationActionType.Merge && bulk.UseMergeExpressionColumns || bulk.ActionType == BulkOperationActionType.Synchronize && bulk.UseSynchronizeExpressionColumns || bulk.ActionType == BulkOperationActionType.Insert && bulk.UseInsertExpressionColumns)
                columns = bulk.Context.ExpressionColumns;
            else
                columns = bulk.Context.SkippedColumns;

            CachedInsertStagingNames = string.Join(", ", columns.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaInsert) ? c.Mapping.FormulaInsert : c.ColumnName));
        }

        return CachedInsertStagingNames;
    }

    /// <summary>
    /// Builds DestinationTable.X AS Y for each OutputColumns entry. When there are none it falls
    /// back to "1", so the select or OUTPUT list is still valid SQL.
    /// </summary>
    public string GetOutputDeletedColumns(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedOutputDeletedColumns))
        {
            CachedOutputDeletedColumns = string.Join(", ", context.Operation.Context.OutputColumns.Select(c => "DestinationTable." + c.DbTypeName + " AS " + c.ColumnName));

            if (string.IsNullOrEmpty(CachedOutputDeletedColumns))
                CachedOutputDeletedColumns = "1";
        }

        return CachedOutputDeletedColumns;
    }

    /// <summary>
    /// Same construction over InputColumns, with the same "1" fallback.
    /// </summary>
    public string GetOutputInsertedColumns(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedOutputInsertedColumns))
        {
            CachedOutputInsertedColumns = string.Join(", ", context.Operation.Context.InputColumns.Select(c => "DestinationTable." + c.DbTypeName + " AS " + c.ColumnName));

            if (string.IsNullOrEmpty(CachedOutputInsertedColumns))
                CachedOutputInsertedColumns = "1";
        }

        return CachedOutputInsertedColumns;
    }

    /// <summary>
    /// Builds the output table's CREATE statement with the $action and ZZZ_INDEX columns first.
    /// includeDeleted and includeInserted only matter on the first call; afterwards the cached text
    /// is returned whatever flags are passed. An empty OutputColumns or InputColumns list adds a
    /// ZZZ_Deleted or ZZZ_Inserted column, while a null list adds nothing.
    /// </summary>
    public string GetTemporaryTableColumns(BulkContext context, bool includeDeleted, bool includeInserted)
    {
        if (string.IsNullOrEmpty(CachedTemporaryTableColumns))
        {
            var str = context.Operation.Context.SchemaTable.IsSqlAzure ? CreateTemporaryTablePrimaryKeySql : CreateTemporaryTableSql;

            var outputString = new List<string>();
            outputString.Add("[$action] VARCHAR(100) NULL");
            outputString.Add("ZZZ_INDEX NUMBER(38) NULL");

            if (includeDeleted)
            {
                if (context.Operation.Context.OutputColumns != null)
                {
                    if (context.Operation.Context.OutputColumns.Count > 0)
                    {
                        outputString.AddRange(context.Operation.Context.OutputColumns.Select(c => c.ColumnName + " " + c.SchemaColumn.TypeDefinition));
                    }
                    else
                    {
                        outputString.Add("ZZZ_Deleted INT NULL");
                    }
                }
            }

            if (includeInserted)
            {
                if (context.Operation.Context.InputColumns != null)
                {
                    if (context.Operation.Context.InputColumns.Count > 0)
                    {
                        outputString.AddRange(context.Operation.Context.InputColumns.Select(c => c.ColumnName + " " + c.SchemaColumn.TypeDefinition));
                    }
                    else
                    {
                        outputString.Add("ZZZ_Inserted INT NULL");
                    }
                }
            }

            str = str.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", outputString));
            CachedTemporaryTableColumns = str;
        }

        return CachedTemporaryTableColumns;
    }

    /// <summary>
    /// Returns the drop template with its table token unfilled, because callers rename or fill it.
    /// </summary>
    public string GetDropTableSql(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedDropTableSql))
            CachedDropTableSql = DropTemporaryTableSql;

        return CachedDropTableSql;
    }

    /// <summary>
    /// Returns the select-all template with its OutputTableName token unfilled.
    /// </summary>
    public string GetSelectOutputSql(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedSelectOutputSql))
            CachedSelectOutputSql = SelectOutputTableSql;

        return CachedSelectOutputSql;
    }

    /// <summary>
    /// Builds the destination-to-staging match over ConvertedColumns, cached separately for each
    /// action type. With more than one key, each column matches when its values are equal or both
    /// NULL; a single key uses plain equality. For keys A and B: (DestinationTable.A =
    /// StagingTable.A OR (DestinationTable.A IS NULL AND StagingTable.A IS NULL)) AND the same for
    /// B. Any other action type throws.
    /// </summary>
    public string GetPrimaryKeyStagingJoin(BulkContext context)
    {
        List<ColumnMappingState> keys = context.Operation.Context.ConvertedColumns;

        if (context.Operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(CachedPrimaryKeyJoin))
            {
                if (keys.Count > 1)
                    CachedPrimaryKeyJoin = string.Join(" AND ", keys.Select(c => "(DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName + " OR (DestinationTable." + c.DbTypeName + " IS NULL AND StagingTable." + c.ColumnName + " IS NULL))"));
                else
                    CachedPrimaryKeyJoin = string.Join(" AND ", keys.Select(c => "DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName));
            }
            return CachedPrimaryKeyJoin;
        }
        else if (context.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(CachedPrimaryKeyJoinUpdate))
            {
                // For update, delete, merge and synchronize, a mapping's key formula for that
                // action replaces the staging side of the comparison. Insert ignores these
                // formulas.
                if (keys.Count > 1)
                    CachedPrimaryKeyJoinUpdate = string.Join(" AND ", keys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyUpdate)
                        ? "DestinationTable." + c.DbTypeName + " = " + c.Mapping.FormulaPrimaryKeyUpdate
                        : "(DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName + " OR (DestinationTable." + c.DbTypeName + " IS NULL AND StagingTable." + c.ColumnName + " IS NULL))"));
                else
                    CachedPrimaryKeyJoinUpdate = string.Join(" AND ", keys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyUpdate)
                        ? "DestinationTable." + c.DbTypeName + " = " + c.Mapping.FormulaPrimaryKeyUpdate
                        : "DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName));
            }
            return CachedPrimaryKeyJoinUpdate;
        }
        else if (context.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedPrimaryKeyJoinDelete))
            {
                if (keys.Count > 1)
                    CachedPrimaryKeyJoinDelete = string.Join(" AND ", keys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyDelete)
                        ? "DestinationTable." + c.DbTypeName + " = " + c.Mapping.FormulaPrimaryKeyDelete
                        : "(DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName + " OR (DestinationTable." + c.DbTypeName + " IS NULL AND StagingTable." + c.ColumnName + " IS NULL))"));
                else
                    CachedPrimaryKeyJoinDelete = string.Join(" AND ", keys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyDelete)
                        ? "DestinationTable." + c.DbTypeName + " = " + c.Mapping.FormulaPrimaryKeyDelete
                        : "DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName));
            }
            return CachedPrimaryKeyJoinDelete;
        }
        else if (context.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(CachedPrimaryKeyJoinMerge))
            {
                if (keys.Count > 1)
                    CachedPrimaryKeyJoinMerge = string.Join(" AND ", keys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyMerge)
                        ? "DestinationTable." + c.DbTypeName + " = " + c.Mapping.FormulaPrimaryKeyMerge
                        : "(DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName + " OR (DestinationTable." + c.DbTypeName + " IS NULL AND StagingTable." + c.ColumnName + " IS NULL))"));
                else
                    CachedPrimaryKeyJoinMerge = string.Join(" AND ", keys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyMerge)
                        ? "DestinationTable." + c.DbTypeName + " = " + c.Mapping.FormulaPrimaryKeyMerge
                        : "DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName));
            }
            return CachedPrimaryKeyJoinMerge;
        }
        else if (context.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(CachedPrimaryKeyJoinSynchronize))
            {
                if (keys.Count > 1)
                    CachedPrimaryKeyJoinSynchronize = string.Join(" AND ", keys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeySynchronize)
                        ? "DestinationTable." + c.DbTypeName + " = " + c.Mapping.FormulaPrimaryKeySynchronize
                        : "(DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName + " OR (DestinationTable." + c.DbTypeName + " IS NULL AND StagingTable." + c.ColumnName + " IS NULL))"));
                else
                    CachedPrimaryKeyJoinSynchronize = string.Join(" AND ", keys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeySynchronize)
                        ? "DestinationTable." + c.DbTypeName + " = " + c.Mapping.FormulaPrimaryKeySynchronize
                        : "DestinationTable." + c.DbTypeName + " = StagingTable." + c.ColumnName));
            }
            return CachedPrimaryKeyJoinSynchronize;
        }
        else
        {
            throw new Exception("Unsupported Action!!!");
        }
    }

    /// <summary>
    /// Column definitions for the staging temporary table: the name is DataTypeName when set, else
    /// the schema column's escaped name, followed by its TypeDefinition. Delete uses
    /// ReorderedColumns with its own cache, and every other action shares CachedTemporaryColumns
    /// over AddedColumns.
    /// </summary>
    public string GetTemporaryColumnList(BulkContext context)
    {
        if (context.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeleteTemporaryColumns))
                CachedDeleteTemporaryColumns = string.Join(", ", context.Operation.Context.ReorderedColumns.Select(c => (string.IsNullOrEmpty(c.DataTypeName) ? c.SchemaColumn.EscapedName : c.DataTypeName) + " " + c.SchemaColumn.TypeDefinition));

            return CachedDeleteTemporaryColumns;
        }

        if (string.IsNullOrEmpty(CachedTemporaryColumns))
            CachedTemporaryColumns = string.Join(", ", context.Operation.Context.AddedColumns.Select(c => (string.IsNullOrEmpty(c.DataTypeName) ? c.SchemaColumn.EscapedName : c.DataTypeName) + " " + c.SchemaColumn.TypeDefinition));

        return CachedTemporaryColumns;
    }

    /// <summary>
    /// Bare list of destination column names for the SET (...) = (SELECT ...) form.
    /// </summary>
    public string GetUpdateSetFields(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedUpdateSetFields))
            CachedUpdateSetFields = string.Join(", ", context.Operation.Context.TypedColumns.Select(c => c.DbTypeName));

        return CachedUpdateSetFields;
    }

    /// <summary>
    /// Builds name = value pairs instead of a bare list, checking UpdateIfNotNull before
    /// FormulaUpdate. It shares CachedUpdateSetFields with GetUpdateSetFields, so whichever of the
    /// two runs first fixes the text both return afterwards.
    /// </summary>
    public string GetUpdateSetFieldsAlt(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedUpdateSetFields))
            CachedUpdateSetFields = string.Join(", ", context.Operation.Context.TypedColumns.Select(c =>
            {
                if (c.Mapping != null && c.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    return c.DbTypeName + " = COALESCE(StagingTable." + c.ColumnName + ", DestinationTable." + c.DbTypeName + ")";

                if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaUpdate))
                    return c.DbTypeName + " = " + c.Mapping.FormulaUpdate;

                return c.DbTypeName + " = StagingTable." + c.ColumnName;
            }));

        return CachedUpdateSetFields;
    }

    /// <summary>
    /// Values for each TypedColumns entry, in the same order as GetUpdateSetFields. FormulaUpdate
    /// takes precedence, then UpdateIfNotNull, which uses COALESCE to keep the destination value
    /// when staging holds NULL; otherwise the staging column is used. For columns P with
    /// UpdateIfNotNull and Q, with matching names, the result is COALESCE(StagingTable.P,
    /// DestinationTable.P), StagingTable.Q.
    /// </summary>
    public string GetUpdateSetValues(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedUpdateSetValues))
            CachedUpdateSetValues = string.Join(", ", context.Operation.Context.TypedColumns.Select(c =>
            {
                if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaUpdate))
                    return c.Mapping.FormulaUpdate;

                if (c.Mapping != null && c.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    return "COALESCE(StagingTable." + c.ColumnName + ", DestinationTable." + c.DbTypeName + ")";

                return "StagingTable." + c.ColumnName;
            }));

        return CachedUpdateSetValues;
    }
}
