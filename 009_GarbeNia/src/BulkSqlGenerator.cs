/*
 * Builds the SQL text and parameters for batched bulk delete, insert, update, merge and
 * synchronize commands by filling "@(Model.X)" placeholders in fixed string templates with plain
 * string Replace calls. Each Build method picks a template and fills in the parts that depend only
 * on the operation's column lists, often caching the result on the first call. It then passes the
 * text to BuildCommandText, which inserts the staging rows in one of two forms: a UNION ALL of
 * parameterized SELECT ... FROM DUAL rows, or a range query over a temporary table. Destination,
 * identity and output table names are filled in last, on every call. The Execute and SetParameters
 * methods bind values by the same generated parameter names, so they only work on a command built
 * here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Every Cached* field is built from the first batch that needs it and then reused, so all batches
/// given to one instance must share the same operation settings and column lists. An empty string
/// is the "not built" marker, so a cached value that comes out empty is rebuilt on every call.
/// </summary>
internal class BulkSqlGenerator
{
    /// <summary>
    /// Identity-insert on/off pair; only the destination table name is filled in.
    /// </summary>
    internal const string IdentityInsertOnTemplate = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON";
    internal const string IdentityInsertOffTemplate = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF";
    /// <summary>
    /// A LINQ to SQL XML mapping with one table and one type; BuildMappingSource fills in the table
    /// name, the entity type's full name and one Column element per override column.
    /// </summary>
    internal const string MappingXmlTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"DRALAVEL_Projects\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";
    /// <summary>
    /// Deletes at most BatchSize destination rows that have no matching key in the staging set. The
    /// doubled FROM is the T-SQL form that lets DELETE target the alias DestinationTable.
    /// </summary>
    internal const string DeleteNotInStagingTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";
    /// <summary>
    /// Same batched delete with an OUTPUT list added. The action is the literal 'DELETE' and the
    /// index is -1, because the deleted rows are exactly those with no staging row to point back
    /// to.
    /// </summary>
    internal const string DeleteOutputTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS DRALAVEL_INDEX,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";
    /// <summary>
    /// Deletes destination rows that have a staging match. The join runs on a second, aliased copy
    /// of the destination, and the rowid comparison ties each outer row to its joined copy.
    /// </summary>
    internal const string DeleteExistsTemplate = "DELETE  FROM @(Model.DestinationTableName) \r\nWHERE EXISTS (\r\n    SELECT 1 FROM @(Model.DestinationTableName) DestinationTable\r\n    INNER JOIN (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON\r\n        @(Model.PrimaryKeyStagingJoin)\r\n        AND @(Model.DestinationTableName).rowid = DestinationTable.rowid\r\n)";
    /// <summary>
    /// Plain insert from the staging set. InsertColumnNames and InsertStagingNames must list the
    /// same number of items in the same order, which holds because both helpers read the same
    /// column list.
    /// </summary>
    internal const string InsertSelectTemplate = "INSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Oracle multi-table insert. Each staging row goes into the destination, and a second row
    /// records its DRALAVEL_INDEX with the sequence's currval. Inserted identities can then be
    /// joined back to their source row through the identity table.
    /// </summary>
    internal const string InsertAllIdentityTemplate = "\r\nINSERT ALL\r\n  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n  VALUES (@(Model.InsertColumnNames))\r\n  INTO \"@(Model.IdentityTableName)\" (DRALAVEL_INDEX, SEQUENCE_NUMBER) VALUES (\"DRALAVEL_INDEX\", @(Model.SequenceName).currval)\r\nSELECT  \"DRALAVEL_INDEX\", @(Model.InsertStagingNames)\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// This variant has no value columns: each staging row inserts a default row and records its
    /// sequence value against DRALAVEL_INDEX.
    /// </summary>
    internal const string InsertAllDefaultIdentityTemplate = "\r\nINSERT ALL\r\n  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)\r\n  INTO \"@(Model.IdentityTableName)\" (DRALAVEL_INDEX, SEQUENCE_NUMBER) VALUES (\"DRALAVEL_INDEX\", @(Model.SequenceName).currval)\r\nSELECT  \"DRALAVEL_INDEX\"\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Inserts one row that takes every default; FirstColumn is named only because the column list
    /// can't be empty.
    /// </summary>
    internal const string InsertDefaultValuesTemplate = "INSERT INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";
    /// <summary>
    /// Like InsertAllDefaultIdentityTemplate, but it also selects InsertStagingNames from the
    /// staging set; only the index is written to the identity table.
    /// </summary>
    internal const string InsertAllDefaultIdentityStagingTemplate = "\r\nINSERT ALL\r\n  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)\r\n  INTO \"@(Model.IdentityTableName)\" (DRALAVEL_INDEX, SEQUENCE_NUMBER) VALUES (\"DRALAVEL_INDEX\", @(Model.SequenceName).currval)\r\nSELECT  \"DRALAVEL_INDEX\", @(Model.InsertStagingNames)\r\nFROM    (@(Model.StagingTable))";
    /// <summary>
    /// Oracle-style update that fills the SET column tuple from a correlated subquery over the
    /// staging set. The WHERE EXISTS repeats the same key join so destination rows without a
    /// staging match are left untouched instead of being set to NULL by an empty subquery.
    /// </summary>
    internal const string UpdateSetSubqueryTemplate = "UPDATE  @(Model.DestinationTableName) DestinationTable\r\nSET     (@(Model.UpdateSetFields)) = (\r\n    SELECT @(Model.UpdateSetValues)\r\n    FROM  (\r\n              @(Model.StagingTable)\r\n          ) StagingTable \r\n    WHERE\r\n     @(Model.PrimaryKeyStagingJoin)\r\n)\r\nWHERE EXISTS (SELECT 1\r\n             FROM (\r\n                      @(Model.StagingTable)\r\n                  ) StagingTable\r\n             WHERE\r\n             @(Model.PrimaryKeyStagingJoin))\r\n";
    /// <summary>
    /// Inserts only the staging rows whose key has no destination match; if the key join is "1 =
    /// 2", NOT EXISTS is true for every row and all rows are inserted.
    /// </summary>
    internal const string InsertNotExistsTemplate = "\r\n        INSERT INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n        SELECT  @(Model.InsertStagingNames)\r\n        FROM    (@(Model.StagingTable)) StagingTable\r\n        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable \r\n        WHERE @(Model.PrimaryKeyStagingJoin))\r\n        ";
    /// <summary>
    /// Combines the NOT EXISTS key filter with the identity-table INSERT ALL, so only new rows are
    /// inserted and only those get a sequence record.
    /// </summary>
    internal const string InsertAllNotExistsTemplate = "\r\n        INSERT ALL\r\n          INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n          VALUES (@(Model.InsertColumnNames))\r\n          INTO \"@(Model.IdentityTableName)\" (DRALAVEL_INDEX, SEQUENCE_NUMBER) VALUES (\"DRALAVEL_INDEX\", @(Model.SequenceName).currval)\r\n        SELECT  \"DRALAVEL_INDEX\", @(Model.InsertStagingNames)\r\n        FROM    (@(Model.StagingTable)) StagingTable\r\n        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable \r\n        WHERE @(Model.PrimaryKeyStagingJoin))\r\n        ";
    /// <summary>
    /// UpdateSetFields and UpdateSetValues must come from the same column list in the same order,
    /// so that the tuple on the left pairs up with the subquery's select list.
    /// </summary>
    internal const string UpdateSetExistsTemplate = "UPDATE  @(Model.DestinationTableName) DestinationTable\r\nSET     (@(Model.UpdateSetFields)) = (\r\n    SELECT @(Model.UpdateSetValues)\r\n    FROM  (\r\n              @(Model.StagingTable)\r\n          ) StagingTable \r\n    WHERE\r\n     @(Model.PrimaryKeyStagingJoin)\r\n)\r\nWHERE EXISTS (SELECT 1\r\n             FROM (\r\n                      @(Model.StagingTable)\r\n                  ) StagingTable\r\n             WHERE\r\n             @(Model.PrimaryKeyStagingJoin))\r\n";
    /// <summary>
    /// RowNumberCondition sits directly before THEN with no space between them, so its text must
    /// end with a space. The builders pass either "AND DRALAVEL_Row_Number = 1 " or an empty
    /// string.
    /// </summary>
    internal const string MergeInsertUpdateTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";
    /// <summary>
    /// Adds an OUTPUT list of $action, the staging index and the deleted and inserted columns. Each
    /// affected row can then be matched to the staging row that produced it.
    /// </summary>
    internal const string MergeOutputTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_INDEX,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";
    /// <summary>
    /// Insert-only merge: matched keys are skipped and unmatched staging rows are inserted.
    /// </summary>
    internal const string MergeInsertOnlyTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";
    internal const string MergeInsertOutputTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";
    /// <summary>
    /// Rebuilds merge output from two queries. Inserted rows come from the identity table joined to
    /// the destination by sequence number, and updated rows come from joining the destination to
    /// the staging set by key. UNION, not UNION ALL, removes rows that appear in both parts.
    /// </summary>
    internal const string SelectIdentityOutputTemplate = "SELECT \"DRALAVEL_INDEX\", 'INSERT' AS \"DRALAVEL_Action\", @(Model.OutputInserted)\r\nFROM @(Model.IdentityTableName) IdentityTable\r\nINNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.\"SEQUENCE_NUMBER\" = DestinationTable.@(Model.IdentityName)\r\nUNION SELECT \"DRALAVEL_INDEX\", 'UPDATE' AS \"DRALAVEL_action\", @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) DestinationTable\r\nINNER JOIN  (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)\r\n";
    /// <summary>
    /// The identity table keeps its rows across commits for the rest of the session (ON COMMIT
    /// PRESERVE ROWS), so TruncateIdentityTableTemplate is what clears it between uses.
    /// </summary>
    internal const string CreateIdentityTableTemplate = "CREATE GLOBAL TEMPORARY TABLE @(Model.IdentityTableName) (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS";
    internal const string TruncateIdentityTableTemplate = "TRUNCATE TABLE @(Model.IdentityTableName)";
    /// <summary>
    /// PL/SQL block that truncates the identity table and then drops it. Each step goes through
    /// EXECUTE IMMEDIATE because DDL can't be written directly inside a PL/SQL block.
    /// </summary>
    internal const string DropIdentityTableBlockTemplate = "\r\nBEGIN\r\n    EXECUTE IMMEDIATE 'TRUNCATE TABLE @(Model.IdentityTableName)';\r\n    EXECUTE IMMEDIATE 'DROP TABLE @(Model.IdentityTableName)';\r\nEND;";
    internal const string SelectInsertedRowsTemplate = "SELECT 'INSERT' AS \"DRALAVEL_Action\", \"DRALAVEL_INDEX\",  @(Model.OutputInserted)\r\nFROM @(Model.IdentityTableName) IdentityTable\r\nINNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.\"SEQUENCE_NUMBER\" = DestinationTable.@(Model.IdentityName)";
    /// <summary>
    /// Output table with two numeric columns; the name is filled in from the caller's
    /// OutputTableName.
    /// </summary>
    internal const string CreateOutputTableTemplate = "CREATE GLOBAL TEMPORARY TABLE @(Model.OutputTableName) (RID NUMBER, IDX NUMBER) ON COMMIT PRESERVE ROWS";
    internal const string DropOutputTableTemplate = "DROP TABLE @(Model.OutputTableName)";
    /// <summary>
    /// The first "@" of "@@(...)" is literal, so the table variable is named "@" plus the temporary
    /// table name. SELECT * INTO then creates a table under the plain name with the same columns.
    /// </summary>
    internal const string DeclareTemporaryTableTemplate = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName)";
    internal const string CreateTemporaryTableTemplate = "CREATE GLOBAL TEMPORARY TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )  ON COMMIT PRESERVE ROWS";
    internal const string TruncateTemporaryTableTemplate = "TRUNCATE TABLE @(Model.TemporaryTableName)";
    /// <summary>
    /// Clustered primary key on DRALAVEL_INDEX. TemporaryTableNamePK is the table name with its
    /// dots removed, so the constraint name stays a single identifier.
    /// </summary>
    internal const string CreateTemporaryTablePkTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( DRALAVEL_INDEX ASC) )";
    internal const string SelectOutputTableTemplate = "SELECT * FROM @(Model.OutputTableName)";
    internal const string DropTemporaryTableTemplate = "DROP TABLE @(Model.TemporaryTableName)";
    /// <summary>
    /// Reads one batch's slice of the temporary table. Both bounds are inclusive and the rows come
    /// back in index order.
    /// </summary>
    internal const string SelectTemporaryRangeTemplate = "SELECT @(Model.TemporaryColumnAlias) FROM @(Model.TemporaryTableName)\r\nWHERE \"DRALAVEL_INDEX\" >= @(Model.IndexStart) AND \"DRALAVEL_INDEX\" <= @(Model.IndexEnd) ORDER BY \"DRALAVEL_INDEX\"";
    /// <summary>
    /// The sort is descending by index, so a later row for the same key wins. DRALAVEL_Row_Number
    /// is filtered by RowNumberCondition in the statement that wraps this.
    /// </summary>
    internal const string RowNumberStagingTemplate = "SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY DRALAVEL_Index DESC ) AS DRALAVEL_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable\r\n";
    /// <summary>
    /// Action is the literal "DELETE" or "UPDATE" chosen by the calling builder; the columns are
    /// the destination's key values for matched rows.
    /// </summary>
    internal const string SelectDeletedOutputTemplate = "\r\nSELECT \"DRALAVEL_INDEX\", '@(Model.Action)' AS \"DRALAVEL_action\", @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) DestinationTable\r\nINNER JOIN  (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)\r\n";
    /// <summary>
    /// Same join as SelectDeletedOutputTemplate, but it returns the identity output columns instead
    /// of the key columns.
    /// </summary>
    internal const string SelectInsertedOutputTemplate = "\r\nSELECT \"DRALAVEL_INDEX\", '@(Model.Action)' AS \"DRALAVEL_action\", @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) DestinationTable\r\nINNER JOIN  (\r\n            @(Model.StagingTable)\r\n        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)\r\n";
    /// <summary>
    /// Creates the shared sequence index table only when the tab view lists no table by that name,
    /// so running the script a second time does not fail.
    /// </summary>
    internal const string CreateSequenceIndexTableScript = "\r\ndeclare n number(10);\r\n\r\nbegin\r\n   select count(*) into n from tab where tname='ZZZPROJECTS_SEQUENCE_INDEX_V1';\r\n\r\n   if (n = 0) then \r\n      execute immediate \r\n      'CREATE GLOBAL TEMPORARY TABLE ZZZPROJECTS_SEQUENCE_INDEX_V1 (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';\r\n   end if;\r\nend;\r\n";

    /// <summary>
    /// Sets a parameter's provider-specific type. BuildValuesCommandText calls it with either
    /// ParameterDbTypeCode or the schema column's DbType.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter;
    /// <summary>
    /// Holds delete SQL whose output clause is already applied but whose staging, destination and
    /// output table placeholders are still unfilled, so each call fills them for its own batch.
    /// </summary>
    public string CachedDeleteSql;
    /// <summary>
    /// Insert SQL cached the same way; the destination and identity table names are filled in per
    /// call.
    /// </summary>
    public string CachedInsertSql;
    public string CachedUpdateInsertSql;
    public string CachedUpdateSql;
    public string CachedInsertColumnNames;
    public string CachedInsertStagingNames;
    /// <summary>
    /// Falls back to "1" when there are no key columns, which keeps the value non-empty once it has
    /// been built.
    /// </summary>
    public string CachedOutputDeletedColumns;
    public string CachedOutputInsertedColumns;
    /// <summary>
    /// Caches the full CREATE statement for the output table, not just a column list.
    /// </summary>
    public string CachedTemporaryTableColumns;
    public string CachedDropTableSql;
    public string CachedSelectOutputSql;
    /// <summary>
    /// One key-join cache per action type, because each action may take its own mapping formula for
    /// key columns.
    /// </summary>
    public string CachedPrimaryKeyJoin;
    public string CachedDeletePrimaryKeyJoin;
    public string CachedMergePrimaryKeyJoin;
    public string CachedUpdatePrimaryKeyJoin;
    public string CachedSynchronizePrimaryKeyJoin;
    public string CachedTemporaryColumnAlias;
    public string CachedTemporaryColumnList;
    public string CachedUpdateSetFields;
    public string CachedUpdateSetAssignments;
    public string CachedUpdateSetValues;
    public string CachedConcurrencyCondition;

    /// <summary>
    /// Prefix of every ParameterName this class creates or looks up. The SQL text writes a literal
    /// ":" before each parameter name, so the text and the parameter names agree only while this
    /// stays ":".
    /// </summary>
    public string ParameterPrefix = ":";
    /// <summary>
    /// Passed to ParameterValueSetter in place of the schema DbType when that DbType's name is
    /// "Int".
    /// </summary>
    public int ParameterDbTypeCode = 112;

    public BulkSqlGenerator()
    {
        // Default type setter; since the field is public, a different delegate can replace it
        // before any command is built.
        ParameterValueSetter = DbParameterBinder.SetOracleDbType;
    }

    /// <summary>
    /// Builds the delete for one batch. The key join, row-number condition and output clause are
    /// fixed on the first call and cached; the staging set and table names are filled in on every
    /// call.
    /// </summary>
    public void BuildDeleteCommand(BulkBatch batch, DbCommand command)
    {
        if (String.IsNullOrEmpty(CachedDeleteSql))
        {
            var operation = batch.Operation;
            // Output is produced when the caller needs affected rows or the context's table is
            // already resolved.
            var isOutput = operation.RequiresRowsAffected || operation.Context.IsTableResolved;

            string sql2 = DeleteExistsTemplate
                .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
                .Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(batch))
                .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeysSetting ? "AND DRALAVEL_Row_Number = 1 " : "");

            if (isOutput)
            {
                sql2 = sql2.Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(batch));
                // Called with includeDeleted true and includeInserted false, so the output table
                // gets key columns but no identity columns.
                sql2 = ApplyOutputTableClause(batch, sql2, true, false);
            }

            CachedDeleteSql = sql2;
        }

        // The output table name is the batch table name plus "z", and its PK name also drops the
        // dots. For example, batch table "s.t" gives "s.tz" and "stz".
        command.CommandText = BuildCommandText(batch, command, CachedDeleteSql, true)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Selects the destination rows that match the staging keys, labelled DELETE. With
    /// addParameters false, the staging SQL names row parameters but none are attached to the
    /// command here.
    /// </summary>
    public void BuildDeleteOutputCommand(BulkBatch batch, DbCommand command)
    {
        command.CommandText = SelectDeletedOutputTemplate
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(batch))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.Action)", "DELETE");
        command.CommandText = BuildCommandText(batch, command, command.CommandText, false);
    }

    /// <summary>
    /// Only the table name is substituted; the batch argument is not read.
    /// </summary>
    public void BuildDropTemporaryTableCommand(BulkBatch batch, DbCommand command, string tableName)
    {
        string sql2 = DropTemporaryTableTemplate.Replace("@(Model.TemporaryTableName)", tableName);
        command.CommandText = sql2;
    }

    /// <summary>
    /// Empties the named temporary table and keeps its definition.
    /// </summary>
    public void BuildTruncateTemporaryTableCommand(BulkBatch batch, DbCommand command, string tableName)
    {
        string sql2 = TruncateTemporaryTableTemplate.Replace("@(Model.TemporaryTableName)", tableName);
        command.CommandText = sql2;
    }

    /// <summary>
    /// Builds the insert for one batch. The choice of template and all column lists are cached on
    /// the first call.
    /// </summary>
    public void BuildInsertCommand(BulkBatch batch, DbCommand command)
    {
        if (String.IsNullOrEmpty(CachedInsertSql))
        {
            var operation = batch.Operation;
            var context = operation.Context;
            // Unlike delete, insert also produces output when the context has any filters.
            var isOutput = operation.RequiresRowsAffected || context.Filters.Count > 0;
            // Both operands of & are evaluated. The identity table is used only when the target
            // has a sequence name and output is wanted.
            var useIdentityTable = !String.IsNullOrEmpty(context.TargetTable.SequenceName) & isOutput;
            string sql2;

            // With ChildTables the insert lists explicit columns; without them, each statement
            // inserts a row of defaults.
            if (context.ChildTables.Count > 0)
            {
                sql2 = useIdentityTable ? InsertAllIdentityTemplate : InsertSelectTemplate;
            }
            else
            {
                sql2 = useIdentityTable ? InsertAllDefaultIdentityTemplate : InsertDefaultValuesTemplate;
                // Uses the identity column when the table has one, else its first column; an empty
                // Columns list throws ArgumentOutOfRangeException here.
                Column firstColumn = context.TargetTable.IdentityColumn ?? context.TargetTable.Columns[0];
                sql2 = sql2.Replace("@(Model.FirstColumn)", firstColumn.EscapedName);
            }

            sql2 = sql2.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(batch))
                .Replace("@(Model.PrimaryKeyStagingJoin)", operation.InsertIfNotExistsSetting ? GetPrimaryKeyStagingJoin(batch) : "1 = 2")
                .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(batch));

            if (isOutput)
            {
                // The sequence name is filled in only on the output path, which is also the only
                // path that can pick an identity-table template.
                sql2 = sql2.Replace("@(Model.OutputInserted)", GetOutputInsertedNames(batch))
                    .Replace("@(Model.SequenceName)", context.TargetTable.SequenceName);
                sql2 = ApplyOutputTableClause(batch, sql2, false, true);
            }

            CachedInsertSql = sql2;
        }

        // IdentityTableName is filled per call from batch.SequenceIndexTableName, so the cached
        // text can serve batches that use different identity tables.
        command.CommandText = BuildCommandText(batch, command, CachedInsertSql, true)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
    }

    /// <summary>
    /// Creates the session-scoped table that InsertAll* templates fill with index and sequence
    /// pairs.
    /// </summary>
    public void BuildCreateIdentityTableCommand(BulkBatch batch, DbCommand command)
    {
        string sql2 = CreateIdentityTableTemplate.Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
        command.CommandText = sql2;
    }

    /// <summary>
    /// Returns each inserted row's index and output columns by joining the identity table's
    /// sequence numbers to the destination's identity column. The target must have an
    /// IdentityColumn, otherwise reading EscapedName throws NullReferenceException.
    /// </summary>
    public void BuildSelectInsertedIdentityCommand(BulkBatch batch, DbCommand command)
    {
        string sql2 = SelectInsertedRowsTemplate
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedNames(batch))
            .Replace("@(Model.IdentityName)", batch.Operation.Context.TargetTable.IdentityColumn.EscapedName);
        command.CommandText = sql2;
    }

    /// <summary>
    /// Clears the identity table's rows so the next batch starts with no stale index and sequence
    /// pairs.
    /// </summary>
    public void BuildTruncateIdentityTableCommand(BulkBatch batch, DbCommand command)
    {
        string sql2 = TruncateIdentityTableTemplate.Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
        command.CommandText = sql2;
    }

    /// <summary>
    /// Builds the PL/SQL block that truncates and then drops the identity table.
    /// </summary>
    public void BuildDropIdentityTableCommand(BulkBatch batch, DbCommand command)
    {
        string sql2 = DropIdentityTableBlockTemplate.Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
        command.CommandText = sql2;
    }

    /// <summary>
    /// With ChildTables the statement is the SET-subquery update; otherwise it is a default-values
    /// insert, with or without the identity table, chosen the same way as in BuildInsertCommand.
    /// </summary>
    public void BuildUpdateInsertCommand(BulkBatch batch, DbCommand command)
    {
        if (String.IsNullOrEmpty(CachedUpdateInsertSql))
        {
            var operation = batch.Operation;
            var context = operation.Context;
            var isOutput = operation.RequiresRowsAffected || context.Filters.Count > 0;
            var useIdentityTable = !String.IsNullOrEmpty(context.TargetTable.SequenceName) & isOutput;
            string sql2;

            if (context.ChildTables.Count > 0)
            {
                sql2 = UpdateSetSubqueryTemplate;
            }
            else
            {
                sql2 = useIdentityTable ? InsertAllDefaultIdentityTemplate : InsertDefaultValuesTemplate;
                Column firstColumn = context.TargetTable.IdentityColumn ?? context.TargetTable.Columns[0];
                sql2 = sql2.Replace("@(Model.FirstColumn)", firstColumn.EscapedName)
                    .Replace("@(Model.SequenceName)", context.TargetTable.SequenceName);
            }

            // These replacements run on whichever template was chosen; the default-value templates
            // contain no update placeholders, so those calls leave them unchanged.
            sql2 = sql2.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
                .Replace("@(Model.UpdateSetFields)", GetUpdateSetFields(batch))
                .Replace("@(Model.UpdateSetValues)", GetUpdateSetValues(batch));

            CachedUpdateInsertSql = sql2;
        }

        command.CommandText = BuildCommandText(batch, command, CachedUpdateInsertSql, true)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
    }

    public void BuildInsertNotExistsCommand(BulkBatch batch, DbCommand command)
    {
        // Not cached: the text is rebuilt from the template on every call, although the helper
        // strings it uses are cached.
        string sql2 = InsertNotExistsTemplate
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(batch))
            .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(batch));

        // addParameters is false, so the staging SQL refers to row parameters that this call does
        // not attach.
        command.CommandText = BuildCommandText(batch, command, sql2, false)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);
    }

    public void BuildInsertAllNotExistsCommand(BulkBatch batch, DbCommand command)
    {
        // Also rebuilt on every call; the sequence name is filled in directly because this
        // template always writes to the identity table.
        string sql2 = InsertAllNotExistsTemplate
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(batch))
            .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(batch))
            .Replace("@(Model.SequenceName)", batch.Operation.Context.TargetTable.SequenceName);

        command.CommandText = BuildCommandText(batch, command, sql2, false)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
    }

    public void BuildSelectMergeOutputCommand(BulkBatch batch, DbCommand command)
    {
        // Both halves of the UNION share the destination alias and the output column list, so
        // their select lists line up.
        command.CommandText = SelectIdentityOutputTemplate
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedNames(batch))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName)
            .Replace("@(Model.IdentityName)", batch.Operation.Context.TargetTable.IdentityColumn.EscapedName);
        command.CommandText = BuildCommandText(batch, command, command.CommandText, false);
    }

    /// <summary>
    /// Either wraps a statement in create, run, select and drop steps for an output table, or just
    /// removes the @(Model.OutputTable) placeholder. Only Insert, Merge, Update and Delete with
    /// ForceTriggerResolution take the wrapping path; Synchronize always falls through.
    /// </summary>
    public string ApplyOutputTableClause(BulkBatch batch, string sql, bool includeDeleted, bool includeInserted)
    {
        var operation = batch.Operation;

        if (operation.ForceTriggerResolution)
        {
            var actionType = operation.ActionType;

            if (actionType == BulkOperationActionType.Insert
                || actionType == BulkOperationActionType.Merge
                || actionType == BulkOperationActionType.Update
                || actionType == BulkOperationActionType.Delete)
            {
                // The definition carries TemporaryTableName placeholders; renaming them to
                // OutputTable placeholders lets the caller fill in the output table name after
                // this returns. Because GetTemporaryTableDefinition caches its result, the flags
                // passed on its first call decide the columns for every later call.
                string createSql = GetTemporaryTableDefinition(batch, includeDeleted, includeInserted)
                    .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                    .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");

                // @(Model.OutputTable) marks where INTO goes in any template that carries it.
                sql = sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
                string selectSql = GetSelectOutputSql(batch);
                string dropSql = GetDropTemporaryTableSql(batch).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");

                // Order matters: the table must exist before the statement writes to it, and the
                // select must run before the drop.
                sql = createSql + Environment.NewLine + sql + Environment.NewLine + selectSql + Environment.NewLine + dropSql;
                return sql;
            }
        }

        // Any other case just removes the placeholder and leaves the statement as it is.
        sql = sql.Replace("@(Model.OutputTable)", "");
        return sql;
    }

    /// <summary>
    /// BatchOptions.Batch sends rows as parameters; any other configuration reads them from the
    /// temporary table by index range.
    /// </summary>
    public string BuildCommandText(BulkBatch batch, DbCommand command, string sql, bool addParameters = true)
    {
        sql = batch.Configuration == BatchOptions.Batch
            ? BuildValuesCommandText(batch, command, sql, addParameters)
            : BuildRangeCommandText(batch, command, sql, addParameters);
        return sql;
    }

    /// <summary>
    /// Turns each row in the batch into a parameterized SELECT ... FROM DUAL and joins the rows
    /// with UNION ALL. One DbParameter is created per cell, so the parameter count is rows times
    /// columns.
    /// </summary>
    public string BuildValuesCommandText(BulkBatch batch, DbCommand command, string sql, bool addParameters)
    {
        var operation = batch.Operation;
        // Delete sends the Fallbacks columns and every other action sends Overrides.
        // SetRowParameterValues picks the same list, so names and values line up.
        List<BulkColumnInfo> columns = operation.ActionType == BulkOperationActionType.Delete ? operation.Context.Fallbacks : operation.Context.Overrides;
        var rows = new List<string>();

        // Rows run from batch.EndIndex up to batch.StartIndex inclusive. If EndIndex is greater,
        // no rows are built and the staging set is an empty string.
        for (int rowIndex = batch.EndIndex; rowIndex <= batch.StartIndex; rowIndex++)
        {
            var selections = new List<string>();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                string parameterName = GetRowParameterName(batch, rowIndex, columnIndex);

                if (column.SourceName == "DRALAVEL_INDEX")
                {
                    // The index column is aliased in double quotes so it matches the quoted
                    // "DRALAVEL_INDEX" references in the templates. Other columns keep their
                    // source name unquoted.
                    selections.Add(":" + parameterName + " AS " + "\"" + column.SourceName + "\"");
                }
                else
                {
                    selections.Add(":" + parameterName + " AS " + column.SourceName);
                }

                // A parameter object is created for every cell even when addParameters is false;
                // it is attached only when addParameters is true.
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = ParameterPrefix + parameterName;

                // Compares the DbType's name as text, so only a value whose name is exactly "Int"
                // takes ParameterDbTypeCode.
                if (column.SchemaColumn.DbType.ToString() == "Int")
                {
                    ParameterValueSetter(parameter, ParameterDbTypeCode);
                }
                else
                {
                    ParameterValueSetter(parameter, column.SchemaColumn.DbType);
                }

                // Size comes from the schema column in both branches.
                parameter.Size = column.SchemaColumn.Size;

                if (addParameters)
                {
                    command.Parameters.Add(parameter);
                }
            }

            // For a row with columns Id and Name, this gives "SELECT :n0 AS Id, :n1 AS Name FROM
            // DUAL", where each n is the name from GetRowParameterName.
            rows.Add("SELECT " + String.Join(", ", selections) + " FROM DUAL");
        }

        // Rows after the first are prefixed by a newline and "UNION ALL ", so three rows give one
        // SELECT followed by two UNION ALL SELECTs.
        string stagingTable = String.Join(Environment.NewLine + "UNION ALL ", rows);

        // Non-insert pooled operations wrap the staging set with ROW_NUMBER, partitioned by the
        // key columns and ordered by index descending. Row number 1 is therefore the last
        // occurrence of each key in the batch, and the "DRALAVEL_Row_Number = 1" condition keeps
        // only that row.
        if (operation.AllowDuplicateKeysSetting && operation.ActionType != BulkOperationActionType.Insert)
        {
            // The partition columns come from Context.Warnings, the same list
            // GetPrimaryKeyStagingJoin joins on.
            stagingTable = RowNumberStagingTemplate
                .Replace("@(Model.StagingTableTemplate)", stagingTable)
                .Replace("@(Model.PrimaryKeysName)", String.Join(",", operation.Context.Warnings.Select(x => x.SourceName)));
        }

        // Only the staging placeholder is filled in here; table names are left to the calling
        // builder.
        sql = sql.Replace("@(Model.StagingTable)", stagingTable);
        return sql;
    }

    /// <summary>
    /// Uses a slice of the temporary table as the staging set, bounded by two index parameters
    /// instead of one parameter per cell.
    /// </summary>
    public string BuildRangeCommandText(BulkBatch batch, DbCommand command, string sql, bool addParameters)
    {
        var operation = batch.Operation;
        string indexStartName = GetIndexParameterName(batch, "IndexStart");
        string indexEndName = GetIndexParameterName(batch, "IndexEnd");
        // The range select still holds its column, table and index placeholders; they are filled
        // in below after it is placed into sql.
        string stagingTable = SelectTemporaryRangeTemplate;

        if (operation.AllowDuplicateKeysSetting && operation.ActionType != BulkOperationActionType.Insert)
        {
            stagingTable = RowNumberStagingTemplate
                .Replace("@(Model.StagingTableTemplate)", stagingTable)
                .Replace("@(Model.PrimaryKeysName)", String.Join(",", operation.Context.Warnings.Select(x => x.SourceName)));
        }

        // The column list mirrors BuildValuesCommandText: Fallbacks for delete and Overrides
        // otherwise, each written as the type prefix followed by the source name.
        string columnAlias = operation.ActionType != BulkOperationActionType.Delete
            ? String.Join(", ", operation.Context.Overrides.Select(x => GetColumnTypePrefix(x) + " " + x.SourceName))
            : String.Join(", ", operation.Context.Fallbacks.Select(x => GetColumnTypePrefix(x) + " " + x.SourceName));

        // StagingTable is replaced first so that the placeholders it brings in are present for the
        // replacements after it.
        sql = sql.Replace("@(Model.StagingTable)", stagingTable)
            .Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.TemporaryColumnAlias)", columnAlias)
            .Replace("@(Model.IndexStart)", ":" + indexStartName)
            .Replace("@(Model.IndexEnd)", ":" + indexEndName);

        // Only the two bounds are parameters; their values are set later by
        // SetIndexRangeParameters or SetIndexRangeDefaults.
        if (addParameters)
        {
            DbParameter startParameter = command.CreateParameter();
            startParameter.ParameterName = ParameterPrefix + indexStartName;
            startParameter.DbType = DbType.Int32;
            command.Parameters.Add(startParameter);

            DbParameter endParameter = command.CreateParameter();
            endParameter.ParameterName = ParameterPrefix + indexEndName;
            endParameter.DbType = DbType.Int32;
            command.Parameters.Add(endParameter);
        }

        return sql;
    }

    /// <summary>
    /// Builds the TOP (BatchSize) delete of destination rows missing from staging. The result is
    /// appended to any CommandText the command already has.
    /// </summary>
    public void BuildBatchedDeleteCommand(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        // Unlike BuildDeleteCommand, only RequiresRowsAffected turns on output here.
        var isOutput = operation.RequiresRowsAffected;

        string sql2 = isOutput ? DeleteOutputTemplate : DeleteNotInStagingTemplate;
        sql2 = sql2.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString());

        sql2 = BuildCommandText(batch, command, sql2, true);
        // The output columns are filled in after the staging SQL has been inserted; the order does
        // not matter because neither part contains the other's placeholder.
        if (isOutput)
        {
            sql2 = sql2.Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(batch));
            sql2 = ApplyOutputTableClause(batch, sql2, true, false);
        }

        command.CommandText = command.CommandText + sql2;
    }

    public void BuildCreateTemporaryTableCommand(BulkBatch batch, DbCommand command)
    {
        var targetTable = batch.Operation.Context.TargetTable;
        // SQL Azure targets get a table with a primary key on DRALAVEL_INDEX. Otherwise
        // UseTableVariable selects the declared-table form, and the fallback is a global temporary
        // table.
        string sql2 = targetTable.IsSqlAzure
            ? CreateTemporaryTablePkTemplate
            : targetTable.UseTableVariable ? DeclareTemporaryTableTemplate : CreateTemporaryTableTemplate;

        // TemporaryTableColumnCreate is the column list from GetTemporaryColumnAlias, one
        // type-prefix-and-name entry per column.
        sql2 = sql2.Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.TemporaryTableNamePK)", batch.TableName.Replace(".", ""))
            .Replace("@(Model.TemporaryTableColumnCreate)", GetTemporaryColumnAlias(batch));

        // Appends the statement, so several table statements can build up in one command.
        command.CommandText = command.CommandText + sql2;
    }

    public void BuildDropOutputTableCommand(BulkBatch batch, DbCommand command)
    {
        // Drops the table named by batch.TableName and appends the statement to any existing text.
        string sql2 = DropTemporaryTableTemplate.Replace("@(Model.TemporaryTableName)", batch.TableName);
        command.CommandText = command.CommandText + sql2;
    }

    public void BuildTruncateOutputTableCommand(BulkBatch batch, DbCommand command)
    {
        // Replaces the command text rather than appending to it.
        string sql2 = TruncateTemporaryTableTemplate.Replace("@(Model.TemporaryTableName)", batch.TableName);
        command.CommandText = sql2;
    }

    /// <summary>
    /// Builds the update for one batch. The joins, SET lists, row-number condition and output
    /// clause are cached on the first call.
    /// </summary>
    public void BuildUpdateOutputCommand(BulkBatch batch, DbCommand command)
    {
        if (String.IsNullOrEmpty(CachedUpdateSql))
        {
            var operation = batch.Operation;
            // Output is produced when the caller needs affected rows or the context has filters.
            var isOutput = operation.RequiresRowsAffected || operation.Context.Filters.Count > 0;

            string sql2 = UpdateSetExistsTemplate
                .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
                .Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(batch))
                .Replace("@(Model.UpdateSetFields)", GetUpdateSetFields(batch))
                .Replace("@(Model.UpdateSetValues)", GetUpdateSetValues(batch))
                .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeysSetting ? "AND DRALAVEL_Row_Number = 1 " : "");

            if (isOutput)
            {
                sql2 = sql2.Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(batch))
                    .Replace("@(Model.OutputInserted)", GetOutputInsertedNames(batch));
                // Both key and identity columns go into the output table, because an update
                // reports old and new values.
                sql2 = ApplyOutputTableClause(batch, sql2, true, true);
            }

            CachedUpdateSql = sql2;
        }

        // The output table naming follows BuildDeleteCommand: the batch table name plus "z".
        command.CommandText = BuildCommandText(batch, command, CachedUpdateSql, true)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Returns the updated rows' identity columns labelled UPDATE, joined by key to the staging
    /// set.
    /// </summary>
    public void BuildUpdateSelectInsertedCommand(BulkBatch batch, DbCommand command)
    {
        command.CommandText = SelectInsertedOutputTemplate
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedNames(batch))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.Action)", "UPDATE");
        command.CommandText = BuildCommandText(batch, command, command.CommandText, false);
    }

    /// <summary>
    /// Returns the matched rows' key columns labelled UPDATE instead of DELETE.
    /// </summary>
    public void BuildUpdateSelectDeletedCommand(BulkBatch batch, DbCommand command)
    {
        command.CommandText = SelectDeletedOutputTemplate
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(batch))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.Action)", "UPDATE");
        command.CommandText = BuildCommandText(batch, command, command.CommandText, false);
    }

    /// <summary>
    /// Builds a LINQ to SQL data context whose mapping is generated from the override columns.
    /// </summary>
    public BulkDataContext BuildMappingSource(BulkBatch batch)
    {
        var operation = batch.Operation;
        string xml = MappingXmlTemplate
            .Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
            .Replace("@(Model.EntityType)", operation.EntityType.FullName);

        // Each override becomes a Column element with Name set to DefaultExpression and Member set
        // to Converter.ToString(); both values go in as they are.
        xml = xml.Replace("@(Model.ColumnMappings)", String.Join(Environment.NewLine, operation.Context.Overrides.Select(x => "<Column Name=\"" + x.DefaultExpression + "\" Member=\"" + x.Converter.ToString() + "\" />")));

        // XmlMappingSource.FromXml parses the text and throws on a malformed document.
        return new BulkDataContext(operation.Connection2, XmlMappingSource.FromXml(xml));
    }

    /// <summary>
    /// Only binds values; running the command is left to the caller.
    /// </summary>
    public void ExecuteDeleteCommand(BulkBatch batch, DbCommand command)
    {
        SetParameters(batch, command);
    }

    public void ExecuteInsertCommand(BulkBatch batch, DbCommand command)
    {
        SetParameters(batch, command);
    }

    public void ExecuteUpdateCommand(BulkBatch batch, DbCommand command)
    {
        SetParameters(batch, command);
    }

    /// <summary>
    /// Uses the same switch as BuildCommandText: per-cell values for Batch, index bounds otherwise.
    /// </summary>
    public void SetParameters(BulkBatch batch, DbCommand command)
    {
        if (batch.Configuration == BatchOptions.Batch)
        {
            SetRowParameterValues(batch, command);
            return;
        }

        SetIndexRangeParameters(batch, command);
    }

    /// <summary>
    /// Assigns each cell's value to its parameter, reading rows from batch.ColumnMappings in order.
    /// </summary>
    public void SetRowParameterValues(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        List<BulkColumnInfo> columns = operation.ActionType == BulkOperationActionType.Delete ? operation.Context.Fallbacks : operation.Context.Overrides;

        // When set, batch.Command holds a cache mapping parameter name to value. It is filled on
        // the first call and replayed on later calls; the cast throws InvalidCastException if it
        // holds any other type.
        if (batch.Command != null)
        {
            var values = (Dictionary<string, object>)batch.Command;

            if (values.Count == 0)
            {
                for (int rowIndex = batch.EndIndex; rowIndex <= batch.StartIndex; rowIndex++)
                {
                    // MoveNext advances the row reader once per row, before any column of that row
                    // is read.
                    batch.ColumnMappings.MoveNext();

                    for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                    {
                        var column = columns[columnIndex];
                        string parameterName = ParameterPrefix + GetRowParameterName(batch, rowIndex, columnIndex);
                        object value = batch.ColumnMappings.GetValue(column.Converter);
                        // Null values become DBNull.Value so the provider sends SQL NULL. Add
                        // throws if a name repeats, which the row and column numbering in the
                        // names prevents.
                        values.Add(parameterName, value ?? DBNull.Value);
                    }
                }
            }

            foreach (var pair in values)
            {
                // Each key must name a parameter already on the command, and the indexer looks it
                // up by the prefixed name.
                command.Parameters[pair.Key].Value = pair.Value;
            }

            return;
        }

        // Without a cache, values are read and assigned directly, so a second call reads the next
        // rows from ColumnMappings.
        for (int rowIndex = batch.EndIndex; rowIndex <= batch.StartIndex; rowIndex++)
        {
            batch.ColumnMappings.MoveNext();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                string parameterName = ParameterPrefix + GetRowParameterName(batch, rowIndex, columnIndex);
                object value = batch.ColumnMappings.GetValue(column.Converter);
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// The start parameter takes EndIndex and the end parameter takes StartIndex, matching the
    /// inclusive row loop of the values path. For example, EndIndex 100 and StartIndex 199 select
    /// indexes 100 to 199.
    /// </summary>
    public void SetIndexRangeParameters(BulkBatch batch, DbCommand command)
    {
        string indexStartName = ParameterPrefix + GetIndexParameterName(batch, "IndexStart");
        string indexEndName = ParameterPrefix + GetIndexParameterName(batch, "IndexEnd");

        command.Parameters[indexStartName].Value = batch.EndIndex;
        command.Parameters[indexEndName].Value = batch.StartIndex;
    }

    public void SetIndexRangeDefaults(BulkBatch batch, DbCommand command)
    {
        // These names use ParameterPrefix, the prefix under which the range parameters were
        // added. The range 0 to int.MaxValue covers every non-negative index.
        string indexStartName = ParameterPrefix + GetIndexParameterName(batch, "IndexStart");
        string indexEndName = ParameterPrefix + GetIndexParameterName(batch, "IndexEnd");

        // The zero start bound also covers index 0.
        command.Parameters[indexStartName].Value = 0;
        command.Parameters[indexEndName].Value = int.MaxValue;
    }

    public void ExecuteSynchronizeCommand(BulkBatch batch, DbCommand command)
    {
        SetParameters(batch, command);
    }

    public string GetConcurrencyCondition(BulkBatch batch)
    {
        if (String.IsNullOrEmpty(CachedConcurrencyCondition))
        {
            // Each Partitions column becomes DestinationTable.<Collation> =
            // StagingTable.<SourceName>; one column with Collation VERSION and SourceName Version
            // gives "AND DestinationTable.VERSION = StagingTable.Version".
            CachedConcurrencyCondition = String.Join(", ", batch.Operation.Context.Partitions.Select(x => "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName));

            // With no columns the condition stays empty, so templates lose nothing; it is then
            // rebuilt on each call because empty counts as unset.
            if (!String.IsNullOrEmpty(CachedConcurrencyCondition))
            {
                CachedConcurrencyCondition = "AND " + CachedConcurrencyCondition;
            }
        }

        return CachedConcurrencyCondition;
    }

    public string GetInsertColumnNames(BulkBatch batch)
    {
        if (String.IsNullOrEmpty(CachedInsertColumnNames))
        {
            var operation = batch.Operation;

            // The keep-identity settings switch to SortKeys, which can include columns that
            // ChildTables leaves out.
            if (UseSortKeys(operation))
            {
                CachedInsertColumnNames = String.Join(", ", operation.Context.SortKeys.Select(x => x.Collation));
            }
            else
            {
                CachedInsertColumnNames = String.Join(", ", operation.Context.ChildTables.Select(x => x.Collation));
            }
        }

        return CachedInsertColumnNames;
    }

    /// <summary>
    /// Uses the same list and order as GetInsertColumnNames, so each destination column pairs with
    /// its staging value; a non-empty FormulaInsert replaces the staging name for its column.
    /// </summary>
    public string GetInsertStagingNames(BulkBatch batch)
    {
        if (String.IsNullOrEmpty(CachedInsertStagingNames))
        {
            var operation = batch.Operation;
            List<BulkColumnInfo> columns = UseSortKeys(operation) ? operation.Context.SortKeys : operation.Context.ChildTables;

            CachedInsertStagingNames = String.Join(", ", columns.Select(x =>
                x.Mapping != null && !String.IsNullOrEmpty(x.Mapping.FormulaInsert) ? x.Mapping.FormulaInsert : x.SourceName));
        }

        return CachedInsertStagingNames;
    }

    public string GetOutputDeletedNames(BulkBatch batch)
    {
        if (String.IsNullOrEmpty(CachedOutputDeletedColumns))
        {
            // Each key column is read from the destination and aliased to its staging name, so
            // output rows use the same column names as the staging set.
            CachedOutputDeletedColumns = String.Join(", ", batch.Operation.Context.PrimaryKeys.Select(x => "DestinationTable." + x.Collation + " AS " + x.SourceName));

            if (String.IsNullOrEmpty(CachedOutputDeletedColumns))
            {
                // An empty key list falls back to the constant 1, so the OUTPUT or SELECT list is
                // never empty.
                CachedOutputDeletedColumns = "1";
            }
        }

        return CachedOutputDeletedColumns;
    }

    public string GetOutputInsertedNames(BulkBatch batch)
    {
        if (String.IsNullOrEmpty(CachedOutputInsertedColumns))
        {
            // Same pattern as GetOutputDeletedNames, but over the Identities columns.
            CachedOutputInsertedColumns = String.Join(", ", batch.Operation.Context.Identities.Select(x => "DestinationTable." + x.Collation + " AS " + x.SourceName));

            if (String.IsNullOrEmpty(CachedOutputInsertedColumns))
            {
                CachedOutputInsertedColumns = "1";
            }
        }

        return CachedOutputInsertedColumns;
    }

    /// <summary>
    /// Builds a CREATE statement for the output table: an action column, an index column, then key
    /// and identity columns as the flags request.
    /// </summary>
    public string GetTemporaryTableDefinition(BulkBatch batch, bool includeDeleted, bool includeInserted)
    {
        if (String.IsNullOrEmpty(CachedTemporaryTableColumns))
        {
            var context = batch.Operation.Context;
            // SQL Azure targets get the clustered-key form; other targets get the global temporary
            // table form.
            string sql2 = context.TargetTable.IsSqlAzure ? CreateTemporaryTablePkTemplate : CreateTemporaryTableTemplate;

            var columns = new List<string>();
            columns.Add("[$action] VARCHAR(100) NULL");
            columns.Add("DRALAVEL_INDEX NUMBER(38) NULL");

            // A null list adds nothing. An empty but present list adds a single placeholder column
            // so the table still records that the row was deleted.
            if (includeDeleted && context.PrimaryKeys != null)
            {
                if (context.PrimaryKeys.Count > 0)
                {
                    // Each column is declared as its source name followed by
                    // SchemaColumn.tableSchema, which serves as the type text.
                    columns.AddRange(context.PrimaryKeys.Select(x => x.SourceName + " " + x.SchemaColumn.tableSchema));
                }
                else
                {
                    columns.Add("DRALAVEL_Deleted INT NULL");
                }
            }

            if (includeInserted && context.Identities != null)
            {
                if (context.Identities.Count > 0)
                {
                    // Identity columns are declared the same way, after any key columns.
                    columns.AddRange(context.Identities.Select(x => x.SourceName + " " + x.SchemaColumn.tableSchema));
                }
                else
                {
                    columns.Add("DRALAVEL_Inserted INT NULL");
                }
            }

            sql2 = sql2.Replace("@(Model.TemporaryTableColumnCreate)", String.Join(", ", columns));
            CachedTemporaryTableColumns = sql2;
        }

        return CachedTemporaryTableColumns;
    }

    public string GetDropTemporaryTableSql(BulkBatch batch)
    {
        if (String.IsNullOrEmpty(CachedDropTableSql))
        {
            // The cached value is the raw template; callers fill in the table name themselves.
            CachedDropTableSql = DropTemporaryTableTemplate;
        }

        return CachedDropTableSql;
    }

    public string GetSelectOutputSql(BulkBatch batch)
    {
        if (String.IsNullOrEmpty(CachedSelectOutputSql))
        {
            // The cached value is the raw template; the output table name is filled in by
            // whichever caller used ApplyOutputTableClause.
            CachedSelectOutputSql = SelectOutputTableTemplate;
        }

        return CachedSelectOutputSql;
    }

    /// <summary>
    /// Builds the key join between DestinationTable and StagingTable for the current action type
    /// and caches it separately for each type. The keys come from Context.Warnings.
    /// </summary>
    public string GetPrimaryKeyStagingJoin(BulkBatch batch)
    {
        var actionType = batch.Operation.ActionType;
        List<BulkColumnInfo> keys = batch.Operation.Context.Warnings;
        // The null-safe form is used only when there are two or more key columns; a single key
        // uses plain equality.
        bool nullSafe = keys.Count > 1;

        if (actionType == BulkOperationActionType.Insert)
        {
            if (String.IsNullOrEmpty(CachedPrimaryKeyJoin))
            {
                // With keys A and B, each term has the form "(DestinationTable.A = StagingTable.A
                // OR (DestinationTable.A IS NULL AND StagingTable.A IS NULL))", and the terms are
                // joined by " AND ".
                CachedPrimaryKeyJoin = String.Join(" AND ", keys.Select(x => GetKeyCondition(x, null, nullSafe)));
            }

            return CachedPrimaryKeyJoin;
        }

        if (actionType == BulkOperationActionType.Update)
        {
            if (String.IsNullOrEmpty(CachedUpdatePrimaryKeyJoin))
            {
                // A non-empty FormulaPrimaryKeyUpdate replaces the staging side of the comparison
                // for its column.
                CachedUpdatePrimaryKeyJoin = String.Join(" AND ", keys.Select(x => GetKeyCondition(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyUpdate : null, nullSafe)));
            }

            return CachedUpdatePrimaryKeyJoin;
        }

        if (actionType == BulkOperationActionType.Delete)
        {
            if (String.IsNullOrEmpty(CachedDeletePrimaryKeyJoin))
            {
                CachedDeletePrimaryKeyJoin = String.Join(" AND ", keys.Select(x => GetKeyCondition(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyDelete : null, nullSafe)));
            }

            return CachedDeletePrimaryKeyJoin;
        }

        if (actionType == BulkOperationActionType.Merge)
        {
            if (String.IsNullOrEmpty(CachedMergePrimaryKeyJoin))
            {
                CachedMergePrimaryKeyJoin = String.Join(" AND ", keys.Select(x => GetKeyCondition(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyMerge : null, nullSafe)));
            }

            return CachedMergePrimaryKeyJoin;
        }

        if (actionType == BulkOperationActionType.Synchronize)
        {
            if (String.IsNullOrEmpty(CachedSynchronizePrimaryKeyJoin))
            {
                CachedSynchronizePrimaryKeyJoin = String.Join(" AND ", keys.Select(x => GetKeyCondition(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeySynchronize : null, nullSafe)));
            }

            return CachedSynchronizePrimaryKeyJoin;
        }

        // Any action type not handled above throws.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Returns the temporary table's column list: Fallbacks for delete and Overrides otherwise,
    /// each cached separately.
    /// </summary>
    public string GetTemporaryColumnAlias(BulkBatch batch)
    {
        var operation = batch.Operation;

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            if (String.IsNullOrEmpty(CachedTemporaryColumnAlias))
            {
                CachedTemporaryColumnAlias = String.Join(", ", operation.Context.Fallbacks.Select(x => GetColumnTypePrefix(x) + " " + x.SchemaColumn.tableSchema));
            }

            return CachedTemporaryColumnAlias;
        }

        if (String.IsNullOrEmpty(CachedTemporaryColumnList))
        {
            CachedTemporaryColumnList = String.Join(", ", operation.Context.Overrides.Select(x => GetColumnTypePrefix(x) + " " + x.SchemaColumn.tableSchema));
        }

        return CachedTemporaryColumnList;
    }

    public string GetUpdateSetFields(BulkBatch batch)
    {
        if (String.IsNullOrEmpty(CachedUpdateSetFields))
        {
            // Lists the Batches columns by Collation in the same order as GetUpdateSetValues, so
            // the SET tuple and the subquery's select list line up.
            CachedUpdateSetFields = String.Join(", ", batch.Operation.Context.Batches.Select(x => x.Collation));
        }

        return CachedUpdateSetFields;
    }

    public string GetUpdateSetAssignments(BulkBatch batch)
    {
        if (String.IsNullOrEmpty(CachedUpdateSetAssignments))
        {
            // Produces "column = value" pairs through GetUpdateAssignment, one per Batches column.
            CachedUpdateSetAssignments = String.Join(", ", batch.Operation.Context.Batches.Select(GetUpdateAssignment));
        }

        return CachedUpdateSetAssignments;
    }

    public string GetUpdateSetValues(BulkBatch batch)
    {
        if (String.IsNullOrEmpty(CachedUpdateSetValues))
        {
            // Produces bare value expressions through GetUpdateValue, in the same order as
            // GetUpdateSetFields.
            CachedUpdateSetValues = String.Join(", ", batch.Operation.Context.Batches.Select(GetUpdateValue));
        }

        return CachedUpdateSetValues;
    }

    private static bool UseSortKeys(BulkOperation operation)
    {
        // Each action has its own keep-identity setting; when it is on, the insert column lists
        // use SortKeys instead of ChildTables.
        return (operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentitySetting)
            || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentitySetting)
            || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentitySetting);
    }

    private static string GetRowParameterName(BulkBatch batch, int rowIndex, int columnIndex)
    {
        var operation = batch.Operation;
        // With CommandParameterAddRowIndexSetting the absolute row index goes into the name. Otherwise the index is
        // relative to batch.EndIndex, so row 10 of a batch starting at 10 gives "z_" +
        // CommandParameterPrefixSetting + "0_" + column + suffix. BuildValuesCommandText and
        // SetRowParameterValues both call this, so they always agree on the names.
        string rowPart = operation.CommandParameterAddRowIndexSetting ? rowIndex + "_" : (rowIndex - batch.EndIndex) + "_";
        // The parts are joined with no separator, so the prefix and suffix settings decide how the
        // names read.
        return "z_" + operation.CommandParameterPrefixSetting + rowPart + columnIndex + operation.CommandParameterSuffix;
    }

    private static string GetIndexParameterName(BulkBatch batch, string name)
    {
        var operation = batch.Operation;
        // The batch's EndIndex is part of the name only when CommandParameterAddRowIndexSetting is set. Otherwise
        // every batch on the connection uses the same start and end names.
        return operation.CommandParameterPrefixSetting + (operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + name + operation.CommandParameterSuffix;
    }

    private static string GetColumnTypePrefix(BulkColumnInfo column)
    {
        // TargetName, when set, takes the place of the schema's clrTypeName.
        return String.IsNullOrEmpty(column.TargetName) ? column.SchemaColumn.clrTypeName : column.TargetName;
    }

    /// <summary>
    /// Builds one key-column comparison. A non-empty formula takes precedence over the null-safe
    /// form.
    /// </summary>
    private static string GetKeyCondition(BulkColumnInfo column, string formula, bool nullSafe)
    {
        if (!String.IsNullOrEmpty(formula))
        {
            // The formula supplies the whole right-hand side, so it may refer to StagingTable
            // itself.
            return "DestinationTable." + column.Collation + " = " + formula;
        }

        if (nullSafe)
        {
            // Two NULL keys count as equal here, which plain "=" would not do.
            return "(DestinationTable." + column.Collation + " = StagingTable." + column.SourceName
                + " OR (DestinationTable." + column.Collation + " IS NULL AND StagingTable." + column.SourceName + " IS NULL))";
        }

        return "DestinationTable." + column.Collation + " = StagingTable." + column.SourceName;
    }

    /// <summary>
    /// Checks UpdateIfNotNull before FormulaUpdate, while GetUpdateValue checks them the other way
    /// round; a column with both gets COALESCE here and the formula there.
    /// </summary>
    private static string GetUpdateAssignment(BulkColumnInfo column)
    {
        if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
        {
            // For Collation NAME and SourceName Name, this gives "NAME =
            // COALESCE(StagingTable.Name, DestinationTable.NAME)", which keeps the old value when
            // the staging value is NULL.
            return column.Collation + " = COALESCE(StagingTable." + column.SourceName + ", DestinationTable." + column.Collation + ")";
        }

        if (column.Mapping != null && !String.IsNullOrEmpty(column.Mapping.FormulaUpdate))
        {
            return column.Collation + " = " + column.Mapping.FormulaUpdate;
        }

        // Default case: the column is set straight from the staging value.
        return column.Collation + " = StagingTable." + column.SourceName;
    }

    private static string GetUpdateValue(BulkColumnInfo column)
    {
        // Here a non-empty FormulaUpdate takes precedence over UpdateIfNotNull.
        if (column.Mapping != null && !String.IsNullOrEmpty(column.Mapping.FormulaUpdate))
        {
            return column.Mapping.FormulaUpdate;
        }

        if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
        {
            return "COALESCE(StagingTable." + column.SourceName + ", DestinationTable." + column.Collation + ")";
        }

        // Default case: the bare staging value, placed at the same position as its field in
        // GetUpdateSetFields.
        return "StagingTable." + column.SourceName;
    }
}
