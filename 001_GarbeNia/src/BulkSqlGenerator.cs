/*
 * Builds MySQL command text for bulk delete, insert, update and merge by filling `@(Model.X)`
 * placeholders in string templates with table names, key joins, column lists, match conditions and
 * lock statements. The staging rows are written inline as one parameterized SELECT per batch row,
 * joined with UNION ALL. Each Append*Command method picks a template from the operation's options
 * and fills it. It then calls ApplyStagingTable, which adds typed DbParameters that have no values
 * yet, and appends the result to command.CommandText. BindRowParameters later reads rows from
 * batch.Destination and sets those parameter values by the same generated names, so it must run
 * for the same batch after the text is built. Column lists and conditions are cached in public
 * string fields on the first non-empty result and reused by later batches on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using GarbeNia;

/// <summary>Builds the MySQL command text of the bulk operations.</summary>
internal class BulkSqlGenerator
{
    #region Sql Templates

    /// <summary>
    /// Locks the table and its DestinationTable alias separately, since MySQL requires every alias
    /// used while LOCK TABLES is active to be locked by name. This variant locks the alias for
    /// READ, and AppendInsertCommand uses it when no transaction is in play.
    /// </summary>
    internal const string LockTablesReadSql = "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;";
    /// <summary>
    /// Same lock as the READ variant but with the alias locked for WRITE. AppendMergeCommand uses
    /// it because the merge templates both update and insert through the alias.
    /// </summary>
    internal const string LockTablesWriteSql = "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;";
    /// <summary>
    /// Releases every table lock held by the session; it is paired with either LOCK TABLES
    /// template.
    /// </summary>
    internal const string UnlockTablesSql = "UNLOCK TABLES;";
    /// <summary>
    /// Used instead of LOCK TABLES when a transaction is in use, since LOCK TABLES implicitly
    /// commits an open MySQL transaction. Timeout -1 waits indefinitely. The SELECT ... INTO a
    /// session variable keeps the call from producing a result set among the output rows. The lock
    /// name placeholder is replaced with batch.TemporaryTableName.
    /// </summary>
    internal const string GetLockSql = "SELECT GET_LOCK('@(Model.DRALAVELNameLock)',-1) into @DRALAVEL_notPrint1;";
    /// <summary>
    /// Releases the named lock taken by GetLockSql. The result goes into a second session variable
    /// for the same reason, so no extra result set appears.
    /// </summary>
    internal const string ReleaseLockSql = "SELECT RELEASE_LOCK('@(Model.DRALAVELNameLock)') into @DRALAVEL_notPrint2;";

    internal const string LinqToSqlMappingXml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n"
        + "<Database Name=\"Sample_Mapping\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n"
        + "\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n"
        + "\t\t<Type Name=\"@(Model.EntityType)\">\r\n"
        + "\t\t\t@(Model.ColumnMappings)\r\n"
        + "\t\t</Type>\r\n"
        + "\t</Table>\r\n"
        + "</Database>";

    /// <summary>
    /// A multi-table DELETE that removes only DestinationTable rows joined to the staging set on
    /// the key. @(Model.WhereMatched) is either empty or starts with "WHERE 1 = 1", as built in
    /// AppendDeleteCommand.
    /// </summary>
    internal const string DeleteSql = "DELETE  DestinationTable\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
        + "@(Model.WhereMatched)\r\n"
        + ";";

    /// <summary>
    /// Reads the matched destination rows before the DELETE that follows, since they cannot be
    /// selected once removed. Each row is tagged with its staging ZZZ_Index and the literal
    /// 'DELETE'.
    /// </summary>
    internal const string DeleteOutputSql = "SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, @(Model.OutputDeleted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
        + "@(Model.WhereMatched);\r\n"
        + "\r\n"
        + DeleteSql;

    /// <summary>
    /// ORDER BY ZZZ_Index keeps staging order so auto-increment ids are assigned in row order,
    /// which the identity read-back relies on.
    /// </summary>
    internal const string InsertSql = "INSERT  INTO @(Model.DestinationTableName)\r\n"
        + "(@(Model.InsertColumnNames))\r\n"
        + "SELECT  @(Model.InsertStagingNames)\r\n"
        + "FROM    (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable@(Model.WhereNotExists)\r\n"
        + "ORDER BY ZZZ_Index;\r\n";

    /// <summary>
    /// Runs the plain insert and then reads the inserted rows back by joining on the primary key.
    /// AppendInsertCommand throws when that key join is empty, because the read-back would then
    /// match nothing.
    /// </summary>
    internal const string InsertOutputSql = "\r\n"
        + InsertSql
        + "\r\n"
        + "SELECT StagingTable.ZZZ_Index, 'INSERT' AS $action, @(Model.OutputInserted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin);\r\n";

    /// <summary>
    /// The identity range query matches rows to staging order only because insert order follows
    /// ZZZ_Index and the lock stops other inserts in between.
    /// </summary>
    internal const string InsertIdentitySql = "@(Model.BeginLock)\r\n"
        + "\r\n"
        + InsertSql
        + "\r\n"
        + "SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n"
        + "        'INSERT' AS $action,\r\n"
        + "        @(Model.OutputInserted)\r\n"
        + "FROM     @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n"
        + "        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\n"
        + "ORDER BY @(Model.IdentityColumnName);\r\n"
        + "\r\n"
        + "@(Model.ReleaseLock);\r\n";

    /// <summary>
    /// Used when no staging column is inserted. @(Model.EmptyValueList) becomes one "()" per batch
    /// row, so every row takes only column defaults.
    /// </summary>
    internal const string InsertValuesSql = "INSERT  INTO @(Model.DestinationTableName)\r\n"
        + "VALUES @(Model.EmptyValueList)\r\n"
        + ";";

    /// <summary>
    /// Reads back the identity range of the rows just inserted. LAST_INSERT_ID() is the first id
    /// the multi-row insert generated, and row_count() is how many rows it inserted. For example,
    /// first id 101 and 3 rows selects ids 101, 102 and 103. The identity value is returned as
    /// ZZZ_Index in place of a staging index.
    /// </summary>
    internal const string InsertValuesIdentitySql = "@(Model.BeginLock)\r\n"
        + "\r\n"
        + "INSERT  INTO @(Model.DestinationTableName)\r\n"
        + "VALUES @(Model.EmptyValueList);\r\n"
        + "\r\n"
        + "SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n"
        + "        'INSERT' AS $action,\r\n"
        + "        @(Model.OutputInserted)\r\n"
        + "FROM     @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n"
        + "        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\n"
        + "ORDER BY @(Model.IdentityColumnName);\r\n"
        + "\r\n"
        + "@(Model.ReleaseLock);\r\n";

    /// <summary>
    /// A MySQL multi-table UPDATE. The matched condition text starts with " AND ", so it extends
    /// the ON clause instead of forming a WHERE.
    /// </summary>
    internal const string UpdateSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n"
        + "SET     @(Model.UpdateSetStagingNames)\r\n"
        + ";";

    /// <summary>
    /// After the update, selects the same joined rows again, now holding their new values, tagged
    /// 'UPDATE' with the OutputInserted columns.
    /// </summary>
    internal const string UpdateOutputSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n"
        + "SET     @(Model.UpdateSetStagingNames);\r\n"
        + "\r\n"
        + "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n"
        + ";";

    /// <summary>
    /// Three statements: a snapshot of the matched rows before the change (OutputDeleted), the
    /// update itself, and a snapshot after (OutputInserted). The last SELECT joins with the second
    /// match condition, which leaves out the MergeMatchedAndColumns checks used by the first two.
    /// </summary>
    internal const string UpdateDeleteOutputSql = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n"
        + "\r\n"
        + "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n"
        + "SET     @(Model.UpdateSetStagingNames);\r\n"
        + "\r\n"
        + "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column);\r\n";

    /// <summary>
    /// The insert half of a merge: inserts only staging rows whose key has no match in the
    /// destination.
    /// </summary>
    internal const string InsertNotExistsSql = "INSERT  INTO @(Model.DestinationTableName)\r\n"
        + "(@(Model.InsertColumnNames))\r\n"
        + "SELECT  @(Model.InsertStagingNames)\r\n"
        + "FROM    (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE \r\n"
        + "    @(Model.PrimaryKeyStagingJoin)\r\n"
        + ");";

    /// <summary>
    /// Same as InsertNotExistsSql plus ORDER BY ZZZ_Index. The lock templates use it so
    /// auto-increment ids follow staging order for the identity-range read-back.
    /// </summary>
    internal const string InsertNotExistsOrderedSql = "INSERT  INTO @(Model.DestinationTableName)\r\n"
        + "(@(Model.InsertColumnNames))\r\n"
        + "SELECT  @(Model.InsertStagingNames)\r\n"
        + "FROM    (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE \r\n"
        + "    @(Model.PrimaryKeyStagingJoin)\r\n"
        + ")\r\n"
        + "ORDER BY ZZZ_Index;";

    /// <summary>
    /// The update half of a merge. AppendMergeCommand substitutes it for @(Model.Update) before the
    /// shared placeholders are filled.
    /// </summary>
    internal const string UpdateOnlySql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn) \r\n"
        + "SET     @(Model.UpdateSetStagingNames);";

    /// <summary>
    /// The update runs before the insert, so the update join only meets rows that already existed
    /// and not the ones the insert adds.
    /// </summary>
    internal const string UpdateInsertSql = "@(Model.Update)\r\n"
        + "\r\n"
        + "@(Model.Insert)";

    /// <summary>
    /// Snapshots matched rows as 'UPDATE', then runs the update and insert. Finally it selects
    /// every joined row tagged 'TOCHECK', because at that point updated rows and newly inserted
    /// rows both satisfy the join.
    /// </summary>
    internal const string MergeUpdateInsertOutputSql = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n"
        + "\r\n"
        + "@(Model.Update)\r\n"
        + "\r\n"
        + "@(Model.Insert)\r\n"
        + "\r\n"
        + "SELECT StagingTable.ZZZ_Index, 'TOCHECK' AS $action, @(Model.OutputInserted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column) \r\n"
        + "ORDER BY ZZZ_Index;\r\n";

    /// <summary>
    /// AppendMergeCommand uses this only when nothing is inserted, so @(Model.Insert) is empty.
    /// What remains is a before snapshot, the update, and an after snapshot ordered by ZZZ_Index.
    /// </summary>
    internal const string MergeUpdateInsertIdentitySql = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n"
        + "\r\n"
        + "@(Model.Update)\r\n"
        + "\r\n"
        + "@(Model.Insert)\r\n"
        + "\r\n"
        + "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column)\r\n"
        + "ORDER BY ZZZ_Index;\r\n";

    /// <summary>
    /// Output for rows that already existed is taken with the key join before and after the update.
    /// Only the insert runs inside the lock, through the ordered insert, so the identity range that
    /// follows maps the new ids in staging order.
    /// </summary>
    internal const string MergeUpdateInsertLockSql = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n"
        + "\r\n"
        + "@(Model.Update)\r\n"
        + "\r\n"
        + "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column);\r\n"
        + "\r\n"
        + "@(Model.BeginLock)\r\n"
        + "\r\n"
        + "@(Model.InsertOrderBy)\r\n"
        + "\r\n"
        + "SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n"
        + "        'INSERT' AS $action,\r\n"
        + "        @(Model.OutputInserted)\r\n"
        + "FROM     @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n"
        + "        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\n"
        + "ORDER BY ZZZ_Index;\r\n"
        + "\r\n"
        + "@(Model.ReleaseLock);\r\n";

    /// <summary>
    /// Update, then insert, then one SELECT of all joined rows tagged 'UPDATE' with their final
    /// values in staging order.
    /// </summary>
    internal const string MergeUpdateInsertOrderedSql = "\r\n"
        + "@(Model.Update)\r\n"
        + "\r\n"
        + "@(Model.Insert)\r\n"
        + "\r\n"
        + "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n"
        + "ORDER BY ZZZ_Index;\r\n";

    /// <summary>
    /// Like MergeUpdateInsertLockSql without the before-update snapshot. It gives the updated rows'
    /// new values, then the locked ordered insert and its identity-range read-back.
    /// </summary>
    internal const string MergeUpdateInsertLockOrderedSql = "\r\n"
        + "@(Model.Update)\r\n"
        + "\r\n"
        + "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\n"
        + "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "INNER JOIN (\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n"
        + "\r\n"
        + "@(Model.BeginLock)\r\n"
        + "\r\n"
        + "@(Model.InsertOrderBy)\r\n"
        + "\r\n"
        + "SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n"
        + "        'INSERT' AS $action,\r\n"
        + "        @(Model.OutputInserted)\r\n"
        + "FROM     @(Model.DestinationTableName) AS DestinationTable\r\n"
        + "WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n"
        + "        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\n"
        + "ORDER BY ZZZ_Index;\r\n"
        + "\r\n"
        + "@(Model.ReleaseLock)\r\n";

    internal const string MergeInsertSql = "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\n"
        + "USING\r\n"
        + "(\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
        + "WHEN NOT MATCHED THEN\r\n"
        + "    INSERT ( @(Model.InsertColumnNames) )\r\n"
        + "    VALUES ( @(Model.InsertStagingNames) )\r\n"
        + ";";

    internal const string MergeInsertOutputSql = "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\n"
        + "USING\r\n"
        + "(\r\n"
        + "@(Model.StagingTable)\r\n"
        + ") AS StagingTable\r\n"
        + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
        + "WHEN NOT MATCHED THEN\r\n"
        + "    INSERT ( @(Model.InsertColumnNames) )\r\n"
        + "    VALUES ( @(Model.InsertStagingNames) )\r\n"
        + "OUTPUT\r\n"
        + "    $action,\r\n"
        + "    StagingTable.ZZZ_Index,\r\n"
        + "    @(Model.OutputDeleted),\r\n"
        + "    @(Model.OutputInserted)\r\n"
        + ";";

    #endregion

    /// <summary>
    /// Sets a new parameter's database type from the column's DbType. The constructor assigns
    /// ParameterBinding.SetDbType, and the field is public, so it can be replaced.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter;
    /// <summary>
    /// This and the string fields below cache generated SQL fragments. Each is built on the first
    /// call that finds it null or empty and is then reused for every later batch on this instance,
    /// whatever that batch's operation. A fragment that comes out empty is rebuilt on every call.
    /// </summary>
    public string InsertColumnNames;
    public string InsertStagingNames;
    public string OutputDeletedColumns;
    public string OutputInsertedColumns;
    public string DeleteJoinCondition;
    public string MergeJoinCondition;
    public string UpdateJoinCondition;
    public string InsertJoinCondition;
    public string SynchronizeJoinCondition;
    public string SynchronizeSoftDeleteFormula;
    public string MatchedAnd2ColumnCondition;
    public string MatchedAndColumnCondition;

    public BulkSqlGenerator()
    {
        ParameterValueSetter = ParameterBinding.SetDbType;
    }

    #region Method Abstract

    /// <summary>
    /// Writes batch.ForceOutput only when condition is true; otherwise the batch keeps whatever
    /// value it had. The insert and merge lock paths pass whether output rows are wanted as
    /// condition and whether a transaction is in use as value.
    /// </summary>
    internal void SetNullableFlag(BulkBatch batch, bool condition, bool value)
    {
        if (condition)
        {
            batch.ForceOutput = value;
        }
    }

    /// <summary>
    /// true returns the condition that starts with the MergeMatchedAndColumns column checks; false returns the variant
    /// without them. Both are cached on first use.
    /// </summary>
    public string BuildMatchedCondition(BulkBatch batch, bool useFirstCondition)
    {
        if (useFirstCondition)
        {
            AppendMatchedAndColumnConditions(batch);
            return MatchedAndColumnCondition;
        }

        AppendMatchedAnd2ColumnConditions(batch);
        return MatchedAnd2ColumnCondition;
    }

    /// <summary>
    /// Builds the full match condition once and caches it in MatchedAndColumnCondition. It starts
    /// with the MergeMatchedAndColumns checks, whatever the action type, and then adds the action's
    /// OR list, AND list and free formula, each as its own ANDed group. For example, two
    /// MergeMatchedAndColumns entries on an update with two OR columns give " AND ( c1 AND c2 )
    /// AND (o1 OR o2)".
    /// </summary>
    public void AppendMatchedAndColumnConditions(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(MatchedAndColumnCondition))
        {
            BulkOperation operation = batch.Operation;

            // Empty when MergeMatchedAndColumns has no entries; the wrapper is then skipped so no stray " AND (  ) "
            // appears.
            MatchedAndColumnCondition = string.Join(" AND ", operation.Context.MergeMatchedAndColumns.Select(t => ColumnNameFormatter.FormatAndCondition(t)));
            if (!string.IsNullOrEmpty(MatchedAndColumnCondition))
            {
                MatchedAndColumnCondition = " AND ( " + MatchedAndColumnCondition + " ) ";
            }

            // Only Update, Merge and Delete add extra groups. Insert and Synchronize end with just
            // the MergeMatchedAndColumns part, which may be empty.
            if (operation.ActionType == BulkOperationActionType.Update)
            {
                if (operation.Context.UpdateMatchedOrColumnsByExpression.Count > 0)
                {
                    MatchedAndColumnCondition = MatchedAndColumnCondition + " AND (" + string.Join(" OR ", operation.Context.UpdateMatchedOrColumnsByExpression.Select(t => ColumnNameFormatter.FormatOrCondition(t))) + ")";
                }
                if (operation.Context.UpdateMatchedAndColumnsByExpression.Count > 0)
                {
                    MatchedAndColumnCondition = MatchedAndColumnCondition + " AND (" + string.Join(" AND ", operation.Context.UpdateMatchedAndColumnsByExpression.Select(t => ColumnNameFormatter.FormatAndCondition(t))) + ")";
                }
                if (!string.IsNullOrEmpty(operation.UpdateMatchedAndFormula))
                {
                    MatchedAndColumnCondition = MatchedAndColumnCondition + " AND ( " + operation.UpdateMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Merge)
            {
                if (operation.Context.MergeMatchedOrColumnsByExpression.Count > 0)
                {
                    MatchedAndColumnCondition = MatchedAndColumnCondition + " AND (" + string.Join(" OR ", operation.Context.MergeMatchedOrColumnsByExpression.Select(t => ColumnNameFormatter.FormatOrCondition(t))) + ")";
                }
                if (operation.Context.MergeMatchedAndColumnsByExpression.Count > 0)
                {
                    MatchedAndColumnCondition = MatchedAndColumnCondition + " AND (" + string.Join(" AND ", operation.Context.MergeMatchedAndColumnsByExpression.Select(t => ColumnNameFormatter.FormatAndCondition(t))) + ")";
                }
                if (!string.IsNullOrEmpty(operation.MergeMatchedAndFormula))
                {
                    MatchedAndColumnCondition = MatchedAndColumnCondition + " AND ( " + operation.MergeMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Delete)
            {
                if (operation.Context.DeleteMatchedOrColumnsByExpression.Count > 0)
                {
                    MatchedAndColumnCondition = MatchedAndColumnCondition + " AND (" + string.Join(" OR ", operation.Context.DeleteMatchedOrColumnsByExpression.Select(t => ColumnNameFormatter.FormatOrCondition(t))) + ")";
                }
                if (operation.Context.DeleteMatchedAndColumnsByExpression.Count > 0)
                {
                    MatchedAndColumnCondition = MatchedAndColumnCondition + " AND (" + string.Join(" AND ", operation.Context.DeleteMatchedAndColumnsByExpression.Select(t => ColumnNameFormatter.FormatAndCondition(t))) + ")";
                }
                if (!string.IsNullOrEmpty(operation.DeleteMatchedAndFormula))
                {
                    MatchedAndColumnCondition = MatchedAndColumnCondition + " AND ( " + operation.DeleteMatchedAndFormula + " ) ";
                }
            }
        }
    }

    /// <summary>
    /// Same as above minus the MergeMatchedAndColumns prefix; left empty when nothing applies, which makes the
    /// placeholder vanish.
    /// </summary>
    public void AppendMatchedAnd2ColumnConditions(BulkBatch batch)
    {
        // Because the condition is checked empty before building, each append starts from null or
        // "", and C# concatenation treats null as empty. If no group applies, the field stays
        // empty and is rebuilt on the next call at no real cost.
        if (string.IsNullOrEmpty(MatchedAnd2ColumnCondition))
        {
            BulkOperation operation = batch.Operation;

            if (operation.ActionType == BulkOperationActionType.Update)
            {
                if (operation.Context.UpdateMatchedOrColumnsByExpression.Count > 0)
                {
                    MatchedAnd2ColumnCondition = MatchedAnd2ColumnCondition + " AND (" + string.Join(" OR ", operation.Context.UpdateMatchedOrColumnsByExpression.Select(t => ColumnNameFormatter.FormatOrCondition(t))) + ")";
                }
                if (operation.Context.UpdateMatchedAndColumnsByExpression.Count > 0)
                {
                    MatchedAnd2ColumnCondition = MatchedAnd2ColumnCondition + " AND (" + string.Join(" AND ", operation.Context.UpdateMatchedAndColumnsByExpression.Select(t => ColumnNameFormatter.FormatAndCondition(t))) + ")";
                }
                if (!string.IsNullOrEmpty(operation.UpdateMatchedAndFormula))
                {
                    MatchedAnd2ColumnCondition = MatchedAnd2ColumnCondition + " AND ( " + operation.UpdateMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Merge)
            {
                if (operation.Context.MergeMatchedOrColumnsByExpression.Count > 0)
                {
                    MatchedAnd2ColumnCondition = MatchedAnd2ColumnCondition + " AND (" + string.Join(" OR ", operation.Context.MergeMatchedOrColumnsByExpression.Select(t => ColumnNameFormatter.FormatOrCondition(t))) + ")";
                }
                if (operation.Context.MergeMatchedAndColumnsByExpression.Count > 0)
                {
                    MatchedAnd2ColumnCondition = MatchedAnd2ColumnCondition + " AND (" + string.Join(" AND ", operation.Context.MergeMatchedAndColumnsByExpression.Select(t => ColumnNameFormatter.FormatAndCondition(t))) + ")";
                }
                if (!string.IsNullOrEmpty(operation.MergeMatchedAndFormula))
                {
                    MatchedAnd2ColumnCondition = MatchedAnd2ColumnCondition + " AND ( " + operation.MergeMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Delete)
            {
                if (operation.Context.DeleteMatchedOrColumnsByExpression.Count > 0)
                {
                    MatchedAnd2ColumnCondition = MatchedAnd2ColumnCondition + " AND (" + string.Join(" OR ", operation.Context.DeleteMatchedOrColumnsByExpression.Select(t => ColumnNameFormatter.FormatOrCondition(t))) + ")";
                }
                if (operation.Context.DeleteMatchedAndColumnsByExpression.Count > 0)
                {
                    MatchedAnd2ColumnCondition = MatchedAnd2ColumnCondition + " AND (" + string.Join(" AND ", operation.Context.DeleteMatchedAndColumnsByExpression.Select(t => ColumnNameFormatter.FormatAndCondition(t))) + ")";
                }
                if (!string.IsNullOrEmpty(operation.DeleteMatchedAndFormula))
                {
                    MatchedAnd2ColumnCondition = MatchedAnd2ColumnCondition + " AND ( " + operation.DeleteMatchedAndFormula + " ) ";
                }
            }
        }
    }

    /// <summary>
    /// HasIdentity is nullable so that null means "not yet decided". The decision is made on the
    /// first call for a batch, and later calls for the same batch keep it.
    /// </summary>
    public void SetOutputRequired(BulkBatch batch, string primaryKeyJoin)
    {
        if (!batch.HasIdentity.HasValue)
        {
            batch.HasIdentity = RequiresIdentityOutput(batch.Operation, primaryKeyJoin);
        }
    }

    /// <summary>Gets a value indicating whether the identity output should be used.</summary>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <param name="primaryKeyJoin">The primary key join condition.</param>
    public static bool RequiresIdentityOutput(BulkOperation bulkOperation, string primaryKeyJoin)
    {
        // These option sets insert from AllColumns (see BuildInsertColumnNames), so the key values
        // are already in the staging rows. Identity output is used only when the identity column
        // is the sole primary key and a key join exists. True makes AppendInsertCommand read rows
        // back by key join instead of by identity range.
        if ((bulkOperation.ActionType == BulkOperationActionType.Merge && bulkOperation.MergeKeepIdentity) ||
            (bulkOperation.ActionType == BulkOperationActionType.Synchronize && bulkOperation.SynchronizeKeepIdentity) ||
            (bulkOperation.ActionType == BulkOperationActionType.Insert && bulkOperation.InsertKeepIdentity))
        {
            if ((bulkOperation.Context.InformationSchemaTable.IdentityColumn != null) && (bulkOperation.Context.InformationSchemaTable.IdentityColumn.IsPrimaryKey) && (!String.IsNullOrEmpty(primaryKeyJoin)) && (bulkOperation.Context.PrimaryKeyColumns.Count == 1))
            {
                return true;
            }

            return false;
        }

        // For the other option sets, the default is false, which leads insert and merge to the
        // identity-range read-back under a lock when an identity column exists.
        bool shouldUseIdentityOutput = false;

        if ((bulkOperation.Context.InformationSchemaTable.IdentityColumn != null) && (bulkOperation.Context.InformationSchemaTable.IdentityColumn.IsPrimaryKey))
        {
            if (!String.IsNullOrEmpty(primaryKeyJoin))
            {
                // Otherwise identity output is used only when OutputIdentityColumn is set and the key join does not
                // already mention the identity column name, compared case-insensitively by
                // substring.
                if ((bulkOperation.OutputIdentityColumn != null) && (primaryKeyJoin.IndexOf(bulkOperation.Context.InformationSchemaTable.IdentityColumn.Name, StringComparison.OrdinalIgnoreCase) == -1))
                {
                    shouldUseIdentityOutput = true;
                }
            }
        }

        return shouldUseIdentityOutput;
    }

    /// <summary>Appends the delete statement.</summary>
    /// <param name="batch">The batch.</param>
    /// <param name="command">The command.</param>
    public void AppendDeleteCommand(BulkBatch batch, DbCommand command)
    {
        // isDeleteAllDestination only picks the template that selects matched rows before deleting
        // them; it does not widen what is deleted.
        BulkOperation operation = batch.Operation;

        bool isDeleteAllDestination = (operation.ForceOutput || (operation.Context.KeepResultTable));

        string sql = isDeleteAllDestination ? DeleteOutputSql : DeleteSql;

        string where = BuildMatchedCondition(batch, true);

        // The condition text starts with " AND ", so a WHERE needs a leading true term. For
        // example, " AND ( x ) " becomes "WHERE 1 = 1  AND ( x ) ", and an empty condition leaves
        // no WHERE at all.
        if (string.IsNullOrEmpty(where))
        {
            where = "";
        }
        else
        {
            where = "WHERE 1 = 1 " + where;
        }

        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.TableName)
                  .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(batch))
                  .Replace("@(Model.RowNumberCondition)", (operation.EnableRowNumber) ? "AND ZZZ_Row_Number = 1 " : "")
                  .Replace("@(Model.WhereMatched)", where);

        sql = ApplyStagingTable(batch, command, sql);

        if (isDeleteAllDestination)
        {
            // @(Model.OutputDeleted) appears only in DeleteOutputSql, so it is filled only on that
            // path.
            sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch));
        }

        command.CommandText += sql;
    }

    /// <summary>Appends the insert statement.</summary>
    /// <param name="batch">The batch.</param>
    /// <param name="command">The command.</param>
    public void AppendInsertCommand(BulkBatch batch, DbCommand command)
    {
        string primaryKeyJoin = "";
        BulkOperation operation = batch.Operation;
        // Output rows are wanted when the caller forces them or asks for specific output columns.
        bool hasOutputRows = operation.ForceOutput || operation.Context.OutputColumns.Count > 0;

        // The key join is computed before SetOutputRequired, because RequiresIdentityOutput needs
        // it to decide how inserted rows are read back.
        primaryKeyJoin = GetPrimaryKeyJoin(batch);
        SetOutputRequired(batch, primaryKeyJoin);
        string sql = null;

        // A transaction is assumed when one is passed explicitly, an ambient System.Transactions
        // scope exists, IncludeGraphMerge is set, or the EF context has a current transaction.
        bool useTransaction = operation.Transaction != null || System.Transactions.Transaction.Current != null || batch.Operation.IncludeGraphMerge;

        // Also treats a transaction opened on the Entity Framework context as a transaction, so
        // the named lock is used instead of LOCK TABLES.
        if (!useTransaction && operation.OriginalContext != null && operation.OriginalContext.Database.CurrentTransaction != null)
        {
            useTransaction = true;
        }

        string sqlBeginLock = "";
        string sqlEndlock = "";

        // An empty staging name list means no column is inserted, which sends the insert down the
        // empty VALUES templates below.
        string insertStagingNames = BuildInsertStagingNames(batch);

        if (insertStagingNames.Length != 0)
        {
            // Rows are read back by key join when there is no identity column, or when
            // RequiresIdentityOutput chose key output. That read-back needs a non-empty key join,
            // so an empty one throws.
            if (hasOutputRows && ((operation.Context.InformationSchemaTable.IdentityColumn == null) || (batch.HasIdentity.HasValue && batch.HasIdentity.Value)))
            {
                if (string.IsNullOrEmpty(primaryKeyJoin))
                {
                    throw new Exception(ExceptionMessage.MySql_NoOutput);
                }

                sql = InsertOutputSql;
            }
            else
            {
                // Without output, plain InsertSql is used, and its text holds no lock
                // placeholders. ApplyInsertLock still sets the lock strings and may set
                // ForceOutput, but only InsertIdentitySql places the lock around the insert and
                // range read.
                sql = hasOutputRows ? InsertIdentitySql : InsertSql;
                ApplyInsertLock();
            }
        }
        else
        {
            // Every row takes defaults. With output, the identity-range variant is chosen, which
            // reads ids back under the lock.
            sql = hasOutputRows ? InsertValuesIdentitySql : InsertValuesSql;
            ApplyInsertLock();
        }

        string insertColumnNames = BuildInsertColumnNames(batch);

        // WhereNotExists is replaced before DestinationTableName because
        // BuildInsertNotExistsCondition returns text that still holds the table name placeholder.
        // Reversing these two calls would leave that placeholder in the SQL.
        sql = sql.Replace("@(Model.BeginLock)", sqlBeginLock)
                 .Replace("@(Model.ReleaseLock)", sqlEndlock)
                 .Replace("@(Model.WhereNotExists)", BuildInsertNotExistsCondition(batch))
                 .Replace("@(Model.DestinationTableName)", operation.Context.TableName)
                 .Replace("@(Model.InsertColumnNames)", insertColumnNames)
                 .Replace("@(Model.InsertStagingNames)", insertStagingNames);

        sql = ApplyStagingTable(batch, command, sql);

        if (string.IsNullOrEmpty(insertColumnNames))
        {
            // With InsertIfNotExists, each row has to be compared against the destination by its
            // key, which an insert without columns cannot do.
            if (batch.Operation.InsertIfNotExists)
                throw new Exception("Oops! You cannot perform an insert with no columns when using the InsertIfNotExists option. At least one column must be included in the insert.");

            // RowCount and BatchNumber are the inclusive first and last row indexes of the batch.
            // For example, rows 10 to 12 give 12 - 10 + 1 = 3, and the list becomes "(), (), ()".
            int rowsCount = batch.BatchNumber - batch.RowCount + 1;

            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < rowsCount; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(", ");
                }

                stringBuilder.Append("()");
            }

            sql = sql.Replace("@(Model.EmptyValueList)", stringBuilder.ToString());
        }

        if (hasOutputRows)
        {
            // On the identity path, the read-back filters on the identity column by its escaped
            // name. On the key path, only InsertOutputSql's SELECT still holds
            // @(Model.PrimaryKeyStagingJoin), so it is filled here.
            if ((operation.Context.InformationSchemaTable.IdentityColumn != null) && ((!batch.HasIdentity.HasValue) || (!batch.HasIdentity.Value)))
            {
                sql = sql.Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch))
                         .Replace("@(Model.IdentityColumnName)", operation.Context.InformationSchemaTable.IdentityColumn.EscapedName);
            }
            else if (!string.IsNullOrEmpty(primaryKeyJoin))
            {
                sql = sql.Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch))
                         .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin);
            }
            else
            {
                throw new Exception(ExceptionMessage.MySql_NoOutput);
            }
        }

        command.CommandText += sql;

        // A local function that writes the captured sqlBeginLock and sqlEndlock. It is called
        // before the replacements at the top of the chain, so the chosen lock text is what fills
        // the placeholders. With MySqlDisableLocking both stay empty.
        void ApplyInsertLock()
        {
            if (!operation.MySqlDisableLocking)
            {
                SetNullableFlag(batch, hasOutputRows, useTransaction);
                sqlBeginLock = useTransaction ? GetLockSql : LockTablesReadSql;
                sqlEndlock = useTransaction ? ReleaseLockSql : UnlockTablesSql;

                if (useTransaction)
                {
                    // Named after the batch's temporary table, so only commands that use the same
                    // TemporaryTableName wait on each other's GET_LOCK.
                    sqlBeginLock = sqlBeginLock.Replace("@(Model.DRALAVELNameLock)", batch.TemporaryTableName);
                    sqlEndlock = sqlEndlock.Replace("@(Model.DRALAVELNameLock)", batch.TemporaryTableName);
                }
            }
        }
    }

    /// <summary>Appends the merge statement.</summary>
    /// <param name="batch">The batch.</param>
    /// <param name="command">The command.</param>
    public void AppendMergeCommand(BulkBatch batch, DbCommand command)
    {
        string sql = "";
        bool replaceIdentityOutput = false;
        bool replaceInsertedOutput = false;
        bool replaceAllOutput = false;
        bool noInsert = false;
        bool noUpdate = false;

        string primaryKeyJoin = GetPrimaryKeyJoin(batch);
        SetOutputRequired(batch, primaryKeyJoin);
        string insertStagingNames = BuildInsertStagingNames(batch);
        // No inserted columns means the merge can only update, and an empty update too throws
        // further down.
        noInsert = insertStagingNames.Length == 0;

        BulkOperation operation = batch.Operation;

        // Despite its name, hasUpdate is true when output columns were requested. It selects the
        // output-returning templates, not whether an UPDATE runs.
        bool hasUpdate = (operation.Context.OutputColumns.Count > 0);

        bool isDeleteAllDestination = (operation.ForceOutput || (batch.Operation.Context.KeepResultTable));

        bool useTransaction = operation.Transaction != null || System.Transactions.Transaction.Current != null || batch.Operation.IncludeGraphMerge;

        if (!useTransaction && operation.OriginalContext != null && operation.OriginalContext.Database.CurrentTransaction != null)
        {
            useTransaction = true;
        }

        string updateSetStagingNames = "";
        string sqlBeginLock = "";
        string sqlEndlock = "";

        // BuildSoftDeleteFormula returns the SET list for the update. It is empty when every
        // update column is filtered out, and then the update half is dropped.
        if (operation.Context.UpdateColumns.Count > 0)
        {
            updateSetStagingNames = BuildSoftDeleteFormula(batch);

            if (updateSetStagingNames.Length == 0)
            {
                noUpdate = true;
            }
        }
        else
        {
            noUpdate = true;
        }

        // When nothing is updated, matched rows are unchanged, so they are flagged to be left out
        // of the output unless ForceOutputFromUnmodifiedRow is set.
        operation.ExcludeUnmodifiedRowsFromOutput = noUpdate && !operation.ForceOutputFromUnmodifiedRow;

        // With an identity column that is not read back by key join, inserted rows can only be
        // traced through the identity range. The output templates therefore run the ordered insert
        // between the lock statements, while UpdateInsertSql, used when no output is wanted, holds
        // no lock placeholders.
        if ((operation.Context.InformationSchemaTable.IdentityColumn != null) && ((!batch.HasIdentity.HasValue) || (!batch.HasIdentity.Value)) && !noInsert)
        {
            sql = isDeleteAllDestination
                ? MergeUpdateInsertLockSql
                : (hasUpdate) ? MergeUpdateInsertLockOrderedSql : UpdateInsertSql;

            if (!operation.MySqlDisableLocking)
            {
                // hasUpdate | isDeleteAllDestination is true exactly when a lock template was
                // chosen. In that case ForceOutput takes the transaction flag.
                SetNullableFlag(batch, hasUpdate | isDeleteAllDestination, useTransaction);
                sqlBeginLock = useTransaction ? GetLockSql : LockTablesWriteSql;
                sqlEndlock = useTransaction ? ReleaseLockSql : UnlockTablesSql;

                if (useTransaction)
                {
                    sqlBeginLock = sqlBeginLock.Replace("@(Model.DRALAVELNameLock)", batch.TemporaryTableName);
                    sqlEndlock = sqlEndlock.Replace("@(Model.DRALAVELNameLock)", batch.TemporaryTableName);
                }
            }

            replaceIdentityOutput = hasUpdate | isDeleteAllDestination;
        }
        else if (noInsert)
        {
            sql = isDeleteAllDestination
                ? MergeUpdateInsertIdentitySql
                : (hasUpdate) ? MergeUpdateInsertOrderedSql : UpdateInsertSql;

            if (isDeleteAllDestination)
            {
                replaceAllOutput = true;
            }
            else if (hasUpdate)
            {
                replaceInsertedOutput = true;
            }
        }
        else
        {
            // A before-snapshot is also taken when output columns were requested but no update
            // runs and unmodified rows are not forced into the output.
            bool outputDeleted = isDeleteAllDestination || (hasUpdate && noUpdate && !operation.ForceOutputFromUnmodifiedRow);

            sql = outputDeleted
                ? MergeUpdateInsertOutputSql
                : (hasUpdate) ? MergeUpdateInsertOrderedSql : UpdateInsertSql;

            if (outputDeleted)
            {
                replaceAllOutput = true;
            }
            else if (hasUpdate)
            {
                replaceInsertedOutput = true;
            }
        }

        if (noUpdate)
        {
            // The Update and Insert sub-templates are substituted before the shared replacement
            // chain below, so the placeholders inside them are filled by that same chain.
            sql = sql.Replace("@(Model.Update)", "");
        }
        else
        {
            sql = sql.Replace("@(Model.Update)", UpdateOnlySql);
        }

        if (noInsert)
        {
            // A template holds either @(Model.Insert) or @(Model.InsertOrderBy), never both, so
            // both are replaced to cover every choice.
            sql = sql.Replace("@(Model.Insert)", "").Replace("@(Model.InsertOrderBy)", "");
        }
        else
        {
            sql = sql.Replace("@(Model.Insert)", InsertNotExistsSql).Replace("@(Model.InsertOrderBy)", InsertNotExistsOrderedSql);
        }

        // This check runs after template selection, but nothing has been appended to the command
        // yet when it throws.
        if (noInsert & noUpdate)
        {
            throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
        }

        sql = sql.Replace("@(Model.BeginLock)", sqlBeginLock)
                 .Replace("@(Model.ReleaseLock)", sqlEndlock)
                 .Replace("@(Model.DestinationTableName)", operation.Context.TableName)
                 .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                 .Replace("@(Model.UpdateSetStagingNames)", updateSetStagingNames)
                 .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch))
                 .Replace("@(Model.InsertStagingNames)", insertStagingNames)
                 .Replace("@(Model.RowNumberCondition)", (operation.EnableRowNumber) ? "AND ZZZ_Row_Number = 1 " : "")
                 .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", BuildMatchedCondition(batch, true))
                 .Replace("@(Model.ResolveSqlMergeMatchedAnd2Column)", BuildMatchedCondition(batch, false));

        sql = ApplyStagingTable(batch, command, sql);

        // The identity name is read from InformationSchemaTable.IdentityColumn, which is non-null on this path by the branch
        // that set the flag.
        if (replaceIdentityOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch))
                     .Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch))
                     .Replace("@(Model.IdentityColumnName)", operation.Context.InformationSchemaTable.IdentityColumn.EscapedName);
        }
        else if (replaceInsertedOutput)
        {
            sql = sql.Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch));
        }
        else if (replaceAllOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch)).Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch));
        }

        command.CommandText += sql;
    }

    /// <summary>
    /// Thin wrapper so every Append method adds the staging SELECT and its parameters the same way.
    /// </summary>
    public string ApplyStagingTable(BulkBatch batch, DbCommand command, string sql)
    {
        sql = BindStagingTableParameters(batch, command, sql);
        return sql;
    }

    public string BindStagingTableParameters(BulkBatch batch, DbCommand command, string sql)
    {
        BulkOperation operation = batch.Operation;
        // Delete uses DeleteKeyColumns when it has entries and otherwise DeleteColumns; every other action uses TemporaryTableColumns.
        // BindRowParameters picks columns by the same rule so indexes line up.
        List<ColumnMapping2> columns = (batch.Operation.ActionType == BulkOperationActionType.Delete) ? (operation.Context.DeleteKeyColumns.Count > 0 ? operation.Context.DeleteKeyColumns : operation.Context.DeleteColumns) : operation.Context.TemporaryTableColumns;

        List<string> rowsSelect = new List<string>();

        // The row loop is inclusive at both ends, matching BindRowParameters and the "()" count in
        // AppendInsertCommand.
        for (int i = batch.RowCount; i <= batch.BatchNumber; i++)
        {
            List<string> valuesSelect = new List<string>();

            for (int index = 0; index < columns.Count; index++)
            {
                ColumnMapping2 columnMapping = columns[index];

                // The row part is relative to the batch start unless UseAbsoluteParameterIndex is set, in which case the
                // absolute row number is used; for row 12 of a batch starting at 10 that is "2_"
                // or "12_". BindRowParameters builds the same name and must stay in step.
                string rowPart = (!batch.Operation.UseAbsoluteParameterIndex ? (i - batch.RowCount).ToString() : i.ToString()) + "_";
                // For example, prefix "p", an empty suffix, relative indexing and row 1 of the
                // batch, column 2 give "@p1_2". BindRowParameters looks up exactly this name to
                // set the value.
                string parameterName = $"@{batch.Operation.CommandParameterPrefix}{rowPart}{index}{batch.Operation.CommandParameterSuffix}";

                // The parameter is wrapped in CAST(... AS DECIMAL(precision, scale)) using the
                // column's own Precision and Scale, for example DECIMAL(18, 4). Otherwise the
                // parameter is selected as-is under its staging name.
                if (object.Equals(columnMapping.Column.DbType, 0) && columnMapping.Column.Precision != 0)
                {
                    valuesSelect.Add($"CAST({parameterName} AS DECIMAL({columnMapping.Column.Precision}, {columnMapping.Column.Scale})) AS {columnMapping.StagingName}");
                }
                else
                {
                    valuesSelect.Add($"{parameterName} AS {columnMapping.StagingName}");
                }

                // The parameter gets its name, type and size here but no value. The value is set
                // later by BindRowParameters. One parameter is added per row and column, so 3 rows
                // of 4 columns add 12.
                DbParameter parameter = command.CreateParameter();

                parameter.ParameterName = parameterName;
                ParameterValueSetter(parameter, columnMapping.Column.DbType);
                parameter.Size = columnMapping.Column.Size;
                command.Parameters.Add(parameter);
            }

            string selectStatement = "SELECT " + String.Join(", ", valuesSelect);

            rowsSelect.Add(selectStatement);
        }

        // UNION ALL, unlike UNION, keeps duplicate rows, so every batch row stays in the staging
        // set even if two rows carry the same values.
        string selectRows = string.Join(Environment.NewLine + "UNION ALL ", rowsSelect);

        sql = sql.Replace("@(Model.StagingTable)", selectRows);

        return sql;
    }

    /// <summary>
    /// Always throws; assigned where an action has no MySQL statement here.
    /// </summary>
    public void AppendUnsupported(BulkBatch batch, DbCommand command)
    {
        throw new Exception("Unsupported");
    }

    /// <summary>Appends the update statement.</summary>
    /// <param name="batch">The batch.</param>
    /// <param name="command">The command.</param>
    public void AppendUpdateCommand(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;

        // As in merge, hasUpdate means output columns were requested and only picks the
        // after-update output template.
        bool hasUpdate = (operation.Context.OutputColumns.Count > 0);

        bool isDeleteAllDestination = (operation.ForceOutput || (batch.Operation.Context.KeepResultTable));

        // isDeleteAllDestination takes priority and gives both before and after snapshots.
        // Requested output columns alone give only the after snapshot.
        string sql = isDeleteAllDestination
            ? UpdateDeleteOutputSql
            : (hasUpdate) ? UpdateOutputSql : UpdateSql;

        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.TableName)
                  .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(batch))
                  .Replace("@(Model.UpdateSetStagingNames)", BuildSoftDeleteFormula(batch))
                  .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", BuildMatchedCondition(batch, true))
                  .Replace("@(Model.ResolveSqlMergeMatchedAnd2Column)", BuildMatchedCondition(batch, false))
                  .Replace("@(Model.RowNumberCondition)", (operation.EnableRowNumber) ? "AND ZZZ_Row_Number = 1 " : "");

        sql = ApplyStagingTable(batch, command, sql);

        // UpdateSql has no output placeholders, so they are filled only for the two output
        // templates.
        if ((isDeleteAllDestination) || (hasUpdate))
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch)).Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch));
        }

        command.CommandText += sql;
    }

    /// <summary>
    /// The Synchronize appenders add no command text; they only bind the values of the current
    /// batch into parameters that already exist.
    /// </summary>
    public void AppendSynchronizeCommand(BulkBatch batch, DbCommand command)
    {
        ExecuteBulkCommand(batch, command);
    }

    public void AppendSynchronizeDeleteCommand(BulkBatch batch, DbCommand command)
    {
        ExecuteBulkCommand(batch, command);
    }

    public void AppendSynchronizeMergeCommand(BulkBatch batch, DbCommand command)
    {
        ExecuteBulkCommand(batch, command);
    }

    /// <summary>
    /// Binds values only. The parameters must already have been created by
    /// BindStagingTableParameters for the same batch and naming options.
    /// </summary>
    public void ExecuteBulkCommand(BulkBatch batch, DbCommand command)
    {
        BindRowParameters(batch, command);
    }

    public void BindRowParameters(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;

        // Chooses columns by the same rule as BindStagingTableParameters, so "index" here names
        // the same parameter that was created there.
        List<ColumnMapping2> columns = ((batch.Operation.ActionType == BulkOperationActionType.Delete) ? (operation.Context.DeleteKeyColumns.Count > 0 ? operation.Context.DeleteKeyColumns : operation.Context.DeleteColumns) : operation.Context.TemporaryTableColumns);

        bool hasSubsetColumns = batch.Operation.Context.SubsetColumns.Count > 0;
        DataTable subsetTable = null;

        if (hasSubsetColumns)
        {
            // With SubsetColumns set, batch.Marker must hold a DataTable with a column for each
            // subset name, prefixed with BulkOperationBase.SubsetPrefix.
            subsetTable = (DataTable)batch.Marker;
        }

        // Synchronize also records each row's key values into the cached key table and, when SubsetColumns
        // has entries, subset values into the Marker table.
        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            // batch.CachedKey must be a DataTable with one column named after each primary key
            // column. One row is added per batch row, so it accumulates across batches.
            DataTable keyTable = (DataTable)batch.CachedKey;

            for (int i = batch.RowCount; i <= batch.BatchNumber; i++)
            {
                DataRow keyRow = keyTable.NewRow();
                keyTable.Rows.Add(keyRow);

                // Destination is advanced once per batch row before reading, so it must sit just
                // before the batch's first row when this method starts.
                batch.Destination.MoveNext();
                for (int index = 0; index < columns.Count; index++)
                {
                    ColumnMapping2 column = columns[index];

                    string rowPart = (!batch.Operation.UseAbsoluteParameterIndex ? (i - batch.RowCount).ToString() : i.ToString()) + "_";
                    string parameterName = $"@{batch.Operation.CommandParameterPrefix}{rowPart}{index}{batch.Operation.CommandParameterSuffix}";
                    object value = batch.Destination.GetValue(column.Binding);
                    // A null value is sent as DBNull.Value, the ADO.NET form of SQL NULL for a
                    // parameter value.
                    command.Parameters[parameterName].Value = value == null ? DBNull.Value : value;

                    // Only primary key columns are copied into the key row; other columns are
                    // bound to parameters but not recorded.
                    if (operation.Context.PrimaryKeyColumns.Contains(column))
                    {
                        keyRow[column.Name] = value;
                    }
                }

                if (hasSubsetColumns)
                {
                    DataRow subsetRow = subsetTable.NewRow();
                    subsetTable.Rows.Add(subsetRow);

                    foreach (ColumnMapping2 subsetColumn in batch.Operation.Context.SubsetColumns)
                    {
                        object value = batch.Destination.GetValue(subsetColumn.Binding);
                        // Subset values are read from Destination again by each subset column's
                        // binding, which may differ from the staging columns.
                        subsetRow[BulkOperationBase.SubsetPrefix + subsetColumn.Name] = value;
                    }
                }
            }

            return;
        }

        // For the other actions, each parameter value is set the same way, with no key or subset
        // rows recorded.
        for (int i = batch.RowCount; i <= batch.BatchNumber; i++)
        {
            batch.Destination.MoveNext();
            for (int index = 0; index < columns.Count; index++)
            {
                ColumnMapping2 column = columns[index];

                string rowPart = (!batch.Operation.UseAbsoluteParameterIndex ? (i - batch.RowCount).ToString() : i.ToString()) + "_";
                string parameterName = $"@{batch.Operation.CommandParameterPrefix}{rowPart}{index}{batch.Operation.CommandParameterSuffix}";
                object value = batch.Destination.GetValue(column.Binding);
                command.Parameters[parameterName].Value = value == null ? DBNull.Value : value;
            }
        }
    }

    /// <summary>
    /// Both parameters must already be in command.Parameters under these names. The range 0 to
    /// int.MaxValue takes in every index.
    /// </summary>
    public void AppendIndexRangeParameters(BulkBatch batch, DbCommand command)
    {
        // The row number is included only when UseAbsoluteParameterIndex is set, mirroring the row part of the staging
        // names.
        string indexStartName = "@" + batch.Operation.CommandParameterPrefix + (batch.Operation.UseAbsoluteParameterIndex ? batch.RowCount.ToString() + "_" : "") + "IndexStart" + batch.Operation.CommandParameterSuffix;
        // For example, prefix "p", an empty suffix, absolute indexing and RowCount 10 give
        // "@p10_IndexEnd". Without absolute indexing the name is "@pIndexEnd".
        string indexEndName = "@" + batch.Operation.CommandParameterPrefix + (batch.Operation.UseAbsoluteParameterIndex ? batch.RowCount.ToString() + "_" : "") + "IndexEnd" + batch.Operation.CommandParameterSuffix;

        command.Parameters[indexStartName].Value = 0;
        command.Parameters[indexEndName].Value = int.MaxValue;
    }

    public void AppendSynchronizeInsertCommand(BulkBatch batch, DbCommand command)
    {
        ExecuteBulkCommand(batch, command);
    }

    #endregion

    #region Build

    /// <summary>
    /// Only with InsertIfNotExists set; the returned text starts on a new line and still holds the table name
    /// placeholder for the caller to replace.
    /// </summary>
    public string BuildInsertNotExistsCondition(BulkBatch batch)
    {
        if (batch.Operation.InsertIfNotExists)
        {
            string sql = "";

            // With several key columns and the null check on, each column goes through
            // BuildPrimaryKeyJoinColumn. That method has no Insert case, so here it always falls
            // back to ColumnNameFormatter.FormatAndCondition.
            if ((!batch.Operation.DisablePrimaryKeyNullCheck) && (batch.Operation.Context.PrimaryKeyColumns.Count > 1))
            {
                sql = string.Join(" AND ", batch.Operation.Context.PrimaryKeyColumns.Select(m => BuildPrimaryKeyJoinColumn(batch.Operation, m)));
            }
            else
            {
                // Otherwise each key column is a plain equality, for example
                // "DestinationTable.<escaped Id> = StagingTable.<staging Id>", joined with AND.
                sql = string.Join(" AND ", batch.Operation.Context.PrimaryKeyColumns.Select(t => "DestinationTable." + t.EscapedName + " = StagingTable." + t.StagingName));
            }

            if (!String.IsNullOrEmpty(batch.Operation.InsertPrimaryKeyAndFormula))
            {
                sql = sql + " AND ( " + batch.Operation.InsertPrimaryKeyAndFormula + " )";
            }

            // Starts with a newline so the clause lands on its own line after "AS StagingTable" in
            // InsertSql.
            return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + sql + ")";
        }

        return "";
    }

    public string BuildInsertColumnNames(BulkBatch batch)
    {
        // An empty result, with no insertable column, is rebuilt on every call.
        // AppendInsertCommand then switches to the empty VALUES templates.
        if (string.IsNullOrEmpty(InsertColumnNames))
        {
            BulkOperation operation = batch.Operation;
            List<ColumnMapping2> columns;

            // These option combinations insert from AllColumns; all others from InputColumns.
            // BuildInsertStagingNames must choose the same list so names and values line up.
            if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity) || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity) || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity))
            {
                columns = operation.Context.AllColumns;
            }
            else
            {
                columns = operation.Context.InputColumns;
            }

            // The filtered list keeps the source column order. The staging list below is built
            // with the same filter and order, so column i matches value i.
            InsertColumnNames = string.Join(", ", columns.Where(i => ShouldInsertColumn(operation, i)).Select(t => t.EscapedName));
        }
        return InsertColumnNames;
    }

    public string BuildInsertStagingNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(InsertStagingNames))
        {
            BulkOperation operation = batch.Operation;
            List<ColumnMapping2> columns;

            if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity) || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity) || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity))
            {
                columns = operation.Context.AllColumns;
            }
            else
            {
                columns = operation.Context.InputColumns;
            }

            // A column with a FormulaInsert expression inserts that expression instead of its staging value.
            InsertStagingNames = string.Join(", ", columns.Where(i => ShouldInsertColumn(operation, i)).Select(t => (t.Mapping != null && !string.IsNullOrEmpty(t.Mapping.FormulaInsert)) ? t.Mapping.FormulaInsert : t.StagingName));
        }
        return InsertStagingNames;
    }

    /// <summary>
    /// Each action checks only its own ignore flag, set either on the column or on its mapping.
    /// Delete and Update insert nothing here, so they fall through to true.
    /// </summary>
    private static bool ShouldInsertColumn(BulkOperation operation, ColumnMapping2 column)
    {
        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (column.IgnoreOnInsert || (column.Mapping != null && column.Mapping.IgnoreOnInsert))
            {
                return false;
            }
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (column.IgnoreOnMergeInsert || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert))
            {
                return false;
            }
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            return !column.IgnoreOnSynchronizeInsert && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert);
        }

        return true;
    }

    public string BuildOutputDeletedColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(OutputDeletedColumns))
        {
            // Each destination column is aliased to its name with a "_zzzdeleted" suffix, so
            // before and after values can share one result row and stay apart.
            OutputDeletedColumns = string.Join(", ", batch.Operation.Context.OutputDeletedColumns.Select(t => "DestinationTable." + t.EscapedName + " AS `" + t.Name + "_zzzdeleted`"));
            if (String.IsNullOrEmpty(OutputDeletedColumns))
            {
                // "1" keeps the output SELECT valid when no columns are listed, for example
                // "SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, 1".
                OutputDeletedColumns = "1";
            }
        }
        return OutputDeletedColumns;
    }

    public string BuildOutputInsertedColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(OutputInsertedColumns))
        {
            // Same as the deleted list, with a "_zzzinserted" suffix on each alias and "1" as the
            // fallback.
            OutputInsertedColumns = string.Join(", ", batch.Operation.Context.OutputInsertedColumns.Select(t => "DestinationTable." + t.EscapedName + " AS `" + t.Name + "_zzzinserted`"));
            if (String.IsNullOrEmpty(OutputInsertedColumns))
            {
                OutputInsertedColumns = "1";
            }
        }

        return OutputInsertedColumns;
    }

    /// <summary>
    /// Returns the cached key join for the operation's action, building it on first use. Any other
    /// action type throws.
    /// </summary>
    public string GetPrimaryKeyJoin(BulkBatch batch)
    {
        if (batch.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdateJoinCondition))
            {
                UpdateJoinCondition = BuildPrimaryKeyJoin(batch.Operation);
            }

            return UpdateJoinCondition;
        }
        else if (batch.Operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(InsertJoinCondition))
            {
                InsertJoinCondition = BuildPrimaryKeyJoin(batch.Operation);
            }

            return InsertJoinCondition;
        }
        else if (batch.Operation.ActionType == BulkOperationActionType.Delete)
        {
            // Unlike the other actions, the delete join is rebuilt on every call, so each delete
            // batch uses its own operation's current settings.
            DeleteJoinCondition = BuildPrimaryKeyJoin(batch.Operation);

            return DeleteJoinCondition;
        }
        else if (batch.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergeJoinCondition))
            {
                MergeJoinCondition = BuildPrimaryKeyJoin(batch.Operation);
            }

            return MergeJoinCondition;
        }
        else if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(SynchronizeJoinCondition))
            {
                SynchronizeJoinCondition = BuildPrimaryKeyJoin(batch.Operation);
            }

            return SynchronizeJoinCondition;
        }
        else
        {
            throw new Exception("Unsupport Action!!!");
        }
    }

    public static string BuildPrimaryKeyJoin(BulkOperation bulkOperation)
    {
        string result = null;
        // With no key columns, string.Join yields an empty string rather than null. An empty join
        // makes RequiresIdentityOutput return false and makes the insert output paths throw.
        List<ColumnMapping2> primaryKeys = bulkOperation.Context.PrimaryKeyColumns;

        if (bulkOperation.ActionType == BulkOperationActionType.Update)
        {
            // For example, keys A and B with the null check on become "condition for A AND
            // condition for B", each built by BuildPrimaryKeyJoinColumn.
            if (!bulkOperation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
            {
                result = string.Join(" AND ", primaryKeys.Select(i => BuildPrimaryKeyJoinColumn(bulkOperation, i)));
            }
            else
            {
                // A FormulaPrimaryKeyUpdate on the mapping replaces the staging side of that
                // column's equality; otherwise the column is compared with its staging value.
                result = string.Join(" AND ", primaryKeys.Select(i => (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyUpdate)) ? "DestinationTable." + i.EscapedName + " = " + i.Mapping.FormulaPrimaryKeyUpdate : "DestinationTable." + i.EscapedName + " = StagingTable." + i.StagingName));
            }

            if (!String.IsNullOrEmpty(bulkOperation.UpdatePrimaryKeyAndFormula))
            {
                result += " AND ( " + bulkOperation.UpdatePrimaryKeyAndFormula + " )";
            }

            return result;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            if (!bulkOperation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
            {
                result = string.Join(" AND ", primaryKeys.Select(i => BuildPrimaryKeyJoinColumn(bulkOperation, i)));
            }
            else
            {
                // Insert has no per-column key formula, so every column compares destination to
                // staging directly.
                result = string.Join(" AND ", primaryKeys.Select(i => "DestinationTable." + i.EscapedName + " = StagingTable." + i.StagingName));
            }

            // The action-level formula is appended as one more ANDed group, for example "k = s AND
            // ( formula )".
            if (!String.IsNullOrEmpty(bulkOperation.InsertPrimaryKeyAndFormula))
            {
                result += " AND ( " + bulkOperation.InsertPrimaryKeyAndFormula + " )";
            }

            return result;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (!bulkOperation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
            {
                result = string.Join(" AND ", primaryKeys.Select(i => BuildPrimaryKeyJoinColumn(bulkOperation, i)));
            }
            else
            {
                result = string.Join(" AND ", primaryKeys.Select(i => (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyDelete)) ? "DestinationTable." + i.EscapedName + " = " + i.Mapping.FormulaPrimaryKeyDelete : "DestinationTable." + i.EscapedName + " = StagingTable." + i.StagingName));
            }

            if (!String.IsNullOrEmpty(bulkOperation.DeletePrimaryKeyAndFormula))
            {
                result += " AND ( " + bulkOperation.DeletePrimaryKeyAndFormula + " )";
            }

            return result;
        }

        if (bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (!bulkOperation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
            {
                result = string.Join(" AND ", primaryKeys.Select(i => BuildPrimaryKeyJoinColumn(bulkOperation, i)));
            }
            else
            {
                result = string.Join(" AND ", primaryKeys.Select(i => (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyMerge)) ? "DestinationTable." + i.EscapedName + " = " + i.Mapping.FormulaPrimaryKeyMerge : "DestinationTable." + i.EscapedName + " = StagingTable." + i.StagingName));
            }

            if (!String.IsNullOrEmpty(bulkOperation.MergePrimaryKeyAndFormula))
            {
                result += " AND ( " + bulkOperation.MergePrimaryKeyAndFormula + " )";
            }

            return result;
        }

        // Synchronize uses per-column key formulas but appends no action-level formula.
        if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (!bulkOperation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
            {
                result = string.Join(" AND ", primaryKeys.Select(i => BuildPrimaryKeyJoinColumn(bulkOperation, i)));
            }
            else
            {
                result = string.Join(" AND ", primaryKeys.Select(i => (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeySynchronize)) ? "DestinationTable." + i.EscapedName + " = " + i.Mapping.FormulaPrimaryKeySynchronize : "DestinationTable." + i.EscapedName + " = StagingTable." + i.StagingName));
            }

            return result;
        }

        throw new Exception("Unsupport Action!!!");
    }

    public static string BuildPrimaryKeyJoinColumn(BulkOperation bulkOperation, ColumnMapping2 item)
    {
        string format = "";
        if (item.Mapping != null)
        {
            // Insert has no case here, so an insert column always takes the FormatAndCondition
            // form.
            switch (bulkOperation.ActionType)
            {
                case BulkOperationActionType.Delete:
                    format = item.Mapping.FormulaPrimaryKeyDelete;
                    break;
                case BulkOperationActionType.Update:
                    format = item.Mapping.FormulaPrimaryKeyUpdate;
                    break;
                case BulkOperationActionType.Merge:
                    format = item.Mapping.FormulaPrimaryKeyMerge;
                    break;
                case BulkOperationActionType.Synchronize:
                    format = item.Mapping.FormulaPrimaryKeySynchronize;
                    break;
            }
        }

        string sqlCode;

        if (String.IsNullOrEmpty(format))
        {
            // Without a formula, ColumnNameFormatter.FormatAndCondition supplies the column's
            // comparison.
            sqlCode = ColumnNameFormatter.FormatAndCondition(item);
        }
        else
        {
            // With a formula, the column is compared with the formula text instead of its staging
            // value.
            sqlCode = "DestinationTable." + item.EscapedName + " = " + format;
        }

        return sqlCode;
    }

    /// <summary>
    /// Returns the SET list of the update, cached in the SynchronizeSoftDeleteFormula field. When
    /// the update comes from a synchronize soft delete, the operation's own soft-delete formula is
    /// used as the whole SET list instead.
    /// </summary>
    public string BuildSoftDeleteFormula(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(SynchronizeSoftDeleteFormula))
        {
            if (batch.Operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                SynchronizeSoftDeleteFormula = batch.Operation.SynchronizeSoftDeleteFormula;
            }
            else
            {
                // Columns that ShouldUpdateColumn rejects are left out. Each remaining column
                // becomes one assignment, joined by ", ".
                SynchronizeSoftDeleteFormula = string.Join(", ", batch.Operation.Context.UpdateColumns.Where(i => ShouldUpdateColumn(batch.Operation, i)).Select(t => BuildUpdateSetClause(batch.Operation, t)));
            }
        }
        return SynchronizeSoftDeleteFormula;
    }

    /// <summary>
    /// Mirrors ShouldInsertColumn for the update side: each action checks only its own ignore flag,
    /// and Insert and Delete always pass.
    /// </summary>
    private static bool ShouldUpdateColumn(BulkOperation operation, ColumnMapping2 column)
    {
        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (column.IgnoreOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnUpdate))
            {
                return false;
            }
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (column.IgnoreOnMergeUpdate || (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate))
            {
                return false;
            }
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            return !column.IgnoreOnSynchronizeUpdate && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate);
        }

        return true;
    }

    /// <summary>
    /// The first rule that matches wins: an explicit FormulaUpdate, then keep the destination when
    /// staging is NULL, then keep the destination unless it is NULL, then a plain copy from
    /// staging.
    /// </summary>
    private static string BuildUpdateSetClause(BulkOperation operation, ColumnMapping2 t)
    {
        if (t.Mapping != null && !string.IsNullOrEmpty(t.Mapping.FormulaUpdate))
        {
            return "DestinationTable." + t.EscapedName + " = " + t.Mapping.FormulaUpdate;
        }

        if ((t.Mapping != null && t.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull) ||
            (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce) ||
            (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce) ||
            (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce) ||
            (operation.ActionType == BulkOperationActionType.Update && t.CoalesceOnUpdate) ||
            (operation.ActionType == BulkOperationActionType.Merge && t.CoalesceOnMergeUpdate) ||
            (operation.ActionType == BulkOperationActionType.Synchronize && t.CoalesceOnSynchronizeUpdate))
        {
            // IFNULL(staging, destination) keeps the old value only when the new one is NULL. For
            // example, staging 7 and destination 5 give 7, while staging NULL and destination 5
            // give 5.
            return "DestinationTable." + t.EscapedName + " = IFNULL(StagingTable." + t.StagingName + ", DestinationTable." + t.EscapedName + ")";
        }

        if ((operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination) ||
            (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination) ||
            (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination) ||
            (operation.ActionType == BulkOperationActionType.Update && t.CoalesceDestinationOnUpdate) ||
            (operation.ActionType == BulkOperationActionType.Merge && t.CoalesceDestinationOnMergeUpdate) ||
            (operation.ActionType == BulkOperationActionType.Synchronize && t.CoalesceDestinationOnSynchronizeUpdate))
        {
            // IFNULL(destination, staging) fills the column only when it is still NULL. For
            // example, destination 5 and staging 7 give 5, while destination NULL and staging 7
            // give 7.
            return "DestinationTable." + t.EscapedName + " = IFNULL(DestinationTable." + t.EscapedName + ", StagingTable." + t.StagingName + ")";
        }

        return "DestinationTable." + t.EscapedName + " = StagingTable." + t.StagingName;
    }

    #endregion
}
