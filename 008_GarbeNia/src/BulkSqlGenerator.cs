/*
 * Builds PostgreSQL command text and parameters for bulk insert, update, delete, merge and
 * synchronize operations by filling @(Model.…) placeholders in fixed SQL templates. Most
 * Build*Command methods first assemble a statement from the options on arg.kvc and cache it.
 * ApplyStagingTemplate then inserts the batch's staging rows, either as a UNION ALL of per-row
 * parameter SELECTs or as an index-range SELECT over the temporary table arg.kvn.
 * ReplaceTableNames fills the destination and output table names last. AddParameters must run
 * after the template step, because it looks up by name the parameters that step created and only
 * then assigns their values.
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
/// Instance state is a set of lazily filled string caches plus a temp index name, and nothing here
/// clears them. The options carried by the first BulkContext that fills a cache therefore fix that
/// text for every later call on the same instance. Each call still fills the cached text with that
/// batch's staging rows, parameters and table names.
/// </summary>
internal class BulkSqlGenerator
{
    /// <summary>
    /// Put between the insert column list and the SELECT through @(Model.Overriding).
    /// BuildInsertCommand and BuildMergeCommand pick one clause or leave it out.
    /// </summary>
    internal const string OverridingSystemValueClause = "OVERRIDING SYSTEM VALUE";
    internal const string OverridingUserValueClause = "OVERRIDING  USER VALUE";
    /// <summary>
    /// Soft-delete form of Synchronize. Instead of deleting, it applies the caller's SET formula to
    /// destination rows whose key has no match among the staging rows. The subset form also
    /// requires the row to match some staging row on the subset join.
    /// @(Model.DestinationTableFilterFormula) is either empty or an " AND ( … )" suffix.
    /// </summary>
    internal const string SynchronizeSoftDeleteUpdateSubsetSql = "UPDATE @(Model.DestinationTableName) AS DestinationTable \r\nSET @(Model.Formula) \r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    internal const string SynchronizeSoftDeleteUpdateSql = "UPDATE @(Model.DestinationTableName) AS DestinationTable \r\nSET @(Model.Formula) \r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// The RETURNING list starts with a literal "$action" column. @(Model.OutputDeleted) falls back
    /// to 1 when no column is output, so the list stays valid after its comma.
    /// </summary>
    internal const string SynchronizeDeleteWithSubsetOutputSql = "DELETE FROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\nRETURNING 'DELETE' AS \"$action\", @(Model.OutputDeleted)\r\n;";
    internal const string SynchronizeDeleteWithSubsetSql = "DELETE FROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    internal const string SynchronizeDeleteSql = "DELETE FROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    internal const string SynchronizeDeleteOutputSql = "DELETE FROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\nRETURNING 'DELETE' AS \"$action\", @(Model.OutputDeleted)\r\n;";
    /// <summary>
    /// Deletes through DELETE … USING, joined on the key. @(Model.ResolveSqlMergeMatchedAndColumn)
    /// is a suffix from GetMergeMatchFormula that starts with AND and can be empty. The output
    /// variant also returns StagingTable.ZZZ_Index, so each deleted row can be tied back to its
    /// staging position.
    /// </summary>
    internal const string MergeDeleteUsingSql = "DELETE \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nUSING (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;";
    internal const string MergeDeleteUsingOutputSql = "DELETE \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nUSING (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nRETURNING 'DELETE' AS \"$action\", StagingTable.ZZZ_Index, @(Model.OutputDeleted)\r\n;";
    /// <summary>
    /// @(Model.WhereNotExists) follows the staging alias directly and receives the NOT EXISTS or ON
    /// CONFLICT clause, a staging filter, or nothing. In the ordered output variant the SELECT is
    /// sorted by ZZZ_Index before RETURNING.
    /// </summary>
    internal const string InsertSelectSql = "INSERT INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable@(Model.WhereNotExists)\r\n;";
    internal const string InsertSelectOrderedOutputSql = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable@(Model.WhereNotExists)\r\nORDER BY StagingTable.ZZZ_Index\r\nRETURNING 'INSERT' AS \"$action\", @(Model.OutputInserted)\r\n;";
    /// <summary>
    /// Used when no column qualifies for insert. @(Model.EmptyValueList) becomes one (DEFAULT)
    /// tuple per batch row each time the command is built.
    /// </summary>
    internal const string InsertEmptyValuesSql = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\nVALUES @(Model.EmptyValueList)\r\n;";
    internal const string InsertEmptyValuesOutputSql = "INSERT  INTO @(Model.DestinationTableName) AS DestinationTable\r\nVALUES @(Model.EmptyValueList)\r\nRETURNING 'INSERT' AS \"$action\", @(Model.OutputInserted)\r\n;";
    /// <summary>
    /// A plain SELECT placed before an UPDATE in the same command text. Because it runs first, it
    /// reads the destination values as they were before the update. It joins on the key plus the
    /// match formula.
    /// </summary>
    internal const string MergeUpdateOutputSelectSql = "\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS \"$action\", @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n";
    internal const string MergeUpdateSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;";
    internal const string MergeUpdateOutputSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nRETURNING 'UPDATE' AS \"$action\", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)\r\n;";
    /// <summary>
    /// Two statements: an UPDATE of the matched rows, then an INSERT of the staging rows that have
    /// no key match. The UPDATE runs first, and the INSERT's NOT EXISTS check looks for the key
    /// only, so rows the UPDATE just matched are not inserted again.
    /// </summary>
    internal const string MergeUpdateInsertSql = "\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;\r\n\r\nINSERT INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\n;";
    /// <summary>
    /// Same UPDATE, but the INSERT relies on ON CONFLICT over a key column list instead of NOT
    /// EXISTS. That list comes from GetPrimaryKeyConflictColumns.
    /// </summary>
    internal const string MergeUpdateInsertOnConflictSql = "\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;\r\n\r\nINSERT INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) DO NOTHING\r\n;";
    /// <summary>
    /// Single upsert statement. Rows that conflict on the key list are updated through
    /// @(Model.UpdateSetStagingNames), which GetUpdateAssignment writes against EXCLUDED in this
    /// mode. The target table gets no DestinationTable alias here.
    /// </summary>
    internal const string MergeInsertOnConflictUpdateSql = "\r\nINSERT INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) \r\nDO UPDATE SET\r\n@(Model.UpdateSetStagingNames)\r\n;";
    internal const string MergeUpdateOnlySql = " \r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;";
    internal const string MergeUpdateOutputSelectLeadingSql = "\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS \"$action\", @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n";
    /// <summary>
    /// Update-and-insert with output. Both statements return an "$action" column, and the INSERT is
    /// sorted by ZZZ_Index before RETURNING.
    /// </summary>
    internal const string MergeUpdateInsertOutputSql = "\r\nUPDATE @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nRETURNING 'UPDATE' as \"$action\", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)\r\n;\r\n\r\nINSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\nORDER BY StagingTable.ZZZ_Index\r\nRETURNING 'INSERT' as \"$action\", @(Model.OutputInserted)\r\n;";
    internal const string MergeUpdateReturningSql = "\r\nUPDATE @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nRETURNING 'UPDATE' as \"$action\", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)\r\n;";
    internal const string InsertOrderedOnConflictSql = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nORDER BY StagingTable.ZZZ_Index\r\nON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) DO NOTHING\r\n;";
    internal const string InsertNotExistsOrderedSql = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\nORDER BY StagingTable.ZZZ_Index\r\n;";
    internal const string InsertNotExistsOrderedOutputSql = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\nORDER BY StagingTable.ZZZ_Index\r\nRETURNING 'INSERT' as \"$action\", @(Model.OutputInserted)\r\n;";
    /// <summary>
    /// These two leading SELECTs report staging rows that already match the destination on the key,
    /// tagged 'UPDATE' or 'NOACTION'. BuildMergeCommand chooses between them with
    /// ForceOutputFromUnmodifiedRow, and BuildInsertCommand uses the NOACTION form for synchronized
    /// inserts.
    /// </summary>
    internal const string SynchronizeUpdateOutputSelectSql = "\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS \"$action\",  @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n";
    internal const string SynchronizeNoActionSelectSql = "\r\nSELECT StagingTable.ZZZ_Index, 'NOACTION' AS \"$action\",  @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n";
    /// <summary>
    /// Lists, in staging order, the staging rows that pass InsertStagingTableFilterFormula, tagged
    /// 'NOACTION'. BuildInsertCommand prepends it when that filter is set and output is needed.
    /// </summary>
    internal const string FormulaFilterSelectSql = "\r\nSELECT StagingTable.ZZZ_Index, 'NOACTION' AS \"$action\"\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)\r\nORDER BY StagingTable.ZZZ_Index;\r\n";
    /// <summary>
    /// LIMIT 0 creates the temp table with no rows. Its column types come from the SELECT list that
    /// GetOutputColumns builds over the destination table.
    /// </summary>
    internal const string CreateTempTableSql = "CREATE TEMP TABLE @(Model.TemporaryTableName) AS SELECT @(Model.TemporaryTableColumnCreate) FROM @(Model.DestinationTableName) LIMIT 0;";
    /// <summary>
    /// Chosen instead of the temp-table form when the connection reports IsSqlAzure. The constraint
    /// name is built from the table name with its dots removed.
    /// </summary>
    internal const string CreateClusteredTableSql = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";
    /// <summary>
    /// Unique index on ZZZ_Index. ClusterIndexSql then CLUSTERs the temp table on it, which
    /// physically reorders the rows; both statements must be given the same @(Model.IndexName).
    /// </summary>
    internal const string CreateUniqueIndexSql = "CREATE UNIQUE INDEX INDEX_@(Model.IndexName) ON @(Model.TemporaryTableName) (ZZZ_Index);";
    internal const string ClusterIndexSql = "CLUSTER @(Model.TemporaryTableName) USING INDEX_@(Model.IndexName);";
    internal const string SelectOutputTableSql = "SELECT * FROM @(Model.OutputTableName)";
    internal const string DropTempTableSql = "DROP TABLE @(Model.TemporaryTableName);";
    /// <summary>
    /// In index-range mode this reads the batch back from the temp table by ZZZ_Index between two
    /// int parameters. Both bounds are inclusive.
    /// </summary>
    internal const string SelectIndexRangeSql = "SELECT * FROM @(Model.TemporaryTableName)\r\nWHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd)";
    /// <summary>
    /// Keeps one staging row per key. Rows within each key partition are numbered by descending
    /// ZZZ_Index and only number 1 survives. Example: two rows with ZZZ_Index 3 and 7 that share a
    /// key leave only the row with 7. The result also carries the extra ZZZ_Row_Number column.
    /// </summary>
    internal const string SelectFirstRowPerKeySql = "SELECT * FROM (SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable ) as ZZZ_SELECT\r\nWHERE ZZZ_SELECT.ZZZ_Row_Number = 1 \r\n";

    /// <summary>
    /// Named NpgsqlDbType codes. They are passed as plain ints through ParameterValueSetter and
    /// compared with the ints read back from a parameter's NpgsqlDbType.
    /// </summary>
    private const int NpgsqlDbTypeBigint = 1;
    private const int NpgsqlDbTypeDate = 7;
    private const int NpgsqlDbTypeNumeric = 13;
    private const int NpgsqlDbTypeSmallint = 18;
    private const int NpgsqlDbTypeTimestamp = 21;
    private const int NpgsqlDbTypeTimestampTz = 26;

    /// <summary>
    /// Every explicit type change below goes through this delegate, which receives either one of
    /// the int constants above or a column's DbType. It is a public field, so an instance can
    /// replace it.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter = ProviderParameterSetters.SetNpgsqlDbType;

    /// <summary>
    /// Set by BuildInsertCommand when no column qualifies for insert, and never reset. From then
    /// on, every BuildInsertCommand call rebuilds the (DEFAULT) tuple list for the current batch
    /// size.
    /// </summary>
    public bool NeedsDefaultValues;
    /// <summary>
    /// The four statement caches keep @(Model.StagingTable) and the table-name placeholders
    /// unfilled, so each batch can fill them differently. An empty value means "not yet built", so
    /// an empty result is recomputed on every call.
    /// </summary>
    public string CachedDeleteSql;
    public string CachedInsertSql;
    public string CachedMergeSql;
    public string CachedUpdateSql;
    public string CachedInsertColumnNames;
    public string CachedInsertStagingNames;
    public string CachedOutputDeletedNames;
    public string CachedOutputInsertedNames;
    public string CachedTemporaryTableColumns;
    public string CachedDropTableSql;
    public string CachedOutputTableSql;
    public string CachedInsertPrimaryKeyJoin;
    public string CachedDeletePrimaryKeyJoin;
    public string CachedMergePrimaryKeyJoin;
    public string CachedMergeConflictKeys;
    public string CachedUpdatePrimaryKeyJoin;
    public string CachedSynchronizePrimaryKeyJoin;
    public string CachedSynchronizeConflictKeys;
    public string CachedSubsetJoin;
    public string CachedDeleteOutputColumns;
    public string CachedOutputColumns;
    public string CachedUpdateSetNames;
    public string CachedPrimaryKeyJoinFormula;
    /// <summary>
    /// Set by AppendUniqueIndex and read by AppendClusterIndex. It is null until AppendUniqueIndex
    /// has run on this instance.
    /// </summary>
    private string CachedTempIndexName;

    /// <summary>
    /// Appends a CLUSTER statement for the temp table arg.kvn. When TemporaryTableSchemaName is
    /// set, the index name is CachedTempIndexName. AppendUniqueIndex must therefore run first on
    /// this instance, so both statements name the same index.
    /// </summary>
    public void AppendClusterIndex(BulkContext arg, DbCommand command)
    {
        string sql = ClusterIndexSql;

        // The schema dot is removed so the table name can be used in an index name. With a temp
        // schema, the GUID name generated for the unique index is used instead.
        string uniqueWithoutDot = arg.kvn.Replace(".", "");

        // replace
        sql = sql
            .Replace("@(Model.TemporaryTableName)", arg.kvn)
            .Replace("@(Model.IndexName)", string.IsNullOrEmpty(arg.kvc.TemporaryTableSchemaName) ? uniqueWithoutDot : this.CachedTempIndexName);

        // Add sql
        command.CommandText += sql;
    }

    /// <summary>
    /// Appends CREATE UNIQUE INDEX on ZZZ_Index for the temp table. A new GUID-based name is
    /// generated on every call, even when the schema-less name is the one used, and it overwrites
    /// any earlier CachedTempIndexName. Example: kvn "tmp.Stage" with no temp schema gives
    /// INDEX_tmpStage.
    /// </summary>
    public void AppendUniqueIndex(BulkContext arg, DbCommand command)
    {
        string sql = CreateUniqueIndexSql;

        string uniqueWithoutDot = arg.kvn.Replace(".", "");
        // Dashes become underscores so the GUID text is usable inside an unquoted identifier.
        this.CachedTempIndexName = "QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");

        // replace
        sql = sql.Replace("@(Model.TemporaryTableName)", arg.kvn)
                    .Replace("@(Model.IndexName)",
                        string.IsNullOrEmpty(arg.kvc.TemporaryTableSchemaName)
                            ? uniqueWithoutDot
                            : this.CachedTempIndexName);

        // Add sql
        command.CommandText += sql;
    }

    /// <summary>
    /// Takes lgm when UsesKeepIdentityColumns is true, otherwise lgl, and drops the columns
    /// IsEligibleForInsert rejects. GetInsertStagingNames applies the same source and filter, so
    /// the INSERT column list and the SELECT list line up one to one.
    /// </summary>
    public List<ColumnMapping2> GetInsertColumns(BulkContext arg)
    {
        var columns = UsesKeepIdentityColumns(arg) ? arg.kvc.Context.lgm : arg.kvc.Context.lgl;

        return columns.Where(x => IsEligibleForInsert(arg, x)).ToList();
    }

    /// <summary>
    /// Builds the text that follows the staging alias in a synchronized insert: either a NOT EXISTS
    /// key check or ON CONFLICT (…) DO NOTHING. The NOT EXISTS form keeps the
    /// @(Model.DestinationTableName) placeholder for ReplaceTableNames to fill later. When the
    /// action is Insert with UsePostgreSqlInsertOnConflictDoNothing, GetPrimaryKeyJoin returns a
    /// comma list of column names, which is the form ON CONFLICT needs. Without IsSynchronized the
    /// result is an empty string.
    /// </summary>
    public string GetInsertConflictClause(BulkContext arg)
    {
        if (arg.kvc.IsSynchronized && arg.kvc.UsePostgreSqlInsertOnConflictDoNothing == false)
        {
            string formulaPrimaryKey = GetPrimaryKeyJoin(arg);

            return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + formulaPrimaryKey + ")";
        }
        else if (arg.kvc.IsSynchronized && arg.kvc.UsePostgreSqlInsertOnConflictDoNothing)
        {
            string formulaPrimaryKey = GetPrimaryKeyJoin(arg);

            return Environment.NewLine + "ON CONFLICT (" + formulaPrimaryKey + ") DO NOTHING";
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Builds the extra match condition that follows the key join in the update, merge-delete and
    /// merge templates. It starts with a null-safe equality for each lhl column. It then adds, per
    /// action type, an OR group that passes when any listed column changed, an AND group of
    /// null-safe equalities, and a raw formula from a TextValue property. Every piece begins with "
    /// AND", so the result can follow the key join directly or be empty. One cache serves every
    /// action type.
    /// </summary>
    public string GetMergeMatchFormula(BulkContext arg)
    {
        if (string.IsNullOrEmpty(this.CachedPrimaryKeyJoinFormula))
        {
            this.CachedPrimaryKeyJoinFormula = string.Join(" AND ", arg.kvc.Context.lhl.Select(NullSafeJoinCondition));

            if (!string.IsNullOrEmpty(this.CachedPrimaryKeyJoinFormula))
            {
                // Example: a single lhl column mapped A to A gives " AND ( (DestinationTable.A =
                // StagingTable.A OR (DestinationTable.A IS NULL AND StagingTable.A IS NULL)) ) ".
                this.CachedPrimaryKeyJoinFormula = " AND ( " + this.CachedPrimaryKeyJoinFormula + " ) ";
            }

            // Merge uses lgq, lgp and TextValue04. Update, Delete and Synchronize use their own
            // pairs of lists with TextValue06, TextValue07 and TextValue05. Any other action type
            // adds nothing beyond the lhl part.
            if (arg.kvc.ActionType == BulkOperationActionType.Merge)
            {
                if (arg.kvc.Context.lgq.Count > 0)
                {
                    // ChangedValueCondition for each column, joined with OR: a row qualifies when
                    // any listed column differs, and NULL against non-NULL counts as a difference.
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND (" + string.Join(" OR ", arg.kvc.Context.lgq.Select(ChangedValueCondition)) + ")";
                }

                if (arg.kvc.Context.lgp.Count > 0)
                {
                    // EqualValueCondition for each column, joined with AND: every listed column
                    // must match, and two NULLs count as equal.
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND (" + string.Join(" AND ", arg.kvc.Context.lgp.Select(EqualValueCondition)) + ")";
                }

                if (!string.IsNullOrEmpty(arg.kvc.TextValue04))
                {
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND ( " + arg.kvc.TextValue04 + " ) ";
                }
            }
            else if (arg.kvc.ActionType == BulkOperationActionType.Update)
            {
                if (arg.kvc.Context.lgs.Count > 0)
                {
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND (" + string.Join(" OR ", arg.kvc.Context.lgs.Select(ChangedValueCondition)) + ")";
                }

                if (arg.kvc.Context.lgr.Count > 0)
                {
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND (" + string.Join(" AND ", arg.kvc.Context.lgr.Select(EqualValueCondition)) + ")";
                }

                if (!string.IsNullOrEmpty(arg.kvc.TextValue06))
                {
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND ( " + arg.kvc.TextValue06 + " ) ";
                }
            }
            else if (arg.kvc.ActionType == BulkOperationActionType.Delete)
            {
                if (arg.kvc.Context.lgu.Count > 0)
                {
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND (" + string.Join(" OR ", arg.kvc.Context.lgu.Select(ChangedValueCondition)) + ")";
                }

                if (arg.kvc.Context.lgt.Count > 0)
                {
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND (" + string.Join(" AND ", arg.kvc.Context.lgt.Select(EqualValueCondition)) + ")";
                }

                if (!string.IsNullOrEmpty(arg.kvc.TextValue07))
                {
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND ( " + arg.kvc.TextValue07 + " ) ";
                }
            }
            else if (arg.kvc.ActionType == BulkOperationActionType.Synchronize)
            {
                if (arg.kvc.Context.lgw.Count > 0)
                {
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND (" + string.Join(" OR ", arg.kvc.Context.lgw.Select(ChangedValueCondition)) + ")";
                }

                if (arg.kvc.Context.lgv.Count > 0)
                {
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND (" + string.Join(" AND ", arg.kvc.Context.lgv.Select(EqualValueCondition)) + ")";
                }

                if (!string.IsNullOrEmpty(arg.kvc.TextValue05))
                {
                    this.CachedPrimaryKeyJoinFormula = this.CachedPrimaryKeyJoinFormula + " AND ( " + arg.kvc.TextValue05 + " ) ";
                }
            }
        }

        return this.CachedPrimaryKeyJoinFormula;
    }

    /// <summary>
    /// Builds the subset condition for Synchronize deletes. TextValue14 is used as written when
    /// set. With more than one lgy column, each goes through GetColumnJoinCondition; otherwise each
    /// uses the formula join with leo.jnk. Any other action type throws. With no lgy column and no
    /// TextValue14 the result is empty and is not cached; BuildSynchronizeCommand calls this only
    /// when one of the two is present.
    /// </summary>
    public string GetSynchronizeSubsetJoin(BulkContext arg)
    {
        if (arg.kvc.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(this.CachedSubsetJoin))
            {
                if (!string.IsNullOrEmpty(arg.kvc.TextValue14))
                {
                    this.CachedSubsetJoin = arg.kvc.TextValue14;
                }
                else if (arg.kvc.Context.lgy.Count > 1)
                {
                    this.CachedSubsetJoin = string.Join(" AND ", arg.kvc.Context.lgy.Select(x => GetColumnJoinCondition(arg, x)));
                }
                else
                {
                    this.CachedSubsetJoin = string.Join(" AND ", arg.kvc.Context.lgy.Select(x => GetFormulaJoinCondition(x, x.leo != null ? x.leo.jnk : null)));
                }
            }

            return this.CachedSubsetJoin;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds a DELETE … USING for the batch. The output template is chosen when rows-affected
    /// validation is required or Context.lhv is true. The key join, match formula and output
    /// columns are baked into the cached text, while the staging rows and destination name are
    /// filled on every call.
    /// </summary>
    public void BuildMergeDeleteCommand(BulkContext arg, DbCommand command)
    {
        if (string.IsNullOrEmpty(this.CachedDeleteSql))
        {
            GarbeNia.BulkOperation bulkcopy = arg.kvc;

            // Here Context.lhv turns on output, where the insert, update and merge builders check
            // lgo instead.
            bool hasOutput = bulkcopy.RequiresRowsAffectedValidation || bulkcopy.Context.lhv;

            string sql = hasOutput ? MergeDeleteUsingOutputSql : MergeDeleteUsingSql;

            sql = sql
                .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(arg))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetMergeMatchFormula(arg));

            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(arg));
            }

            this.CachedDeleteSql = sql;
        }

        // The cached text is left unchanged; the filled copy replaces whatever CommandText held
        // before.
        command.CommandText = ReplaceTableNames(arg, ApplyStagingTemplate(arg, command, this.CachedDeleteSql));
    }

    /// <summary>
    /// Builds the insert statement. It checks option combinations, then picks one of four templates
    /// based on whether any column qualifies (staging SELECT or DEFAULT VALUES) and whether output
    /// is needed. It may prepend a reporting SELECT, then fills the column lists, the conflict or
    /// filter clause, the OVERRIDING clause and the output columns before caching. Only the
    /// (DEFAULT) list, staging rows and table names change from call to call.
    /// </summary>
    public void BuildInsertCommand(BulkContext arg, DbCommand command)
    {
        if (string.IsNullOrEmpty(this.CachedInsertSql))
        {
            GarbeNia.BulkOperation bulkcopy = arg.kvc;

            // Output is needed for rows-affected validation or when lgo has entries. This decides
            // between the RETURNING templates and the plain ones.
            bool hasOutput = bulkcopy.RequiresRowsAffectedValidation || bulkcopy.Context.lgo.Count > 0;

            string insertStagingNames = GetInsertStagingNames(arg);
            bool hasNoColumn = insertStagingNames.Length == 0;

            // ON CONFLICT DO NOTHING cannot be combined with an empty column list or with output.
            // The check throws before any SQL is built.
            if (bulkcopy.UsePostgreSqlInsertOnConflictDoNothing && (hasNoColumn || hasOutput))
            {
                throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used when there is no column to insert or column values to output.");
            }

            // Each lgx column must be one of the insert columns. GetInsertColumns is rebuilt for
            // each lgx entry tested.
            if (bulkcopy.UsePostgreSqlInsertOnConflictDoNothing && !bulkcopy.Context.lgx.All(x => GetInsertColumns(arg).Contains(x)))
            {
                throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `InsertKeepIdentity = true`.");
            }

            string sql;

            if (!hasNoColumn)
            {
                sql = hasOutput ? InsertSelectOrderedOutputSql : InsertSelectSql;
            }
            else
            {
                // A synchronized insert with no insertable column throws. The DEFAULT VALUES
                // templates have no staging SELECT to carry a NOT EXISTS or ON CONFLICT clause.
                sql = hasOutput ? InsertEmptyValuesOutputSql : InsertEmptyValuesSql;

                if (arg.kvc.IsSynchronized)
                {
                    throw new Exception("Oops! The option `InsertIfNotExists` cannot be used if there is no columns to insert and our library need to output values.");
                }
            }

            // For a synchronized insert with output, a NOACTION SELECT of staging rows that
            // already match on the key goes first. It runs before the insert, so it sees the table
            // as it was before. mpr is set to true on the operation whenever a leading SELECT is
            // added here.
            if (arg.kvc.IsSynchronized && hasOutput && !hasNoColumn)
            {
                bulkcopy.mpr = true;
                sql = SynchronizeNoActionSelectSql + " " + sql;
                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(arg));
            }
            else if (!string.IsNullOrEmpty(bulkcopy.InsertStagingTableFilterFormula) && hasOutput)
            {
                if (hasNoColumn)
                {
                    throw new Exception("Oops! The option `InsertStagingTableFilterFormula` cannot be used if there is no columns to insert and our library need to output values.");
                }

                bulkcopy.mpr = true;
                sql = FormulaFilterSelectSql.Replace("@(Model.FormulaWhereFilter)", bulkcopy.InsertStagingTableFilterFormula) + " " + sql;
            }

            // A non-empty InsertStagingTableFilterFormula fills @(Model.WhereNotExists) as a WHERE
            // clause, in place of GetInsertConflictClause. The conflict clause may itself contain
            // @(Model.DestinationTableName), which is left for ReplaceTableNames.
            sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(arg))
                .Replace("@(Model.WhereNotExists)",
                    string.IsNullOrEmpty(bulkcopy.InsertStagingTableFilterFormula)
                        ? GetInsertConflictClause(arg)
                        : Environment.NewLine + "WHERE " + bulkcopy.InsertStagingTableFilterFormula)
                .Replace("@(Model.InsertStagingNames)", insertStagingNames);

            string final = "";

            // OVERRIDING SYSTEM VALUE is checked first, so it wins when both overriding options
            // are set. With neither option the placeholder becomes an empty string.
            if (bulkcopy.UsePostgreSqlInsertOverridingSystemValue)
            {
                final = OverridingSystemValueClause;
            }
            else if (bulkcopy.UsePostgreSqlInsertOverridingUserValue)
            {
                final = OverridingUserValueClause;
            }

            sql = sql.Replace("@(Model.Overriding)", final);

            // Recorded as a flag because the DEFAULT tuple count depends on the batch size and
            // cannot be stored in the cached text.
            if (hasNoColumn)
            {
                this.NeedsDefaultValues = true;
            }

            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputInserted)", GetOutputInsertedNames(arg));
            }

            this.CachedInsertSql = sql;
        }

        string commandText = this.CachedInsertSql;

        if (this.NeedsDefaultValues)
        {
            // One (DEFAULT) tuple per row from kvg to kvf inclusive. Example: kvg 5 and kvf 7 give
            // count 3 and "(DEFAULT), (DEFAULT), (DEFAULT)".
            int count = arg.kvf - arg.kvg + 1;
            StringBuilder append = new StringBuilder();

            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    append.Append(", ");
                }

                append.Append("(DEFAULT)");
            }

            commandText = commandText.Replace("@(Model.EmptyValueList)", append.ToString());
        }

        command.CommandText = ReplaceTableNames(arg, ApplyStagingTemplate(arg, command, commandText));
    }

    /// <summary>
    /// Builds the merge statement and also serves the Synchronize action type. It works out
    /// hasUpdate, hasInsert and hasOutput and checks the ON CONFLICT options against them. It then
    /// picks an update+insert, insert-only or update-only template and may prepend a reporting
    /// SELECT. Finally it fills every placeholder except the staging rows and table names, and
    /// caches the result.
    /// </summary>
    public void BuildMergeCommand(BulkContext arg, DbCommand command)
    {
        if (string.IsNullOrEmpty(this.CachedMergeSql))
        {
            GarbeNia.BulkOperation bulkcopy = arg.kvc;

            bool hasOutput = bulkcopy.RequiresRowsAffectedValidation || bulkcopy.Context.lgo.Count > 0;
            bool hasUpdate = BulkOperationFilter.HasActionableItems(arg);
            // True when output is still required even though nothing is updated. It selects the
            // second kind of reporting SELECT further down.
            bool outputWithoutUpdate = !hasUpdate && hasOutput;
            string insertColumnNames = GetInsertColumnNames(arg);
            bool hasInsert = true;

            // Insert is dropped when no column qualifies, or when the action's ignore option is
            // set: SynchronizeIgnoreInsert for Synchronize, IgnoreOnMergeInsert for Merge.
            if (insertColumnNames.Length == 0
                || (bulkcopy.ActionType == BulkOperationActionType.Synchronize && bulkcopy.SynchronizeIgnoreInsert)
                || (bulkcopy.ActionType == BulkOperationActionType.Merge && bulkcopy.IgnoreOnMergeInsert))
            {
                hasInsert = false;
            }

            // Both ON CONFLICT modes need an insert and no output, and both need every lgx column
            // among the insert columns. DO UPDATE also needs at least one column to update
            // whenever there is an insert.
            if (bulkcopy.UsePostgreSqlInsertOnConflictDoNothing && (!hasInsert || hasOutput))
            {
                throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used when there is no column to insert or column values to output.");
            }

            if (bulkcopy.UsePostgreSqlInsertOnConflictDoNothing && !bulkcopy.Context.lgx.All(x => GetInsertColumns(arg).Contains(x)))
            {
                throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `MergeKeepIdentity = true` or `SynchronizeKeepIdentity = true`.");
            }

            if (bulkcopy.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && (!hasInsert || hasOutput))
            {
                throw new Exception("Oops! the `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there is no column to insert or column values to output.");
            }

            if (bulkcopy.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !bulkcopy.Context.lgx.All(x => GetInsertColumns(arg).Contains(x)))
            {
                throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `MergeKeepIdentity = true` or `SynchronizeKeepIdentity = true`.");
            }

            if (bulkcopy.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !hasUpdate && hasInsert)
            {
                throw new Exception("Oops! the `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there is no column to update.");
            }

            string sql;

            // Template choice. Update+insert uses two statements, or ON CONFLICT DO NOTHING, or a
            // single upsert with DO UPDATE; DO UPDATE is checked last, so it wins over DO NOTHING.
            // Insert-only uses NOT EXISTS or ON CONFLICT DO NOTHING, and update-only uses a single
            // UPDATE. With output, the RETURNING template applies in each case; the checks above
            // already refuse output with either ON CONFLICT mode.
            if (hasUpdate && hasInsert)
            {
                string mergeSql = MergeUpdateInsertSql;

                if (bulkcopy.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    mergeSql = MergeUpdateInsertOnConflictSql;
                }

                if (bulkcopy.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                {
                    mergeSql = MergeInsertOnConflictUpdateSql;
                }

                sql = hasOutput ? MergeUpdateInsertOutputSql : mergeSql;
            }
            else if (!hasUpdate && hasInsert)
            {
                string insertSql = InsertNotExistsOrderedSql;

                if (bulkcopy.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    insertSql = InsertOrderedOnConflictSql;
                }

                sql = hasOutput ? InsertNotExistsOrderedOutputSql : insertSql;
            }
            else if (hasUpdate)
            {
                sql = hasOutput ? MergeUpdateReturningSql : MergeUpdateOnlySql;
            }
            else
            {
                // Throws when there is neither a column to update nor a column to insert.
                throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
            }

            // When there is an update and either rows-affected validation or output with a match
            // condition (TextValue04, lgq or lgp), a SELECT of the matched rows runs first and
            // captures the values before the update. When output is needed but nothing is updated,
            // a SELECT reporting the matched rows as 'UPDATE' or 'NOACTION' goes first instead.
            if (!outputWithoutUpdate
                && (bulkcopy.RequiresRowsAffectedValidation
                    || (hasOutput && (!string.IsNullOrEmpty(bulkcopy.TextValue04) || bulkcopy.Context.lgq.Count > 0 || bulkcopy.Context.lgp.Count > 0))))
            {
                sql = MergeUpdateOutputSelectLeadingSql + Environment.NewLine + sql;
            }
            else if (outputWithoutUpdate)
            {
                sql = (bulkcopy.ForceOutputFromUnmodifiedRow ? SynchronizeUpdateOutputSelectSql : SynchronizeNoActionSelectSql) + " " + sql;
            }

            // Replace tableName
            sql = sql
                .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(arg))
                .Replace("@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)", GetPrimaryKeyConflictColumns(arg))
                .Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetNames(arg))
                .Replace("@(Model.InsertColumnNames)", insertColumnNames)
                .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(arg))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetMergeMatchFormula(arg));

            string final = "";
            if (bulkcopy.UsePostgreSqlInsertOverridingSystemValue)
            {
                final = OverridingSystemValueClause;
            }
            else if (bulkcopy.UsePostgreSqlInsertOverridingUserValue)
            {
                final = OverridingUserValueClause;
            }

            sql = sql.Replace("@(Model.Overriding)", final);

            // Output placeholders are filled only here. Without output, neither the chosen
            // template nor any prepended SELECT contains them.
            if (hasOutput)
            {
                sql = sql
                    .Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(arg))
                    .Replace("@(Model.OutputInserted)", GetOutputInsertedNames(arg));
            }

            this.CachedMergeSql = sql;
        }

        command.CommandText = ReplaceTableNames(arg, ApplyStagingTemplate(arg, command, this.CachedMergeSql));
    }

    /// <summary>
    /// Picks the staging source. BulkActionKind.Parameter inlines the rows as parameter SELECTs;
    /// any other kind reads them from the temp table by index range. Both paths add the parameters
    /// that the matching AddParameters call fills later.
    /// </summary>
    public string ApplyStagingTemplate(BulkContext arg, DbCommand command, string sql)
    {
        sql = arg.kva == BulkActionKind.Parameter
            ? ApplyParameterValuesTemplate(arg, command, sql)
            : ApplyIndexRangeTemplate(arg, command, sql);

        return sql;
    }

    public virtual string ApplyParameterValuesTemplate(BulkContext arg, DbCommand command, string sql)
    {
        var bulkCopy = arg.kvc;

        var currentTableColumns = bulkCopy.ActionType == BulkOperationActionType.Delete
            ? (bulkCopy.Context.lhi.Count > 0 ? bulkCopy.Context.lhi : bulkCopy.Context.lhh)
            : bulkCopy.Context.lhg;

        bool isNpgsqlEnumWithLargeValue = CoreExtensions.IsNpgsqlEnumWithLargeValue(command.Connection);

        List<string> selectFromValues = new List<string>();

        for (int rowIndex = arg.kvg; rowIndex <= arg.kvf; rowIndex++)
        {
            var selectColumns = new List<string>();

            for (int index = 0; index < currentTableColumns.Count; index++)
            {
                // Get the columnMapping
                ColumnMapping2 columnMapping = currentTableColumns[index];

                // Prepare parameter name
                var parameterName = GetValueParameterName(arg, rowIndex, index);

                string prefix = "", suffix = "";
                // A json or jsonb column gets its parameter wrapped in a CAST to that type; other
                // types are left bare.
                if (columnMapping.leu != null && columnMapping.leu.DataTypeName != null)
                {
                    if (columnMapping.leu.DataTypeName.Equals("json", StringComparison.OrdinalIgnoreCase))
                    {
                        prefix = "CAST(";
                        suffix = " AS json)";
                    }
                    else if (columnMapping.leu.DataTypeName.Equals("jsonb", StringComparison.OrdinalIgnoreCase))
                    {
                        prefix = "CAST(";
                        suffix = " AS jsonb)";
                    }
                }
                selectColumns.Add(prefix + parameterName + suffix + " AS " + columnMapping.leq);

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;

                // A column whose DbType prints as "26", the value of NpgsqlDbTypeTimestampTz, is
                // bound as Timestamp unless UsePostgreSqlTimeZone is set or the connection
                // satisfies IsNpgsqlEnumWithLargeValue. Otherwise the column's DbType is used.
                // With no DbType at all, the parameter gets the column's UdtTypeName as its data
                // type name.
                if (!isNpgsqlEnumWithLargeValue && bulkCopy.UsePostgreSqlTimeZone == false && columnMapping.leu.DbType != null && columnMapping.leu.DbType.ToString() == "26")
                {
                    ParameterValueSetter(parameter, NpgsqlDbTypeTimestamp);
                }
                else if (columnMapping.leu.DbType != null)
                {
                    ParameterValueSetter(parameter, columnMapping.leu.DbType);
                }
                else
                {
                    ProviderParameterSetters.SetNpgsqlDataTypeName(parameter, columnMapping.leu.UdtTypeName);
                }

                parameter.Size = columnMapping.leu.Size;
                command.Parameters.Add(parameter);
            }

            string selectAlive = "SELECT " + string.Join(", ", selectColumns);

            selectFromValues.Add(selectAlive);
        }

        // Rows are joined with a newline and UNION ALL, so a one-row batch becomes a single
        // SELECT.
        var stagingTable = string.Join(Environment.NewLine + "UNION ALL ", selectFromValues);

        // When RequiresFirstRowPerKey holds, the whole union is wrapped so that only one row per
        // key survives.
        if (RequiresFirstRowPerKey(arg))
        {
            stagingTable = ApplyFirstRowPerKey(arg, stagingTable);
        }

        return sql.Replace("@(Model.StagingTable)", stagingTable);
    }

    /// <summary>
    /// Uses SelectIndexRangeSql as the staging source, names the temp table arg.kvn, and adds two
    /// Int32 parameters without values. SetIndexRangeParameters or SetUnboundedIndexParameters sets
    /// them later under the same names. The staging text is put in first so that the replacements
    /// after it also fill the placeholders it brings.
    /// </summary>
    public string ApplyIndexRangeTemplate(BulkContext arg, DbCommand command, string statementText)
    {
        var indexStart = GetIndexParameterName(arg, "IndexStart");
        var indexEnd = GetIndexParameterName(arg, "IndexEnd");

        string commonTable = SelectIndexRangeSql;

        if (RequiresFirstRowPerKey(arg))
        {
            commonTable = ApplyFirstRowPerKey(arg, commonTable);
        }

        string sql = statementText.Replace("@(Model.StagingTable)", commonTable)
                                    .Replace("@(Model.TemporaryTableName)", arg.kvn)
                                    .Replace("@(Model.IndexStart)", indexStart)
                                    .Replace("@(Model.IndexEnd)", indexEnd);

        DbParameter parameterIndexStart = command.CreateParameter();
        parameterIndexStart.ParameterName = indexStart;
        parameterIndexStart.DbType = DbType.Int32;
        command.Parameters.Add(parameterIndexStart);

        DbParameter parameterIndexEnd = command.CreateParameter();
        parameterIndexEnd.ParameterName = indexEnd;
        parameterIndexEnd.DbType = DbType.Int32;
        command.Parameters.Add(parameterIndexEnd);

        return sql;
    }

    /// <summary>
    /// Builds the delete side of Synchronize and appends it to CommandText instead of replacing it,
    /// so any statement already in the command stays. Nothing is cached. On each call it chooses a
    /// template from soft-delete, subset and output, fills the destination name, key join, optional
    /// filter and subset join, then the staging rows, then the output columns.
    /// </summary>
    public void BuildSynchronizeCommand(BulkContext arg, DbCommand command)
    {
        GarbeNia.BulkOperation bulkcopy = arg.kvc;

        bool isSoftDelete = !string.IsNullOrEmpty(arg.kvc.SynchronizeSoftDeleteFormula);
        // Only rows-affected validation turns on output here; lgo is not consulted.
        bool hasOutput = bulkcopy.RequiresRowsAffectedValidation;
        // A subset applies when lgy has columns or TextValue14 is set, the same two sources
        // GetSynchronizeSubsetJoin reads.
        bool hasSubset = bulkcopy.Context.lgy.Count > 0 || !string.IsNullOrEmpty(bulkcopy.TextValue14);

        if (isSoftDelete && hasOutput)
        {
            throw new Exception("Oops! some options such as `Audit`, `UseRowAffected` are not yet compatible with `SynchronizeSoftDeleteFormula`.");
        }

        string sql = isSoftDelete
            ? (hasSubset ? SynchronizeSoftDeleteUpdateSubsetSql : SynchronizeSoftDeleteUpdateSql)
            : hasSubset
                ? (hasOutput ? SynchronizeDeleteWithSubsetOutputSql : SynchronizeDeleteWithSubsetSql)
                : (hasOutput ? SynchronizeDeleteOutputSql : SynchronizeDeleteSql);

        string primaryKeyJoin = GetPrimaryKeyJoin(arg);

        // SynchronizePrimaryKeyAndFormulaDelete extends only this method's local copy;
        // CachedSynchronizePrimaryKeyJoin stays without it.
        if (bulkcopy.ActionType == BulkOperationActionType.Synchronize && !string.IsNullOrEmpty(arg.kvc.SynchronizePrimaryKeyAndFormulaDelete))
        {
            primaryKeyJoin = primaryKeyJoin + " AND ( " + arg.kvc.SynchronizePrimaryKeyAndFormulaDelete + " )";
        }

        if (isSoftDelete)
        {
            sql = sql.Replace("@(Model.Formula)", arg.kvc.SynchronizeSoftDeleteFormula);
        }

        sql = sql
            .Replace("@(Model.DestinationTableName)", bulkcopy.Context.msk)
            .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
            .Replace("@(Model.DestinationTableFilterFormula)",
                string.IsNullOrEmpty(bulkcopy.SynchronizeDeleteDestinationTableFilterFormula)
                    ? ""
                    : " AND ( " + bulkcopy.SynchronizeDeleteDestinationTableFilterFormula + " )");

        if (hasSubset)
        {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", GetSynchronizeSubsetJoin(arg));
        }

        // In the subset templates @(Model.StagingTable) appears twice. Replace fills both
        // occurrences, and in parameter mode both copies refer to the same parameters, which are
        // created once.
        sql = ApplyStagingTemplate(arg, command, sql);

        if (hasOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(arg));
        }

        command.CommandText += sql;
    }

    /// <summary>
    /// Appends the temp table creation. The normal form copies the destination's column types
    /// through CREATE TEMP TABLE … AS SELECT … LIMIT 0 and adds no rows. When the connection
    /// reports IsSqlAzure, the clustered-key form is used instead.
    /// </summary>
    public void AppendCreateTempTable(BulkContext arg, DbCommand command)
    {
        string sql = arg.kvc.Context.lhw.IsSqlAzure ? CreateClusteredTableSql : CreateTempTableSql;

        // replace
        sql = sql
            .Replace("@(Model.TemporaryTableName)", arg.kvn)
            .Replace("@(Model.TemporaryTableNamePK)", arg.kvn.Replace(".", ""))
            .Replace("@(Model.TemporaryTableColumnCreate)", GetOutputColumns(arg))
            .Replace("@(Model.DestinationTableName)", arg.kvc.Context.msk);

        // Add sql
        command.CommandText += sql;
    }

    /// <summary>
    /// Appends a DROP TABLE for arg.kvn to the existing command text.
    /// </summary>
    public void AppendDropTable(BulkContext arg, DbCommand command)
    {
        var sql = DropTempTableSql.Replace("@(Model.TemporaryTableName)", arg.kvn);

        // Add sql
        command.CommandText += sql;
    }

    /// <summary>
    /// Builds the batch UPDATE … FROM staging, joined on the key plus the match formula. With
    /// output it returns the action, ZZZ_Index and the output columns. Rows-affected validation
    /// also prepends a SELECT of the matched rows, which runs before the update. The text is cached
    /// without staging rows or table names.
    /// </summary>
    public void BuildUpdateCommand(BulkContext arg, DbCommand command)
    {
        if (string.IsNullOrEmpty(this.CachedUpdateSql))
        {
            GarbeNia.BulkOperation bulkcopy = arg.kvc;

            bool hasOutput = bulkcopy.RequiresRowsAffectedValidation || bulkcopy.Context.lgo.Count > 0;

            string sql = hasOutput ? MergeUpdateOutputSql : MergeUpdateSql;

            if (bulkcopy.RequiresRowsAffectedValidation)
            {
                sql = MergeUpdateOutputSelectSql + Environment.NewLine + sql;
            }

            // Replace tableName
            sql = sql
                .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(arg))
                .Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetNames(arg))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetMergeMatchFormula(arg));

            if (hasOutput)
            {
                sql = sql
                    .Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(arg))
                    .Replace("@(Model.OutputInserted)", GetOutputInsertedNames(arg));
            }

            this.CachedUpdateSql = sql;
        }

        command.CommandText = ReplaceTableNames(arg, ApplyStagingTemplate(arg, command, this.CachedUpdateSql));
    }

    /// <summary>
    /// The insert, update, delete and copy parameter methods all delegate to AddParameters.
    /// </summary>
    public void AddInsertParameters(BulkContext arg, DbCommand command)
    {
        AddParameters(arg, command);
    }

    public void AddUpdateParameters(BulkContext arg, DbCommand command)
    {
        AddParameters(arg, command);
    }

    public void AddDeleteParameters(BulkContext arg, DbCommand command)
    {
        AddParameters(arg, command);
    }

    /// <summary>
    /// Parameter mode assigns a value for every row and column; any other mode sets only the two
    /// index bounds.
    /// </summary>
    public void AddParameters(BulkContext arg, DbCommand command)
    {
        if (arg.kva == BulkActionKind.Parameter)
        {
            AddTableParameters(arg, command);
            return;
        }

        SetIndexRangeParameters(arg, command);
    }

    /// <summary>
    /// Assigns values to the parameters ApplyParameterValuesTemplate created, looking each one up
    /// by name. That method must already have run on this command for the same column list and,
    /// with SkipCache, the same kvg. For each row from kvg to kvf it reads every column value
    /// through kve.GetValue(lfd), normalises enum and NodaTime values, may change the parameter's
    /// NpgsqlDbType, and stores the value or DBNull.
    /// </summary>
    public void AddTableParameters(BulkContext arg, DbCommand command)
    {
        var bulkCopy = arg.kvc;

        var currentTableColumns = bulkCopy.ActionType == BulkOperationActionType.Delete
            ? (bulkCopy.Context.lhi.Count > 0 ? bulkCopy.Context.lhi : bulkCopy.Context.lhh)
            : bulkCopy.Context.lhg;

        bool isNpgsqlEnumWithValue55 = CoreExtensions.IsNpgsqlEnumWithValue55(command.Connection);
        bool isNpgsqlEnumWithLargeValue = CoreExtensions.IsNpgsqlEnumWithLargeValue(command.Connection);

        for (int rowIndex = arg.kvg; rowIndex <= arg.kvf; rowIndex++)
        {
            // Called once per row, before that row's values are read.
            arg.kve.__na6e6d93557fd8f8dac766a7b();

            for (int index = 0; index < currentTableColumns.Count; index++)
            {
                ColumnMapping2 columnMapping = currentTableColumns[index];

                string parameterName = GetValueParameterName(arg, rowIndex, index);

                object value = arg.kve.GetValue(columnMapping.lfd);

                // An enum value becomes its underlying numeric type when the connection satisfies
                // IsNpgsqlEnumWithValue55 and the column has no leu or has a DbType.
                if (value != null && isNpgsqlEnumWithValue55 && value.GetType().IsEnum
                    && (columnMapping.leu == null || columnMapping.leu.DbType != null))
                {
                    Type underlyingType = Enum.GetUnderlyingType(value.GetType());
                    value = Convert.ChangeType(value, underlyingType);
                }

                // An enum value that is still an enum at this point, in a column whose DbType
                // prints as "9", is cast to int. The cast unboxes, which succeeds only when the
                // enum's underlying type is int.
                if (value != null && columnMapping.leu.DbType != null && columnMapping.leu.DbType.ToString() == "9" && value.GetType().IsEnum)
                {
                    value = (int)value;
                }

                // A null value is typed as object, so the NodaTime check below sees System.Object
                // and is skipped.
                Type valueType = value == null ? typeof(object) : value.GetType();

                // For NodaTime values under IsNpgsqlEnumWithLargeValue, Instant, LocalDateTime and
                // LocalDate force TimestampTz, Timestamp and Date, and any other NodaTime type
                // throws. Without that connection check, the column's DbType is set again when the
                // parameter's type differs from it. The current type is read through dynamic, so
                // the parameter must expose NpgsqlDbType at run time.
                if (valueType.FullName.StartsWith("NodaTime."))
                {
                    if (isNpgsqlEnumWithLargeValue)
                    {
                        int currentDbType = (int)((dynamic)command.Parameters[parameterName]).NpgsqlDbType;

                        if (valueType.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                        {
                            if (currentDbType != NpgsqlDbTypeTimestampTz)
                            {
                                ParameterValueSetter(command.Parameters[parameterName], NpgsqlDbTypeTimestampTz);
                            }
                        }
                        else if (valueType.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                        {
                            if (currentDbType != NpgsqlDbTypeTimestamp)
                            {
                                ParameterValueSetter(command.Parameters[parameterName], NpgsqlDbTypeTimestamp);
                            }
                        }
                        else if (valueType.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                        {
                            if (currentDbType != NpgsqlDbTypeDate)
                            {
                                ParameterValueSetter(command.Parameters[parameterName], NpgsqlDbTypeDate);
                            }
                        }
                        else
                        {
                            throw new Exception("Oops! The current type `" + valueType.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                        }
                    }
                    else if (columnMapping.leu.DbType != null)
                    {
                        int columnDbType = (int)columnMapping.leu.DbType;

                        if (columnDbType != (int)((dynamic)command.Parameters[parameterName]).NpgsqlDbType)
                        {
                            ParameterValueSetter(command.Parameters[parameterName], (int)columnMapping.leu.DbType);
                        }
                    }
                }

                // A DateTimeOffset value bound as Timestamp is switched to TimestampTz. This
                // reverses the Timestamp choice ApplyParameterValuesTemplate can make for
                // TimestampTz columns.
                if (value is DateTimeOffset)
                {
                    if ((int)((dynamic)command.Parameters[parameterName]).NpgsqlDbType == NpgsqlDbTypeTimestamp)
                    {
                        ParameterValueSetter(command.Parameters[parameterName], NpgsqlDbTypeTimestampTz);
                    }
                }

                // A null value is stored as DBNull.Value.
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// Sets the inclusive index bounds for the current batch. With SkipCache the names include kvg,
    /// so they must match the kvg used when ApplyIndexRangeTemplate created the parameters.
    /// </summary>
    public void SetIndexRangeParameters(BulkContext arg, DbCommand command)
    {
        string indexStart = GetIndexParameterName(arg, "IndexStart");
        string indexEnd = GetIndexParameterName(arg, "IndexEnd");

        command.Parameters[indexEnd].Value = arg.kvf;
        command.Parameters[indexStart].Value = arg.kvg;
    }

    /// <summary>
    /// Sets the bounds to 0 and int.MaxValue, so the range SELECT covers every non-negative
    /// ZZZ_Index in the temp table.
    /// </summary>
    public void SetUnboundedIndexParameters(BulkContext arg, DbCommand command)
    {
        string indexStart = GetIndexParameterName(arg, "IndexStart");
        string indexEnd = GetIndexParameterName(arg, "IndexEnd");

        command.Parameters[indexEnd].Value = int.MaxValue;
        command.Parameters[indexStart].Value = 0;
    }

    public void AddCopyParameters(BulkContext arg, DbCommand command)
    {
        AddParameters(arg, command);
    }

    /// <summary>
    /// Comma-separated lev names from GetInsertColumns. When no column qualifies the result is
    /// empty, and it is rebuilt on every call.
    /// </summary>
    public string GetInsertColumnNames(BulkContext arg)
    {
        if (string.IsNullOrEmpty(this.CachedInsertColumnNames))
        {
            this.CachedInsertColumnNames = string.Join(", ", GetInsertColumns(arg).Select(x => x.lev));
        }

        return this.CachedInsertColumnNames;
    }

    /// <summary>
    /// For each insert column, uses leo.jnh when it is non-empty, else the staging name leq. The
    /// order matches GetInsertColumnNames position by position.
    /// </summary>
    public string GetInsertStagingNames(BulkContext arg)
    {
        if (string.IsNullOrEmpty(this.CachedInsertStagingNames))
        {
            var columns = UsesKeepIdentityColumns(arg) ? arg.kvc.Context.lgm : arg.kvc.Context.lgl;

            this.CachedInsertStagingNames = string.Join(", ", columns
                .Where(x => IsEligibleForInsert(arg, x))
                .Select(x => x.leo != null && !string.IsNullOrEmpty(x.leo.jnh) ? x.leo.jnh : x.leq));
        }

        return this.CachedInsertStagingNames;
    }

    /// <summary>
    /// Lists each lfx column as "DestinationTable.lev AS leq". With no column it returns "1", so an
    /// output list ending in this placeholder still has a valid item after its comma.
    /// </summary>
    public string GetOutputDeletedNames(BulkContext arg)
    {
        if (string.IsNullOrEmpty(this.CachedOutputDeletedNames))
        {
            this.CachedOutputDeletedNames = string.Join(", ", arg.kvc.Context.lfx.Select(x => "DestinationTable." + x.lev + " AS " + x.leq));

            if (string.IsNullOrEmpty(this.CachedOutputDeletedNames))
            {
                this.CachedOutputDeletedNames = "1";
            }
        }

        return this.CachedOutputDeletedNames;
    }

    /// <summary>
    /// Same rule as GetOutputDeletedNames, applied to lfy.
    /// </summary>
    public string GetOutputInsertedNames(BulkContext arg)
    {
        if (string.IsNullOrEmpty(this.CachedOutputInsertedNames))
        {
            this.CachedOutputInsertedNames = string.Join(", ", arg.kvc.Context.lfy.Select(x => "DestinationTable." + x.lev + " AS " + x.leq));

            if (string.IsNullOrEmpty(this.CachedOutputInsertedNames))
            {
                this.CachedOutputInsertedNames = "1";
            }
        }

        return this.CachedOutputInsertedNames;
    }

    /// <summary>
    /// Builds CREATE text for an output table. It holds an action VARCHAR(100) column and a
    /// nullable ZZZ_Index column, then the lfx columns when includeDeleted and the lfy columns when
    /// includeInserted, each typed by leu.ClrName. An empty list adds a single INT placeholder
    /// column, and a null list adds nothing. The flags from the first call fix the cached result.
    /// </summary>
    public string BuildTemporaryTableColumns(BulkContext arg, bool includeDeleted, bool includeInserted)
    {
        if (string.IsNullOrEmpty(this.CachedTemporaryTableColumns))
        {
            string sql = arg.kvc.Context.lhw.IsSqlAzure ? CreateClusteredTableSql : CreateTempTableSql;

            List<string> createTableColumn = new List<string>();
            createTableColumn.Add("[$action] VARCHAR(100) NULL");
            createTableColumn.Add("ZZZ_Index INT NULL");

            if (includeDeleted && arg.kvc.Context.lfx != null)
            {
                if (arg.kvc.Context.lfx.Count > 0)
                {
                    createTableColumn.AddRange(arg.kvc.Context.lfx.Select(x => x.leq + " " + x.leu.ClrName));
                }
                else
                {
                    createTableColumn.Add("ZZZ_Deleted INT NULL");
                }
            }

            if (includeInserted && arg.kvc.Context.lfy != null)
            {
                if (arg.kvc.Context.lfy.Count > 0)
                {
                    createTableColumn.AddRange(arg.kvc.Context.lfy.Select(x => x.leq + " " + x.leu.ClrName));
                }
                else
                {
                    createTableColumn.Add("ZZZ_Inserted INT NULL");
                }
            }

            sql = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", createTableColumn));

            this.CachedTemporaryTableColumns = sql;
        }

        return this.CachedTemporaryTableColumns;
    }

    /// <summary>
    /// Both getters return raw templates with their table-name placeholders still unfilled; the
    /// caller has to replace them.
    /// </summary>
    public string GetDropTableSql(BulkContext arg)
    {
        if (string.IsNullOrEmpty(this.CachedDropTableSql))
        {
            this.CachedDropTableSql = DropTempTableSql;
        }

        return this.CachedDropTableSql;
    }

    public string GetOutputTableSql(BulkContext arg)
    {
        if (string.IsNullOrEmpty(this.CachedOutputTableSql))
        {
            this.CachedOutputTableSql = SelectOutputTableSql;
        }

        return this.CachedOutputTableSql;
    }

    /// <summary>
    /// Builds the key condition between DestinationTable and StagingTable, with a separate cache
    /// per action type. With more than one lgx column and the null check on, each column goes
    /// through GetColumnJoinCondition. Otherwise each column uses the formula join with that
    /// action's leo formula, or plain equality for Insert. The action's PrimaryKeyAndFormula option
    /// is then appended as " AND ( … )", except for Synchronize. Any other action type throws.
    /// </summary>
    public string GetPrimaryKeyJoin(BulkContext arg)
    {
        var bulkCopy = arg.kvc;

        if (bulkCopy.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(this.CachedInsertPrimaryKeyJoin))
            {
                // For Insert with ON CONFLICT DO NOTHING, the result is not a join but a comma
                // list of lev names for the conflict target. Every lgx column must therefore map
                // to a database column of the same name, and no extra formula is allowed. Example:
                // keys Id and Code give "Id, Code".
                if (bulkCopy.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    if (!string.IsNullOrEmpty(bulkCopy.InsertPrimaryKeyAndFormula))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used with the `InsertPrimaryKeyAndFormula` option.");
                    }

                    if (bulkCopy.Context.lgx.Any(x => x.lev.Equals(x.leq, StringComparison.OrdinalIgnoreCase) == false))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used with primary key columns that doesn't exists in the database.");
                    }

                    this.CachedInsertPrimaryKeyJoin = string.Join(", ", bulkCopy.Context.lgx.Select(x => x.lev));
                }
                else if (!bulkCopy.DisablePrimaryKeyNullCheck && bulkCopy.Context.lgx.Count > 1)
                {
                    this.CachedInsertPrimaryKeyJoin = string.Join(" AND ", bulkCopy.Context.lgx.Select(x => GetColumnJoinCondition(arg, x)));
                }
                else
                {
                    this.CachedInsertPrimaryKeyJoin = string.Join(" AND ", bulkCopy.Context.lgx.Select(x => "DestinationTable." + x.lev + " = StagingTable." + x.leq));
                }

                if (!string.IsNullOrEmpty(bulkCopy.InsertPrimaryKeyAndFormula))
                {
                    this.CachedInsertPrimaryKeyJoin = this.CachedInsertPrimaryKeyJoin + " AND ( " + bulkCopy.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return this.CachedInsertPrimaryKeyJoin;
        }

        if (bulkCopy.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(this.CachedUpdatePrimaryKeyJoin))
            {
                // Example: a single key Id mapped Id to Id with no formula gives
                // "DestinationTable.Id = StagingTable.Id". Two updatable keys with the null check
                // on give two null-safe groups joined by AND.
                if (!bulkCopy.DisablePrimaryKeyNullCheck && bulkCopy.Context.lgx.Count > 1)
                {
                    this.CachedUpdatePrimaryKeyJoin = string.Join(" AND ", bulkCopy.Context.lgx.Select(x => GetColumnJoinCondition(arg, x)));
                }
                else
                {
                    this.CachedUpdatePrimaryKeyJoin = string.Join(" AND ", bulkCopy.Context.lgx.Select(x => GetFormulaJoinCondition(x, x.leo != null ? x.leo.jnl : null)));
                }

                if (!string.IsNullOrEmpty(bulkCopy.UpdatePrimaryKeyAndFormula))
                {
                    this.CachedUpdatePrimaryKeyJoin = this.CachedUpdatePrimaryKeyJoin + " AND ( " + bulkCopy.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return this.CachedUpdatePrimaryKeyJoin;
        }

        if (bulkCopy.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(this.CachedDeletePrimaryKeyJoin))
            {
                if (!bulkCopy.DisablePrimaryKeyNullCheck && bulkCopy.Context.lgx.Count > 1)
                {
                    this.CachedDeletePrimaryKeyJoin = string.Join(" AND ", bulkCopy.Context.lgx.Select(x => GetColumnJoinCondition(arg, x)));
                }
                else
                {
                    this.CachedDeletePrimaryKeyJoin = string.Join(" AND ", bulkCopy.Context.lgx.Select(x => GetFormulaJoinCondition(x, x.leo != null ? x.leo.jni : null)));
                }

                if (!string.IsNullOrEmpty(bulkCopy.DeletePrimaryKeyAndFormula))
                {
                    this.CachedDeletePrimaryKeyJoin = this.CachedDeletePrimaryKeyJoin + " AND ( " + bulkCopy.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return this.CachedDeletePrimaryKeyJoin;
        }

        if (bulkCopy.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(this.CachedMergePrimaryKeyJoin))
            {
                if (!bulkCopy.DisablePrimaryKeyNullCheck && bulkCopy.Context.lgx.Count > 1)
                {
                    this.CachedMergePrimaryKeyJoin = string.Join(" AND ", bulkCopy.Context.lgx.Select(x => GetColumnJoinCondition(arg, x)));
                }
                else
                {
                    this.CachedMergePrimaryKeyJoin = string.Join(" AND ", bulkCopy.Context.lgx.Select(x => GetFormulaJoinCondition(x, x.leo != null ? x.leo.jnj : null)));
                }

                if (!string.IsNullOrEmpty(bulkCopy.MergePrimaryKeyAndFormula))
                {
                    this.CachedMergePrimaryKeyJoin = this.CachedMergePrimaryKeyJoin + " AND ( " + bulkCopy.MergePrimaryKeyAndFormula + " )";
                }
            }

            return this.CachedMergePrimaryKeyJoin;
        }

        if (bulkCopy.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(this.CachedSynchronizePrimaryKeyJoin))
            {
                // Synchronize appends no formula here; BuildSynchronizeCommand adds its delete
                // formula to a local copy.
                if (!bulkCopy.DisablePrimaryKeyNullCheck && bulkCopy.Context.lgx.Count > 1)
                {
                    this.CachedSynchronizePrimaryKeyJoin = string.Join(" AND ", bulkCopy.Context.lgx.Select(x => GetColumnJoinCondition(arg, x)));
                }
                else
                {
                    this.CachedSynchronizePrimaryKeyJoin = string.Join(" AND ", bulkCopy.Context.lgx.Select(x => GetFormulaJoinCondition(x, x.leo != null ? x.leo.jnk : null)));
                }
            }

            return this.CachedSynchronizePrimaryKeyJoin;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Returns the ON CONFLICT column list for Merge or Synchronize, computed only when one of the
    /// ON CONFLICT options is set. Without those options it returns the cached value, which is null
    /// until it has been set. Each lgx column must have lev equal to leq ignoring case, and the
    /// action's merge formula option must be empty. Any other action type throws.
    /// </summary>
    public string GetPrimaryKeyConflictColumns(BulkContext arg)
    {
        if (arg.kvc.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(this.CachedMergeConflictKeys)
                && (arg.kvc.UsePostgreSqlInsertOnConflictDoNothing || arg.kvc.UsePostgreOnMergeSqlInsertOnConflictDoUpdate))
            {
                if (string.IsNullOrEmpty(arg.kvc.MergePrimaryKeyAndFormula) == false)
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with the `MergePrimaryKeyAndFormula` option.");
                }

                if (arg.kvc.Context.lgx.Any(x => x.lev.Equals(x.leq, StringComparison.OrdinalIgnoreCase) == false))
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with primary key columns that doesn't exists in the database.");
                }

                this.CachedMergeConflictKeys = string.Join(", ", arg.kvc.Context.lgx.Select(x => x.lev));
            }

            return this.CachedMergeConflictKeys;
        }
        else if (arg.kvc.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(this.CachedSynchronizeConflictKeys)
                && (arg.kvc.UsePostgreSqlInsertOnConflictDoNothing || arg.kvc.UsePostgreOnMergeSqlInsertOnConflictDoUpdate))
            {
                if (string.IsNullOrEmpty(arg.kvc.SynchronizePrimaryKeyAndFormulaMerge) == false)
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with the `SynchronizePrimaryKeyAndFormulaMerge` option.");
                }

                if (arg.kvc.Context.lgx.Any(x => x.lev.Equals(x.leq, StringComparison.OrdinalIgnoreCase) == false))
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with primary key columns that doesn't exists in the database.");
                }

                this.CachedSynchronizeConflictKeys = string.Join(", ", arg.kvc.Context.lgx.Select(x => x.lev));
            }

            return this.CachedSynchronizeConflictKeys;
        }
        else
        {
            throw new Exception("Unsupported Action!!!");
        }
    }

    /// <summary>
    /// Key condition for one column on the null-checked multi-key path. The action's formula from
    /// leo, when present, replaces the staging side. Otherwise an updatable column
    /// (leu.IsUpdatable) gets a null-safe comparison so two NULLs match, and any other column gets
    /// plain equality. Example: updatable X mapped X to X gives "(DestinationTable.X =
    /// StagingTable.X OR (DestinationTable.X IS NULL AND StagingTable.X IS NULL))". The switch has
    /// no Insert case, so Insert always falls back to these comparisons.
    /// </summary>
    public string GetColumnJoinCondition(BulkContext arg, ColumnMapping2 columnMapping)
    {
        string formula = "";

        if (columnMapping.leo != null)
        {
            switch (arg.kvc.ActionType)
            {
                case BulkOperationActionType.Delete:
                    formula = columnMapping.leo.FormulaPrimaryKeyDelete;
                    break;
                case BulkOperationActionType.Update:
                    formula = columnMapping.leo.FormulaPrimaryKeyUpdate;
                    break;
                case BulkOperationActionType.Merge:
                    formula = columnMapping.leo.FormulaPrimaryKeyMerge;
                    break;
                case BulkOperationActionType.Synchronize:
                    formula = columnMapping.leo.FormulaPrimaryKeySynchronize;
                    break;
            }
        }

        if (string.IsNullOrEmpty(formula))
        {
            if (columnMapping.leu != null && columnMapping.leu.IsUpdatable)
            {
                return "(DestinationTable." + columnMapping.lev + " = StagingTable." + columnMapping.leq + " OR (DestinationTable." + columnMapping.lev + " IS NULL AND StagingTable." + columnMapping.leq + " IS NULL))";
            }

            return "DestinationTable." + columnMapping.lev + " = StagingTable." + columnMapping.leq;
        }

        return "DestinationTable." + columnMapping.lev + " = " + formula;
    }

    /// <summary>
    /// Builds the SELECT list used to create the temp table from the destination. Delete uses lhi
    /// when it has entries, else lhh; other actions use lhg, and each item comes from
    /// GetStagingSelectColumn. Delete and non-Delete lists are cached separately.
    /// </summary>
    public string GetOutputColumns(BulkContext arg)
    {
        if (arg.kvc.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(this.CachedDeleteOutputColumns))
            {
                var columns = arg.kvc.Context.lhi.Count > 0 ? arg.kvc.Context.lhi : arg.kvc.Context.lhh;

                this.CachedDeleteOutputColumns = string.Join(", ", columns.Select(x => GetStagingSelectColumn(arg, x)));
            }

            return this.CachedDeleteOutputColumns;
        }

        if (string.IsNullOrEmpty(this.CachedOutputColumns))
        {
            this.CachedOutputColumns = string.Join(", ", arg.kvc.Context.lhg.Select(x => GetStagingSelectColumn(arg, x)));
        }

        return this.CachedOutputColumns;
    }

    /// <summary>
    /// Returns a zero literal aliased as name. It is cast to BIGINT, SMALLINT or NUMERIC when the
    /// column's DbType text parses to the matching constant; any other or unparsable type gives a
    /// bare 0. Example: Numeric with Precision 10 and Scale 2 gives "CAST(0 as NUMERIC(10,2)) AS
    /// name", and Precision 0 gives plain NUMERIC.
    /// </summary>
    internal static string GetZeroCastExpression(Column column, string name)
    {
        string result = "0";
        int intValue = 0;

        if (column.DbType != null && int.TryParse(column.DbType.ToString(), out intValue))
        {
            switch (intValue)
            {
                case NpgsqlDbTypeBigint:
                    result = "CAST(0 as BIGINT)";
                    break;
                case NpgsqlDbTypeSmallint:
                    result = "CAST(0 as SMALLINT)";
                    break;
                case NpgsqlDbTypeNumeric:
                    if (column.Precision != 0)
                    {
                        result = string.Format("CAST(0 as NUMERIC({0},{1}))", column.Precision, column.Scale);
                    }
                    else
                    {
                        result = "CAST(0 as NUMERIC)";
                    }

                    break;
                default:
                    result = "0";
                    break;
            }
        }

        result = result + " AS " + name;
        return result;
    }

    /// <summary>
    /// Comma-separated SET items for each lhj column that IsEligibleForUpdate accepts, each built
    /// by GetUpdateAssignment. Exceptions from GetUpdateAssignment surface here while the list is
    /// first built.
    /// </summary>
    public string GetUpdateSetNames(BulkContext arg)
    {
        if (string.IsNullOrEmpty(this.CachedUpdateSetNames))
        {
            this.CachedUpdateSetNames = string.Join(", ", arg.kvc.Context.lhj
                .Where(x => IsEligibleForUpdate(arg, x))
                .Select(x => GetUpdateAssignment(arg, x)));
        }

        return this.CachedUpdateSetNames;
    }

    /// <summary>
    /// Fills the destination name from Context.msk and the output table names, which are arg.kvn
    /// followed by "z". Example: kvn "tmp.Stage" gives the output table "tmp.Stagez" and the PK
    /// form "tmpStagez".
    /// </summary>
    private string ReplaceTableNames(BulkContext arg, string sql)
    {
        return sql
            .Replace("@(Model.DestinationTableName)", arg.kvc.Context.msk)
            .Replace("@(Model.OutputTableName)", arg.kvn + "z")
            .Replace("@(Model.OutputTableNamePK)", arg.kvn.Replace(".", "") + "z");
    }

    private static string GetIndexParameterName(BulkContext arg, string name)
    {
        return "@" + arg.kvc.ConnectionStringName + (arg.kvc.SkipCache ? arg.kvg + "_" : "") + name + arg.kvc.CommandParameterSuffix;
    }

    private static string GetValueParameterName(BulkContext arg, int rowIndex, int columnIndex)
    {
        int rowNumber = arg.kvc.SkipCache ? rowIndex : rowIndex - arg.kvg;

        return "@" + arg.kvc.ConnectionStringName + rowNumber + "_" + columnIndex + arg.kvc.CommandParameterSuffix;
    }

    /// <summary>
    /// Deduplication by key applies when the operation has computed columns (HasComputed), at least
    /// one lgx column, and is not a plain insert. An insert is plain when InsertIfNotExists is off
    /// and TextValue10 and TextValue16 are both empty.
    /// </summary>
    private static bool RequiresFirstRowPerKey(BulkContext arg)
    {
        var bulkCopy = arg.kvc;

        bool isPlainInsert = bulkCopy.ActionType == BulkOperationActionType.Insert
                             && !bulkCopy.InsertIfNotExists
                             && string.IsNullOrEmpty(bulkCopy.TextValue10)
                             && string.IsNullOrEmpty(bulkCopy.TextValue16);

        return !isPlainInsert && bulkCopy.HasComputed && bulkCopy.Context.lgx.Count > 0;
    }

    /// <summary>
    /// Wraps the staging text in SelectFirstRowPerKeySql, partitioning by the comma-joined leq
    /// names of the lgx columns.
    /// </summary>
    private static string ApplyFirstRowPerKey(BulkContext arg, string stagingTable)
    {
        return SelectFirstRowPerKeySql
            .Replace("@(Model.StagingTableTemplate)", stagingTable)
            .Replace("@(Model.PrimaryKeysName)", string.Join(",", arg.kvc.Context.lgx.Select(x => x.leq)));
    }

    /// <summary>
    /// Column source switch shared by both insert-column methods. It is true for Merge with
    /// IsCached, Synchronize with IsCompiled, or Insert with IsTraced.
    /// </summary>
    private static bool UsesKeepIdentityColumns(BulkContext arg)
    {
        var bulkCopy = arg.kvc;

        return (bulkCopy.ActionType == BulkOperationActionType.Merge && bulkCopy.IsCached)
               || (bulkCopy.ActionType == BulkOperationActionType.Synchronize && bulkCopy.IsCompiled)
               || (bulkCopy.ActionType == BulkOperationActionType.Insert && bulkCopy.IsTraced);
    }

    /// <summary>
    /// Insert drops a column on lff or IgnoreOnInsert, Merge on lfh or IgnoreOnMergeInsert,
    /// Synchronize on lfj or IgnoreOnSynchronizeInsert. Every other action type accepts all
    /// columns.
    /// </summary>
    private static bool IsEligibleForInsert(BulkContext arg, ColumnMapping2 column)
    {
        var actionType = arg.kvc.ActionType;

        if (actionType == BulkOperationActionType.Insert)
        {
            if (column.lff || (column.leo != null && column.leo.IgnoreOnInsert))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Merge)
        {
            if (column.lfh || (column.leo != null && column.leo.IgnoreOnMergeInsert))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Synchronize)
        {
            if (column.lfj)
            {
                return false;
            }

            return column.leo == null || !column.leo.IgnoreOnSynchronizeInsert;
        }

        return true;
    }

    /// <summary>
    /// Update drops a column on lfg or IgnoreOnUpdate, Merge on lfi or IgnoreOnMergeUpdate,
    /// Synchronize on lfk or IgnoreOnSynchronizeUpdate. Every other action type accepts all
    /// columns.
    /// </summary>
    private static bool IsEligibleForUpdate(BulkContext arg, ColumnMapping2 column)
    {
        var actionType = arg.kvc.ActionType;

        if (actionType == BulkOperationActionType.Update)
        {
            if (column.lfg || (column.leo != null && column.leo.IgnoreOnUpdate))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Merge)
        {
            if (column.lfi || (column.leo != null && column.leo.IgnoreOnMergeUpdate))
            {
                return false;
            }
        }

        if (actionType == BulkOperationActionType.Synchronize)
        {
            if (column.lfk)
            {
                return false;
            }

            return column.leo == null || !column.leo.IgnoreOnSynchronizeUpdate;
        }

        return true;
    }

    /// <summary>
    /// Builds one SET item, and the first matching rule wins. A leo.jnn expression comes first.
    /// Next is COALESCE(staging, destination), which keeps the destination value where the staging
    /// value is NULL. Then COALESCE(destination, staging), which writes the staging value only
    /// where the destination is NULL. Then EXCLUDED for ON CONFLICT DO UPDATE, and otherwise a
    /// plain staging assignment. Every rule puts the bare lev name on the left, as a PostgreSQL SET
    /// target must not be qualified.
    /// </summary>
    private static string GetUpdateAssignment(BulkContext arg, ColumnMapping2 column)
    {
        var bulkCopy = arg.kvc;
        var actionType = bulkCopy.ActionType;

        if (column.leo != null && !string.IsNullOrEmpty(column.leo.jnn))
        {
            return column.lev + " = " + column.leo.jnn;
        }

        bool isUpdate = actionType == BulkOperationActionType.Update;
        bool isMerge = actionType == BulkOperationActionType.Merge;
        bool isSynchronize = actionType == BulkOperationActionType.Synchronize;
        bool isConflictUpdate = (isMerge || isSynchronize) && bulkCopy.UsePostgreOnMergeSqlInsertOnConflictDoUpdate;

        if ((column.leo != null && column.leo.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
            || (isUpdate && bulkCopy.OnUpdateUseCoalesce)
            || (isMerge && bulkCopy.OnMergeUpdateUseCoalesce)
            || (isSynchronize && bulkCopy.OnSynchronizeUpdateUseCoalesce)
            || (isUpdate && column.lfq)
            || (isMerge && column.lfo)
            || (isSynchronize && column.lfs))
        {
            // Both COALESCE forms name StagingTable and DestinationTable, and the upsert template
            // defines neither alias for its DO UPDATE clause, so this combination throws.
            if (isConflictUpdate)
            {
                throw new Exception("Oops! The 'COALESCE' column mapping option is not supported when using 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'.");
            }

            return column.lev + " = COALESCE(StagingTable." + column.leq + ", DestinationTable." + column.lev + ")";
        }

        if ((isUpdate && bulkCopy.OnUpdateUseCoalesceDestination)
            || (isMerge && bulkCopy.OnMergeUpdateUseCoalesceDestination)
            || (isSynchronize && bulkCopy.OnSynchronizeUpdateUseCoalesceDestination)
            || (isUpdate && column.lfr)
            || (isMerge && column.lfp)
            || (isSynchronize && column.lft))
        {
            if (isConflictUpdate)
            {
                throw new Exception("Oops! The 'COALESCE' column mapping option is not supported when using 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'.");
            }

            return column.lev + " = COALESCE(DestinationTable." + column.lev + ", StagingTable." + column.leq + ")";
        }

        // In INSERT ... ON CONFLICT DO UPDATE the proposed row is named EXCLUDED, and it uses the
        // destination column name (lev) as its column name.
        if (isConflictUpdate)
        {
            return column.lev + " = EXCLUDED." + column.lev;
        }

        return column.lev + " = StagingTable." + column.leq;
    }

    /// <summary>
    /// Builds one temp-table SELECT item. ZZZ_Index becomes "0 AS ZZZ_Index". An identity column
    /// becomes a typed zero through GetZeroCastExpression unless
    /// DisablePostgreSqlSpecializedCastForIdentity is set. Any other column is its quoted lew name
    /// aliased as leq.
    /// </summary>
    private static string GetStagingSelectColumn(BulkContext arg, ColumnMapping2 columnMapping)
    {
        if (columnMapping.leq != "ZZZ_Index")
        {
            if (columnMapping.leu.IsIdentity && !arg.kvc.DisablePostgreSqlSpecializedCastForIdentity)
            {
                return GetZeroCastExpression(columnMapping.leu, columnMapping.leq);
            }

            return "\"" + columnMapping.lew + "\" AS " + columnMapping.leq;
        }

        return "0 AS ZZZ_Index";
    }

    /// <summary>
    /// A non-empty formula replaces the StagingTable side. Otherwise the result is plain equality,
    /// under which NULL keys never match.
    /// </summary>
    private static string GetFormulaJoinCondition(ColumnMapping2 columnMapping, string formula)
    {
        if (!string.IsNullOrEmpty(formula))
        {
            return "DestinationTable." + columnMapping.lev + " = " + formula;
        }

        return "DestinationTable." + columnMapping.lev + " = StagingTable." + columnMapping.leq;
    }

    /// <summary>
    /// Null-safe equality: true when the values are equal or both are NULL.
    /// </summary>
    private static string NullSafeJoinCondition(ColumnMapping2 columnMapping)
    {
        return "(DestinationTable." + columnMapping.lev + " = StagingTable." + columnMapping.leq + " OR (DestinationTable." + columnMapping.lev + " IS NULL AND StagingTable." + columnMapping.leq + " IS NULL))";
    }

    /// <summary>
    /// True when exactly one side is NULL, or both are non-NULL and differ. A bare &lt;&gt; would
    /// yield NULL rather than true whenever either side is NULL.
    /// </summary>
    private static string ChangedValueCondition(ColumnMapping2 columnMapping)
    {
        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", columnMapping.lev, columnMapping.leq);
    }

    /// <summary>
    /// Null-safe equality of the same shape as NullSafeJoinCondition, with the IS NULL test first
    /// and an extra pair of outer parentheses.
    /// </summary>
    private static string EqualValueCondition(ColumnMapping2 columnMapping)
    {
        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", columnMapping.lev, columnMapping.leq);
    }
}
