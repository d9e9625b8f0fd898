/*
 * Builds mostly Oracle SQL text for bulk insert, update, delete and merge, and for the temporary
 * tables they use, by string-replacing @(Model.X) placeholders in template constants. Each
 * Set...Command method writes or appends CommandText on a DbCommand. Most route the text through
 * RenderSql, which inserts the staging source in one of two forms. In Direct mode it is a UNION
 * ALL of per-row SELECT ... FROM DUAL over bound parameters; otherwise it is a ranged SELECT from
 * a temporary table. The Get... helpers and Cached...Sql fields memoize fragments on the instance
 * at first use. SetParameters then fills values, and its parameter names must match those the
 * render step created.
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
/// Holds the SQL templates plus per-instance caches. Each Get... method returns its stored string
/// once that string is non-empty, so one instance stays bound to the column sets and action type it
/// first saw.
/// </summary>
internal class BulkSqlGenerator3
{
    #region Formats
    /// <summary>
    /// Identity-insert toggles for the destination table; only the table-name placeholder is meant
    /// to be filled.
    /// </summary>
    internal const string IdentityInsertOnSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON";

    internal const string IdentityInsertOffSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF";

    /// <summary>
    /// LINQ to SQL mapping document; CreateMappingSource fills in the table name and entity type
    /// name, plus one Column element per staging column, before parsing it.
    /// </summary>
    internal const string XmlMappingTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"DRALAVEL_Projects\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";

    /// <summary>
    /// Removes at most BatchSize destination rows for which no staging row matches the key join, so
    /// rows missing from the staged set are deleted batch by batch.
    /// </summary>
    internal const string DeleteStagingSql = @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
;";

    /// <summary>
    /// Same filter as DeleteStagingSql, with an OUTPUT list that tags each removed row 'DELETE' and
    /// gives it index -1, because a row deleted for having no staging match has no staging index to
    /// report.
    /// </summary>
    internal const string DeleteOutputSql = @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable
OUTPUT
    'DELETE' AS [$action],
    -1 AS DRALAVEL_INDEX,
    @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
;";

    /// <summary>
    /// Deletes destination rows that have a matching staging row. The subquery's rowid equality
    /// ties each outer row to its own joined copy, so the key test applies per row rather than to
    /// the table as a whole. SetDeleteCommand embeds the same text.
    /// </summary>
    internal const string DeleteJoinSql = @"DELETE  FROM @(Model.DestinationTableName) 
WHERE EXISTS (
    SELECT 1 FROM @(Model.DestinationTableName) DestinationTable
    INNER JOIN (
            @(Model.StagingTable)
        ) StagingTable ON
        @(Model.PrimaryKeyStagingJoin)
        AND @(Model.DestinationTableName).rowid = DestinationTable.rowid
)";

    /// <summary>
    /// Plain insert of every staging row; the column list and the SELECT list come from
    /// GetInsertColumnNames and GetInsertStagingNames, which build both from the same columns in
    /// the same order so values line up by position.
    /// </summary>
    internal const string InsertSelectSql = @"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (@(Model.StagingTable))";

    /// <summary>
    /// Multi-table insert that adds each staging row to the destination and also records its
    /// DRALAVEL_INDEX with the sequence's currval in the identity table. This lets generated keys
    /// be joined back to staged rows later by IdentitySelectSql or MergeOutputSelectSql.
    /// </summary>
    internal const string InsertAllIdentitySql = @"
INSERT ALL
  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
  VALUES (@(Model.InsertColumnNames))
  INTO ""@(Model.IdentityTableName)"" (DRALAVEL_INDEX, SEQUENCE_NUMBER) VALUES (""DRALAVEL_INDEX"", @(Model.SequenceName).currval)
SELECT  ""DRALAVEL_INDEX"", @(Model.InsertStagingNames)
FROM    (@(Model.StagingTable))";

    /// <summary>
    /// Version for entities with no insert columns: each staging row inserts a row of defaults
    /// through one column and still logs its index against currval.
    /// </summary>
    internal const string InsertAllDefaultIdentitySql = @"
INSERT ALL
  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)
  INTO ""@(Model.IdentityTableName)"" (DRALAVEL_INDEX, SEQUENCE_NUMBER) VALUES (""DRALAVEL_INDEX"", @(Model.SequenceName).currval)
SELECT  ""DRALAVEL_INDEX""
FROM    (@(Model.StagingTable))";

    /// <summary>
    /// Inserts one row of defaults; the text has no staging placeholder, so each execution adds a
    /// single row.
    /// </summary>
    internal const string InsertDefaultSql = @"INSERT INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";

    /// <summary>
    /// Like InsertAllDefaultIdentitySql, but the driving SELECT also carries the insert staging
    /// columns.
    /// </summary>
    internal const string InsertAllWithStagingSql = @"
INSERT ALL
  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)
  INTO ""@(Model.IdentityTableName)"" (DRALAVEL_INDEX, SEQUENCE_NUMBER) VALUES (""DRALAVEL_INDEX"", @(Model.SequenceName).currval)
SELECT  ""DRALAVEL_INDEX"", @(Model.InsertStagingNames)
FROM    (@(Model.StagingTable))";

    /// <summary>
    /// Oracle multi-column update that assigns the SET tuple from a correlated subquery over the
    /// staging source. The outer EXISTS is required: without it, destination rows with no staging
    /// match would have the subquery return no row and their columns set to NULL.
    /// </summary>
    internal const string UpdateSetSql = @"UPDATE  @(Model.DestinationTableName) DestinationTable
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
    /// Inserts only the staging rows whose key join finds no destination row.
    /// </summary>
    internal const string InsertNotExistsSql = @"
        INSERT INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
        SELECT  @(Model.InsertStagingNames)
        FROM    (@(Model.StagingTable)) StagingTable
        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable 
        WHERE @(Model.PrimaryKeyStagingJoin))
        ";

    /// <summary>
    /// Insert-if-absent that also records each inserted row's index and the sequence currval in the
    /// identity table.
    /// </summary>
    internal const string InsertAllNotExistsSql = @"
        INSERT ALL
          INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
          VALUES (@(Model.InsertColumnNames))
          INTO ""@(Model.IdentityTableName)"" (DRALAVEL_INDEX, SEQUENCE_NUMBER) VALUES (""DRALAVEL_INDEX"", @(Model.SequenceName).currval)
        SELECT  ""DRALAVEL_INDEX"", @(Model.InsertStagingNames)
        FROM    (@(Model.StagingTable)) StagingTable
        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable 
        WHERE @(Model.PrimaryKeyStagingJoin))
        ";

    /// <summary>
    /// Same text as UpdateSetSql.
    /// </summary>
    internal const string UpdateSetExistsSql = @"UPDATE  @(Model.DestinationTableName) DestinationTable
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
    /// Upsert keyed on the staging join. RowNumberCondition is filled either with nothing or with
    /// "AND DRALAVEL_Row_Number = 1 ", which carries its own trailing space and so sits directly
    /// before THEN.
    /// </summary>
    internal const string MergeSql = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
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
    /// Upsert whose OUTPUT returns the merge action, the staging row's DRALAVEL_INDEX, and the
    /// deleted and inserted column lists, so each affected row can be mapped back to its staged
    /// position.
    /// </summary>
    internal const string MergeOutputSql = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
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
    StagingTable.DRALAVEL_INDEX,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
;";

    /// <summary>
    /// Merge that only inserts unmatched staging rows and leaves matched rows untouched.
    /// </summary>
    internal const string MergeInsertOnlySql = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
;";

    /// <summary>
    /// Insert-only merge with the same OUTPUT shape as MergeOutputSql.
    /// </summary>
    internal const string MergeInsertOutputSql = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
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
    StagingTable.DRALAVEL_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
;";

    /// <summary>
    /// Rebuilds merge results with plain queries. Inserted rows are found by joining identity-table
    /// sequence numbers to the destination identity column, and updated rows by the key join to the
    /// staging source. UNION then drops duplicate result rows.
    /// </summary>
    internal const string MergeOutputSelectSql = @"SELECT ""DRALAVEL_INDEX"", 'INSERT' AS ""DRALAVEL_Action"", @(Model.OutputInserted)
FROM @(Model.IdentityTableName) IdentityTable
INNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.""SEQUENCE_NUMBER"" = DestinationTable.@(Model.IdentityName)
UNION SELECT ""DRALAVEL_INDEX"", 'UPDATE' AS ""DRALAVEL_action"", @(Model.OutputInserted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
";

    /// <summary>
    /// Session-scoped index/sequence pair table; ON COMMIT PRESERVE ROWS keeps its rows across
    /// commits for the rest of the session.
    /// </summary>
    internal const string CreateIdentityTableSql = @"CREATE GLOBAL TEMPORARY TABLE @(Model.IdentityTableName) (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS";

    internal const string TruncateIdentityTableSql = @"TRUNCATE TABLE @(Model.IdentityTableName)";

    /// <summary>
    /// The table is emptied before the drop, because a global temporary table that still holds
    /// preserved rows in the session cannot be dropped.
    /// </summary>
    internal const string DropIdentityTableSql = @"
BEGIN
    EXECUTE IMMEDIATE 'TRUNCATE TABLE @(Model.IdentityTableName)';
    EXECUTE IMMEDIATE 'DROP TABLE @(Model.IdentityTableName)';
END;";

    /// <summary>
    /// Returns the destination rows created by an identity-logging insert, each tagged 'INSERT'
    /// together with the staging index logged for it.
    /// </summary>
    internal const string IdentitySelectSql = @"SELECT 'INSERT' AS ""DRALAVEL_Action"", ""DRALAVEL_INDEX"",  @(Model.OutputInserted)
FROM @(Model.IdentityTableName) IdentityTable
INNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.""SEQUENCE_NUMBER"" = DestinationTable.@(Model.IdentityName)";

    /// <summary>
    /// Session-scoped table of RID/IDX number pairs.
    /// </summary>
    internal const string CreateOutputTableSql = @"CREATE GLOBAL TEMPORARY TABLE @(Model.OutputTableName) (RID NUMBER, IDX NUMBER) ON COMMIT PRESERVE ROWS";

    internal const string DropOutputTableSql = @"DROP TABLE @(Model.OutputTableName)";

    internal const string DeclareTempTableSql = @"DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName)";

    internal const string CreateTempTableSql = @"CREATE GLOBAL TEMPORARY TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )  ON COMMIT PRESERVE ROWS";

    internal const string TruncateTempTableSql = @"TRUNCATE TABLE @(Model.TemporaryTableName)";

    /// <summary>
    /// The constraint name comes from TemporaryTableNamePK, which callers fill with the table name
    /// stripped of dots ("s.tmp" gives PK_stmp); the clustered key is DRALAVEL_INDEX.
    /// </summary>
    internal const string CreateTempTableClusteredSql = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( DRALAVEL_INDEX ASC) )";

    internal const string SelectOutputTableSql = @"SELECT * FROM @(Model.OutputTableName)";

    internal const string DropTempTableSql = @"DROP TABLE @(Model.TemporaryTableName)";

    /// <summary>
    /// Reads the staged rows whose index lies in the inclusive range IndexStart..IndexEnd, in index
    /// order; RenderRangeSql substitutes the bind-variable names for both bounds.
    /// </summary>
    internal const string SelectTempRangeSql = @"SELECT @(Model.TemporaryColumnAlias) FROM @(Model.TemporaryTableName)
WHERE ""DRALAVEL_INDEX"" >= @(Model.IndexStart) AND ""DRALAVEL_INDEX"" <= @(Model.IndexEnd) ORDER BY ""DRALAVEL_INDEX""";

    /// <summary>
    /// Wraps a staging source and numbers its rows within each primary-key value. Both Render
    /// methods apply it only when HasComputed is set and the action is not Insert.
    /// </summary>
    internal const string RowNumberSelectSql = @"SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY DRALAVEL_Index DESC ) AS DRALAVEL_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable
";

    /// <summary>
    /// Key-join select of the destination's deleted-column list, tagged with the Action
    /// placeholder; SetDeleteOutputCommand and SetUpdateDeletedOutputCommand build the same text
    /// inline.
    /// </summary>
    internal const string DeleteOutputSelectSql = @"
SELECT ""DRALAVEL_INDEX"", '@(Model.Action)' AS ""DRALAVEL_action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
";

    /// <summary>
    /// Key-join select of the destination's inserted-column list; SetUpdateOutputSelectCommand
    /// builds the same text inline.
    /// </summary>
    internal const string InsertOutputSelectSql = @"
SELECT ""DRALAVEL_INDEX"", '@(Model.Action)' AS ""DRALAVEL_action"", @(Model.OutputInserted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
";

    /// <summary>
    /// PL/SQL block that creates the fixed-name index table only when the tab catalog view lists no
    /// table of that name, so running it more than once does not fail on an existing table.
    /// </summary>
    internal const string CreateSequenceIndexSql = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='ZZZPROJECTS_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE ZZZPROJECTS_SEQUENCE_INDEX_V1 (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";

    /// <summary>
    /// Called with each new parameter and a type value in RenderValuesSql; the constructor sets it
    /// to the Oracle type setter.
    /// </summary>
    public Action<DbParameter, object> ParameterBinder2;

    /// <summary>
    /// Set once on the first call of the matching Set...Command and reused while non-empty. The
    /// cached text still holds the staging and table-name placeholders, which are filled on every
    /// call.
    /// </summary>
    public string CachedDeleteSql;

    public string CachedInsertSql;

    public string CachedUpdateSql;

    public string CachedUpdateWithOutputSql;

    /// <summary>
    /// Fragment caches filled by the Get... methods. An empty string counts as not built, so a
    /// fragment that legitimately comes out empty is rebuilt on every call.
    /// </summary>
    public string InsertColumnNames;

    public string InsertStagingNames;

    public string OutputDeletedColumns;

    public string OutputInsertedColumns;

    public string TemporaryTableDefinition;

    public string DropTableSql;

    public string SelectOutputSql;

    /// <summary>
    /// One key-join cache per action type; GetPrimaryKeyStagingJoin stores Insert joins here and
    /// each other action in its own field below.
    /// </summary>
    public string PrimaryKeyStagingJoin;

    public string PrimaryKeyDeleteJoin;

    public string PrimaryKeyMergeJoin;

    public string PrimaryKeyUpdateJoin;

    public string PrimaryKeySyncJoin;

    public string TemporaryColumnsDelete;

    public string TemporaryColumnsInsert;

    public string UpdateSetFields;

    public string UpdateSetStagingCache;

    public string UpdateSetValues;

    public string ConcurrencyCondition;

    /// <summary>
    /// Prepended to DbParameter names and to the lookup keys in the parameter-value methods. The
    /// SQL text itself writes ":" before names directly.
    /// </summary>
    public string ParameterPrefix = ":";

    /// <summary>
    /// Passed to ParameterBinder2 in place of a column's DbType when that type's name is "Int".
    /// </summary>
    public int DefaultDbType = 112;

    public BulkSqlGenerator3()
    {
        // Parameter typing goes through the Oracle provider setter unless a caller replaces this
        // delegate.
        ParameterBinder2 = ProviderParameterSetters.SetOracleDbType;
    }
    #endregion

    #region Methods
    /// <summary>
    /// Builds the delete-with-join text once and caches it, then per call renders the staging
    /// source and fills the table names. Output is requested when row-count validation is on or the
    /// context has output columns.
    /// </summary>
    public void SetDeleteCommand(BulkContext context, DbCommand command)
    {
        if (String.IsNullOrEmpty(CachedDeleteSql))
        {
            var bulkOperation = context.BulkOperation;
            bool withOutput = bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.HasOutput;

            var deleteFormat = @"DELETE  FROM @(Model.DestinationTableName) 
WHERE EXISTS (
    SELECT 1 FROM @(Model.DestinationTableName) DestinationTable
    INNER JOIN (
            @(Model.StagingTable)
        ) StagingTable ON
        @(Model.PrimaryKeyStagingJoin)
        AND @(Model.DestinationTableName).rowid = DestinationTable.rowid
)";

            // Key join, concurrency and row-number placeholders are resolved before any output
            // wrapping, so the cached text keeps only the placeholders that vary per call.
            deleteFormat = deleteFormat.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context))
            .Replace("@(Model.RowNumberCondition)", bulkOperation.HasComputed ? "AND DRALAVEL_Row_Number = 1 " : "");
            // With output, the deleted-column list is substituted and ApplyOutputTable may wrap
            // the statement in create, select and drop steps for the output table.
            if (withOutput)
            {
                deleteFormat = deleteFormat.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context));
                deleteFormat = ApplyOutputTable(context, deleteFormat, true, false);
            }

            CachedDeleteSql = deleteFormat;
        }

        // The output table name is the temporary table name plus "z"; for its PK name dots are
        // removed first, e.g. "s.tmp" gives "stmpz".
        command.CommandText = RenderSql(context, command, CachedDeleteSql).Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
        .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
        .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Selects the destination rows matching the staged keys, tagged 'DELETE'. Passing false to
    /// RenderSql writes the parameter references into the text but adds none of those parameters to
    /// the command.
    /// </summary>
    public void SetDeleteOutputCommand(BulkContext context, DbCommand command)
    {
        command.CommandText = @"
SELECT ""DRALAVEL_INDEX"", '@(Model.Action)' AS ""DRALAVEL_action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
"
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.Action)", "DELETE");
        command.CommandText = RenderSql(context, command, command.CommandText, false);
    }

    public void SetDropTempTableCommand(BulkContext context, DbCommand command, string sequenceTable)
    {
        // The table name comes from the sequenceTable argument, not from the context.
        var format = "DROP TABLE @(Model.TemporaryTableName)".Replace("@(Model.TemporaryTableName)", sequenceTable);
        command.CommandText = format;
    }

    public void SetTruncateTempTableCommand(BulkContext context, DbCommand command, string sequenceTable)
    {
        var format = "TRUNCATE TABLE @(Model.TemporaryTableName)".Replace("@(Model.TemporaryTableName)", sequenceTable);
        command.CommandText = format;
    }

    /// <summary>
    /// Chooses among four insert templates. A sequence is used only when the schema names one and
    /// output is wanted; entities without insert columns insert default rows. The result is cached,
    /// and the staging source and table names are filled per call.
    /// </summary>
    public void SetInsertCommand(BulkContext context, DbCommand command)
    {
        if (String.IsNullOrEmpty(CachedInsertSql))
        {
            var bulkOperation = context.BulkOperation;
            bool withOutput = bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.OutputColumns.Count > 0;
            // The non-short-circuit & evaluates both sides; with no sequence name, or no output
            // wanted, useSequence is false.
            bool useSequence = !String.IsNullOrEmpty(bulkOperation.Context.InformationSchema.SequenceName) & withOutput;

            string format;
            if (bulkOperation.Context.InsertColumns.Count > 0)
            {
                format = useSequence ? InsertAllIdentitySql : InsertSelectSql;
            }
            else
            {
                format = useSequence ? InsertAllDefaultIdentitySql : InsertDefaultSql;

                // The default-row insert needs one column to name: the identity column when
                // present, otherwise the first schema column. With no identity column and an empty
                // Columns list, indexing [0] throws.
                Column firstColumn = bulkOperation.Context.InformationSchema.IdentityColumn;
                if (firstColumn == null)
                {
                    firstColumn = bulkOperation.Context.InformationSchema.Columns[0];
                }

                format = format.Replace("@(Model.FirstColumn)", firstColumn.EscapedName);
            }

            // For non-synchronized operations the key join becomes the always-false "1 = 2", so
            // any template that carries the join matches no destination row.
            var dd = format.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", !bulkOperation.IsSynchronized ? "1 = 2" : GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context));
            // Output columns and the sequence name are filled only in output mode, and the
            // table-wrapping step follows.
            if (withOutput)
            {
                dd = dd.Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
                    .Replace("@(Model.SequenceName)", bulkOperation.Context.InformationSchema.SequenceName);
                dd = ApplyOutputTable(context, dd, false, true);
            }

            CachedInsertSql = dd;
        }

        // IdentityTableName is taken from context.SequenceTable on every call, so the cached text
        // can serve different identity tables.
        command.CommandText = RenderSql(context, command, CachedInsertSql)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.IdentityTableName)", context.SequenceTable)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z");
    }

    public void SetCreateIdentityTableCommand(BulkContext context, DbCommand command)
    {
        // Creates the per-operation identity table that the identity-logging inserts write
        // index/currval pairs into.
        var format = "CREATE GLOBAL TEMPORARY TABLE @(Model.IdentityTableName) (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS";
        format = format.Replace("@(Model.IdentityTableName)", context.SequenceTable);
        command.CommandText = format;
    }

    public void SetIdentitySelectCommand(BulkContext context, DbCommand command)
    {
        // Reads IdentityColumn.EscapedName, so the schema must have an identity column; no staging
        // source is involved, and RenderSql is not called.
        var format = @"SELECT 'INSERT' AS ""DRALAVEL_Action"", ""DRALAVEL_INDEX"",  @(Model.OutputInserted)
FROM @(Model.IdentityTableName) IdentityTable
INNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.""SEQUENCE_NUMBER"" = DestinationTable.@(Model.IdentityName)"
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.IdentityTableName)", context.SequenceTable)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
            .Replace("@(Model.IdentityName)", context.BulkOperation.Context.InformationSchema.IdentityColumn.EscapedName);
        command.CommandText = format;
    }

    public void SetTruncateIdentityTableCommand(BulkContext context, DbCommand command)
    {
        // Empties the identity table between batches without dropping it.
        var format = "TRUNCATE TABLE @(Model.IdentityTableName)".Replace("@(Model.IdentityTableName)", context.SequenceTable);
        command.CommandText = format;
    }

    /// <summary>
    ///     Drops the table.
    /// </summary>
    public void SetDropIdentityTableCommand(BulkContext context, DbCommand command)
    {
        // Both statements run inside one anonymous block, so the command executes truncate then
        // drop in a single round trip.
        var format = @"
BEGIN
    EXECUTE IMMEDIATE 'TRUNCATE TABLE @(Model.IdentityTableName)';
    EXECUTE IMMEDIATE 'DROP TABLE @(Model.IdentityTableName)';
END;".Replace("@(Model.IdentityTableName)", context.SequenceTable);
        command.CommandText = format;
    }

    /// <summary>
    /// Uses UpdateSetSql when insert columns exist; otherwise it picks between the default-row
    /// insert templates with the same sequence-and-output test as SetInsertCommand. The key join
    /// and SET lists are resolved once and cached.
    /// </summary>
    public void SetUpdateCommand(BulkContext context, DbCommand command)
    {
        if (String.IsNullOrEmpty(CachedUpdateSql))
        {
            var bulkOperation = context.BulkOperation;
            bool withOutput = bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.OutputColumns.Count > 0;
            bool hasIdentitySequence = !String.IsNullOrEmpty(bulkOperation.Context.InformationSchema.SequenceName) & withOutput;

            string updateFormat;
            if (bulkOperation.Context.InsertColumns.Count > 0)
            {
                updateFormat = UpdateSetSql;
            }
            else
            {
                updateFormat = hasIdentitySequence ? InsertAllDefaultIdentitySql : InsertDefaultSql;
            }

            updateFormat = updateFormat.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                .Replace("@(Model.UpdateSetFields)", GetUpdateSetFields(context))
                .Replace("@(Model.UpdateSetValues)", GetUpdateSetValues(context));

            CachedUpdateSql = updateFormat;
        }

        // Only the staging source and destination name vary per call.
        command.CommandText = RenderSql(context, command, CachedUpdateSql)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName);
    }

    /// <summary>
    /// Built on every call with no cache; false passed to RenderSql means the parameters referenced
    /// in the text are not added here.
    /// </summary>
    public void SetInsertNotExistsCommand(BulkContext context, DbCommand command)
    {
        var format = InsertNotExistsSql;
        format = format.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
            .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context));
        command.CommandText = RenderSql(context, command, format, false)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName);
    }

    /// <summary>
    /// Insert-if-absent plus index logging; the sequence name is taken from the schema on each
    /// call.
    /// </summary>
    public void SetInsertAllCommand(BulkContext context, DbCommand command)
    {
        var format = InsertAllNotExistsSql;
        format = format.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
            .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context))
            .Replace("@(Model.SequenceName)", context.BulkOperation.Context.InformationSchema.SequenceName);
        command.CommandText = RenderSql(context, command, format, false)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.IdentityTableName)", context.SequenceTable);
    }

    /// <summary>
    /// Reads IdentityColumn.EscapedName, so the schema must have an identity column; parameters are
    /// not added by the render step.
    /// </summary>
    public void SetMergeOutputCommand(BulkContext context, DbCommand command)
    {
        command.CommandText = MergeOutputSelectSql
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.IdentityTableName)", context.SequenceTable)
            .Replace("@(Model.IdentityName)", context.BulkOperation.Context.InformationSchema.IdentityColumn.EscapedName);
        command.CommandText = RenderSql(context, command, command.CommandText, false);
    }

    /// <summary>
    /// With ForceTriggerResolution on one of the four data-changing actions, the statement becomes:
    /// create output table, statement with OUTPUT ... INTO it, select from it, drop it, separated
    /// by new lines. Otherwise the @(Model.OutputTable) placeholder is simply removed.
    /// </summary>
    public string ApplyOutputTable(BulkContext context, string outputTemp, bool includeRowDeleted, bool includeRowInserted)
    {
        var bulkOperation = context.BulkOperation;
        if (bulkOperation.ForceTriggerResolution
            && (bulkOperation.ActionType == BulkOperationActionType.Insert
            || bulkOperation.ActionType == BulkOperationActionType.Merge
            || bulkOperation.ActionType == BulkOperationActionType.Update || bulkOperation.ActionType == BulkOperationActionType.Delete))
        {
            // The temporary-table placeholders are renamed to output-table ones so the caller's
            // per-call replacement gives the "z" output table. GetTemporaryTableDefinition
            // memoizes, so the include flags of the first call fix the column set for later calls.
            var formatTemp = GetTemporaryTableDefinition(context, includeRowDeleted, includeRowInserted).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)").Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");
            var dropOutput = GetDropTableSql(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");
            var selectOutput = GetSelectOutputSql(context);
            // Turns the output placeholder into an INTO clause aimed at the output table.
            outputTemp = outputTemp.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");

            outputTemp = formatTemp + Environment.NewLine + outputTemp + Environment.NewLine + selectOutput + Environment.NewLine + dropOutput;
        }
        else
        {
            outputTemp = outputTemp.Replace("@(Model.OutputTable)", "");
        }

        return outputTemp;
    }

    /// <summary>
    /// Direct action kind inlines one SELECT per row; any other kind reads a range of the temporary
    /// table. includeOffset controls whether the parameters referenced in the text are added to the
    /// command.
    /// </summary>
    public string RenderSql(BulkContext context, DbCommand command, string content, bool includeOffset = true)
    {
        content = context.ActionKind == BulkActionKind.Direct
            ? RenderValuesSql(context, command, content, includeOffset)
            : RenderRangeSql(context, command, content, includeOffset);

        return content;
    }

    /// <summary>
    /// Builds one "SELECT :p AS col, ... FROM DUAL" per row from FromId to ToId and joins them with
    /// UNION ALL. Delete uses DeleteStagingColumns; every other action uses StagingColumns.
    /// </summary>
    public string RenderValuesSql(BulkContext context, DbCommand command, string content, bool includeOffset)
    {
        var stagingTableNames = new List<string>();
        BulkOperation bulkOperation = context.BulkOperation;
        List<ColumnMapping2> columns = bulkOperation.ActionType == BulkOperationActionType.Delete ? bulkOperation.Context.DeleteStagingColumns : bulkOperation.Context.StagingColumns;
        for (int i = context.FromId; i <= context.ToId; i++)
        {
            var stagingTableColumnNames = new List<string>();
            for (int j = 0; j < columns.Count; j++)
            {
                ColumnMapping2 pkColumn = columns[j];
                // Name is "z_" + ConnectionStringName + row + "_" + column index + suffix. The row
                // is the offset from FromId, or the absolute index when SkipCache is set: with
                // name "c", FromId 10 and row 11, column 2 gives "z_c1_2", or "z_c11_2" with
                // SkipCache. Offsets make every batch of the same size use the same names.
                var parameterName = "z_" + bulkOperation.ConnectionStringName
                                    + (!(bulkOperation.SkipCache)
                                        ? i - context.FromId
                                        : i) + "_" + j + bulkOperation.CommandParameterSuffix;
                // The index column is quoted so it keeps its upper-case name. The templates refer
                // to it as "DRALAVEL_INDEX".
                if (pkColumn.DbName == "DRALAVEL_INDEX")
                {
                    stagingTableColumnNames.Add(":" + parameterName + " AS \"" + pkColumn.DbName + "\"");
                }
                else
                {
                    stagingTableColumnNames.Add(":" + parameterName + " AS " + pkColumn.DbName);
                }

                DbParameter param = command.CreateParameter();
                param.ParameterName = ParameterPrefix + parameterName;
                // The type is matched by its ToString name; an "Int" column binds DefaultDbType
                // instead of its own type.
                if (pkColumn.Column.DbType.ToString() == "Int")
                {
                    ParameterBinder2(param, DefaultDbType);
                }
                else
                {
                    ParameterBinder2(param, pkColumn.Column.DbType);
                }

                param.Size = pkColumn.Column.Size;
                // Without includeOffset the parameter is configured but never added, so the
                // command relies on parameters it already holds.
                if (includeOffset)
                {
                    command.Parameters.Add(param);
                }
            }

            // Each row becomes a single-row SELECT from DUAL, which needs no temporary table.
            string stagingTableNamesAsOne = "SELECT " + String.Join(", ", stagingTableColumnNames) + " FROM DUAL";
            stagingTableNames.Add(stagingTableNamesAsOne);
        }

        // UNION ALL keeps every staged row, including identical ones, which UNION would collapse.
        string stagingTableNamesAsString = String.Join(Environment.NewLine + "UNION ALL ", stagingTableNames);
        // For every action except Insert, duplicate keys in one batch are ranked by ROW_NUMBER
        // with the highest DRALAVEL_Index first. Only templates carrying RowNumberCondition then
        // keep row number 1, which is the last staged row per key.
        if (bulkOperation.HasComputed)
        {
            if (bulkOperation.ActionType != BulkOperationActionType.Insert)
            {
                var stagingTableTemplate = RowNumberSelectSql.Replace("@(Model.StagingTableTemplate)", stagingTableNamesAsString);
                // The partition list is the primary-key DbNames joined by commas.
                stagingTableNamesAsString = stagingTableTemplate.Replace("@(Model.PrimaryKeysName)", String.Join(",", bulkOperation.Context.PrimaryKeyColumns.Select(i => i.DbName)));
            }
        }

        content = content.Replace("@(Model.StagingTable)", stagingTableNamesAsString);
        return content;
    }

    /// <summary>
    /// Uses an index range instead of inline values. Bound names are ConnectionStringName +
    /// optional "FromId_" + "IndexStart"/"IndexEnd" + suffix, e.g. "c500_IndexStart" with SkipCache
    /// and FromId 500, or "cIndexStart" without.
    /// </summary>
    public string RenderRangeSql(BulkContext context, DbCommand command, string content, bool includeOffset)
    {
        DbParameter fromParameter = null;
        string fromParameterName = context.BulkOperation.ConnectionStringName +
                                   (context.BulkOperation.SkipCache ? context.FromId.ToString() + "_" : "") +
                                   "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string toParameterName = context.BulkOperation.ConnectionStringName +
                                 (context.BulkOperation.SkipCache ? context.FromId.ToString() + "_" : "") +
                                 "IndexEnd" + context.BulkOperation.CommandParameterSuffix;
        var stagingTableTemplate = SelectTempRangeSql;
        if (context.BulkOperation.HasComputed)
        {
            if (context.BulkOperation.ActionType != BulkOperationActionType.Insert)
            {
                stagingTableTemplate = RowNumberSelectSql.Replace("@(Model.StagingTableTemplate)", stagingTableTemplate);
                stagingTableTemplate = stagingTableTemplate.Replace("@(Model.PrimaryKeysName)", String.Join(",", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => i.DbName)));
            }
        }

        // Each entry is the temporary-table column (CustomName when set, otherwise
        // Column.ProviderTypeName) followed by DbName as its alias, the same first token
        // GetTemporaryColumns uses when creating the table.
        string stagingTableColumnNames = context.BulkOperation.ActionType != BulkOperationActionType.Delete
            ? String.Join(", ", context.BulkOperation.Context.StagingColumns.Select(i => (String.IsNullOrEmpty(i.CustomName) ? i.Column.ProviderTypeName : i.CustomName) + " " + i.DbName))
            : String.Join(", ",
                context.BulkOperation.Context.DeleteStagingColumns.Select(
                    i => (String.IsNullOrEmpty(i.CustomName) ? i.Column.ProviderTypeName : i.CustomName) + " " + i.DbName));
        // StagingTable must be replaced first: the inserted range template brings in the
        // TemporaryTableName, alias and index placeholders that the later calls then fill.
        content = content.Replace("@(Model.StagingTable)", stagingTableTemplate)
            .Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
            .Replace("@(Model.TemporaryColumnAlias)", stagingTableColumnNames)
            .Replace("@(Model.IndexStart)", ":" + fromParameterName)
            .Replace("@(Model.IndexEnd)", ":" + toParameterName);

        // Both bounds are added as Int32 parameters with no value; SetRangeParameters assigns them
        // before execution.
        if (includeOffset)
        {
            fromParameter = command.CreateParameter();
            fromParameter.ParameterName = ParameterPrefix + fromParameterName;
            fromParameter.DbType = DbType.Int32;
            DbParameter toParameter = command.CreateParameter();
            toParameter.ParameterName = ParameterPrefix + toParameterName;
            toParameter.DbType = DbType.Int32;
            command.Parameters.Add(fromParameter);
            command.Parameters.Add(toParameter);
        }

        return content;
    }

    /// <summary>
    /// Builds the batched delete-absent statement each call without caching and appends it to the
    /// command's existing text. Only row-count validation switches on the OUTPUT form.
    /// </summary>
    public void SetBatchDeleteCommand(BulkContext context, DbCommand command)
    {
        var bulkOperation = context.BulkOperation;
        bool withOutput = bulkOperation.RequiresRowsAffectedValidation;

        var deleteFormat = withOutput ? DeleteOutputSql : DeleteStagingSql;
        deleteFormat = deleteFormat.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.BatchSize)", bulkOperation.Context.BatchSize.ToString());
        deleteFormat = RenderSql(context, command, deleteFormat);
        // The deleted-column list is inserted after rendering; the wrapping from ApplyOutputTable
        // may add create, select and drop steps.
        if (withOutput)
        {
            deleteFormat = deleteFormat.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context));
            deleteFormat = ApplyOutputTable(context, deleteFormat, true, false);
        }

        // Appending keeps earlier text on the command, so each call adds one more delete statement
        // to the batch.
        command.CommandText = command.CommandText + deleteFormat;
    }

    /// <summary>
    ///     Builds the temporary table.
    /// </summary>
    public void SetCreateTempTableCommand(BulkContext context, DbCommand command)
    {
        // Azure gets a clustered table keyed on DRALAVEL_INDEX. A local instance gets a declared
        // table variable copied into a table. Any other server gets a session-preserving global
        // temporary table.
        var newbase = context.BulkOperation.Context.InformationSchema.IsSqlAzure
            ? CreateTempTableClusteredSql
            : context.BulkOperation.Context.InformationSchema.IsLocal
                ? DeclareTempTableSql
                : CreateTempTableSql;

        // The PK placeholder gets the table name without dots so it forms one identifier; the
        // column list comes from GetTemporaryColumns for the current action.
        newbase = newbase.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
            .Replace("@(Model.TemporaryTableNamePK)", context.TemporaryTableName.Replace(".", ""))
            .Replace("@(Model.TemporaryTableColumnCreate)", GetTemporaryColumns(context));
        // Appended, so the create can follow other statements already on the command.
        command.CommandText = command.CommandText + newbase;
    }

    /// <summary>
    ///     Drops the temporary table.
    /// </summary>
    public void SetDropOutputTableCommand(BulkContext context, DbCommand command)
    {
        // Drops the table named by TemporaryTableName itself, not its "z" output table, and
        // appends to existing text.
        var newbase = DropTempTableSql.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName);
        command.CommandText = command.CommandText + newbase;
    }

    /// <summary>
    ///     Truncates the temporary table.
    /// </summary>
    public void SetTruncateOutputTableCommand(BulkContext context, DbCommand command)
    {
        // Unlike create and drop, this replaces the command's text instead of appending to it.
        var newbase = TruncateTempTableSql.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName);
        command.CommandText = newbase;
    }

    /// <summary>
    /// Always uses UpdateSetSql. With output it fills both the deleted and inserted column lists
    /// and may wrap the statement through ApplyOutputTable with both row sets; the result is cached
    /// like the other statements.
    /// </summary>
    public void SetUpdateWithOutputCommand(BulkContext context, DbCommand command)
    {
        if (String.IsNullOrEmpty(CachedUpdateWithOutputSql))
        {
            var bulkOperation = context.BulkOperation;
            bool withOutput = bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.OutputColumns.Count > 0;

            string updateFormat = UpdateSetSql;
            updateFormat = updateFormat.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                .Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context))
                .Replace("@(Model.UpdateSetFields)", GetUpdateSetFields(context))
                .Replace("@(Model.UpdateSetValues)", GetUpdateSetValues(context))
                .Replace("@(Model.RowNumberCondition)", bulkOperation.HasComputed ? "AND DRALAVEL_Row_Number = 1 " : "");
            if (withOutput)
            {
                updateFormat = updateFormat.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context))
                    .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context));
                updateFormat = ApplyOutputTable(context, updateFormat, true, true);
            }

            CachedUpdateWithOutputSql = updateFormat;
        }

        // Per call only the staging source, destination name and "z" output-table names are
        // filled.
        command.CommandText = RenderSql(context, command, CachedUpdateWithOutputSql)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
        .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
        .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z");
    }

    public void SetUpdateOutputSelectCommand(BulkContext context, DbCommand command)
    {
        // Reads the destination's current inserted-column values for the staged keys, tagged
        // 'UPDATE'; the parameters are not added by the render step.
        command.CommandText = @"
SELECT ""DRALAVEL_INDEX"", '@(Model.Action)' AS ""DRALAVEL_action"", @(Model.OutputInserted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
"
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.Action)", "UPDATE");
        command.CommandText = RenderSql(context, command, command.CommandText, false);
    }

    public void SetUpdateDeletedOutputCommand(BulkContext context, DbCommand command)
    {
        // Uses the deleted-column list but reads the destination as it stands when this runs, so
        // it only yields pre-update values if executed before the update; rows are tagged
        // 'UPDATE'.
        command.CommandText = @"
SELECT ""DRALAVEL_INDEX"", '@(Model.Action)' AS ""DRALAVEL_action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
"
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context))
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
            .Replace("@(Model.Action)", "UPDATE");
        command.CommandText = RenderSql(context, command, command.CommandText, false);
    }

    public BulkQuery CreateMappingSource(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;
        var format = XmlMappingTemplate;

        // One Column element per staging column maps ColumnName to PropertyName; elements are
        // separated by new lines inside the Type element.
        var xml = format.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
            .Replace("@(Model.EntityType)", bulkOperation.EntityType.FullName)
            .Replace("@(Model.ColumnMappings)", String.Join(Environment.NewLine, (bulkOperation.Context.StagingColumns.Select(i => "<Column Name=\"" + i.ColumnName + "\" Member=\"" + i.PropertyName.ToString() + "\" />"))));

        // The mapping is parsed by XmlMappingSource.FromXml and paired with the operation's
        // connection.
        return new BulkQuery(bulkOperation.Connection2, XmlMappingSource.FromXml(xml));
    }
    #endregion

    #region Oracle
    public void SetInsertParameters(BulkContext context, DbCommand command)
    {
        // Insert, update and delete all share the same parameter-filling path.
        SetParameters(context, command);
    }

    public void SetUpdateParameters(BulkContext context, DbCommand command)
    {
        SetParameters(context, command);
    }

    public void SetDeleteParameters(BulkContext context, DbCommand command)
    {
        SetParameters(context, command);
    }

    public void SetParameters(BulkContext context, DbCommand command)
    {
        // Mirrors RenderSql's branch: Direct mode fills per-row values, any other kind fills the
        // range bounds.
        if (context.ActionKind == BulkActionKind.Direct)
        {
            SetMappedParameterValues(context, command);
            return;
        }

        SetRangeParameters(context, command);
    }

    /// <summary>
    ///     Sets the parameter values of the staged rows.
    /// </summary>
    public void SetMappedParameterValues(BulkContext context, DbCommand command)
    {
        // Fills the values for the names RenderValuesSql created; these names include
        // ParameterPrefix, so they match the DbParameter names. A null value becomes DBNull.Value.
        // The entity reader is advanced once per row, and Read's result is not checked.
        var bulkOperation = context.BulkOperation;
        List<ColumnMapping2> columns = bulkOperation.ActionType == BulkOperationActionType.Delete ? bulkOperation.Context.DeleteStagingColumns : bulkOperation.Context.StagingColumns;
        if (context.ParameterValues != null)
        {
            // ParameterValues must hold a Dictionary<string, object>; the cast fails for any other
            // type.
            var dict = (Dictionary<string, object>)context.ParameterValues;
            // An empty dictionary is filled once from the entity reader. Later calls with the same
            // context reuse those stored values without reading the entity reader again.
            if (dict.Count == 0)
            {
                for (int i = context.FromId; i <= context.ToId; i++)
                {
                    context.EntityReader.Read();
                    for (int j = 0; j < columns.Count; j++)
                    {
                        ColumnMapping2 pkColumn = columns[j];
                        var parameterName = ParameterPrefix + "z_" + bulkOperation.ConnectionStringName
                                            + (!(bulkOperation.SkipCache)
                                                ? i - context.FromId
                                                : i) + "_" + j + bulkOperation.CommandParameterSuffix;
                        object value = context.EntityReader.GetValue(pkColumn.PropertyName);
                        dict.Add(parameterName, value == null ? (object)DBNull.Value : value);
                    }
                }
            }

            foreach (var item in dict)
            {
                // Every stored key must name a parameter already on the command.
                command.Parameters[item.Key].Value = item.Value;
            }

            return;
        }

        // Without a value store, each row is read and assigned straight to the command's
        // parameters.
        for (int i = context.FromId; i <= context.ToId; i++)
        {
            context.EntityReader.Read();
            for (int j = 0; j < columns.Count; j++)
            {
                ColumnMapping2 pkColumn = columns[j];
                var parameterName = ParameterPrefix + "z_" + bulkOperation.ConnectionStringName
                                    + (!(bulkOperation.SkipCache)
                                        ? i - context.FromId
                                        : i) + "_" + j + bulkOperation.CommandParameterSuffix;
                object value = context.EntityReader.GetValue(pkColumn.PropertyName);
                command.Parameters[parameterName].Value = value == null ? (object)DBNull.Value : value;
            }
        }
    }

    /// <summary>
    ///     Sets the index range parameters.
    /// </summary>
    public void SetRangeParameters(BulkContext context, DbCommand command)
    {
        // Same naming as RenderRangeSql plus ParameterPrefix; for FromId 1 and ToId 1000 the
        // command reads indices 1 to 1000 inclusive.
        string indexStart = ParameterPrefix + context.BulkOperation.ConnectionStringName +
                            (context.BulkOperation.SkipCache ? context.FromId.ToString() + "_" : "") +
                            "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string indexEnd = ParameterPrefix + context.BulkOperation.ConnectionStringName +
                          (context.BulkOperation.SkipCache ? context.FromId.ToString() + "_" : "") + "IndexEnd" +
                          context.BulkOperation.CommandParameterSuffix;
        command.Parameters[indexEnd].Value = context.ToId;
        command.Parameters[indexStart].Value = context.FromId;
    }

    public void SetUnboundRangeParameters(BulkContext context, DbCommand command)
    {
        // Bounds 0 and Int32.MaxValue cover every non-negative index. The names carry an "@"
        // prefix in place of ParameterPrefix, so this finds only parameters registered under that
        // prefix.
        string indexStart = "@" + context.BulkOperation.ConnectionStringName +
                            (context.BulkOperation.SkipCache ? context.FromId.ToString() + "_" : "") +
                            "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string indexEnd = "@" + context.BulkOperation.ConnectionStringName +
                          (context.BulkOperation.SkipCache ? context.FromId.ToString() + "_" : "") + "IndexEnd" +
                          context.BulkOperation.CommandParameterSuffix;
        command.Parameters[indexEnd].Value = Int32.MaxValue;
        command.Parameters[indexStart].Value = 0;
    }

    public void SetDefaultParameters(BulkContext context, DbCommand command)
    {
        // Defaults use the same Direct-or-range dispatch as the other actions.
        SetParameters(context, command);
    }

    public string GetConcurrencyCondition(BulkContext context)
    {
        if (String.IsNullOrEmpty(ConcurrencyCondition))
        {
            // Equalities are joined with ", " and prefixed with "AND ": a single column named
            // Version gives "AND DestinationTable.<escaped Version> = StagingTable.Version". With
            // no concurrency columns the result stays empty and is rebuilt each call.
            ConcurrencyCondition = String.Join(", ", context.BulkOperation.Context.ConcurrencyColumns.Select(i => "DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName));
            if (!String.IsNullOrEmpty(ConcurrencyCondition))
            {
                ConcurrencyCondition = "AND " + ConcurrencyCondition;
            }
        }
        return ConcurrencyCondition;
    }

    public string GetInsertColumnNames(BulkContext context)
    {
        if (String.IsNullOrEmpty(InsertColumnNames))
        {
            // IncludeInsertColumns replaces InsertColumns for cached merges, compiled synchronizes
            // and traced inserts; the first call's action decides the cached list for the life of
            // the instance.
            if ((context.BulkOperation.ActionType == BulkOperationActionType.Merge && context.BulkOperation.IsCached)
                || (context.BulkOperation.ActionType == BulkOperationActionType.Synchronize && context.BulkOperation.IsCompiled)
                || (context.BulkOperation.ActionType == BulkOperationActionType.Insert && context.BulkOperation.IsTraced))
            {
                InsertColumnNames = String.Join(", ", context.BulkOperation.Context.IncludeInsertColumns.Select(i => i.EscapedName));
            }
            else
            {
                InsertColumnNames = String.Join(", ", context.BulkOperation.Context.InsertColumns.Select(i => i.EscapedName));
            }
        }
        return InsertColumnNames;
    }

    public string GetInsertStagingNames(BulkContext context)
    {
        if (String.IsNullOrEmpty(InsertStagingNames))
        {
            if ((context.BulkOperation.ActionType == BulkOperationActionType.Merge && context.BulkOperation.IsCached)
                || (context.BulkOperation.ActionType == BulkOperationActionType.Synchronize && context.BulkOperation.IsCompiled) || (context.BulkOperation.ActionType == BulkOperationActionType.Insert && context.BulkOperation.IsTraced))
            {
                // A non-empty FormulaInsert replaces the staging column name, keeping the same
                // position as in the column list so values still line up.
                InsertStagingNames = String.Join(", ", context.BulkOperation.Context.IncludeInsertColumns.Select(i => (i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaInsert)) ? i.ColumnMapping.FormulaInsert : i.DbName));
            }
            else
            {
                InsertStagingNames = String.Join(", ", context.BulkOperation.Context.InsertColumns.Select(i => (i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaInsert)) ? i.ColumnMapping.FormulaInsert : i.DbName));
            }
        }
        return InsertStagingNames;
    }

    public string GetOutputDeletedColumns(BulkContext context)
    {
        if (String.IsNullOrEmpty(OutputDeletedColumns))
        {
            // Each entry selects the destination column under its DbName alias.
            OutputDeletedColumns = String.Join(", ", context.BulkOperation.Context.OutputDeletedColumns.Select(i => "DestinationTable." + i.EscapedName + " AS " + i.DbName));
            if (String.IsNullOrEmpty(OutputDeletedColumns))
            {
                // "1" keeps the SELECT and OUTPUT lists valid when no deleted columns are
                // requested.
                OutputDeletedColumns = "1";
            }
        }
        return OutputDeletedColumns;
    }

    public string GetOutputInsertedColumns(BulkContext context)
    {
        if (String.IsNullOrEmpty(OutputInsertedColumns))
        {
            OutputInsertedColumns = String.Join(", ", context.BulkOperation.Context.OutputInsertedColumns.Select(i => "DestinationTable." + i.EscapedName + " AS " + i.DbName));
            if (String.IsNullOrEmpty(OutputInsertedColumns))
            {
                // Same fallback as the deleted list, for inserted columns.
                OutputInsertedColumns = "1";
            }
        }
        return OutputInsertedColumns;
    }

    public string GetTemporaryTableDefinition(BulkContext context, bool includeRowDeleted, bool includeRowInserted)
    {
        if (String.IsNullOrEmpty(TemporaryTableDefinition))
        {
            // Azure gets the clustered form; any other server gets the session-preserving global
            // temporary table.
            var createFormat = context.BulkOperation.Context.InformationSchema.IsSqlAzure
                ? CreateTempTableClusteredSql
                : CreateTempTableSql;

            var cols = new List<string>();
            // Every output table starts with the action and DRALAVEL_INDEX columns; the action
            // column name is bracketed because it contains $.
            cols.Add("[$action] VARCHAR(100) NULL");
            cols.Add("DRALAVEL_INDEX NUMBER(38) NULL");

            if (includeRowDeleted)
            {
                // A null column list adds nothing. An empty list adds a single DRALAVEL_Deleted
                // INT placeholder column so the row set is still recorded.
                if (context.BulkOperation.Context.OutputDeletedColumns != null)
                {
                    if (context.BulkOperation.Context.OutputDeletedColumns.Count > 0)
                    {
                        cols.AddRange(context.BulkOperation.Context.OutputDeletedColumns.Select(i => i.DbName + " " + i.Column.ClrName));
                    }
                    else
                    {
                        cols.Add("DRALAVEL_Deleted INT NULL");
                    }
                }
            }

            if (includeRowInserted)
            {
                if (context.BulkOperation.Context.OutputInsertedColumns != null)
                {
                    if (context.BulkOperation.Context.OutputInsertedColumns.Count > 0)
                    {
                        // Column entries are DbName followed by Column.ClrName; an empty inserted
                        // list adds DRALAVEL_Inserted INT instead.
                        cols.AddRange(context.BulkOperation.Context.OutputInsertedColumns.Select(i => i.DbName + " " + i.Column.ClrName));
                    }
                    else
                    {
                        cols.Add("DRALAVEL_Inserted INT NULL");
                    }
                }
            }

            createFormat = createFormat.Replace("@(Model.TemporaryTableColumnCreate)", String.Join(", ", cols));
            // The cache ignores the include flags, so later calls return the table shape built on
            // the first call.
            TemporaryTableDefinition = createFormat;
        }

        return TemporaryTableDefinition;
    }

    public string GetDropTableSql(BulkContext context)
    {
        if (String.IsNullOrEmpty(DropTableSql))
        {
            // Memoized copy of the drop template; its table-name placeholder is filled by the
            // caller.
            DropTableSql = DropTempTableSql;
        }
        return DropTableSql;
    }

    public string GetSelectOutputSql(BulkContext context)
    {
        if (String.IsNullOrEmpty(SelectOutputSql))
        {
            // Memoized copy of the select-all template for the output table.
            SelectOutputSql = SelectOutputTableSql;
        }
        return SelectOutputSql;
    }

    /// <summary>
    /// Returns the cached key join for the current action. With more than one key column, each pair
    /// also matches when both sides are NULL, since NULL = NULL is not true in SQL and such rows
    /// would otherwise never match. A single-key join uses plain equality, so NULL keys do not
    /// match.
    /// </summary>
    public string GetPrimaryKeyStagingJoin(BulkContext context)
    {
        if (context.BulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            if (String.IsNullOrEmpty(PrimaryKeyStagingJoin))
            {
                if (context.BulkOperation.Context.PrimaryKeyColumns.Count > 1)
                {
                    // Insert joins ignore key formulas. For keys A and B this gives
                    // "(DestinationTable.<A> = StagingTable.A OR (DestinationTable.<A> IS NULL AND
                    // StagingTable.A IS NULL)) AND (...B...)".
                    PrimaryKeyStagingJoin = String.Join(" AND ", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => "(DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName + " OR (DestinationTable." + i.EscapedName + " IS NULL AND StagingTable." + i.DbName + " IS NULL))"));
                }
                else
                {
                    PrimaryKeyStagingJoin = String.Join(" AND ", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => "DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName));
                }
            }
            return PrimaryKeyStagingJoin;
        }
        if (context.BulkOperation.ActionType == BulkOperationActionType.Update)
        {
            if (String.IsNullOrEmpty(PrimaryKeyUpdateJoin))
            {
                if (context.BulkOperation.Context.PrimaryKeyColumns.Count > 1)
                {
                    // A non-empty FormulaUpdateKey replaces that column's comparison with
                    // "DestinationTable.<col> = formula" and no null matching.
                    PrimaryKeyUpdateJoin = String.Join(" AND ", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaUpdateKey) ? "DestinationTable." + i.EscapedName + " = " + i.ColumnMapping.FormulaUpdateKey : "(DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName + " OR (DestinationTable." + i.EscapedName + " IS NULL AND StagingTable." + i.DbName + " IS NULL))"));
                }
                else
                {
                    PrimaryKeyUpdateJoin = String.Join(" AND ", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaUpdateKey) ? "DestinationTable." + i.EscapedName + " = " + i.ColumnMapping.FormulaUpdateKey : "DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName));
                }
            }
            return PrimaryKeyUpdateJoin;
        }
        if (context.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (String.IsNullOrEmpty(PrimaryKeyDeleteJoin))
            {
                if (context.BulkOperation.Context.PrimaryKeyColumns.Count > 1)
                {
                    // Delete uses FormulaDeleteKey in the same way.
                    PrimaryKeyDeleteJoin = String.Join(" AND ", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaDeleteKey) ? "DestinationTable." + i.EscapedName + " = " + i.ColumnMapping.FormulaDeleteKey : "(DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName + " OR (DestinationTable." + i.EscapedName + " IS NULL AND StagingTable." + i.DbName + " IS NULL))"));
                }
                else
                {
                    PrimaryKeyDeleteJoin = String.Join(" AND ", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaDeleteKey) ? "DestinationTable." + i.EscapedName + " = " + i.ColumnMapping.FormulaDeleteKey : "DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName));
                }
            }
            return PrimaryKeyDeleteJoin;
        }
        if (context.BulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (String.IsNullOrEmpty(PrimaryKeyMergeJoin))
            {
                if (context.BulkOperation.Context.PrimaryKeyColumns.Count > 1)
                {
                    // Merge uses FormulaMergeKey in the same way.
                    PrimaryKeyMergeJoin = String.Join(" AND ", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaMergeKey) ? "DestinationTable." + i.EscapedName + " = " + i.ColumnMapping.FormulaMergeKey : "(DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName + " OR (DestinationTable." + i.EscapedName + " IS NULL AND StagingTable." + i.DbName + " IS NULL))"));
                }
                else
                {
                    PrimaryKeyMergeJoin = String.Join(" AND ", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaMergeKey) ? "DestinationTable." + i.EscapedName + " = " + i.ColumnMapping.FormulaMergeKey : "DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName));
                }
            }
            return PrimaryKeyMergeJoin;
        }
        if (context.BulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (String.IsNullOrEmpty(PrimaryKeySyncJoin))
            {
                if (context.BulkOperation.Context.PrimaryKeyColumns.Count > 1)
                {
                    // Synchronize uses FormulaSynchronizeKey in the same way.
                    PrimaryKeySyncJoin = String.Join(" AND ", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaSynchronizeKey) ? "DestinationTable." + i.EscapedName + " = " + i.ColumnMapping.FormulaSynchronizeKey : "(DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName + " OR (DestinationTable." + i.EscapedName + " IS NULL AND StagingTable." + i.DbName + " IS NULL))"));
                }
                else
                {
                    PrimaryKeySyncJoin = String.Join(" AND ", context.BulkOperation.Context.PrimaryKeyColumns.Select(i => i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaSynchronizeKey) ? "DestinationTable." + i.EscapedName + " = " + i.ColumnMapping.FormulaSynchronizeKey : "DestinationTable." + i.EscapedName + " = StagingTable." + i.DbName));
                }
            }
            return PrimaryKeySyncJoin;
        }
        // Any other action type has no key join and throws.
        throw new Exception("Unsupported Action!!!");
    }

    public string GetTemporaryColumns(BulkContext context)
    {
        if (context.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (String.IsNullOrEmpty(TemporaryColumnsDelete))
            {
                // Entries are the column name (CustomName when set, otherwise
                // Column.ProviderTypeName) followed by Column.ClrName. Delete keeps its own cache
                // built from DeleteStagingColumns.
                TemporaryColumnsDelete = String.Join(", ", context.BulkOperation.Context.DeleteStagingColumns.Select(i => (String.IsNullOrEmpty(i.CustomName) ? i.Column.ProviderTypeName : i.CustomName) + " " + i.Column.ClrName));
            }
            return TemporaryColumnsDelete;
        }
        if (String.IsNullOrEmpty(TemporaryColumnsInsert))
        {
            // All non-delete actions share one cache built from StagingColumns.
            TemporaryColumnsInsert = String.Join(", ", context.BulkOperation.Context.StagingColumns.Select(i => (String.IsNullOrEmpty(i.CustomName) ? i.Column.ProviderTypeName : i.CustomName) + " " + i.Column.ClrName));
        }
        return TemporaryColumnsInsert;
    }

    public string GetUpdateSetFields(BulkContext context)
    {
        if (String.IsNullOrEmpty(UpdateSetFields))
        {
            // Bare column list for the left side of SET (...) = (SELECT ...); its order matches
            // GetUpdateSetValues because both follow UpdateColumns in the same order.
            UpdateSetFields = String.Join(", ", context.BulkOperation.Context.UpdateColumns.Select(i => i.EscapedName));
        }
        return UpdateSetFields;
    }

    public string GetUpdateSetFieldsAlternate(BulkContext context)
    {
        if (String.IsNullOrEmpty(UpdateSetFields))
        {
            // Builds "col = expr" pairs but stores them in the same UpdateSetFields field as
            // GetUpdateSetFields, so whichever of the two runs first fixes what both return.
            // UpdateIfNotNull is checked before FormulaUpdate here.
            UpdateSetFields = String.Join(", ", context.BulkOperation.Context.UpdateColumns.Select(i =>
                i.ColumnMapping != null && i.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull
                    ? i.EscapedName + " = COALESCE(StagingTable." + i.DbName + ", DestinationTable." + i.EscapedName + ")"
                    : (i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaUpdate)
                        ? i.EscapedName + " = " + i.ColumnMapping.FormulaUpdate
                        : i.EscapedName + " = StagingTable." + i.DbName)));
        }
        return UpdateSetFields;
    }

    public string GetUpdateSetValues(BulkContext context)
    {
        if (String.IsNullOrEmpty(UpdateSetValues))
        {
            // FormulaUpdate takes precedence over UpdateIfNotNull here. UpdateIfNotNull yields
            // COALESCE(staging, destination): a NULL staging value keeps the existing destination
            // value, while 5 overwrites it with 5.
            UpdateSetValues = String.Join(", ", context.BulkOperation.Context.UpdateColumns.Select(i =>
                i.ColumnMapping != null && !String.IsNullOrEmpty(i.ColumnMapping.FormulaUpdate)
                    ? i.ColumnMapping.FormulaUpdate
                    : (i.ColumnMapping != null && i.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull
                        ? "COALESCE(StagingTable." + i.DbName + ", DestinationTable." + i.EscapedName + ")"
                        : "StagingTable." + i.DbName)));
        }
        return UpdateSetValues;
    }
    #endregion
}
