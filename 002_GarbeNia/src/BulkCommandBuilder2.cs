/*
 * Builds MySQL command text for bulk delete, insert, update and merge by filling SQL templates
 * held as string constants, and binds each staged value as a DbParameter. Each Append*Command
 * method picks a template from the operation's options and fills its @(Model.X) placeholders with
 * chained string.Replace calls. It then expands @(Model.StagingTable) into a UNION ALL of
 * parameter selects and appends the result to DbCommand.CommandText. BindRowParameters must run
 * later on the same command, because it finds parameters by the names that expansion created.
 * Column lists, key joins and match conditions are cached in public fields the first time they are
 * built, so one builder instance keeps that state across batches of the same operation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using GarbeNia;
using System.Transactions;
using System.Linq;
using System.Data.Common;

/// <summary>
/// Holds the SQL templates and the string caches for one bulk operation. Callers append command
/// text first and then bind values, and both steps use the same parameter naming rule.
/// </summary>
internal class BulkCommandBuilder2
{
    #region Query
    /// <summary>
    /// Locks the table for WRITE and its DestinationTable alias for READ. Under MySQL LOCK TABLES,
    /// each alias a statement uses must be locked on its own, and the identity read-back select
    /// reads the table through that alias.
    /// </summary>
    internal const string LockReadSql = @"LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;";
    /// <summary>
    /// Locks both the table name and the DestinationTable alias for WRITE. The merge path uses it
    /// in place of LockReadSql when identities are read back without a named lock.
    /// </summary>
    internal const string LockWriteSql = @"LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;";
    internal const string UnlockSql = @"UNLOCK TABLES;";
    /// <summary>
    /// Takes a named lock whose name is filled in from context.LockName. The -1 timeout waits with
    /// no limit. The result goes into a session variable, so the batch does not return an extra
    /// result set.
    /// </summary>
    internal const string GetLockSql = @"SELECT GET_LOCK('@(Model.DRALAVELNameLock)',-1) into @DRALAVEL_notPrint1;";
    /// <summary>
    /// Releases the named lock taken by GetLockSql. The result is stored in a variable so it does
    /// not show up as a result set.
    /// </summary>
    internal const string ReleaseLockSql = @"SELECT RELEASE_LOCK('@(Model.DRALAVELNameLock)') into @DRALAVEL_notPrint2;";
    /// <summary>
    /// XML mapping document template with placeholders for the table name, the entity type and the
    /// column mapping elements.
    /// </summary>
    internal const string LinqToSqlMappingXml = @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<Database Name=""Bulk_Mapping"" xmlns=""http://schemas.microsoft.com/linqtosql/mapping/2007"">
	<Table Name=""@(Model.DestinationTableName)"" Member=""@(Model.EntityType)"">
		<Type Name=""@(Model.EntityType)"">
			@(Model.ColumnMappings)
		</Type>
	</Table>
</Database>";

    /// <summary>
    /// Deletes the destination rows that join to a staged row on the key join, narrowed by the
    /// optional WHERE built from the matched-and conditions.
    /// </summary>
    internal const string DeleteMatchedSql = @"DELETE  DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@(Model.WhereMatched)
;";

    /// <summary>
    /// The SELECT runs before the DELETE because the rows can no longer be read once they are gone.
    /// Each output row is tagged 'DELETE' and carries the staged ZZZ_Index of the row that matched
    /// it.
    /// </summary>
    internal const string DeleteWithOutputSql = @"SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@(Model.WhereMatched);

DELETE  DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@(Model.WhereMatched)
;";

    /// <summary>
    /// ORDER BY makes rows insert in staging order. The staging select must carry a ZZZ_Index
    /// column.
    /// </summary>
    internal const string InsertSelectSql = @"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY ZZZ_Index;
";

    /// <summary>
    /// Inserts first and then joins the staged rows back to the destination on the key join to read
    /// the inserted values. Each result row carries its ZZZ_Index and is tagged 'INSERT'.
    /// AppendInsertCommand uses this template when there is no identity column or when
    /// IsSingleKeyMatch is true, so the key alone finds each row again.
    /// </summary>
    internal const string InsertSelectWithOutputSql = @"
INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY ZZZ_Index;

SELECT StagingTable.ZZZ_Index, 'INSERT' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
";

    /// <summary>
    /// Inserted rows are read back by identity range. LAST_INSERT_ID() gives the first value the
    /// INSERT generated and row_count() the number of rows it added, so a first value of 101 with 3
    /// rows returns identities 101, 102 and 103. The range lines up with the staged rows only
    /// because the INSERT runs in ZZZ_Index order under the lock from BeginLock, which holds
    /// off other sessions taking the same table or named lock. When no rows are inserted,
    /// row_count() is 0 and the range is empty.
    /// </summary>
    internal const string InsertIdentityLockSql = @"@(Model.BeginLock)

INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY ZZZ_Index;

SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);

@(Model.ReleaseLock);
";

    /// <summary>
    /// Used when the insert column list is empty. @(Model.EmptyValueList) becomes one "()" per row,
    /// so every column takes its default.
    /// </summary>
    internal const string InsertValuesSql = @"INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList)
;";

    /// <summary>
    /// Same as InsertValuesSql, but under the lock it reads the new rows back by identity range,
    /// like InsertIdentityLockSql. The identity value is returned in the ZZZ_Index column.
    /// </summary>
    internal const string InsertValuesIdentitySql = @"@(Model.BeginLock)

INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList);

SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);

@(Model.ReleaseLock);
";

    /// <summary>
    /// Multi-table UPDATE that joins the staged rows on the key join plus the first matched
    /// condition and sets the destination columns from staging.
    /// </summary>
    internal const string UpdateSql = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
SET     @(Model.UpdateSetStagingNames)
;";

    /// <summary>
    /// Update, then a select of the updated rows with their inserted-side output columns tagged
    /// 'UPDATE'. The select uses the same join and condition as the update.
    /// </summary>
    internal const string UpdateWithOutputSql = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
SET     @(Model.UpdateSetStagingNames);

SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";

    /// <summary>
    /// Three statements run in order: the old values are read, the update runs, and the new values
    /// are read. The old values must be read first because the UPDATE overwrites them. The final
    /// select uses the second matched condition, which leaves out the MatchedAndColumns equality.
    /// </summary>
    internal const string UpdateWithDeletedOutputSql = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
SET     @(Model.UpdateSetStagingNames);

SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column);
";

    /// <summary>
    /// Inserts only the staged rows that have no destination row under the key join, and uses no
    /// ordering.
    /// </summary>
    internal const string InsertNotExistsSql = @"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE 
    @(Model.PrimaryKeyStagingJoin)
);";

    /// <summary>
    /// Like InsertNotExistsSql but inserts in ZZZ_Index order. The merge identity templates use it
    /// so that the identity range read afterwards follows staging order.
    /// </summary>
    internal const string InsertNotExistsOrderedSql = @"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE 
    @(Model.PrimaryKeyStagingJoin)
)
ORDER BY ZZZ_Index;";

    /// <summary>
    /// Plain update fragment placed into @(Model.Update) by AppendMergeCommand. Its own
    /// placeholders are filled later in the same Replace chain.
    /// </summary>
    internal const string UpdateOnlySql = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn) 
SET     @(Model.UpdateSetStagingNames);";

    /// <summary>
    /// Merge with no output. The update runs before the insert, so rows inserted in this batch are
    /// not also updated.
    /// </summary>
    internal const string UpdateThenInsertSql = @"@(Model.Update)

@(Model.Insert)";

    /// <summary>
    /// Reads the old values of matched rows, then updates and inserts, then reads back every row
    /// that matches the key join and the second condition. After both statements have run, that
    /// last select can return rows that were updated and rows that were newly inserted, and it tags
    /// them all 'TOCHECK'.
    /// </summary>
    internal const string UpdateInsertCheckSql = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

@(Model.Update)

@(Model.Insert)

SELECT StagingTable.ZZZ_Index, 'TOCHECK' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column) 
ORDER BY ZZZ_Index;
";

    /// <summary>
    /// Same sequence as UpdateInsertCheckSql but the final select tags rows 'UPDATE'.
    /// AppendMergeCommand picks it when output is needed and there is nothing to insert.
    /// </summary>
    internal const string UpdateInsertOrderedCheckSql = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

@(Model.Update)

@(Model.Insert)

SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column)
ORDER BY ZZZ_Index;
";

    /// <summary>
    /// Merge with full output when the table has an identity column. Old and new values of updated
    /// rows are read around the update. The insert then runs under the lock in ZZZ_Index order, and
    /// the new rows are read back by the LAST_INSERT_ID() range with the identity returned as
    /// ZZZ_Index.
    /// </summary>
    internal const string MergeUpdateInsertIdentitySql = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

@(Model.Update)

SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column);

@(Model.BeginLock)

@(Model.InsertOrderBy)

SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY ZZZ_Index;

@(Model.ReleaseLock);
";

    /// <summary>
    /// Update, insert, then one select of the rows that match the key join and the first condition.
    /// It is used when only output columns are mapped and no identity range is needed.
    /// </summary>
    internal const string UpdateInsertOrderedSql = @"
@(Model.Update)

@(Model.Insert)

SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
ORDER BY ZZZ_Index;
";

    /// <summary>
    /// Like MergeUpdateInsertIdentitySql without the read of old values: it gives the new values of
    /// updated rows plus the inserted rows found by identity range under the lock.
    /// </summary>
    internal const string UpdateInsertIdentityLockSql = @"
@(Model.Update)

SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

@(Model.BeginLock)

@(Model.InsertOrderBy)

SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY ZZZ_Index;

@(Model.ReleaseLock)
";

    /// <summary>
    /// MERGE statement that inserts staged rows that have no key match.
    /// </summary>
    internal const string MergeInsertSql = @"MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable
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
    /// MERGE insert that also returns $action, ZZZ_Index and the deleted and inserted output
    /// columns for each affected row.
    /// </summary>
    internal const string MergeInsertOutputSql = @"MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable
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

    #endregion

    #region Bulk
    /// <summary>
    /// Sets the provider-specific type on each new parameter from the column's DbType. The
    /// constructor sets it to the MySQL setter.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter;
    /// <summary>
    /// Cached comma-separated destination column list for inserts. It is positionally aligned with
    /// InsertStagingList.
    /// </summary>
    public string InsertColumnList;
    public string InsertStagingList;
    /// <summary>
    /// Cached "DestinationTable.x AS y" lists for the old-value and new-value output selects. Each
    /// falls back to "1" when there are no columns.
    /// </summary>
    public string DeletedOutputList;
    public string InsertedOutputList;
    /// <summary>
    /// Per-action caches of the key join text. Only the delete entry is rebuilt on every call.
    /// </summary>
    public string DeletePrimaryKeyJoinCache;
    public string MergePrimaryKeyJoinCache;
    public string UpdatePrimaryKeyJoinCache;
    public string InsertPrimaryKeyJoinCache;
    public string SynchronizePrimaryKeyJoinCache;
    public string MatchedCondition;
    public string Matched2Condition;
    /// <summary>
    /// Cached SET clause, built once from the update columns, or taken from the soft delete
    /// formula.
    /// </summary>
    public string UpdateSetClauseCache;
    /// <summary>
    /// Cached match conditions. Each starts with " AND" when it has content, so it can be appended
    /// directly after an ON or WHERE 1 = 1 clause.
    /// </summary>
    public string MatchedAnd2ColumnCondition;
    public string MatchedAndColumnCondition;

    public BulkCommandBuilder2()
    {
        // Default setter; callers may replace it with another delegate before building commands.
        ParameterValueSetter = ProviderParameterSetters.SetMySqlDbType;
    }

    /// <summary>
    /// Sets UseNamedLock only when the condition holds; otherwise the earlier value stays.
    /// </summary>
    internal void ApplyOptionalFlag(OperationContext context, bool condition, bool value)
    {
        if (condition)
        {
            context.UseNamedLock = value;
        }
    }

    /// <summary>
    /// Returns the first condition, which includes the MatchedAndColumns equality, when first is
    /// true. Otherwise it returns the second condition, which has only the value-changed,
    /// value-unchanged and formula parts. Both are built lazily and cached.
    /// </summary>
    public string ResolveMatchedCondition(OperationContext context, bool first)
    {
        if (first)
        {
            BuildMatchedAndColumnCondition(context);
            return MatchedAndColumnCondition;
        }

        BuildMatchedAnd2ColumnCondition(context);
        return MatchedAnd2ColumnCondition;
    }

    /// <summary>
    /// Builds a null-aware equality for each MatchedAndColumns entry, wraps them in " AND ( ... )
    /// ", then appends the filters for the current action type. The result is cached.
    /// </summary>
    public void BuildMatchedAndColumnCondition(OperationContext context)
    {
        // The guard tests for empty, so a condition that ends up empty is rebuilt on every call.
        if (string.IsNullOrEmpty(MatchedAndColumnCondition))
        {
            var operation = context.BulkOperation;

            // For a column A staged as B this gives "(DestinationTable.A = StagingTable.B OR
            // (DestinationTable.A IS NULL AND StagingTable.B IS NULL))", so two NULLs count as a
            // match.
            MatchedAndColumnCondition = string.Join(" AND ", operation.context.MatchedAndColumns.Select(x => "(DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName + " OR (DestinationTable." + x.DestinationName + " IS NULL AND StagingTable." + x.StagingName + " IS NULL))"));

            // The wrapper is added only when at least one column exists; otherwise the string
            // stays empty and the filters below start with their own " AND".
            if (!string.IsNullOrEmpty(MatchedAndColumnCondition))
            {
                MatchedAndColumnCondition = " AND ( " + MatchedAndColumnCondition + " ) ";
            }

            if (operation.ActionType == BulkOperationActionType.Update)
            {
                if (operation.context.UpdateValueChangedColumns.Count > 0)
                {
                    // Value-changed columns are joined with OR, so the row passes if any single
                    // column differs. NULL against non-NULL counts as a difference, which a plain
                    // <> would miss.
                    MatchedAndColumnCondition += " AND (" + string.Join(" OR ", operation.context.UpdateValueChangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (operation.context.UpdateValueUnchangedColumns.Count > 0)
                {
                    // Value-unchanged columns are joined with AND, so every listed column must be
                    // equal, with NULL equal to NULL.
                    MatchedAndColumnCondition += " AND (" + string.Join(" AND ", operation.context.UpdateValueUnchangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                // The user formula is inserted verbatim inside parentheses, so it can refer to
                // DestinationTable and StagingTable.
                if (!string.IsNullOrEmpty(operation.UpdateMatchedAndFormula))
                {
                    MatchedAndColumnCondition += " AND ( " + operation.UpdateMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Merge)
            {
                // Merge uses its own changed and unchanged column sets and its own formula, in the
                // same shape as the update branch.
                if (operation.context.MergeValueChangedColumns.Count > 0)
                {
                    MatchedAndColumnCondition += " AND (" + string.Join(" OR ", operation.context.MergeValueChangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (operation.context.MergeValueUnchangedColumns.Count > 0)
                {
                    MatchedAndColumnCondition += " AND (" + string.Join(" AND ", operation.context.MergeValueUnchangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (!string.IsNullOrEmpty(operation.MergeMatchedAndFormula))
                {
                    MatchedAndColumnCondition += " AND ( " + operation.MergeMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Delete)
            {
                // Delete uses its own sets. AppendDeleteCommand places the result after "WHERE 1 =
                // 1".
                if (operation.context.DeleteValueChangedColumns.Count > 0)
                {
                    MatchedAndColumnCondition += " AND (" + string.Join(" OR ", operation.context.DeleteValueChangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (operation.context.DeleteValueUnchangedColumns.Count > 0)
                {
                    MatchedAndColumnCondition += " AND (" + string.Join(" AND ", operation.context.DeleteValueUnchangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (!string.IsNullOrEmpty(operation.DeleteMatchedAndFormula))
                {
                    MatchedAndColumnCondition += " AND ( " + operation.DeleteMatchedAndFormula + " ) ";
                }
            }
        }
    }

    /// <summary>
    /// Second condition: the same per-action filters as BuildMatchedAndColumnCondition but without
    /// the MatchedAndColumns equality. Templates use it in the selects that run after an update.
    /// </summary>
    public void BuildMatchedAnd2ColumnCondition(OperationContext context)
    {
        // The field starts as null, and += on a null string in C# gives just the appended text, so
        // the first fragment needs no special case.
        if (string.IsNullOrEmpty(MatchedAnd2ColumnCondition))
        {
            var operation = context.BulkOperation;

            if (operation.ActionType == BulkOperationActionType.Update)
            {
                if (operation.context.UpdateValueChangedColumns.Count > 0)
                {
                    MatchedAnd2ColumnCondition += " AND (" + string.Join(" OR ", operation.context.UpdateValueChangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (operation.context.UpdateValueUnchangedColumns.Count > 0)
                {
                    MatchedAnd2ColumnCondition += " AND (" + string.Join(" AND ", operation.context.UpdateValueUnchangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (!string.IsNullOrEmpty(operation.UpdateMatchedAndFormula))
                {
                    MatchedAnd2ColumnCondition += " AND ( " + operation.UpdateMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Merge)
            {
                if (operation.context.MergeValueChangedColumns.Count > 0)
                {
                    MatchedAnd2ColumnCondition += " AND (" + string.Join(" OR ", operation.context.MergeValueChangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (operation.context.MergeValueUnchangedColumns.Count > 0)
                {
                    MatchedAnd2ColumnCondition += " AND (" + string.Join(" AND ", operation.context.MergeValueUnchangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (!string.IsNullOrEmpty(operation.MergeMatchedAndFormula))
                {
                    MatchedAnd2ColumnCondition += " AND ( " + operation.MergeMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Delete)
            {
                if (operation.context.DeleteValueChangedColumns.Count > 0)
                {
                    MatchedAnd2ColumnCondition += " AND (" + string.Join(" OR ", operation.context.DeleteValueChangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (operation.context.DeleteValueUnchangedColumns.Count > 0)
                {
                    MatchedAnd2ColumnCondition += " AND (" + string.Join(" AND ", operation.context.DeleteValueUnchangedColumns.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
                }

                if (!string.IsNullOrEmpty(operation.DeleteMatchedAndFormula))
                {
                    MatchedAnd2ColumnCondition += " AND ( " + operation.DeleteMatchedAndFormula + " ) ";
                }
            }
        }
    }

    /// <summary>
    /// Computes IsSingleKeyMatch once per context. A value set earlier, including false, is kept.
    /// </summary>
    public void ApplySkipKeyFlag(OperationContext context, string primaryKeyJoin)
    {
        if (!context.IsSingleKeyMatch.HasValue)
        {
            context.IsSingleKeyMatch = IsSingleKeyMatchCandidate(context.BulkOperation, primaryKeyJoin);
        }
    }

    /// <summary>
    /// Decides whether inserted rows are found again through the key join instead of an identity
    /// range. Both paths need the identity column to be the primary key and the join text to be
    /// non-empty.
    /// </summary>
    public static bool IsSingleKeyMatchCandidate(BulkOperation operation, string primaryKeyJoin)
    {
        // Keep-identity applies only to the action the operation is running; for example,
        // MergeKeepIdentity is ignored on an Insert.
        bool keepIdentity = (operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity)
                            || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity)
                            || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity);

        var identity = operation.context.DestinationTable.IdentityColumn;

        // With the identity values supplied, they can be joined on directly, but only when the key
        // has exactly one column.
        if (keepIdentity)
        {
            return identity != null && identity.IsPrimaryKey && !string.IsNullOrEmpty(primaryKeyJoin) && operation.context.PrimaryKeyColumns.Count == 1;
        }

        bool isCandidate = false;

        if (identity != null && identity.IsPrimaryKey && !string.IsNullOrEmpty(primaryKeyJoin))
        {
            // Without keep-identity it is a candidate only when a PrimaryKeyExpression is set and
            // the join text does not mention the identity column name, compared ignoring case.
            if (operation.PrimaryKeyExpression != null && primaryKeyJoin.IndexOf(identity.Name, StringComparison.OrdinalIgnoreCase) == -1)
            {
                isCandidate = true;
            }
        }

        return isCandidate;
    }

    /// <summary>
    /// Appends a keyed DELETE, or a read followed by a DELETE when output is needed. The staging
    /// rows use DeleteKeyColumns when any are set, otherwise the primary key columns.
    /// </summary>
    public void AppendDeleteCommand(OperationContext context, DbCommand command)
    {
        var operation = context.BulkOperation;
        // Output is produced either when it is forced or when the context asks for it.
        bool hasOutput = operation.ForceSelectOutput || operation.context.RequiresOutput;
        string sql = hasOutput ? DeleteWithOutputSql : DeleteMatchedSql;

        string whereMatched = ResolveMatchedCondition(context, true);
        // The condition begins with " AND", so "WHERE 1 = 1" gives it a valid left side. An empty
        // condition leaves no WHERE at all.
        whereMatched = string.IsNullOrEmpty(whereMatched) ? "" : "WHERE 1 = 1 " + whereMatched;

        sql = sql.Replace("@(Model.DestinationTableName)", operation.context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context))
            .Replace("@(Model.RowNumberCondition)", operation.UseRowNumber ? "AND DRALAVEL_Row_Number = 1 " : "")
            .Replace("@(Model.WhereMatched)", whereMatched);

        // Expansion creates the row parameters and replaces every @(Model.StagingTable). The
        // output template uses it twice, and both uses point to the same parameters.
        sql = ExpandStagingTable(context, command, sql);

        if (hasOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputList(context));
        }

        // The text is appended, not assigned, so several operations can share one command.
        command.CommandText += sql;
    }

    /// <summary>
    /// Appends an INSERT for the batch. The method chooses between a plain insert, an insert read
    /// back through the key join, an insert read back by identity range under a lock, or a
    /// DEFAULT-values insert when there are no columns.
    /// </summary>
    public void AppendInsertCommand(OperationContext context, DbCommand command)
    {
        string primaryKeyJoin = "";
        var operation = context.BulkOperation;
        // Identities and output values are fetched when output is forced or any output mapping
        // exists.
        bool requiresIdentityFetch = operation.ForceSelectOutput || operation.context.OutputMappings.Count > 0;

        primaryKeyJoin = PrimaryKeyJoin(context);
        // Must run before the branch below, which reads IsSingleKeyMatch.
        ApplySkipKeyFlag(context, primaryKeyJoin);

        string sql = null;
        // A named lock is used when there is an ambient or explicit transaction, or when
        // UseGetLock is set. In MySQL, LOCK TABLES commits any active transaction.
        bool useTransaction = operation.Transaction != null || Transaction.Current != null || context.BulkOperation.UseGetLock;
        string beginLock = "";
        string releaseLock = "";

        string insertStagingNames = BuildInsertStagingList(context);

        // An empty staging list means no insertable columns, so the VALUES () form is used.
        if (insertStagingNames.Length != 0)
        {
            // With no identity column, or a single-key match, inserted rows can only be found
            // through the key join, so that join must exist.
            if (requiresIdentityFetch && (operation.context.DestinationTable.IdentityColumn == null || context.IsSingleKeyMatch == true))
            {
                if (string.IsNullOrEmpty(primaryKeyJoin))
                {
                    throw new Exception(ExceptionMessage.MySql_NoOutput);
                }

                sql = InsertSelectWithOutputSql;
            }
            else
            {
                // The identity range read needs a lock, so that no other insert takes identities
                // in the middle of the batch. The plain insert also gets the lock text when
                // locking is on.
                sql = requiresIdentityFetch ? InsertIdentityLockSql : InsertSelectSql;
                ApplyLock();
            }
        }
        else
        {
            sql = requiresIdentityFetch ? InsertValuesIdentitySql : InsertValuesSql;
            ApplyLock();
        }

        // Built before the Replace chain because the empty check below also uses it.
        string insertColumnNames = BuildInsertColumnList(context);

        // WhereNotExists is replaced before DestinationTableName because the NOT EXISTS clause
        // carries its own @(Model.DestinationTableName) placeholder, which this chain resolves
        // afterwards.
        sql = sql.Replace("@(Model.BeginLock)", beginLock)
            .Replace("@(Model.ReleaseLock)", releaseLock)
            .Replace("@(Model.WhereNotExists)", BuildNotExistsClause(context))
            .Replace("@(Model.DestinationTableName)", operation.context.DestinationTableName)
            .Replace("@(Model.InsertColumnNames)", insertColumnNames)
            .Replace("@(Model.InsertStagingNames)", insertStagingNames);

        sql = ExpandStagingTable(context, command, sql);

        // An empty column list can only come from the VALUES () templates, whose
        // @(Model.EmptyValueList) is filled here.
        if (string.IsNullOrEmpty(insertColumnNames))
        {
            if (context.BulkOperation.InsertIfNotExists)
            {
                throw new Exception("Oops! You cannot perform an insert with no columns when using the InsertIfNotExists option. At least one column must be included in the insert.");
            }

            // Row count of this batch; for example, StartIndex 0 and EndIndex 2 give 3 rows and
            // "(), (), ()".
            int rowCount = context.EndIndex - context.StartIndex + 1;
            var emptyValueList = new StringBuilder();

            for (int index = 0; index < rowCount; index++)
            {
                if (index > 0)
                {
                    emptyValueList.Append(", ");
                }

                emptyValueList.Append("()");
            }

            sql = sql.Replace("@(Model.EmptyValueList)", emptyValueList.ToString());
        }

        // Output placeholders are filled only when one of the output templates was chosen.
        if (requiresIdentityFetch)
        {
            // Identity path: @(Model.IdentityColumnName) is set to the escaped identity name used
            // in the range select.
            if (operation.context.DestinationTable.IdentityColumn != null && context.IsSingleKeyMatch != true)
            {
                sql = sql.Replace("@(Model.OutputInserted)", BuildInsertedOutputList(context)).Replace("@(Model.IdentityColumnName)", operation.context.DestinationTable.IdentityColumn.EscapedName);
            }
            else if (!string.IsNullOrEmpty(primaryKeyJoin))
            {
                // Key-join path: the join is set a second time because the output select's
                // placeholder was left after the first chain.
                sql = sql.Replace("@(Model.OutputInserted)", BuildInsertedOutputList(context)).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin);
            }
            else
            {
                throw new Exception(ExceptionMessage.MySql_NoOutput);
            }
        }

        command.CommandText += sql;

        // Sets beginLock and releaseLock, which the Replace chain above reads. When
        // MySqlDisableLocking is true both stay empty and no lock text is emitted.
        void ApplyLock()
        {
            if (!operation.MySqlDisableLocking)
            {
                // UseNamedLock is recorded only when identities are fetched; otherwise its earlier
                // value stays.
                ApplyOptionalFlag(context, requiresIdentityFetch, useTransaction);
                // UseNamedLock is recorded only when identities are fetched back.
                beginLock = useTransaction ? GetLockSql : LockReadSql;
                releaseLock = useTransaction ? ReleaseLockSql : UnlockSql;

                // Only the named-lock SQL contains the lock name placeholder; LOCK TABLES text is
                // left as it is.
                if (useTransaction)
                {
                    beginLock = beginLock.Replace("@(Model.DRALAVELNameLock)", context.LockName);
                    releaseLock = releaseLock.Replace("@(Model.DRALAVELNameLock)", context.LockName);
                }
            }
        }
    }

    /// <summary>
    /// Emulates a merge as an update followed by an insert of missing rows. The method chooses the
    /// output and locking templates from whether there is anything to update or insert and whether
    /// an identity range must be read.
    /// </summary>
    public void AppendMergeCommand(OperationContext context, DbCommand command)
    {
        bool replaceIdentityOutput = false;
        bool replaceInsertedOutput = false;
        bool replaceAllOutput = false;
        bool noInsert = false;
        bool noUpdate = false;
        string sql = "";

        string primaryKeyJoin = PrimaryKeyJoin(context);
        ApplySkipKeyFlag(context, primaryKeyJoin);
        string insertStagingNames = BuildInsertStagingList(context);
        // An empty insertable column list means the merge can only update.
        noInsert = insertStagingNames.Length == 0;

        var operation = context.BulkOperation;
        bool hasOutputColumns = operation.context.OutputMappings.Count > 0;
        bool hasOutput = operation.ForceSelectOutput || context.BulkOperation.context.RequiresOutput;
        bool useTransaction = operation.Transaction != null || Transaction.Current != null || context.BulkOperation.UseGetLock;

        string updateSetStagingNames = "";
        string beginLock = "";
        string releaseLock = "";

        // A non-empty update column set can still filter down to an empty SET clause because of
        // the per-action ignore flags, and that also counts as no update.
        if (operation.context.UpdateColumns.Count > 0)
        {
            updateSetStagingNames = BuildUpdateSetClause(context);

            if (updateSetStagingNames.Length == 0)
            {
                noUpdate = true;
            }
        }
        else
        {
            noUpdate = true;
        }

        // Tells later stages the update was skipped, unless output from unmodified rows is forced.
        operation.IsUpdateSkipped = noUpdate && !operation.ForceOutputFromUnmodifiedRow;

        // The key-join templates serve tables with no identity, single-key matches, and
        // update-only merges. The identity-range templates are used only when there is an identity
        // and an insert.
        if (operation.context.DestinationTable.IdentityColumn == null || context.IsSingleKeyMatch == true || noInsert)
        {
            if (noInsert)
            {
                // Update-only: the Insert placeholders become empty below.
                sql = hasOutput ? UpdateInsertOrderedCheckSql : hasOutputColumns ? UpdateInsertOrderedSql : UpdateThenInsertSql;

                if (hasOutput)
                {
                    replaceAllOutput = true;
                }
                else if (hasOutputColumns)
                {
                    replaceInsertedOutput = true;
                }
            }
            else
            {
                // When the update is skipped but output columns exist, the check template is still
                // used, because its final select reads back the rows that were inserted.
                if (hasOutput || (hasOutputColumns && noUpdate && !operation.ForceOutputFromUnmodifiedRow))
                {
                    sql = UpdateInsertCheckSql;
                    replaceAllOutput = true;
                }
                else if (hasOutputColumns)
                {
                    sql = UpdateInsertOrderedSql;
                    replaceInsertedOutput = true;
                }
                else
                {
                    sql = UpdateThenInsertSql;
                }
            }
        }
        else
        {
            // Identity case: the insert part runs under the lock and the new rows are read back by
            // LAST_INSERT_ID() range.
            sql = hasOutput ? MergeUpdateInsertIdentitySql : hasOutputColumns ? UpdateInsertIdentityLockSql : UpdateThenInsertSql;

            if (!operation.MySqlDisableLocking)
            {
                ApplyOptionalFlag(context, hasOutputColumns | hasOutput, useTransaction);
                // Uses LockWriteSql where AppendInsertCommand uses LockReadSql.
                beginLock = useTransaction ? GetLockSql : LockWriteSql;
                releaseLock = useTransaction ? ReleaseLockSql : UnlockSql;

                if (useTransaction)
                {
                    beginLock = beginLock.Replace("@(Model.DRALAVELNameLock)", context.LockName);
                    releaseLock = releaseLock.Replace("@(Model.DRALAVELNameLock)", context.LockName);
                }
            }

            // Set only in this branch, where the identity column is known to exist, so
            // dereferencing it below is safe.
            replaceIdentityOutput = hasOutputColumns | hasOutput;
        }

        // @(Model.Update) and @(Model.Insert) are replaced first because their fragments hold
        // placeholders that the main chain fills afterwards.
        if (noUpdate)
        {
            sql = sql.Replace("@(Model.Update)", "");
        }
        else
        {
            sql = sql.Replace("@(Model.Update)", UpdateOnlySql);
        }

        if (noInsert)
        {
            sql = sql.Replace("@(Model.Insert)", "").Replace("@(Model.InsertOrderBy)", "");
        }
        else
        {
            // Both insert fragments are set; each template uses only one of the two placeholders.
            sql = sql.Replace("@(Model.Insert)", InsertNotExistsSql).Replace("@(Model.InsertOrderBy)", InsertNotExistsOrderedSql);
        }

        // Checked after the templates are filled but before anything is appended, so a failed
        // merge leaves the command text unchanged.
        if (noInsert & noUpdate)
        {
            throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
        }

        // A placeholder that the chosen template lacks is simply not found, so one chain serves
        // every template.
        sql = sql.Replace("@(Model.BeginLock)", beginLock)
            .Replace("@(Model.ReleaseLock)", releaseLock)
            .Replace("@(Model.DestinationTableName)", operation.context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
            .Replace("@(Model.UpdateSetStagingNames)", updateSetStagingNames)
            .Replace("@(Model.InsertColumnNames)", BuildInsertColumnList(context))
            .Replace("@(Model.InsertStagingNames)", insertStagingNames)
            .Replace("@(Model.RowNumberCondition)", operation.UseRowNumber ? "AND DRALAVEL_Row_Number = 1 " : "")
            .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", ResolveMatchedCondition(context, true))
            .Replace("@(Model.ResolveSqlMergeMatchedAnd2Column)", ResolveMatchedCondition(context, false));

        sql = ExpandStagingTable(context, command, sql);

        // Only one of the three output branches runs, depending on the template chosen above.
        if (replaceIdentityOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputList(context)).Replace("@(Model.OutputInserted)", BuildInsertedOutputList(context)).Replace("@(Model.IdentityColumnName)", operation.context.DestinationTable.IdentityColumn.EscapedName);
        }
        else if (replaceInsertedOutput)
        {
            sql = sql.Replace("@(Model.OutputInserted)", BuildInsertedOutputList(context));
        }
        else if (replaceAllOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputList(context)).Replace("@(Model.OutputInserted)", BuildInsertedOutputList(context));
        }

        command.CommandText += sql;
    }

    /// <summary>
    /// Single entry point for staging expansion used by each Append*Command method.
    /// </summary>
    public string ExpandStagingTable(OperationContext context, DbCommand command, string sql)
    {
        sql = BuildStagingSelectUnion(context, command, sql);
        return sql;
    }

    /// <summary>
    /// Builds one SELECT per row in the batch, joined by UNION ALL. For each value it creates a
    /// parameter with its type and size but no value; BindRowParameters fills the values later.
    /// </summary>
    public string BuildStagingSelectUnion(OperationContext context, DbCommand command, string sql)
    {
        var operation = context.BulkOperation;
        // Must choose the same column list as BindRowParameters, or the names created here and the
        // names looked up there will not match.
        List<ColumnMapping2> columns = context.BulkOperation.ActionType == BulkOperationActionType.Delete
            ? (operation.context.DeleteKeyColumns.Count > 0 ? operation.context.DeleteKeyColumns : operation.context.PrimaryKeyColumns)
            : operation.context.StagingColumns;

        var selects = new List<string>();

        for (int index = context.StartIndex; index <= context.EndIndex; index++)
        {
            var values = new List<string>();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                // The name is "@" + prefix + row + "_" + column + suffix. With prefix "p", an
                // empty suffix and StartIndex 10, row 12 column 3 gives "@p2_3", or "@p12_3" when
                // UseAbsoluteParameterIndex is set.
                string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? index : index - context.StartIndex) + "_" + columnIndex + context.BulkOperation.CommandParameterSuffix;

                // When DbType equals 0 and a precision is set, the parameter is wrapped in
                // CAST(... AS DECIMAL(precision, scale)), so the union column takes that numeric
                // type.
                if (Equals(column.DestinationColumn.DbType, 0) && column.DestinationColumn.Precision != 0)
                {
                    values.Add($"CAST({parameterName} AS DECIMAL({column.DestinationColumn.Precision}, {column.DestinationColumn.Scale}))" + " AS " + column.StagingName);
                }
                else
                {
                    values.Add(parameterName + " AS " + column.StagingName);
                }

                // Parameters are added here, so expanding twice for the same rows on one command
                // would add duplicate names.
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                ParameterValueSetter(parameter, column.DestinationColumn.DbType);
                parameter.Size = column.DestinationColumn.Size;
                command.Parameters.Add(parameter);
            }

            // Each row becomes "SELECT @p0_0 AS A, @p0_1 AS B"; the AS aliases give the derived
            // StagingTable its column names.
            selects.Add("SELECT " + string.Join(", ", values));
        }

        // The Replace covers every @(Model.StagingTable), so templates that join staging twice
        // reuse the same parameters.
        string stagingTable = string.Join(Environment.NewLine + "UNION ALL ", selects);
        sql = sql.Replace("@(Model.StagingTable)", stagingTable);
        return sql;
    }

    public void ThrowUnsupported(OperationContext context, DbCommand command)
    {
        throw new Exception("Unsupported");
    }

    /// <summary>
    /// Appends an UPDATE, with a select of new values, or with selects of old and new values around
    /// it, depending on whether output or output mappings are requested.
    /// </summary>
    public void AppendUpdateCommand(OperationContext context, DbCommand command)
    {
        var operation = context.BulkOperation;
        bool hasOutputColumns = operation.context.OutputMappings.Count > 0;
        bool hasOutput = operation.ForceSelectOutput || context.BulkOperation.context.RequiresOutput;
        string sql = hasOutput ? UpdateWithDeletedOutputSql : hasOutputColumns ? UpdateWithOutputSql : UpdateSql;

        sql = sql.Replace("@(Model.DestinationTableName)", operation.context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyJoin(context))
            .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
            .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", ResolveMatchedCondition(context, true))
            .Replace("@(Model.ResolveSqlMergeMatchedAnd2Column)", ResolveMatchedCondition(context, false))
            .Replace("@(Model.RowNumberCondition)", operation.UseRowNumber ? "AND DRALAVEL_Row_Number = 1 " : "");

        sql = ExpandStagingTable(context, command, sql);

        // Only the output templates have these placeholders, so the plain update skips them.
        if (hasOutput | hasOutputColumns)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputList(context)).Replace("@(Model.OutputInserted)", BuildInsertedOutputList(context));
        }

        command.CommandText += sql;
    }

    /// <summary>
    /// The merge, update, insert and delete binders all delegate to BindRowParameters.
    /// </summary>
    public void BindMergeParameters(OperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindUpdateParameters(OperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindInsertParameters(OperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindParameters(OperationContext context, DbCommand command)
    {
        BindRowParameters(context, command);
    }

    /// <summary>
    /// Walks BatchRecords in step with the parameter rows: one MoveNext per index from StartIndex
    /// to EndIndex, then a value read per column. It must use the same row and column order as
    /// BuildStagingSelectUnion.
    /// </summary>
    public void BindRowParameters(OperationContext context, DbCommand command)
    {
        var operation = context.BulkOperation;
        List<ColumnMapping2> columns = context.BulkOperation.ActionType == BulkOperationActionType.Delete
            ? (operation.context.DeleteKeyColumns.Count > 0 ? operation.context.DeleteKeyColumns : operation.context.PrimaryKeyColumns)
            : operation.context.StagingColumns;

        // The subset table is read only when subset columns exist.
        bool hasSubset = context.BulkOperation.context.SubsetColumns.Count > 0;
        DataTable subsetTable = null;

        if (hasSubset)
        {
            subsetTable = (DataTable)context.SubsetTable;
        }

        // Synchronize also copies key values into SourceTable and subset columns into
        // SubsetTable, one DataRow per source row.
        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            // SourceTable is cast to DataTable, and one row is added to it for each source row.
            var synchronizeTable = (DataTable)context.SourceTable;

            for (int index = context.StartIndex; index <= context.EndIndex; index++)
            {
                DataRow row = synchronizeTable.NewRow();
                synchronizeTable.Rows.Add(row);
                // MoveNext is called before any value is read, so the enumerator must sit before
                // the batch's first record.
                context.BatchRecords.MoveNext();

                for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                {
                    var column = columns[columnIndex];
                    string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? index : index - context.StartIndex) + "_" + columnIndex + context.BulkOperation.CommandParameterSuffix;
                    object value = context.BatchRecords.GetValue(column.Accessor);

                    // A null value becomes DBNull.Value, so the provider sends SQL NULL. The
                    // indexer lookup needs the parameter created by BuildStagingSelectUnion.
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;

                    // Only key columns are copied into the row, under their destination names.
                    if (operation.context.PrimaryKeyColumns.Contains(column))
                    {
                        row[column.DestinationName] = value;
                    }
                }

                if (hasSubset)
                {
                    DataRow subsetRow = subsetTable.NewRow();
                    subsetTable.Rows.Add(subsetRow);

                    foreach (var column in context.BulkOperation.context.SubsetColumns)
                    {
                        object value = context.BatchRecords.GetValue(column.Accessor);
                        // Subset values go into columns named with BulkTableProvider.SubsetPrefix
                        // in front of the column name.
                        subsetRow[BulkTableProvider.SubsetPrefix + column.Name] = value;
                    }
                }
            }

            return;
        }

        // Non-synchronize path: the same binding without copying to DataTables.
        for (int index = context.StartIndex; index <= context.EndIndex; index++)
        {
            context.BatchRecords.MoveNext();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                string parameterName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.UseAbsoluteParameterIndex ? index : index - context.StartIndex) + "_" + columnIndex + context.BulkOperation.CommandParameterSuffix;
                object value = context.BatchRecords.GetValue(column.Accessor);

                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// Sets the IndexStart and IndexEnd parameters to 0 and int.MaxValue, so the range they bound
    /// takes every row.
    /// </summary>
    public void BindIndexParameters(OperationContext context, DbCommand command)
    {
        // With absolute indexing the names carry StartIndex, for example "@p10_IndexStart", so
        // several batches in one command do not clash.
        string indexPart = context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex.ToString() + "_" : "";
        string indexStartName = "@" + context.BulkOperation.CommandParameterPrefix + indexPart + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string indexEndName = "@" + context.BulkOperation.CommandParameterPrefix + indexPart + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;

        command.Parameters[indexStartName].Value = 0;
        command.Parameters[indexEndName].Value = int.MaxValue;
    }

    public void BindDeleteParameters(OperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    /// <summary>
    /// Returns a NOT EXISTS filter on the key when InsertIfNotExists is set, otherwise an empty
    /// string. The text starts with a newline so it follows ") AS StagingTable" on a new line.
    /// </summary>
    public string BuildNotExistsClause(OperationContext context)
    {
        var operation = context.BulkOperation;

        if (operation.InsertIfNotExists)
        {
            string condition = "";

            // Composite keys with the null check enabled use BuildKeyComparison, so nullable key
            // parts match NULL to NULL and the key formulas are honored.
            if (!operation.DisablePrimaryKeyNullCheck && operation.context.PrimaryKeyColumns.Count > 1)
            {
                condition = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x => BuildKeyComparison(context.BulkOperation, x)));
            }
            else
            {
                // Single keys, or a disabled null check, get plain equality; a NULL key then never
                // counts as existing.
                condition = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x => "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
            }

            if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
            {
                condition += " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
            }

            // The returned text still contains @(Model.DestinationTableName), so callers must
            // replace it after this clause is inserted.
            return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + condition + ")";
        }

        return "";
    }

    /// <summary>
    /// Builds and caches the destination columns for INSERT, leaving out the columns ignored for
    /// the current action.
    /// </summary>
    public string BuildInsertColumnList(OperationContext context)
    {
        if (string.IsNullOrEmpty(InsertColumnList))
        {
            var operation = context.BulkOperation;
            bool keepIdentity = (operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity)
                                || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity)
                                || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity);

            // The keep-identity flag for the current action chooses the column set that includes
            // the identity column.
            List<ColumnMapping2> columns = keepIdentity ? operation.context.InsertColumnsWithIdentity : operation.context.InsertColumns;

            // This filter must stay identical to the one in BuildInsertStagingList, because the
            // two lists are matched by position in INSERT (...) SELECT ....
            InsertColumnList = string.Join(", ", columns.Where(x =>
            {
                if (context.BulkOperation.ActionType == BulkOperationActionType.Insert && (x.IgnoreOnInsert || (x.ColumnMapping != null && x.ColumnMapping.IgnoreOnInsert)))
                {
                    return false;
                }

                if (context.BulkOperation.ActionType == BulkOperationActionType.Merge && (x.IgnoreOnMergeInsert || (x.ColumnMapping != null && x.ColumnMapping.IgnoreOnMergeInsert)))
                {
                    return false;
                }

                // For synchronize, the column is kept only when neither the column nor its mapping
                // ignores it on insert.
                if (context.BulkOperation.ActionType == BulkOperationActionType.Synchronize)
                {
                    return !x.IgnoreOnSynchronizeInsert && (x.ColumnMapping == null || !x.ColumnMapping.IgnoreOnSynchronizeInsert);
                }

                return true;
            }).Select(x => x.DestinationName));
        }

        return InsertColumnList;
    }

    /// <summary>
    /// Staging side of the insert: the same columns in the same order as BuildInsertColumnList.
    /// </summary>
    public string BuildInsertStagingList(OperationContext context)
    {
        if (string.IsNullOrEmpty(InsertStagingList))
        {
            var operation = context.BulkOperation;
            bool keepIdentity = (operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity)
                                || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity)
                                || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity);

            List<ColumnMapping2> columns = keepIdentity ? operation.context.InsertColumnsWithIdentity : operation.context.InsertColumns;

            InsertStagingList = string.Join(", ", columns.Where(x =>
            {
                if (context.BulkOperation.ActionType == BulkOperationActionType.Insert && (x.IgnoreOnInsert || (x.ColumnMapping != null && x.ColumnMapping.IgnoreOnInsert)))
                {
                    return false;
                }

                if (context.BulkOperation.ActionType == BulkOperationActionType.Merge && (x.IgnoreOnMergeInsert || (x.ColumnMapping != null && x.ColumnMapping.IgnoreOnMergeInsert)))
                {
                    return false;
                }

                if (context.BulkOperation.ActionType == BulkOperationActionType.Synchronize)
                {
                    return !x.IgnoreOnSynchronizeInsert && (x.ColumnMapping == null || !x.ColumnMapping.IgnoreOnSynchronizeInsert);
                }

                // A non-empty InsertFormula replaces the staging column reference, so the
                // destination receives the formula's value in that position.
                return true;
            }).Select(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.InsertFormula) ? x.ColumnMapping.InsertFormula : x.StagingName));
        }

        return InsertStagingList;
    }

    /// <summary>
    /// Builds the old-value output columns as "DestinationTable.x AS y", read before the change.
    /// </summary>
    public string BuildDeletedOutputList(OperationContext context)
    {
        if (string.IsNullOrEmpty(DeletedOutputList))
        {
            DeletedOutputList = string.Join(", ", context.BulkOperation.context.DeletedOutputColumns.Select(x => "DestinationTable." + x.DestinationName + " AS " + x.StagingName));

            // "1" keeps the SELECT valid when no output columns are mapped.
            if (string.IsNullOrEmpty(DeletedOutputList))
            {
                DeletedOutputList = "1";
            }
        }

        return DeletedOutputList;
    }

    /// <summary>
    /// New-value counterpart of BuildDeletedOutputList, with the same "1" fallback.
    /// </summary>
    public string BuildInsertedOutputList(OperationContext context)
    {
        if (string.IsNullOrEmpty(InsertedOutputList))
        {
            InsertedOutputList = string.Join(", ", context.BulkOperation.context.InsertedOutputColumns.Select(x => "DestinationTable." + x.DestinationName + " AS " + x.StagingName));

            if (string.IsNullOrEmpty(InsertedOutputList))
            {
                InsertedOutputList = "1";
            }
        }

        return InsertedOutputList;
    }

    /// <summary>
    /// Returns the key join for the current action, building it with BuildPrimaryKeyJoin on first
    /// use. Delete is rebuilt on every call. Any other action type throws.
    /// </summary>
    public string PrimaryKeyJoin(OperationContext context)
    {
        var operation = context.BulkOperation;

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdatePrimaryKeyJoinCache))
            {
                UpdatePrimaryKeyJoinCache = BuildPrimaryKeyJoin(operation);
            }

            return UpdatePrimaryKeyJoinCache;
        }

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(InsertPrimaryKeyJoinCache))
            {
                InsertPrimaryKeyJoinCache = BuildPrimaryKeyJoin(operation);
            }

            return InsertPrimaryKeyJoinCache;
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            DeletePrimaryKeyJoinCache = BuildPrimaryKeyJoin(operation);

            return DeletePrimaryKeyJoinCache;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergePrimaryKeyJoinCache))
            {
                MergePrimaryKeyJoinCache = BuildPrimaryKeyJoin(operation);
            }

            return MergePrimaryKeyJoinCache;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(SynchronizePrimaryKeyJoinCache))
            {
                SynchronizePrimaryKeyJoinCache = BuildPrimaryKeyJoin(operation);
            }

            return SynchronizePrimaryKeyJoinCache;
        }

        throw new Exception("Unsupport Action!!!");
    }

    /// <summary>
    /// Builds the ON condition that ties destination rows to staged rows for each action. Composite
    /// keys use null-aware comparisons unless the null check is disabled, and a per-action AND
    /// formula can be appended.
    /// </summary>
    public static string BuildPrimaryKeyJoin(BulkOperation operation)
    {
        string primaryKeyJoin = null;

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            // For example, keys A (nullable) and B give "(DestinationTable.A = StagingTable.A OR
            // (DestinationTable.A IS NULL AND StagingTable.A IS NULL)) AND DestinationTable.B =
            // StagingTable.B".
            if (operation.DisablePrimaryKeyNullCheck == false && operation.context.PrimaryKeyColumns.Count > 1)
            {
                primaryKeyJoin = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x => BuildKeyComparison(operation, x)));
            }
            else
            {
                // In the single-key or no-null-check case, a per-column UpdateKeyFormula takes the
                // place of the staging column on the right side.
                primaryKeyJoin = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x =>
                    x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.UpdateKeyFormula)
                        ? "DestinationTable." + x.DestinationName + " = " + x.ColumnMapping.UpdateKeyFormula
                        : "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
            }

            // The formula is appended after the key comparisons, so it narrows the match and never
            // widens it.
            if (!string.IsNullOrEmpty(operation.UpdatePrimaryKeyAndFormula))
            {
                primaryKeyJoin += " AND ( " + operation.UpdatePrimaryKeyAndFormula + " )";
            }

            return primaryKeyJoin;
        }

        // The insert branch uses no per-column key formula in its plain path, and
        // BuildKeyComparison has no Insert case either.
        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (operation.DisablePrimaryKeyNullCheck == false && operation.context.PrimaryKeyColumns.Count > 1)
            {
                primaryKeyJoin = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x => BuildKeyComparison(operation, x)));
            }
            else
            {
                primaryKeyJoin = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x => "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
            }

            if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
            {
                primaryKeyJoin += " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
            }

            return primaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            if (operation.DisablePrimaryKeyNullCheck == false && operation.context.PrimaryKeyColumns.Count > 1)
            {
                primaryKeyJoin = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x => BuildKeyComparison(operation, x)));
            }
            else
            {
                primaryKeyJoin = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x =>
                    x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.DeleteKeyFormula)
                        ? "DestinationTable." + x.DestinationName + " = " + x.ColumnMapping.DeleteKeyFormula
                        : "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
            }

            if (!string.IsNullOrEmpty(operation.DeletePrimaryKeyAndFormula))
            {
                primaryKeyJoin += " AND ( " + operation.DeletePrimaryKeyAndFormula + " )";
            }

            return primaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (operation.DisablePrimaryKeyNullCheck == false && operation.context.PrimaryKeyColumns.Count > 1)
            {
                primaryKeyJoin = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x => BuildKeyComparison(operation, x)));
            }
            else
            {
                primaryKeyJoin = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x =>
                    x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.MergeKeyFormula)
                        ? "DestinationTable." + x.DestinationName + " = " + x.ColumnMapping.MergeKeyFormula
                        : "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
            }

            if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
            {
                primaryKeyJoin += " AND ( " + operation.MergePrimaryKeyAndFormula + " )";
            }

            return primaryKeyJoin;
        }

        // The synchronize branch appends no AND formula.
        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (operation.DisablePrimaryKeyNullCheck == false && operation.context.PrimaryKeyColumns.Count > 1)
            {
                primaryKeyJoin = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x => BuildKeyComparison(operation, x)));
            }
            else
            {
                primaryKeyJoin = string.Join(" AND ", operation.context.PrimaryKeyColumns.Select(x =>
                    x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.SynchronizeKeyFormula)
                        ? "DestinationTable." + x.DestinationName + " = " + x.ColumnMapping.SynchronizeKeyFormula
                        : "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
            }

            return primaryKeyJoin;
        }

        throw new Exception("Unsupport Action!!!");
    }

    /// <summary>
    /// Builds one key comparison: a per-action key formula when set, a null-aware equality for
    /// nullable destination columns, or else plain equality.
    /// </summary>
    public static string BuildKeyComparison(BulkOperation operation, ColumnMapping2 item)
    {
        string keyComparison;

        string customSqlOperation = "";

        // The switch has no Insert case, so inserts always fall through to the nullable or plain
        // comparison.
        if (item.ColumnMapping != null)
        {
            switch (operation.ActionType)
            {
                case BulkOperationActionType.Delete:
                    customSqlOperation = item.ColumnMapping.DeleteKeyFormula;
                    break;
                case BulkOperationActionType.Merge:
                    customSqlOperation = item.ColumnMapping.MergeKeyFormula;
                    break;
                case BulkOperationActionType.Update:
                    customSqlOperation = item.ColumnMapping.UpdateKeyFormula;
                    break;
                case BulkOperationActionType.Synchronize:
                    customSqlOperation = item.ColumnMapping.SynchronizeKeyFormula;
                    break;
            }
        }

        if (!string.IsNullOrEmpty(customSqlOperation))
        {
            keyComparison = "DestinationTable." + item.DestinationName + " = " + customSqlOperation;
        }
        else if (item.DestinationColumn != null && item.DestinationColumn.IsNullable)
        {
            // NULL = NULL is not true in SQL, so the explicit IS NULL pair lets nullable key parts
            // match.
            keyComparison = "(DestinationTable." + item.DestinationName + " = StagingTable." + item.StagingName + " OR (DestinationTable." + item.DestinationName + " IS NULL AND StagingTable." + item.StagingName + " IS NULL))";
        }
        else
        {
            keyComparison = "DestinationTable." + item.DestinationName + " = StagingTable." + item.StagingName;
        }

        return keyComparison;
    }

    /// <summary>
    /// Builds and caches the SET list for the current action. Per column, UpdateFormula wins, then
    /// the coalesce form, then the coalesce-destination form, then plain assignment.
    /// </summary>
    public string BuildUpdateSetClause(OperationContext context)
    {
        if (string.IsNullOrEmpty(UpdateSetClauseCache))
        {
            // For an update started from a synchronize soft delete, the formula is used verbatim
            // as the whole SET list.
            if (context.BulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                UpdateSetClauseCache = context.BulkOperation.SynchronizeSoftDeleteFormula;
            }
            else
            {
                // Columns ignored for the current action are dropped; for synchronize, both the
                // column flag and the mapping flag are checked.
                UpdateSetClauseCache = string.Join(", ", context.BulkOperation.context.UpdateColumns.Where(x =>
                {
                    var operation = context.BulkOperation;

                    if (operation.ActionType == BulkOperationActionType.Update && (x.IgnoreOnUpdate || (x.ColumnMapping != null && x.ColumnMapping.IgnoreOnUpdate)))
                    {
                        return false;
                    }

                    if (operation.ActionType == BulkOperationActionType.Merge && (x.IgnoreOnMergeUpdate || (x.ColumnMapping != null && x.ColumnMapping.IgnoreOnMergeUpdate)))
                    {
                        return false;
                    }

                    if (operation.ActionType == BulkOperationActionType.Synchronize)
                    {
                        return !x.IgnoreOnSynchronizeUpdate && (x.ColumnMapping == null || !x.ColumnMapping.IgnoreOnSynchronizeUpdate);
                    }

                    return true;
                }).Select(x =>
                {
                    var operation = context.BulkOperation;

                    // The formula becomes the right side as written.
                    if (x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.UpdateFormula))
                    {
                        return "DestinationTable." + x.DestinationName + " = " + x.ColumnMapping.UpdateFormula;
                    }

                    // Any one of these column, mapping or operation flags for the current action
                    // turns on the coalesce form.
                    bool useCoalesce = (x.ColumnMapping != null && x.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                                       || (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce)
                                       || (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce)
                                       || (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce)
                                       || (operation.ActionType == BulkOperationActionType.Update && x.UseCoalesceOnUpdate)
                                       || (operation.ActionType == BulkOperationActionType.Merge && x.UseCoalesceOnMergeUpdate)
                                       || (operation.ActionType == BulkOperationActionType.Synchronize && x.UseCoalesceOnSynchronizeUpdate);

                    if (useCoalesce)
                    {
                        // Keeps the current value when staging is NULL: staging NULL with
                        // destination 5 leaves 5, and staging 7 writes 7.
                        return "DestinationTable." + x.DestinationName + " = IFNULL(StagingTable." + x.StagingName + ", DestinationTable." + x.DestinationName + ")";
                    }

                    // Checked only when the coalesce form was not chosen.
                    bool useCoalesceDestination = (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination)
                                                  || (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination)
                                                  || (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination)
                                                  || (operation.ActionType == BulkOperationActionType.Update && x.UseCoalesceDestinationOnUpdate)
                                                  || (operation.ActionType == BulkOperationActionType.Merge && x.UseCoalesceDestinationOnMergeUpdate)
                                                  || (operation.ActionType == BulkOperationActionType.Synchronize && x.UseCoalesceDestinationOnSynchronizeUpdate);

                    if (useCoalesceDestination)
                    {
                        // Writes only into an empty destination: destination NULL with staging 7
                        // becomes 7, and destination 5 stays 5.
                        return "DestinationTable." + x.DestinationName + " = IFNULL(DestinationTable." + x.DestinationName + ", StagingTable." + x.StagingName + ")";
                    }

                    return "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName;
                }));
            }
        }

        return UpdateSetClauseCache;
    }

    #endregion
}
