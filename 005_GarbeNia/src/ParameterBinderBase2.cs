/*
 * Builds PostgreSQL command text and parameters for batched bulk insert, update, delete, merge and
 * synchronize operations. Each operation's SQL is built once from a template with @(Model.X)
 * placeholders and stored in a Cached field. For each batch, ApplyStagingTable supplies the
 * staging rows, either as a UNION ALL of parameter rows or as an index range over a temporary
 * table, and ReplaceTableNames then fills in the destination and output table names. A Prepare or
 * Add method must run before the matching Set...ParameterValues method, because the setters look
 * up parameters by the names the preparers created. The caches are never cleared here, so every
 * later batch reuses the SQL shape built for the first one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Every template marks its substitution points as @(Model.Name) text, which the methods below swap
/// out with string.Replace. A placeholder that no step replaces stays in the SQL as literal text,
/// so each template's placeholders must all be covered by the method that uses it.
/// </summary>
internal class ParameterBinderBase2
{
    /// <summary>
    /// GetOverriding writes one of these markers right after the insert column list. When both
    /// options are set, the system-value marker is used, because it is tested first.
    /// </summary>
    internal const string MarkerOverridingSystemValue = "OVERRIDING SYSTEM VALUE";
    internal const string MarkerOverridingSystemUser = "OVERRIDING  USER VALUE";

    /// <summary>
    /// The soft-delete form of the synchronize delete. It runs an UPDATE with
    /// SynchronizeSoftDeleteFormula on destination rows that have no staging match. The extra
    /// EXISTS on the subset join limits it to destination rows whose subset key appears in the
    /// staging data.
    /// </summary>
    internal const string UpdateSqlCustomCodeMergeWhenNotMatchedBySourceWithPartitionInsert = @"UPDATE @(Model.DestinationTableName) AS DestinationTable 
SET @(Model.Formula) 
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
AND EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoinSubset))
@(Model.DestinationTableFilterFormula)
;";

    /// <summary>
    /// The soft-delete form without a subset: every destination row with no staging match gets the
    /// formula, narrowed only by the destination filter formula.
    /// </summary>
    internal const string UpdateSqlCustomCodeMergeWhenNotMatchedBySourceNoPartitionInsert = @"UPDATE @(Model.DestinationTableName) AS DestinationTable 
SET @(Model.Formula) 
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";

    /// <summary>
    /// The hard-delete forms of the synchronize delete. The output variants return 'DELETE' and the
    /// deleted values but no ZZZ_Index, because a row deleted for lacking a staging match has no
    /// staging row to point back to.
    /// </summary>
    internal const string UpdateSqlCustomCodeMergeWhenNotMatchedBySourceWithPartition = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
AND EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoinSubset))
@(Model.DestinationTableFilterFormula)
RETURNING 'DELETE' AS ""$action"", @(Model.OutputDeleted)
;";

    internal const string UpdateSqlCustomCodeMergeWhenNotMatchedBySourceWithPartitionWithoutOutput = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin))
AND EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoinSubset))
@(Model.DestinationTableFilterFormula)
;";

    internal const string UpdateSqlCustomCodeMergeWhenNotMatchedBySourceNoPartition = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";

    internal const string UpdateSqlCustomCodeMergeWhenNotMatchedBySourceNoPartitionWithOutput = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
RETURNING 'DELETE' AS ""$action"", @(Model.OutputDeleted)
;";

    /// <summary>
    /// The Delete action removes destination rows joined to staging rows through USING. The output
    /// variant also returns StagingTable.ZZZ_Index, so each deleted row can be matched to the batch
    /// row that caused it.
    /// </summary>
    internal const string UpdateSqlCustomCodeMergeWhenMatchedAndColumn = @"DELETE 
FROM @(Model.DestinationTableName) AS DestinationTable
USING (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";

    internal const string UpdateSqlCustomCodeMergeWhenMatchedAndColumnOutput = @"DELETE 
FROM @(Model.DestinationTableName) AS DestinationTable
USING (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
RETURNING 'DELETE' AS ""$action"", StagingTable.ZZZ_Index, @(Model.OutputDeleted)
;";

    /// <summary>
    /// The @(Model.WhereNotExists) slot receives a NOT EXISTS clause, an ON CONFLICT clause, a
    /// WHERE built from the staging filter formula, or nothing. This is decided in
    /// PrepareInsertCommand.
    /// </summary>
    internal const string UpdateSqlInsertIfNotExists =
@"INSERT INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
;";

    /// <summary>
    /// The output form of the insert. It inserts in ZZZ_Index order and returns 'INSERT' with the
    /// inserted values requested by the output mappings.
    /// </summary>
    internal const string UpdateSqlInsertIfNotExistsOutput =
@"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY StagingTable.ZZZ_Index
RETURNING 'INSERT' AS ""$action"", @(Model.OutputInserted)
;";

    /// <summary>
    /// Used when no column is insertable. @(Model.EmptyValueList) becomes one (DEFAULT) tuple per
    /// batch row, built in PrepareInsertCommand.
    /// </summary>
    internal const string insertKeepIdentitySql = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
VALUES @(Model.EmptyValueList)
;";

    internal const string insertKeepIdentitySqlOutput = @"INSERT  INTO @(Model.DestinationTableName) AS DestinationTable
VALUES @(Model.EmptyValueList)
RETURNING 'INSERT' AS ""$action"", @(Model.OutputInserted)
;";





    /// <summary>
    /// Selects the destination rows that match staging rows before the update runs, tagged 'UPDATE'
    /// with their current values. Merge and update put it in front of the modifying statement when
    /// validation or matched-and output needs the old values.
    /// </summary>
    internal const string MergeSqlMergeMatchedUpdate = @"
SELECT StagingTable.ZZZ_Index, 'UPDATE' AS ""$action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);
";

    /// <summary>
    /// The update-only statement. Destination rows joined on the key and passing the matched-and
    /// condition get the SET list built by GetUpdateSetStagingNames.
    /// </summary>
    internal const string MergeSqlMergeWhenMatchedThenUpdate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";

    internal const string MergeSqlMergeWhenMatchedThenUpdateOutput = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
RETURNING 'UPDATE' AS ""$action"", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)
;";

    /// <summary>
    /// Merge as two statements. The UPDATE runs first, so the INSERT's NOT EXISTS test checks the
    /// destination as it stands after the update and adds only staging rows whose key is still
    /// absent.
    /// </summary>
    internal const string MergeSqlInsertWhenNewUpdate =
@"
UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;

INSERT INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))
;";

    //ON CONFLICT DO NOTHING
    internal const string MergeSqlInsertWhenNewUpdateUsePostgreSqlInsertOnConflictDoNothingUpdate =
@"
UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;

INSERT INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
ON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) DO NOTHING
;";

    //ON CONFLICT DO UPDATE
    internal const string MergeSqlInsertWhenNewUpdateUsePostgreSqlInsertOnConflictDoUpdate =
@"
INSERT INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
ON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) 
DO UPDATE SET
@(Model.UpdateSetStagingNames)
;";

    /// <summary>
    /// The merge form used when there is nothing to insert: only matched rows are updated.
    /// </summary>
    internal const string MergeSqlMergeUpdateWhenMatchedThenUpdate = @" 
UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";

    internal const string MergeSqlMergeMatchedDelete = @"
SELECT StagingTable.ZZZ_Index, 'UPDATE' AS ""$action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);
";

    /// <summary>
    /// The merge with output. The UPDATE returns 'UPDATE' with ZZZ_Index and both new and old
    /// values. The INSERT returns 'INSERT' with only the inserted values, since a new row has no
    /// old values.
    /// </summary>
    internal const string SqlMergeWithOutput = @"
UPDATE @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
RETURNING 'UPDATE' as ""$action"", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)
;

INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))
ORDER BY StagingTable.ZZZ_Index
RETURNING 'INSERT' as ""$action"", @(Model.OutputInserted)
;";

    /// <summary>
    /// The output merge when there is nothing to insert: only the UPDATE half with its RETURNING
    /// list.
    /// </summary>
    internal const string SqlMergeWithOutputWithoutInsert = @"
UPDATE @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
RETURNING 'UPDATE' as ""$action"", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)
;";

    /// <summary>
    /// The merge with no update columns and no output: only staging rows whose key is absent are
    /// inserted, in ZZZ_Index order.
    /// </summary>
    internal const string SqlMergeWithOutputWithoutUpdate = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))
ORDER BY StagingTable.ZZZ_Index
;";

    //ON CONFLICT DO NOTHING
    internal const string SqlMergeWithOutputWithoutUpdateOnConflictDoNothing = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
ORDER BY StagingTable.ZZZ_Index
ON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) DO NOTHING
;";

    /// <summary>
    /// The output variant of the insert-only merge. It returns 'INSERT' rows with the inserted
    /// values.
    /// </summary>
    internal const string SqlMergeWithOutputInsertWhenNew =
@"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))
ORDER BY StagingTable.ZZZ_Index
RETURNING 'INSERT' as ""$action"", @(Model.OutputInserted)
;";



    /// <summary>
    /// Reports 'UPDATE' with current destination values for every staging row that matches a
    /// destination row on the key. PrepareMergeCommand uses it when there are no update columns but
    /// ForceOutputFromUnmodifiedRow is set.
    /// </summary>
    internal const string MergeSqlMergeMatchedUpdateOutput = @"
SELECT StagingTable.ZZZ_Index, 'UPDATE' AS ""$action"",  @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);
";











    /// <summary>
    /// Same join as above, but tagged 'NOACTION'. It marks staging rows that found an existing
    /// destination row when nothing gets updated, or when InsertIfNotExists skips them.
    /// </summary>
    internal const string MergeSqlNotMergeMatchedUpdateOutput = @"
SELECT StagingTable.ZZZ_Index, 'NOACTION' AS ""$action"",  @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);
";

    /// <summary>
    /// Returns the ZZZ_Index of every staging row that passes the insert filter formula, tagged
    /// 'NOACTION'. It is placed in front of a filtered insert that has output.
    /// </summary>
    internal const string MergeSqlSelectStagingTableOnlyOutput = @"
SELECT StagingTable.ZZZ_Index, 'NOACTION' AS ""$action""
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.FormulaWhereFilter)
ORDER BY StagingTable.ZZZ_Index;
";
    /// <summary>
    /// Gets the sql for create temporary table.
    /// </summary>
    /// <value>The SQL create temporary table.</value>
    internal const string SqlCreateTemporaryTableTemp = @"CREATE TEMP TABLE @(Model.TemporaryTableName) AS SELECT @(Model.TemporaryTableColumnCreate) FROM @(Model.DestinationTableName) LIMIT 0;";

    /// <summary>
    /// Gets the sql for create table with a clustered primary key on the index column.
    /// </summary>
    /// <value>The SQL create temporary table.</value>
    internal const string SqlCreateTemporaryTable = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";

    /// <summary>
    /// Gets the sql for create unique index on proper column for temporary table.
    /// </summary>
    /// <value>The SQL create unique index temporary table.</value>
    internal const string SqlCreateUniqueIndexTemporaryTable = @"CREATE UNIQUE INDEX INDEX_@(Model.IndexName) ON @(Model.TemporaryTableName) (ZZZ_Index);";

    /// <summary>
    /// Gets the sql for sorting the temporary table
    /// </summary>
    /// <value>The sql cluster temporary table.</value>
    internal const string SqlClusterTemporaryTable = @"CLUSTER @(Model.TemporaryTableName) USING INDEX_@(Model.IndexName);";

    /// <summary>
    /// Gets the sql record Set fro output table.
    /// </summary>
    /// <value>The sql record Set fro output table.</value>
    internal const string SqlRecordSetFromOutputTable = @"SELECT * FROM @(Model.OutputTableName)";

    /// <summary>
    /// Gets the sql for dropping table
    /// </summary>
    /// <value>The sql dropping table.</value>
    internal const string SqlDroppingTable = @"DROP TABLE @(Model.TemporaryTableName);";

    /// <summary>
    /// Returns the SQL batch select statement.
    /// </summary>
    /// <value>The sql batch SQL select statement.</value>
    internal const string SqlBatchSelectStatement = @"SELECT * FROM @(Model.TemporaryTableName)
WHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd)";

    /// <summary>
    /// Returns the SQL batch select statement.
    /// </summary>
    /// <value>The sql batch SQL select statement.</value>
    internal const string SqlBatchSelectStatementRemoveDuplicateOnPrimaryKeys = @"SELECT * FROM (SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable ) as ZZZ_SELECT
WHERE ZZZ_SELECT.ZZZ_Row_Number = 1 
";

    /// <summary>
    /// Named type codes passed to NpgsqlDbTypeSetter and compared with a column's DbType or a
    /// parameter's NpgsqlDbType. GetZeroCastColumn also uses them to choose a SQL cast.
    /// </summary>
    private const int NpgsqlDbTypeBigint = 1;
    private const int NpgsqlDbTypeDate = 7;
    private const int NpgsqlDbTypeNumeric = 13;
    private const int NpgsqlDbTypeSmallint = 18;
    private const int NpgsqlDbTypeTimestamp = 21;
    private const int NpgsqlDbTypeTimestampTz = 26;

    /// <summary>
    /// Set to true by PrepareInsertCommand when no column is insertable, and never set back to
    /// false. Every later insert on this instance therefore builds the (DEFAULT) value list.
    /// </summary>
    public bool IsEmptyInsert;
    /// <summary>
    /// Each Cached field is filled on first use and reused afterwards. The tests use
    /// string.IsNullOrEmpty, so a result that comes out empty is rebuilt on every call instead of
    /// being kept.
    /// </summary>
    public string CachedDeleteSql;
    public string CachedInsertSql;
    public string CachedMergeSql;
    public string CachedUpdateSql;
    public string CachedInsertColumnNames;
    public string CachedInsertStagingNames;
    public string CachedOutputDeleted;
    public string CachedOutputInserted;
    public string CachedCreateOutputTable;
    public string CachedDropOutputTable;
    public string CachedSelectOutputTable;
    /// <summary>
    /// The key join is cached per action, because each action reads a different per-column key
    /// formula (FormulaPrimaryKeyUpdate, FormulaPrimaryKeyMerge and so on) and adds a different
    /// "and" formula.
    /// </summary>
    public string CachedInsertPrimaryKeyJoin;
    public string CachedDeletePrimaryKeyJoin;
    public string CachedMergePrimaryKeyJoin;
    public string CachedMergeConflictColumns;
    public string CachedUpdatePrimaryKeyJoin;
    public string CachedSynchronizePrimaryKeyJoin;
    public string CachedSynchronizeConflictColumns;
    public string CachedPrimaryKeyStagingJoinSubset;
    public string CachedDeleteTemporaryTableColumns;
    public string CachedTemporaryTableColumns;
    public string CachedUpdateSetStagingNames;
    public string CachedMatchedAndCondition;
    /// <summary>
    /// Written by AddCreateUniqueIndexTemporaryTable and read by AddClusterTemporaryTable. It is
    /// used only when a temporary table schema name is set.
    /// </summary>
    private string TemporaryIndexName;

    /// <summary>
    /// A public delegate field, so callers can replace it. It receives the parameter and a type
    /// code, either an int constant from above or a column's DbType object.
    /// </summary>
    public Action<DbParameter, object> NpgsqlDbTypeSetter = new Action<DbParameter, object>(ProviderParameterBinders.SetNpgsqlDbType);

    public ParameterBinderBase2()
    {
    }

    /// <summary>
    /// Appends to CommandText rather than replacing it, so the CLUSTER statement runs in the same
    /// command after the statements added before it.
    /// </summary>
    public void AddClusterTemporaryTable(BulkOperationContext context, DbCommand command)
    {
        string sql = SqlClusterTemporaryTable;
        string indexName = context.TableName.Replace(".", "");
        // With no schema name, the index name comes from the table name with its dots removed.
        // With a schema, the GUID name drawn by AddCreateUniqueIndexTemporaryTable is used. The
        // CLUSTER must run after that index exists.
        sql = sql.Replace("@(Model.TemporaryTableName)", context.TableName).Replace("@(Model.IndexName)", string.IsNullOrEmpty(context.BulkOperation.TemporaryTableSchemaName) ? indexName : TemporaryIndexName);
        command.CommandText += sql;
    }

    /// <summary>
    /// Draws a new GUID name on every call and overwrites TemporaryIndexName, so the next
    /// AddClusterTemporaryTable refers to the most recently created index. Without a schema name, a
    /// table named "tmp.Batch" gets the index INDEX_tmpBatch.
    /// </summary>
    public void AddCreateUniqueIndexTemporaryTable(BulkOperationContext context, DbCommand command)
    {
        string sql = SqlCreateUniqueIndexTemporaryTable;
        string indexName = context.TableName.Replace(".", "");
        TemporaryIndexName = "QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");
        sql = sql.Replace("@(Model.TemporaryTableName)", context.TableName).Replace("@(Model.IndexName)", string.IsNullOrEmpty(context.BulkOperation.TemporaryTableSchemaName) ? indexName : TemporaryIndexName);
        command.CommandText += sql;
    }

    /// <summary>
    /// Not cached: each call filters the insert column source again. PrepareInsertCommand and
    /// PrepareMergeCommand call it once per primary key in their All(...) checks.
    /// </summary>
    public List<ColumnMapping2> GetInsertColumns(BulkOperationContext context)
    {
        return GetInsertColumnSource(context.BulkOperation).Where(x => IsInsertColumn(context, x)).ToList();
    }

    /// <summary>
    /// The returned text starts with a newline, so it follows the ") AS StagingTable" alias
    /// directly. In the ON CONFLICT branch, GetPrimaryKeyStagingJoin returns a comma list of key
    /// columns rather than a join, because the Insert join cache holds that list when
    /// UsePostgreSqlInsertOnConflictDoNothing is set. The destination placeholder is filled later
    /// by ReplaceTableNames.
    /// </summary>
    public string GetWhereNotExists(BulkOperationContext context)
    {
        if (context.BulkOperation.InsertIfNotExists && !context.BulkOperation.UsePostgreSqlInsertOnConflictDoNothing)
        {
            string join = GetPrimaryKeyStagingJoin(context);
            return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + join + ")";
        }

        if (context.BulkOperation.InsertIfNotExists && context.BulkOperation.UsePostgreSqlInsertOnConflictDoNothing)
        {
            string join = GetPrimaryKeyStagingJoin(context);
            return Environment.NewLine + "ON CONFLICT (" + join + ") DO NOTHING";
        }

        return "";
    }

    /// <summary>
    /// Builds the extra condition that follows the key join. It starts with null-safe equality on
    /// the shared MatchedAndConditionMappings, then adds the action's "one not equal" group, "all
    /// equal" group and formula. For example, one shared column a plus one not-equal column b gives
    /// " AND ( (a equal or both NULL) ) AND ((b differs))". The result always starts with " AND" or
    /// is empty.
    /// </summary>
    public string GetMatchedAndCondition(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedMatchedAndCondition))
        {
            BulkOperation bulkOperation = context.BulkOperation;

            CachedMatchedAndCondition = string.Join(" AND ", bulkOperation.Context.MatchedAndConditionMappings.Select(x => GetNullSafeEqualCondition(x)));

            if (!string.IsNullOrEmpty(CachedMatchedAndCondition))
            {
                CachedMatchedAndCondition = " AND ( " + CachedMatchedAndCondition + " ) ";
            }

            if (bulkOperation.Action == BulkOperationActionType.Merge)
            {
                CachedMatchedAndCondition = AppendMatchedAndConditions(CachedMatchedAndCondition, bulkOperation.Context.MergeMatchedAndOneNotConditionMappings, bulkOperation.Context.MergeMatchedAndConditionMappings, bulkOperation.MergeMatchedAndFormula);
            }
            else if (bulkOperation.Action == BulkOperationActionType.Update)
            {
                CachedMatchedAndCondition = AppendMatchedAndConditions(CachedMatchedAndCondition, bulkOperation.Context.UpdateMatchedAndOneNotConditionMappings, bulkOperation.Context.UpdateMatchedAndConditionMappings, bulkOperation.UpdateMatchedAndFormula);
            }
            else if (bulkOperation.Action == BulkOperationActionType.Delete)
            {
                CachedMatchedAndCondition = AppendMatchedAndConditions(CachedMatchedAndCondition, bulkOperation.Context.DeleteMatchedAndOneNotConditionMappings, bulkOperation.Context.DeleteMatchedAndConditionMappings, bulkOperation.DeleteMatchedAndFormula);
            }
            else if (bulkOperation.Action == BulkOperationActionType.Synchronize)
            {
                CachedMatchedAndCondition = AppendMatchedAndConditions(CachedMatchedAndCondition, bulkOperation.Context.SynchronizeMatchedAndOneNotConditionMappings, bulkOperation.Context.SynchronizeMatchedAndConditionMappings, bulkOperation.SynchronizeMatchedAndFormula);
            }
        }

        return CachedMatchedAndCondition;
    }

    /// <summary>
    /// Only synchronize has a delete key subset, so any other action throws. A subset formula takes
    /// priority over the mappings. With more than one subset mapping, each goes through
    /// GetPrimaryKeyCondition, which gives null-safe matching on searchable columns. With one
    /// mapping, a plain equality or the column's synchronize key formula is used.
    /// </summary>
    public string GetPrimaryKeyStagingJoinSubset(BulkOperationContext context)
    {
        BulkOperation bulkOperation = context.BulkOperation;

        if (bulkOperation.Action != BulkOperationActionType.Synchronize)
        {
            throw new Exception("Unsupported Action!!!");
        }

        if (string.IsNullOrEmpty(CachedPrimaryKeyStagingJoinSubset))
        {
            if (!string.IsNullOrEmpty(bulkOperation.ColumnSynchronizeDeleteKeySubsetFormula))
            {
                CachedPrimaryKeyStagingJoinSubset = bulkOperation.ColumnSynchronizeDeleteKeySubsetFormula;
            }
            else if (bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Count > 1)
            {
                CachedPrimaryKeyStagingJoinSubset = string.Join(" AND ", bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Select(x => GetPrimaryKeyCondition(context, x)));
            }
            else
            {
                CachedPrimaryKeyStagingJoinSubset = string.Join(" AND ", bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Select(x => GetKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeySynchronize : null)));
            }
        }

        return CachedPrimaryKeyStagingJoinSubset;
    }

    /// <summary>
    /// Only the action-level SQL is cached. Staging rows, parameters and table names are applied on
    /// every call, and CommandText is overwritten rather than appended to.
    /// </summary>
    public void PrepareDeleteCommand(BulkOperationContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedDeleteSql))
        {
            // With output, the DELETE returns the deleted values plus the staging ZZZ_Index, which
            // tie each deleted row back to its batch row.
            BulkOperation bulkOperation = context.BulkOperation;
            // Delete has its own output-column test, HasOutputDeleted, while insert, merge and
            // update check the number of OutputMappings.
            bool hasOutput = bulkOperation.IsValidationRequired || bulkOperation.Context.HasOutputDeleted;

            string sql = hasOutput ? UpdateSqlCustomCodeMergeWhenMatchedAndColumnOutput : UpdateSqlCustomCodeMergeWhenMatchedAndColumn;
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context)).Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetMatchedAndCondition(context));

            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeleted(context));
            }

            CachedDeleteSql = sql;
        }

        command.CommandText = ReplaceTableNames(context, ApplyStagingTable(context, command, CachedDeleteSql));
    }

    public void PrepareInsertCommand(BulkOperationContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedInsertSql))
        {
            BulkOperation bulkOperation = context.BulkOperation;
            // Output is needed when validation is required or when any output mapping exists.
            // Either one switches to the RETURNING templates.
            bool hasOutput = bulkOperation.IsValidationRequired || bulkOperation.Context.OutputMappings.Count > 0;

            string insertStagingNames = GetInsertStagingNames(context);
            // An empty staging name list means no column can be inserted. The statement then
            // becomes an INSERT ... VALUES (DEFAULT) list instead of INSERT ... SELECT.
            bool isEmptyInsert = insertStagingNames.Length == 0;

            // ON CONFLICT DO NOTHING is only placed in the INSERT ... SELECT form without
            // RETURNING. An empty insert or any output is therefore rejected before a template is
            // chosen.
            if (bulkOperation.UsePostgreSqlInsertOnConflictDoNothing && (isEmptyInsert || hasOutput))
            {
                throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used when there is no column to insert or column values to output.");
            }

            // The conflict target names the key columns, so each key mapping must be one of the
            // inserted columns. For example, an identity key left out of the insert fails here.
            if (bulkOperation.UsePostgreSqlInsertOnConflictDoNothing && !bulkOperation.Context.PrimaryKeyMappings.All(x => GetInsertColumns(context).Contains(x)))
            {
                throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `InsertKeepIdentity = true`.");
            }

            string sql;

            if (!isEmptyInsert)
            {
                sql = hasOutput ? UpdateSqlInsertIfNotExistsOutput : UpdateSqlInsertIfNotExists;
            }
            else
            {
                sql = hasOutput ? insertKeepIdentitySqlOutput : insertKeepIdentitySql;

                if (bulkOperation.InsertIfNotExists)
                {
                    throw new Exception("Oops! The option `InsertIfNotExists` cannot be used if there is no columns to insert and our library need to output values.");
                }
            }

            // With InsertIfNotExists and output, a 'NOACTION' select is placed before the insert.
            // It reports staging rows whose key already exists, so the result set accounts for
            // rows that were skipped. IsStagingOutputSelected tells other code to read that extra
            // result.
            if (bulkOperation.InsertIfNotExists && hasOutput)
            {
                bulkOperation.IsStagingOutputSelected = true;
                sql = MergeSqlNotMergeMatchedUpdateOutput + " " + sql;
                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context));
            }
            else if (!string.IsNullOrEmpty(bulkOperation.InsertStagingTableFilterFormula) && hasOutput)
            {
                if (isEmptyInsert)
                {
                    throw new Exception("Oops! The option `InsertStagingTableFilterFormula` cannot be used if there is no columns to insert and our library need to output values.");
                }

                bulkOperation.IsStagingOutputSelected = true;
                sql = MergeSqlSelectStagingTableOnlyOutput.Replace("@(Model.FormulaWhereFilter)", bulkOperation.InsertStagingTableFilterFormula) + " " + sql;
            }

            // A staging filter formula takes the @(Model.WhereNotExists) slot in place of the
            // clause from GetWhereNotExists. Only one of the two ends up in the statement.
            sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
                .Replace("@(Model.WhereNotExists)", string.IsNullOrEmpty(bulkOperation.InsertStagingTableFilterFormula) ? GetWhereNotExists(context) : Environment.NewLine + "WHERE " + bulkOperation.InsertStagingTableFilterFormula)
                .Replace("@(Model.InsertStagingNames)", insertStagingNames);

            sql = sql.Replace("@(Model.Overriding)", GetOverriding(bulkOperation));

            if (isEmptyInsert)
            {
                IsEmptyInsert = true;
            }

            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputInserted)", GetOutputInserted(context));
            }

            CachedInsertSql = sql;
        }

        // The cached SQL still contains the staging, table and, for empty inserts, value-list
        // placeholders. These depend on the batch and are filled in below.
        string commandSql = CachedInsertSql;

        if (IsEmptyInsert)
        {
            // RowCount is the batch's first row index and BatchOffset its last, both inclusive.
            // For example, RowCount 100 and BatchOffset 149 give 50 "(DEFAULT)" tuples separated
            // by commas.
            int rowCount = context.BatchOffset - context.RowCount + 1;
            StringBuilder valueList = new StringBuilder();

            for (int index = 0; index < rowCount; index++)
            {
                if (index > 0)
                {
                    valueList.Append(", ");
                }

                valueList.Append("(DEFAULT)");
            }

            commandSql = commandSql.Replace("@(Model.EmptyValueList)", valueList.ToString());
        }

        command.CommandText = ReplaceTableNames(context, ApplyStagingTable(context, command, commandSql));
    }

    /// <summary>
    /// Calls GetPrimaryKeyConflictColumns, which throws for any action other than Merge and
    /// Synchronize, so this method serves only those two actions. The chosen shape is cached on the
    /// first call.
    /// </summary>
    public void PrepareMergeCommand(BulkOperationContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedMergeSql))
        {
            BulkOperation bulkOperation = context.BulkOperation;
            bool hasOutput = bulkOperation.IsValidationRequired || bulkOperation.Context.OutputMappings.Count > 0;

            string sql = null;
            // hasUpdate comes from BulkOperationFilters.HasExcludedMappings. Together with
            // hasInsert, it picks one of the template branches below.
            bool hasUpdate = BulkOperationFilters.HasExcludedMappings(context);
            bool outputWithoutUpdate = !hasUpdate && hasOutput;
            string insertColumnNames = GetInsertColumnNames(context);

            bool hasInsert = true;
            // There is nothing to insert when no insert column remains, or when the action's
            // ignore-insert option is set (SynchronizeIgnoreInsert or IgnoreOnMergeInsert).
            if (insertColumnNames.Length == 0
                || (bulkOperation.Action == BulkOperationActionType.Synchronize && bulkOperation.SynchronizeIgnoreInsert)
                || (bulkOperation.Action == BulkOperationActionType.Merge && bulkOperation.IgnoreOnMergeInsert))
            {
                hasInsert = false;
            }

            // The ON CONFLICT options are checked against the chosen shape. The templates that
            // carry ON CONFLICT have no RETURNING and need an insert and all key columns in it. DO
            // UPDATE also needs columns to update.
            if (bulkOperation.UsePostgreSqlInsertOnConflictDoNothing && (!hasInsert || hasOutput))
            {
                throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used when there is no column to insert or column values to output.");
            }

            if (bulkOperation.UsePostgreSqlInsertOnConflictDoNothing && !bulkOperation.Context.PrimaryKeyMappings.All(x => GetInsertColumns(context).Contains(x)))
            {
                throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `MergeKeepIdentity = true` or `SynchronizeKeepIdentity = true`.");
            }

            if (bulkOperation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !hasInsert)
            {
                throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there is no column to insert.");
            }

            if (bulkOperation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && hasOutput)
            {
                throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there are column values to output.");
            }

            if (bulkOperation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !bulkOperation.Context.PrimaryKeyMappings.All(x => GetInsertColumns(context).Contains(x)))
            {
                throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `MergeKeepIdentity = true` or `SynchronizeKeepIdentity = true`.");
            }

            if (bulkOperation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !hasUpdate && hasInsert)
            {
                throw new Exception("Oops! the `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there is no column to update.");
            }

            // Branches: update and insert gives the two-statement merge, or an ON CONFLICT form
            // when requested. Insert only gives the NOT EXISTS insert, or ON CONFLICT DO NOTHING.
            // Update only gives the UPDATE. Neither one throws. Each branch switches to its
            // RETURNING template when there is output.
            if (hasUpdate && hasInsert)
            {
                string sqlWithoutOutput = MergeSqlInsertWhenNewUpdate;

                if (bulkOperation.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    sqlWithoutOutput = MergeSqlInsertWhenNewUpdateUsePostgreSqlInsertOnConflictDoNothingUpdate;
                }

                if (bulkOperation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                {
                    sqlWithoutOutput = MergeSqlInsertWhenNewUpdateUsePostgreSqlInsertOnConflictDoUpdate;
                }

                sql = hasOutput ? SqlMergeWithOutput : sqlWithoutOutput;
            }
            else if (!hasUpdate && hasInsert)
            {
                string sqlWithoutOutput = SqlMergeWithOutputWithoutUpdate;

                if (bulkOperation.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    sqlWithoutOutput = SqlMergeWithOutputWithoutUpdateOnConflictDoNothing;
                }

                sql = hasOutput ? SqlMergeWithOutputInsertWhenNew : sqlWithoutOutput;
            }
            else if (hasUpdate)
            {
                sql = hasOutput ? SqlMergeWithOutputWithoutInsert : MergeSqlMergeUpdateWhenMatchedThenUpdate;
            }
            else
            {
                throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
            }

            // When there are update columns, a matched-row select is placed first if validation is
            // required, or if there is output and any merge matched-and condition exists. This
            // reports the old values of the rows the conditions consider.
            if (!outputWithoutUpdate
                && (bulkOperation.IsValidationRequired
                    || (hasOutput && (!string.IsNullOrEmpty(bulkOperation.MergeMatchedAndFormula)
                                      || bulkOperation.Context.MergeMatchedAndOneNotConditionMappings.Count > 0
                                      || bulkOperation.Context.MergeMatchedAndConditionMappings.Count > 0))))
            {
                sql = MergeSqlMergeMatchedUpdate + Environment.NewLine + sql;
            }
            else if (outputWithoutUpdate)
            {
                sql = (bulkOperation.ForceOutputFromUnmodifiedRow ? MergeSqlMergeMatchedUpdateOutput : MergeSqlNotMergeMatchedUpdateOutput) + " " + sql;
            }

            // The conflict-column placeholder appears only in the ON CONFLICT templates. When no
            // conflict option is set, GetPrimaryKeyConflictColumns returns null, and
            // string.Replace with a null value would just remove any match.
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                .Replace("@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)", GetPrimaryKeyConflictColumns(context))
                .Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetStagingNames(context))
                .Replace("@(Model.InsertColumnNames)", insertColumnNames)
                .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetMatchedAndCondition(context));

            sql = sql.Replace("@(Model.Overriding)", GetOverriding(bulkOperation));

            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeleted(context)).Replace("@(Model.OutputInserted)", GetOutputInserted(context));
            }

            CachedMergeSql = sql;
        }

        command.CommandText = ReplaceTableNames(context, ApplyStagingTable(context, command, CachedMergeSql));
    }

    /// <summary>
    /// DirectStatement batches inline their rows as parameters. Every other kind reads a ZZZ_Index
    /// range from the temporary table named context.TableName.
    /// </summary>
    public string ApplyStagingTable(BulkOperationContext context, DbCommand command, string sql)
    {
        sql = context.Kind == BatchKind.DirectStatement ? ApplyStagingTableFromParameters(context, command, sql) : ApplyStagingTableFromTemporaryTable(context, command, sql);
        return sql;
    }

    /// <summary>
    /// Creates the parameters as well as the SQL, so it must run before SetRowParameterValues fills
    /// in their values. Each batch row becomes one "SELECT p AS stagingName, ..." row, and the rows
    /// are joined by UNION ALL. For example, 2 rows by 3 columns produce 6 parameters.
    /// </summary>
    public virtual string ApplyStagingTableFromParameters(BulkOperationContext context, DbCommand command, string sql)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        List<ColumnMapping2> columns = GetParameterColumns(bulkOperation);

        List<string> selectRows = new List<string>();
        bool isConnectionKindOne = CoreExtensions.IsConnectionKindOne(command.Connection);

        for (int rowIndex = context.RowCount; rowIndex <= context.BatchOffset; rowIndex++)
        {
            List<string> selectColumns = new List<string>();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnMapping2 column = columns[columnIndex];
                string parameterName = GetParameterName(context, rowIndex, columnIndex);

                string castPrefix = "";
                string castSuffix = "";

                // json and jsonb columns wrap the parameter in CAST(... AS json) or CAST(... AS
                // jsonb). Other destination types get no cast in the SQL and rely on the
                // parameter's type.
                if (column.DestinationColumn != null && column.DestinationColumn.DataTypeName != null)
                {
                    if (column.DestinationColumn.DataTypeName.Equals("json", StringComparison.OrdinalIgnoreCase))
                    {
                        castPrefix = "CAST(";
                        castSuffix = " AS json)";
                    }
                    else if (column.DestinationColumn.DataTypeName.Equals("jsonb", StringComparison.OrdinalIgnoreCase))
                    {
                        castPrefix = "CAST(";
                        castSuffix = " AS jsonb)";
                    }
                }

                selectColumns.Add(castPrefix + parameterName + castSuffix + " AS " + column.StagingName);

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;

                // On connections that are not IsConnectionKindOne, and without
                // UsePostgreSqlTimeZone, a column whose DbType equals the NpgsqlDbTypeTimestampTz
                // code is bound as the NpgsqlDbTypeTimestamp code. Otherwise the column's DbType
                // is used, and with no DbType the parameter is typed by UdtTypeName.
                if (!isConnectionKindOne
                    && !bulkOperation.UsePostgreSqlTimeZone
                    && column.DestinationColumn.DbType != null
                    && column.DestinationColumn.DbType.ToString() == "26")
                {
                    NpgsqlDbTypeSetter(parameter, NpgsqlDbTypeTimestamp);
                }
                else if (column.DestinationColumn.DbType != null)
                {
                    NpgsqlDbTypeSetter(parameter, column.DestinationColumn.DbType);
                }
                else
                {
                    ProviderParameterBinders.SetNpgsqlDataTypeName(parameter, column.DestinationColumn.UdtTypeName);
                }

                parameter.Size = column.DestinationColumn.Size;
                command.Parameters.Add(parameter);
            }

            selectRows.Add("SELECT " + string.Join(", ", selectColumns));
        }

        // Before the SQL is inserted, the UNION ALL text may be wrapped to drop rows with
        // duplicate keys.
        string stagingTable = string.Join(Environment.NewLine + "UNION ALL ", selectRows);
        stagingTable = ApplyRemoveDuplicateOnPrimaryKeys(context, stagingTable);

        sql = sql.Replace("@(Model.StagingTable)", stagingTable);
        return sql;
    }

    /// <summary>
    /// The two index parameters are created without values. SetIndexRangeParameterValues or
    /// SetFullIndexRangeParameterValues must give them values before the command runs.
    /// </summary>
    public string ApplyStagingTableFromTemporaryTable(BulkOperationContext context, DbCommand command, string sql)
    {
        string indexStart = GetIndexParameterName(context, "IndexStart");
        string indexEnd = GetIndexParameterName(context, "IndexEnd");

        string stagingTable = SqlBatchSelectStatement;
        stagingTable = ApplyRemoveDuplicateOnPrimaryKeys(context, stagingTable);

        // The staging template's temporary table and index placeholders are replaced here. This
        // step therefore has to come after the staging table text is placed in the SQL.
        sql = sql.Replace("@(Model.StagingTable)", stagingTable).Replace("@(Model.TemporaryTableName)", context.TableName).Replace("@(Model.IndexStart)", indexStart).Replace("@(Model.IndexEnd)", indexEnd);

        DbParameter indexStartParameter = command.CreateParameter();
        indexStartParameter.ParameterName = indexStart;
        indexStartParameter.DbType = DbType.Int32;
        command.Parameters.Add(indexStartParameter);

        DbParameter indexEndParameter = command.CreateParameter();
        indexEndParameter.ParameterName = indexEnd;
        indexEndParameter.DbType = DbType.Int32;
        command.Parameters.Add(indexEndParameter);

        return sql;
    }

    /// <summary>
    /// Appends to CommandText, so it can follow other statements in the same command. Unlike the
    /// Prepare methods, it is not cached and fills the destination name itself. Soft delete cannot
    /// be combined with validation output.
    /// </summary>
    public void AddSynchronizeDeleteCommand(BulkOperationContext context, DbCommand command)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        bool isSoftDelete = !string.IsNullOrEmpty(bulkOperation.SynchronizeSoftDeleteFormula);
        bool hasOutput = bulkOperation.IsValidationRequired;
        bool hasSubset = bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Count > 0 || !string.IsNullOrEmpty(bulkOperation.ColumnSynchronizeDeleteKeySubsetFormula);

        if (isSoftDelete && hasOutput)
        {
            throw new Exception("Oops! some options such as `Audit`, `UseRowAffected` are not yet compatible with `SynchronizeSoftDeleteFormula`.");
        }

        string sql;

        if (isSoftDelete)
        {
            sql = hasSubset ? UpdateSqlCustomCodeMergeWhenNotMatchedBySourceWithPartitionInsert : UpdateSqlCustomCodeMergeWhenNotMatchedBySourceNoPartitionInsert;
        }
        else if (hasSubset)
        {
            sql = hasOutput ? UpdateSqlCustomCodeMergeWhenNotMatchedBySourceWithPartition : UpdateSqlCustomCodeMergeWhenNotMatchedBySourceWithPartitionWithoutOutput;
        }
        else
        {
            sql = hasOutput ? UpdateSqlCustomCodeMergeWhenNotMatchedBySourceNoPartitionWithOutput : UpdateSqlCustomCodeMergeWhenNotMatchedBySourceNoPartition;
        }

        // SynchronizePrimaryKeyAndFormulaDelete is added to a local copy of the cached synchronize
        // join. The shared cache used by the merge half keeps the plain key join.
        string primaryKeyJoin = GetPrimaryKeyStagingJoin(context);

        if (bulkOperation.Action == BulkOperationActionType.Synchronize && !string.IsNullOrEmpty(bulkOperation.SynchronizePrimaryKeyAndFormulaDelete))
        {
            primaryKeyJoin = primaryKeyJoin + " AND ( " + bulkOperation.SynchronizePrimaryKeyAndFormulaDelete + " )";
        }

        if (isSoftDelete)
        {
            sql = sql.Replace("@(Model.Formula)", bulkOperation.SynchronizeSoftDeleteFormula);
        }

        sql = sql.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
            .Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(bulkOperation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND ( " + bulkOperation.SynchronizeDeleteDestinationTableFilterFormula + " )");

        if (hasSubset)
        {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", GetPrimaryKeyStagingJoinSubset(context));
        }

        // The output placeholder is replaced after the staging table is applied. The order does
        // not matter here, since neither replacement text contains the other's placeholder.
        sql = ApplyStagingTable(context, command, sql);

        if (hasOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeleted(context));
        }

        command.CommandText += sql;
    }

    /// <summary>
    /// With IsSqlAzure, it uses the CREATE TABLE template with a primary key on ZZZ_Index.
    /// Otherwise it uses CREATE TEMP TABLE ... AS SELECT ... LIMIT 0, which copies each selected
    /// column's type from the destination and no rows.
    /// </summary>
    public void AddCreateTemporaryTable(BulkOperationContext context, DbCommand command)
    {
        string sql = context.BulkOperation.Context.Table.IsSqlAzure ? SqlCreateTemporaryTable : SqlCreateTemporaryTableTemp;

        sql = sql.Replace("@(Model.TemporaryTableName)", context.TableName)
            .Replace("@(Model.TemporaryTableNamePK)", context.TableName.Replace(".", ""))
            .Replace("@(Model.TemporaryTableColumnCreate)", GetTemporaryTableColumns(context))
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName);

        command.CommandText += sql;
    }

    public void AddDropTemporaryTable(BulkOperationContext context, DbCommand command)
    {
        string sql = SqlDroppingTable.Replace("@(Model.TemporaryTableName)", context.TableName);
        command.CommandText += sql;
    }

    /// <summary>
    /// Always wraps UPDATE ... FROM staging. The matched-row select is placed in front only when
    /// validation is required, not just because output mappings exist.
    /// </summary>
    public void PrepareUpdateCommand(BulkOperationContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedUpdateSql))
        {
            BulkOperation bulkOperation = context.BulkOperation;
            bool hasOutput = bulkOperation.IsValidationRequired || bulkOperation.Context.OutputMappings.Count > 0;

            string sql = hasOutput ? MergeSqlMergeWhenMatchedThenUpdateOutput : MergeSqlMergeWhenMatchedThenUpdate;

            if (bulkOperation.IsValidationRequired)
            {
                sql = MergeSqlMergeMatchedUpdate + Environment.NewLine + sql;
            }

            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context))
                .Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetStagingNames(context))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetMatchedAndCondition(context));

            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeleted(context)).Replace("@(Model.OutputInserted)", GetOutputInserted(context));
            }

            CachedUpdateSql = sql;
        }

        command.CommandText = ReplaceTableNames(context, ApplyStagingTable(context, command, CachedUpdateSql));
    }

    public void SetDeleteParameterValues(BulkOperationContext context, DbCommand command)
    {
        SetParameterValues(context, command);
    }

    public void SetInsertParameterValues(BulkOperationContext context, DbCommand command)
    {
        SetParameterValues(context, command);
    }

    public void SetMergeParameterValues(BulkOperationContext context, DbCommand command)
    {
        SetParameterValues(context, command);
    }

    /// <summary>
    /// The Set...ParameterValues wrappers for each action lead here. DirectStatement batches fill
    /// one parameter per row and column; other kinds only set the index range.
    /// </summary>
    public void SetParameterValues(BulkOperationContext context, DbCommand command)
    {
        if (context.Kind == BatchKind.DirectStatement)
        {
            SetRowParameterValues(context, command);
            return;
        }

        SetIndexRangeParameterValues(context, command);
    }

    /// <summary>
    /// The parameter names are rebuilt with GetParameterName, so they match the ones
    /// ApplyStagingTableFromParameters created for the same batch. Any naming change must be made
    /// in both places.
    /// </summary>
    public void SetRowParameterValues(BulkOperationContext context, DbCommand command)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        List<ColumnMapping2> columns = GetParameterColumns(bulkOperation);

        bool isConnectionKindTwo = CoreExtensions.IsConnectionKindTwo(command.Connection);
        bool isConnectionKindOne = CoreExtensions.IsConnectionKindOne(command.Connection);

        for (int rowIndex = context.RowCount; rowIndex <= context.BatchOffset; rowIndex++)
        {
            // The iterator moves forward once per batch row. It must therefore stand just before
            // the batch's first row, and values are read in RowCount..BatchOffset order.
            context.BatchIterator.MoveNext();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnMapping2 column = columns[columnIndex];
                string parameterName = GetParameterName(context, rowIndex, columnIndex);
                object value = context.BatchIterator.GetValue(column.Accessor);

                // On IsConnectionKindTwo connections, an enum is converted to its underlying
                // numeric type when the destination column is unknown or has a DbType. An enum
                // bound to a column typed only by UdtTypeName keeps its enum value.
                if (value != null && isConnectionKindTwo && value.GetType().IsEnum)
                {
                    if (column.DestinationColumn == null || column.DestinationColumn.DbType != null)
                    {
                        Type underlyingType = Enum.GetUnderlyingType(value.GetType());
                        value = Convert.ChangeType(value, underlyingType);
                    }
                }

                // A value that is still an enum, for a column whose DbType text is "9", is cast to
                // int.
                if (value != null && column.DestinationColumn.DbType != null && column.DestinationColumn.DbType.ToString() == "9" && value.GetType().IsEnum)
                {
                    value = (int)value;
                }

                DbParameter parameter = command.Parameters[parameterName];
                Type valueType = value == null ? typeof(object) : value.GetType();

                // NodaTime values are recognised by their type name. On IsConnectionKindOne
                // connections, Instant is mapped to the TimestampTz code, LocalDateTime to
                // Timestamp and LocalDate to Date, and any other NodaTime type throws. On other
                // connections, the parameter is reset to the column's DbType when they differ.
                if (valueType.FullName.StartsWith("NodaTime."))
                {
                    if (isConnectionKindOne)
                    {
                        // NpgsqlDbType is read through dynamic, so the parameter object must
                        // expose that property at runtime, or the binder throws.
                        int currentDbType = (int)((dynamic)parameter).NpgsqlDbType;

                        if (valueType.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                        {
                            if (currentDbType != NpgsqlDbTypeTimestampTz)
                            {
                                NpgsqlDbTypeSetter(parameter, NpgsqlDbTypeTimestampTz);
                            }
                        }
                        else if (valueType.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                        {
                            if (currentDbType != NpgsqlDbTypeTimestamp)
                            {
                                NpgsqlDbTypeSetter(parameter, NpgsqlDbTypeTimestamp);
                            }
                        }
                        else if (valueType.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                        {
                            if (currentDbType != NpgsqlDbTypeDate)
                            {
                                NpgsqlDbTypeSetter(parameter, NpgsqlDbTypeDate);
                            }
                        }
                        else
                        {
                            throw new Exception("Oops! The current type `" + valueType.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                        }
                    }
                    else if (column.DestinationColumn.DbType != null)
                    {
                        int columnDbType = (int)column.DestinationColumn.DbType;

                        if (columnDbType != (int)((dynamic)parameter).NpgsqlDbType)
                        {
                            NpgsqlDbTypeSetter(parameter, (int)column.DestinationColumn.DbType);
                        }
                    }
                }

                // A DateTimeOffset value switches a parameter typed as timestamp to timestamptz.
                // For example, a timestamptz column that ApplyStagingTableFromParameters bound as
                // timestamp goes back to timestamptz when its value is a DateTimeOffset.
                if (value is DateTimeOffset && (int)((dynamic)parameter).NpgsqlDbType == NpgsqlDbTypeTimestamp)
                {
                    NpgsqlDbTypeSetter(parameter, NpgsqlDbTypeTimestampTz);
                }

                // A null value is sent as DBNull.Value, which the provider reads as SQL NULL.
                parameter.Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// The bounds are inclusive, matching the &gt;= and &lt;= in SqlBatchSelectStatement. For
    /// example, RowCount 0 and BatchOffset 999 select ZZZ_Index 0 through 999.
    /// </summary>
    public void SetIndexRangeParameterValues(BulkOperationContext context, DbCommand command)
    {
        string indexStart = GetIndexParameterName(context, "IndexStart");
        string indexEnd = GetIndexParameterName(context, "IndexEnd");

        command.Parameters[indexStart].Value = context.RowCount;
        command.Parameters[indexEnd].Value = context.BatchOffset;
    }

    /// <summary>
    /// Sets the range to 0 through int.MaxValue, so the same command reads every row in the
    /// temporary table instead of one batch.
    /// </summary>
    public void SetFullIndexRangeParameterValues(BulkOperationContext context, DbCommand command)
    {
        string indexStart = GetIndexParameterName(context, "IndexStart");
        string indexEnd = GetIndexParameterName(context, "IndexEnd");

        command.Parameters[indexStart].Value = 0;
        command.Parameters[indexEnd].Value = int.MaxValue;
    }

    public void SetUpdateParameterValues(BulkOperationContext context, DbCommand command)
    {
        SetParameterValues(context, command);
    }

    /// <summary>
    /// Joins the escaped destination names of the insertable columns. The list order is the same as
    /// GetInsertStagingNames, which filters the same source with the same rule, so each name lines
    /// up with its value.
    /// </summary>
    public string GetInsertColumnNames(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedInsertColumnNames))
        {
            CachedInsertColumnNames = string.Join(", ", GetInsertColumns(context).Select(x => x.DestinationEscapedName));
        }

        return CachedInsertColumnNames;
    }

    /// <summary>
    /// A column's FormulaInsert replaces its staging name in the SELECT list, so that column gets
    /// the formula's value instead of the staging value.
    /// </summary>
    public string GetInsertStagingNames(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedInsertStagingNames))
        {
            List<ColumnMapping2> columns = GetInsertColumnSource(context.BulkOperation);

            CachedInsertStagingNames = string.Join(", ", columns
                .Where(x => IsInsertColumn(context, x))
                .Select(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsert) ? x.Mapping.FormulaInsert : x.StagingName));
        }

        return CachedInsertStagingNames;
    }

    /// <summary>
    /// Returns "DestinationTable.col AS stagingName" for each deleted-output mapping. It falls back
    /// to "1" so the RETURNING or SELECT list is still valid when there is no mapping.
    /// </summary>
    public string GetOutputDeleted(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedOutputDeleted))
        {
            CachedOutputDeleted = string.Join(", ", context.BulkOperation.Context.OutputDeletedMappings.Select(x => "DestinationTable." + x.DestinationEscapedName + " AS " + x.StagingName));

            if (string.IsNullOrEmpty(CachedOutputDeleted))
            {
                CachedOutputDeleted = "1";
            }
        }

        return CachedOutputDeleted;
    }

    /// <summary>
    /// Same as above for the inserted-output mappings, also falling back to "1".
    /// </summary>
    public string GetOutputInserted(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedOutputInserted))
        {
            CachedOutputInserted = string.Join(", ", context.BulkOperation.Context.OutputInsertedMappings.Select(x => "DestinationTable." + x.DestinationEscapedName + " AS " + x.StagingName));

            if (string.IsNullOrEmpty(CachedOutputInserted))
            {
                CachedOutputInserted = "1";
            }
        }

        return CachedOutputInserted;
    }

    /// <summary>
    /// The column list always starts with $action and ZZZ_Index. It then adds the deleted and
    /// inserted output columns typed by ClientName, or a single INT placeholder column when a list
    /// is empty. The first call's flags fix the cached result, and the temporary table name
    /// placeholder is left for the caller.
    /// </summary>
    public string GetCreateOutputTable(BulkOperationContext context, bool includeDeleted, bool includeInserted)
    {
        if (string.IsNullOrEmpty(CachedCreateOutputTable))
        {
            string sql = context.BulkOperation.Context.Table.IsSqlAzure ? SqlCreateTemporaryTable : SqlCreateTemporaryTableTemp;

            List<string> columns = new List<string>();
            columns.Add("[$action] VARCHAR(100) NULL");
            columns.Add("ZZZ_Index INT NULL");

            if (includeDeleted && context.BulkOperation.Context.OutputDeletedMappings != null)
            {
                if (context.BulkOperation.Context.OutputDeletedMappings.Count > 0)
                {
                    columns.AddRange(context.BulkOperation.Context.OutputDeletedMappings.Select(x => x.StagingName + " " + x.DestinationColumn.ClientName));
                }
                else
                {
                    columns.Add("ZZZ_Deleted INT NULL");
                }
            }

            if (includeInserted && context.BulkOperation.Context.OutputInsertedMappings != null)
            {
                if (context.BulkOperation.Context.OutputInsertedMappings.Count > 0)
                {
                    columns.AddRange(context.BulkOperation.Context.OutputInsertedMappings.Select(x => x.StagingName + " " + x.DestinationColumn.ClientName));
                }
                else
                {
                    columns.Add("ZZZ_Inserted INT NULL");
                }
            }

            sql = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columns));
            CachedCreateOutputTable = sql;
        }

        return CachedCreateOutputTable;
    }

    /// <summary>
    /// Returns the bare template. The caller must still replace @(Model.TemporaryTableName).
    /// </summary>
    public string GetDropOutputTable(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedDropOutputTable))
        {
            CachedDropOutputTable = SqlDroppingTable;
        }

        return CachedDropOutputTable;
    }

    /// <summary>
    /// Returns the bare template. @(Model.OutputTableName) becomes the temporary table name plus
    /// "z" in ReplaceTableNames.
    /// </summary>
    public string GetSelectOutputTable(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedSelectOutputTable))
        {
            CachedSelectOutputTable = SqlRecordSetFromOutputTable;
        }

        return CachedSelectOutputTable;
    }

    /// <summary>
    /// Builds the key condition between DestinationTable and StagingTable and caches it per action.
    /// Actions other than Insert, Update, Delete, Merge and Synchronize throw.
    /// </summary>
    public string GetPrimaryKeyStagingJoin(BulkOperationContext context)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        List<ColumnMapping2> primaryKeys = bulkOperation.Context.PrimaryKeyMappings;
        // Null-aware key matching is used only with more than one key and when
        // DisablePrimaryKeyNullCheck is off. A single key always uses plain equality or its
        // formula.
        bool useNullCheck = !bulkOperation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1;

        if (bulkOperation.Action == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(CachedInsertPrimaryKeyJoin))
            {
                // For ON CONFLICT, the Insert cache holds a comma list of key column names instead
                // of a join. Keys whose staging name differs from the destination name, or an
                // added key formula, cannot be expressed there, so both throw.
                if (bulkOperation.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    if (!string.IsNullOrEmpty(bulkOperation.InsertPrimaryKeyAndFormula))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used with the `InsertPrimaryKeyAndFormula` option.");
                    }

                    if (primaryKeys.Any(x => !x.DestinationEscapedName.Equals(x.StagingName, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used with primary key columns that doesn't exists in the database.");
                    }

                    CachedInsertPrimaryKeyJoin = string.Join(", ", primaryKeys.Select(x => x.DestinationEscapedName));
                }
                else if (useNullCheck)
                {
                    // For example, keys A and B give "(DestinationTable.A = StagingTable.A OR
                    // (both NULL)) AND (...B...)" when they are searchable. Keys that are not
                    // searchable get plain equality.
                    CachedInsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetPrimaryKeyCondition(context, x)));
                }
                else
                {
                    CachedInsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => "DestinationTable." + x.DestinationEscapedName + " = StagingTable." + x.StagingName));
                }

                if (!string.IsNullOrEmpty(bulkOperation.InsertPrimaryKeyAndFormula))
                {
                    CachedInsertPrimaryKeyJoin = CachedInsertPrimaryKeyJoin + " AND ( " + bulkOperation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return CachedInsertPrimaryKeyJoin;
        }

        if (bulkOperation.Action == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(CachedUpdatePrimaryKeyJoin))
            {
                if (useNullCheck)
                {
                    CachedUpdatePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetPrimaryKeyCondition(context, x)));
                }
                else
                {
                    CachedUpdatePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyUpdate : null)));
                }

                if (!string.IsNullOrEmpty(bulkOperation.UpdatePrimaryKeyAndFormula))
                {
                    CachedUpdatePrimaryKeyJoin = CachedUpdatePrimaryKeyJoin + " AND ( " + bulkOperation.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return CachedUpdatePrimaryKeyJoin;
        }

        if (bulkOperation.Action == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeletePrimaryKeyJoin))
            {
                if (useNullCheck)
                {
                    CachedDeletePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetPrimaryKeyCondition(context, x)));
                }
                else
                {
                    CachedDeletePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyDelete : null)));
                }

                if (!string.IsNullOrEmpty(bulkOperation.DeletePrimaryKeyAndFormula))
                {
                    CachedDeletePrimaryKeyJoin = CachedDeletePrimaryKeyJoin + " AND ( " + bulkOperation.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return CachedDeletePrimaryKeyJoin;
        }

        if (bulkOperation.Action == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(CachedMergePrimaryKeyJoin))
            {
                if (useNullCheck)
                {
                    CachedMergePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetPrimaryKeyCondition(context, x)));
                }
                else
                {
                    CachedMergePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyMerge : null)));
                }

                if (!string.IsNullOrEmpty(bulkOperation.MergePrimaryKeyAndFormula))
                {
                    CachedMergePrimaryKeyJoin = CachedMergePrimaryKeyJoin + " AND ( " + bulkOperation.MergePrimaryKeyAndFormula + " )";
                }
            }

            return CachedMergePrimaryKeyJoin;
        }

        if (bulkOperation.Action == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(CachedSynchronizePrimaryKeyJoin))
            {
                if (useNullCheck)
                {
                    CachedSynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetPrimaryKeyCondition(context, x)));
                }
                else
                {
                    CachedSynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeySynchronize : null)));
                }
            }

            return CachedSynchronizePrimaryKeyJoin;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Returns the ON CONFLICT target for merge or synchronize, and null when neither conflict
    /// option is set. Other actions throw. A key "and" formula or a key whose staging name differs
    /// from the destination name cannot be put in a conflict target, so these throw.
    /// </summary>
    public string GetPrimaryKeyConflictColumns(BulkOperationContext context)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        bool useOnConflict = bulkOperation.UsePostgreSqlInsertOnConflictDoNothing || bulkOperation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate;

        if (bulkOperation.Action == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(CachedMergeConflictColumns) && useOnConflict)
            {
                if (!string.IsNullOrEmpty(bulkOperation.MergePrimaryKeyAndFormula))
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with the `MergePrimaryKeyAndFormula` option.");
                }

                if (bulkOperation.Context.PrimaryKeyMappings.Any(x => !x.DestinationEscapedName.Equals(x.StagingName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with primary key columns that doesn't exists in the database.");
                }

                CachedMergeConflictColumns = string.Join(", ", bulkOperation.Context.PrimaryKeyMappings.Select(x => x.DestinationEscapedName));
            }

            return CachedMergeConflictColumns;
        }

        if (bulkOperation.Action == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(CachedSynchronizeConflictColumns) && useOnConflict)
            {
                if (!string.IsNullOrEmpty(bulkOperation.SynchronizePrimaryKeyAndFormulaMerge))
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with the `SynchronizePrimaryKeyAndFormulaMerge` option.");
                }

                if (bulkOperation.Context.PrimaryKeyMappings.Any(x => !x.DestinationEscapedName.Equals(x.StagingName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with primary key columns that doesn't exists in the database.");
                }

                CachedSynchronizeConflictColumns = string.Join(", ", bulkOperation.Context.PrimaryKeyMappings.Select(x => x.DestinationEscapedName));
            }

            return CachedSynchronizeConflictColumns;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Priority order: the action's per-column key formula, then null-safe equality for searchable
    /// columns, then plain equality. Insert has no case in the switch, so it never uses a formula.
    /// </summary>
    public string GetPrimaryKeyCondition(BulkOperationContext context, ColumnMapping2 column)
    {
        string formula = "";

        if (column.Mapping != null)
        {
            switch (context.BulkOperation.Action)
            {
                case BulkOperationActionType.Delete:
                    formula = column.Mapping.FormulaPrimaryKeyDelete;
                    break;
                case BulkOperationActionType.Update:
                    formula = column.Mapping.FormulaPrimaryKeyUpdate;
                    break;
                case BulkOperationActionType.Merge:
                    formula = column.Mapping.FormulaPrimaryKeyMerge;
                    break;
                case BulkOperationActionType.Synchronize:
                    formula = column.Mapping.FormulaPrimaryKeySynchronize;
                    break;
            }
        }

        if (!string.IsNullOrEmpty(formula))
        {
            return "DestinationTable." + column.DestinationEscapedName + " = " + formula;
        }

        if (column.DestinationColumn != null && column.DestinationColumn.IsSearchable)
        {
            return GetNullSafeEqualCondition(column);
        }

        return "DestinationTable." + column.DestinationEscapedName + " = StagingTable." + column.StagingName;
    }

    /// <summary>
    /// Delete stages only its key columns, either DeleteKeyMappings or, when that list is empty,
    /// the primary key mappings. Every other action stages all StagingColumns. The two results are
    /// cached separately.
    /// </summary>
    public string GetTemporaryTableColumns(BulkOperationContext context)
    {
        BulkOperation bulkOperation = context.BulkOperation;

        if (bulkOperation.Action == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeleteTemporaryTableColumns))
            {
                List<ColumnMapping2> columns = bulkOperation.Context.DeleteKeyMappings.Count > 0 ? bulkOperation.Context.DeleteKeyMappings : bulkOperation.Context.PrimaryKeyMappings;
                CachedDeleteTemporaryTableColumns = string.Join(", ", columns.Select(x => GetTemporaryTableColumn(context, x)));
            }

            return CachedDeleteTemporaryTableColumns;
        }

        if (string.IsNullOrEmpty(CachedTemporaryTableColumns))
        {
            CachedTemporaryTableColumns = string.Join(", ", bulkOperation.Context.StagingColumns.Select(x => GetTemporaryTableColumn(context, x)));
        }

        return CachedTemporaryTableColumns;
    }

    /// <summary>
    /// Turns a column's DbType into a typed zero literal. For example, NUMERIC with precision 18
    /// and scale 2 gives "CAST(0 as NUMERIC(18,2)) AS alias", precision 0 gives plain NUMERIC, and
    /// an unknown or non-numeric DbType gives "0".
    /// </summary>
    internal static string GetZeroCastColumn(Column column, string alias)
    {
        string sql;
        int dbType = 0;

        if (column.DbType != null && int.TryParse(column.DbType.ToString(), out dbType))
        {
            if (dbType == NpgsqlDbTypeBigint)
            {
                sql = "CAST(0 as BIGINT)";
            }
            else if (dbType == NpgsqlDbTypeSmallint)
            {
                sql = "CAST(0 as SMALLINT)";
            }
            else if (dbType == NpgsqlDbTypeNumeric)
            {
                if (column.Precision != 0)
                {
                    sql = string.Format("CAST(0 as NUMERIC({0},{1}))", column.Precision, column.Scale);
                }
                else
                {
                    sql = "CAST(0 as NUMERIC)";
                }
            }
            else
            {
                sql = "0";
            }
        }
        else
        {
            sql = "0";
        }

        sql = sql + " AS " + alias;
        return sql;
    }

    /// <summary>
    /// The SET target names stay unqualified, as UPDATE ... SET and ON CONFLICT DO UPDATE SET take
    /// bare column names. Only the right-hand sides refer to StagingTable or DestinationTable.
    /// </summary>
    public string GetUpdateSetStagingNames(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedUpdateSetStagingNames))
        {
            CachedUpdateSetStagingNames = string.Join(", ", context.BulkOperation.Context.UpdateColumns
                .Where(x => IsUpdateColumn(context, x))
                .Select(x => GetUpdateSetColumn(context, x)));
        }

        return CachedUpdateSetStagingNames;
    }

    /// <summary>
    /// With the action's keep-identity option set, the list that includes identity columns is used,
    /// so their staging values are inserted instead of generated ones.
    /// </summary>
    private static List<ColumnMapping2> GetInsertColumnSource(BulkOperation bulkOperation)
    {
        bool keepIdentity = (bulkOperation.Action == BulkOperationActionType.Merge && bulkOperation.MergeKeepIdentity)
                            || (bulkOperation.Action == BulkOperationActionType.Synchronize && bulkOperation.SynchronizeKeepidentity)
                            || (bulkOperation.Action == BulkOperationActionType.Insert && bulkOperation.InsertKeepIdentity);

        return keepIdentity ? bulkOperation.Context.InsertColumnsWithIdentity : bulkOperation.Context.InsertColumns;
    }

    /// <summary>
    /// Column-level and mapping-level ignore flags both count. Synchronize returns right away.
    /// Actions without a rule here, such as Update and Delete, treat every column as insertable.
    /// </summary>
    private static bool IsInsertColumn(BulkOperationContext context, ColumnMapping2 column)
    {
        BulkOperationActionType action = context.BulkOperation.Action;

        if (action == BulkOperationActionType.Insert && (column.IgnoreOnInsert || (column.Mapping != null && column.Mapping.IgnoreOnInsert)))
        {
            return false;
        }

        if (action == BulkOperationActionType.Merge && (column.IgnoreOnMergeInsert || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert)))
        {
            return false;
        }

        if (action == BulkOperationActionType.Synchronize)
        {
            return !column.IgnoreOnSynchronizeInsert && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert);
        }

        return true;
    }

    /// <summary>
    /// Uses the same pattern as IsInsertColumn with the update ignore flags. Actions without a rule
    /// here, such as Insert and Delete, treat every column as updatable.
    /// </summary>
    private static bool IsUpdateColumn(BulkOperationContext context, ColumnMapping2 column)
    {
        BulkOperationActionType action = context.BulkOperation.Action;

        if (action == BulkOperationActionType.Update && (column.IgnoreOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnUpdate)))
        {
            return false;
        }

        if (action == BulkOperationActionType.Merge && (column.IgnoreOnMergeUpdate || (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate)))
        {
            return false;
        }

        if (action == BulkOperationActionType.Synchronize)
        {
            return !column.IgnoreOnSynchronizeUpdate && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate);
        }

        return true;
    }

    /// <summary>
    /// Priority order: FormulaUpdate, then COALESCE preferring the staging value, then COALESCE
    /// preferring the destination value, then EXCLUDED under ON CONFLICT DO UPDATE, then a plain
    /// staging assignment.
    /// </summary>
    private static string GetUpdateSetColumn(BulkOperationContext context, ColumnMapping2 column)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        BulkOperationActionType action = bulkOperation.Action;

        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
        {
            return column.DestinationEscapedName + " = " + column.Mapping.FormulaUpdate;
        }

        // For example, with coalesce on, "Name = COALESCE(StagingTable.Name,
        // DestinationTable.Name)" keeps the old value wherever the staging value is NULL.
        bool useCoalesce = (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                           || (action == BulkOperationActionType.Update && bulkOperation.OnUpdateUseCoalesce)
                           || (action == BulkOperationActionType.Merge && bulkOperation.OnMergeUpdateUseCoalesce)
                           || (action == BulkOperationActionType.Synchronize && bulkOperation.OnSynchronizeUpdateUseCoalesce)
                           || (action == BulkOperationActionType.Update && column.CoalesceOnUpdate)
                           || (action == BulkOperationActionType.Merge && column.CoalesceOnMergeUpdate)
                           || (action == BulkOperationActionType.Synchronize && column.CoalesceOnSynchronizeUpdate);

        if (useCoalesce)
        {
            ThrowIfCoalesceWithConflictDoUpdate(bulkOperation);
            return column.DestinationEscapedName + " = COALESCE(StagingTable." + column.StagingName + ", DestinationTable." + column.DestinationEscapedName + ")";
        }

        // The reverse COALESCE keeps a destination value that is not NULL and uses the staging
        // value only to fill a NULL.
        bool useCoalesceDestination = (action == BulkOperationActionType.Update && bulkOperation.OnUpdateUseCoalesceDestination)
                                      || (action == BulkOperationActionType.Merge && bulkOperation.OnMergeUpdateUseCoalesceDestination)
                                      || (action == BulkOperationActionType.Synchronize && bulkOperation.OnSynchronizeUpdateUseCoalesceDestination)
                                      || (action == BulkOperationActionType.Update && column.CoalesceDestinationOnUpdate)
                                      || (action == BulkOperationActionType.Merge && column.CoalesceDestinationOnMergeUpdate)
                                      || (action == BulkOperationActionType.Synchronize && column.CoalesceDestinationOnSynchronizeUpdate);

        if (useCoalesceDestination)
        {
            ThrowIfCoalesceWithConflictDoUpdate(bulkOperation);
            return column.DestinationEscapedName + " = COALESCE(DestinationTable." + column.DestinationEscapedName + ", StagingTable." + column.StagingName + ")";
        }

        // Inside ON CONFLICT DO UPDATE there is no StagingTable alias; the proposed row is
        // referenced as EXCLUDED, by its destination column name.
        if ((action == BulkOperationActionType.Merge || action == BulkOperationActionType.Synchronize) && bulkOperation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
        {
            return column.DestinationEscapedName + " = EXCLUDED." + column.DestinationEscapedName;
        }

        return column.DestinationEscapedName + " = StagingTable." + column.StagingName;
    }

    /// <summary>
    /// The ON CONFLICT DO UPDATE statement has no StagingTable or DestinationTable alias, so the
    /// COALESCE forms cannot be used there.
    /// </summary>
    private static void ThrowIfCoalesceWithConflictDoUpdate(BulkOperation bulkOperation)
    {
        if ((bulkOperation.Action == BulkOperationActionType.Merge || bulkOperation.Action == BulkOperationActionType.Synchronize) && bulkOperation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
        {
            throw new Exception("Oops! The 'COALESCE' column mapping option is not supported when using 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'.");
        }
    }

    /// <summary>
    /// ZZZ_Index becomes the literal 0, and identity columns become a typed zero from
    /// GetZeroCastColumn unless DisablePostgreSqlSpecializedCastForIdentity is set.
    /// </summary>
    private static string GetTemporaryTableColumn(BulkOperationContext context, ColumnMapping2 column)
    {
        if (column.StagingName == "ZZZ_Index")
        {
            return "0 AS ZZZ_Index";
        }

        if (column.DestinationColumn.IsIdentity && !context.BulkOperation.DisablePostgreSqlSpecializedCastForIdentity)
        {
            return GetZeroCastColumn(column.DestinationColumn, column.StagingName);
        }

        // Other columns are copied from the destination by their escaped name, which keeps the
        // destination's exact type.
        return column.DestinationEscapedName + " AS " + column.StagingName;
    }

    /// <summary>
    /// A formula, when present, replaces the staging value on the right side of the equality.
    /// </summary>
    private static string GetKeyJoin(ColumnMapping2 column, string formula)
    {
        if (!string.IsNullOrEmpty(formula))
        {
            return "DestinationTable." + column.DestinationEscapedName + " = " + formula;
        }

        return "DestinationTable." + column.DestinationEscapedName + " = StagingTable." + column.StagingName;
    }

    /// <summary>
    /// Matches when the values are equal or both are NULL. A plain "=" alone is never true for
    /// NULL.
    /// </summary>
    private static string GetNullSafeEqualCondition(ColumnMapping2 column)
    {
        return "(DestinationTable." + column.DestinationEscapedName + " = StagingTable." + column.StagingName + " OR (DestinationTable." + column.DestinationEscapedName + " IS NULL AND StagingTable." + column.StagingName + " IS NULL))";
    }

    /// <summary>
    /// True when exactly one side is NULL or both are non-NULL and differ. For example, NULL
    /// against 5 counts as different.
    /// </summary>
    private static string GetNotEqualCondition(ColumnMapping2 column)
    {
        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.DestinationEscapedName, column.StagingName);
    }

    /// <summary>
    /// True when both sides are NULL or the values are equal.
    /// </summary>
    private static string GetEqualCondition(ColumnMapping2 column)
    {
        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.DestinationEscapedName, column.StagingName);
    }

    /// <summary>
    /// The not-equal group is joined with OR, so a row passes when at least one listed column
    /// changed. The equal group is joined with AND, so every listed column must match. Each part
    /// starts with " AND", so it can follow the key join directly.
    /// </summary>
    private static string AppendMatchedAndConditions(string condition, List<ColumnMapping2> oneNotColumns, List<ColumnMapping2> columns, string formula)
    {
        if (oneNotColumns.Count > 0)
        {
            condition = condition + " AND (" + string.Join(" OR ", oneNotColumns.Select(x => GetNotEqualCondition(x))) + ")";
        }

        if (columns.Count > 0)
        {
            condition = condition + " AND (" + string.Join(" AND ", columns.Select(x => GetEqualCondition(x))) + ")";
        }

        if (!string.IsNullOrEmpty(formula))
        {
            condition = condition + " AND ( " + formula + " ) ";
        }

        return condition;
    }

    /// <summary>
    /// Returns an empty string when neither overriding option is set, which leaves the insert
    /// without any clause at that point.
    /// </summary>
    private static string GetOverriding(BulkOperation bulkOperation)
    {
        string overriding = "";

        if (bulkOperation.UsePostgreSqlInsertOverridingSystemValue)
        {
            overriding = MarkerOverridingSystemValue;
        }
        else if (bulkOperation.UsePostgreSqlInsertOverridingUserValue)
        {
            overriding = MarkerOverridingSystemUser;
        }

        return overriding;
    }

    /// <summary>
    /// Must choose the same columns as GetTemporaryTableColumns for each action, because the
    /// parameter columns and staging columns have to line up.
    /// </summary>
    private static List<ColumnMapping2> GetParameterColumns(BulkOperation bulkOperation)
    {
        if (bulkOperation.Action == BulkOperationActionType.Delete)
        {
            return bulkOperation.Context.DeleteKeyMappings.Count > 0 ? bulkOperation.Context.DeleteKeyMappings : bulkOperation.Context.PrimaryKeyMappings;
        }

        return bulkOperation.Context.StagingColumns;
    }

    /// <summary>
    /// Without CommandParameterAddRowIndex, names are relative to the batch. For example, RowCount
    /// 100, row 102 and column 3 give "@" + prefix + "2_3" + suffix.
    /// </summary>
    private static string GetParameterName(BulkOperationContext context, int rowIndex, int columnIndex)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        // By default parameter numbers restart at zero for each batch, so a prepared command can
        // be reused. CommandParameterAddRowIndex keeps the absolute row index instead, for
        // example "@p" + "150_3" for row 150, column 3.
        string rowPart = bulkOperation.CommandParameterAddRowIndex ? rowIndex.ToString() + "_" : (rowIndex - context.RowCount).ToString() + "_";

        return string.Concat(new object[] { "@", bulkOperation.CommandParameterPrefix, rowPart, columnIndex, bulkOperation.CommandParameterSuffix });
    }

    /// <summary>
    /// For example, with CommandParameterAddRowIndex and RowCount 500, the start name is "@" +
    /// prefix + "500_IndexStart" + suffix. Otherwise it is the same for every batch.
    /// </summary>
    private static string GetIndexParameterName(BulkOperationContext context, string name)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        return "@" + bulkOperation.CommandParameterPrefix + (bulkOperation.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + name + bulkOperation.CommandParameterSuffix;
    }

    /// <summary>
    /// A plain insert with no InsertIfNotExists, key formula or staging filter keeps every staging
    /// row. Other cases with AllowDuplicateKeys keep one row per key: the one with the highest
    /// ZZZ_Index. For example, key 7 at indexes 3 and 9 keeps index 9.
    /// </summary>
    private static string ApplyRemoveDuplicateOnPrimaryKeys(BulkOperationContext context, string stagingTable)
    {
        BulkOperation bulkOperation = context.BulkOperation;

        if (bulkOperation.Action == BulkOperationActionType.Insert
            && !bulkOperation.InsertIfNotExists
            && string.IsNullOrEmpty(bulkOperation.InsertPrimaryKeyAndFormula)
            && string.IsNullOrEmpty(bulkOperation.InsertStagingTableFilterFormula))
        {
            return stagingTable;
        }

        // The wrapper passes through every staging column and adds a ZZZ_Row_Number column.
        if (bulkOperation.AllowDuplicateKeys && bulkOperation.Context.PrimaryKeyMappings.Count > 0)
        {
            stagingTable = SqlBatchSelectStatementRemoveDuplicateOnPrimaryKeys
                .Replace("@(Model.StagingTableTemplate)", stagingTable)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", bulkOperation.Context.PrimaryKeyMappings.Select(x => x.StagingName)));
        }

        return stagingTable;
    }

    /// <summary>
    /// Runs after ApplyStagingTable, because clauses such as the NOT EXISTS subquery leave
    /// @(Model.DestinationTableName) in place. The output table name is the temporary table name
    /// with "z" appended.
    /// </summary>
    private static string ReplaceTableNames(BulkOperationContext context, string sql)
    {
        return sql.Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TableName.Replace(".", "") + "z");
    }
}
