/*
 * Builds MySQL-style bulk DELETE, INSERT, UPDATE and update-then-insert statements for one batch
 * of rows. It fills the @(Model.X) placeholders in string templates and appends the result to a
 * DbCommand. Each Append*Command method picks a template from the operation's settings and fills
 * it with fragments from the Build* helpers. It then inlines the batch as a UNION ALL of parameter
 * SELECTs, creating one typed parameter per row and column with no value yet. BindBulkParameters
 * later walks the same rows and columns, rebuilds the same parameter names and assigns the values
 * from batch.ColumnMappings, so the naming in both places must stay identical. Column lists, key
 * conditions and matched conditions are cached in public fields on first use, so a later call with
 * another operation gets the first operation's fragments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Text;
using System.Transactions;
using GarbeNia;

internal class SqlStatementBuilder2
{
    /// <summary>
    /// Linq to SQL XML mapping skeleton that CreateMappingSource fills with the table name, the
    /// entity type's full name (used for both Member and Type Name) and one Column element per
    /// override column.
    /// </summary>
    internal const string XmlMappingTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"QuaroRix\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";

    /// <summary>
    /// Plain delete joining the destination to the inlined staging rows on the key condition;
    /// WhereMatched is either empty or 'WHERE 1 = 1' followed by the matched condition, which
    /// starts with AND.
    /// </summary>
    internal const string DeleteTemplate = @"DELETE  DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@(Model.WhereMatched)
;";

    /// <summary>
    /// The rows to be deleted are selected before the DELETE, with the same join and filter,
    /// because after the DELETE they can no longer be read; each output row carries the staging
    /// ZZZ_Index and the label 'DELETE'.
    /// </summary>
    internal const string DeleteWithOutputTemplate = @"SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, @(Model.OutputDeleted)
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
    /// WhereNotExists is empty unless InsertIfNotExists is set, and ORDER BY ZZZ_Index inserts the
    /// rows in staging order.
    /// </summary>
    internal const string InsertSelectTemplate = @"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY ZZZ_Index;
";

    /// <summary>
    /// After the insert, the new rows are read back by identity: in MySQL, LAST_INSERT_ID() is the
    /// first generated value of the last multi-row insert and row_count() the number of rows it
    /// added, so 3 rows starting at 100 give the range 100 to 102. The identity value itself is
    /// returned as ZZZ_Index.
    /// </summary>
    internal const string InsertIdentitySelectTemplate = @"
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
";

    /// <summary>
    /// Reads inserted rows back by re-joining the destination to the same staging rows on the key
    /// condition instead of by identity range, so it needs a non-empty key condition.
    /// </summary>
    internal const string InsertSelectOutputTemplate = @"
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
    /// InsertIdentitySelectTemplate inside LOCK TABLES; MySQL requires every alias used while
    /// tables are locked to be listed as well, hence the second entry for the DestinationTable
    /// alias.
    /// </summary>
    internal const string MySqlInsertIdentityLockTemplate = @"LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;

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

UNLOCK TABLES;
";

    /// <summary>
    /// Used when no column is inserted: EmptyValueList becomes one '()' per row, so every column
    /// takes its default.
    /// </summary>
    internal const string InsertValuesTemplate = @"INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList)
;";

    /// <summary>
    /// Empty-tuple insert followed by the same identity-range read-back as
    /// InsertIdentitySelectTemplate.
    /// </summary>
    internal const string InsertValuesIdentityTemplate = @"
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
    /// Lock variant of InsertValuesIdentityTemplate, chosen under the same rule as the other lock
    /// templates.
    /// </summary>
    internal const string MySqlInsertValuesLockTemplate = @"LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;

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
    /// The matched condition extends the ON clause, so rows that fail it are not joined and
    /// therefore not updated.
    /// </summary>
    internal const string UpdateJoinTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
SET     @(Model.UpdateSetStagingNames)
;";

    /// <summary>
    /// After the update, the updated rows are read back through the same join, each labelled
    /// 'UPDATE'.
    /// </summary>
    internal const string UpdateJoinOutputTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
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
    /// Old values are selected before the UPDATE and new values after it; the last SELECT uses the
    /// condition resolved with false (ResolveSqlMergeMatchedAnd2Column) in its ON clause instead of
    /// the first one.
    /// </summary>
    internal const string UpdateDeleteOutputTemplate = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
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
    /// Insert piece substituted for @(Model.Insert) in the merge templates; staging rows whose key
    /// already exists in the destination are skipped.
    /// </summary>
    internal const string InsertNotExistsTemplate = @"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE 
    @(Model.PrimaryKeyStagingJoin)
);";

    /// <summary>
    /// Ordered insert piece substituted for @(Model.InsertOrderBy) in the lock templates, so
    /// identities follow staging order before the LAST_INSERT_ID range is read.
    /// </summary>
    internal const string InsertNotExistsOrderedTemplate = @"INSERT  INTO @(Model.DestinationTableName)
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
    /// Update piece substituted for @(Model.Update) in the merge templates; its own placeholders
    /// are filled afterwards by the general replace chain.
    /// </summary>
    internal const string UpdateJoinSetTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn) 
SET     @(Model.UpdateSetStagingNames);";

    /// <summary>
    /// Merge with no output: update, then insert, either piece blank when it has no columns.
    /// </summary>
    internal const string UpdateInsertTemplate = @"@(Model.Update)

@(Model.Insert)";

    /// <summary>
    /// Identity-keyed merge with full output: old values first, then update and insert, then a
    /// UNION ALL of the updated rows labelled by staging index and the inserted rows labelled by
    /// identity value.
    /// </summary>
    internal const string MergeUpdateInsertOutputTemplate = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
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
UNION ALL
SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY ZZZ_Index;
";

    /// <summary>
    /// The final key-joined SELECT finds rows whether they were updated or inserted, and labels
    /// them all 'TOCHECK' instead of telling them apart.
    /// </summary>
    internal const string MergeToCheckTemplate = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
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
    /// Chosen when nothing is inserted, so every row found by the final join is labelled 'UPDATE'.
    /// </summary>
    internal const string MergeToCheckOrderedTemplate = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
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
    /// Lock variant of MergeUpdateInsertOutputTemplate: the update and its read-back run before
    /// LOCK TABLES, and only the ordered insert and its identity-range read-back run inside the
    /// lock.
    /// </summary>
    internal const string MySqlMergeLockTemplate = @"SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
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

LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;

@(Model.InsertOrderBy)

SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY ZZZ_Index;

UNLOCK TABLES;
";

    /// <summary>
    /// Identity-keyed merge when only filters ask for output: updated rows by staging index,
    /// inserted rows by identity range, and no old values.
    /// </summary>
    internal const string MergeUnionTemplate = @"
@(Model.Update)

@(Model.Insert)

SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn) 
UNION ALL
SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY ZZZ_Index;
";

    /// <summary>
    /// Output comes from one key-joined SELECT after the update and insert, with every row labelled
    /// 'UPDATE' and no old values.
    /// </summary>
    internal const string MergeOrderedUnionTemplate = @"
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
    /// Lock variant of MergeUnionTemplate with the same split: update and read-back outside the
    /// lock, ordered insert and identity read-back inside it.
    /// </summary>
    internal const string MySqlMergeUnionLockTemplate = @"
@(Model.Update)

SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;

@(Model.InsertOrderBy)

SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY ZZZ_Index;

UNLOCK TABLES;
";

    /// <summary>
    /// MERGE in the T-SQL form with HOLDLOCK, inserting only staging rows without a key match; the
    /// OUTPUT variant below also returns $action, the staging index and both output lists.
    /// </summary>
    internal const string MergeStatementTemplate = @"MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
;";

    internal const string MergeOutputStatementTemplate = @"MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable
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
    /// Fragment caches, filled on first use and tested with IsNullOrEmpty: an empty fragment is
    /// rebuilt on every call, while a non-empty one is returned unchanged for every later batch.
    /// </summary>
    public string InsertColumnNamesCache;
    public string InsertStagingNamesCache;
    public string OutputDeletedCache;
    public string OutputInsertedCache;
    /// <summary>
    /// Per-action key conditions set by BuildKeyCondition; DeleteKeyCondition is reassigned on each
    /// call instead of reused.
    /// </summary>
    public string DeleteKeyCondition;
    public string MergeKeyCondition;
    public string UpdateKeyCondition;
    public string InsertKeyCondition;
    public string SynchronizeKeyCondition;
    public string SpareCommandCache;
    public string SpareOutputCache;
    /// <summary>
    /// Holds the UPDATE SET list built by BuildUpdateSetNames.
    /// </summary>
    public string SoftDeleteFormulaCache;
    /// <summary>
    /// Filled by AppendNotMatchedCondition and AppendMatchedCondition; when non-empty both begin
    /// with ' AND' so they can follow an ON clause or 'WHERE 1 = 1'.
    /// </summary>
    public string NotMatchedCondition;
    public string MatchedCondition;

    /// <summary>
    /// Sets a new parameter's type from the schema column's DbType while the staging SELECTs are
    /// built; assigning another delegate changes how parameters are typed.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter = DbParameterBinder.SetMySqlDbType;

    /// <summary>
    /// Builds the requested condition if still empty and returns it; true feeds
    /// ResolveSqlMergeMatchedAndColumn, and false feeds ResolveSqlMergeMatchedAnd2Column, which the
    /// templates use in the SELECT that runs after an update.
    /// </summary>
    public string ResolveMatchedCondition(BulkBatch batch, bool isMatched)
    {
        if (isMatched)
        {
            AppendMatchedCondition(batch);
            return MatchedCondition;
        }

        AppendNotMatchedCondition(batch);
        return NotMatchedCondition;
    }

    /// <summary>
    /// Builds MatchedCondition once: a null-safe equality for each partition column, then, by
    /// action type, a test that at least one column of one list differs, a test that all columns of
    /// another list are equal, and the action's formula.
    /// </summary>
    public void AppendMatchedCondition(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(MatchedCondition))
        {
            var operation = batch.Operation;

            // A partition with Collation x and SourceName y gives '(DestinationTable.x =
            // StagingTable.y OR (DestinationTable.x IS NULL AND StagingTable.y IS NULL))'; several
            // are joined with AND.
            MatchedCondition = string.Join(" AND ", operation.Context.Partitions.Select(c =>
            {
                return "(DestinationTable." + c.Collation + " = StagingTable." + c.SourceName + " OR (DestinationTable." + c.Collation + " IS NULL AND StagingTable." + c.SourceName + " IS NULL))";
            }));

            if (!string.IsNullOrEmpty(MatchedCondition))
            {
                // Wrapped so the result starts with ' AND', ready to extend an ON clause or follow
                // 'WHERE 1 = 1'; with no partitions it stays empty and the lists below start it
                // instead.
                MatchedCondition = " AND ( " + MatchedCondition + " ) ";
            }

            if (operation.ActionType == BulkOperationActionType.Update)
            {
                if (operation.Context.Orderings.Count > 0)
                {
                    // OR over columns: a row qualifies when any one of them differs, where NULL
                    // against a value counts as different and NULL against NULL does not.
                    MatchedCondition = MatchedCondition + " AND (" + string.Join(" OR ", operation.Context.Orderings.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }
                if (operation.Context.Groupings.Count > 0)
                {
                    // AND over columns: every one of them must be equal or NULL on both sides.
                    MatchedCondition = MatchedCondition + " AND (" + string.Join(" AND ", operation.Context.Groupings.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }

                // The user formula is appended verbatim inside parentheses.
                if (!string.IsNullOrEmpty(operation.UpdateMatchedAndFormulaSetting))
                {
                    MatchedCondition = MatchedCondition + " AND ( " + operation.UpdateMatchedAndFormulaSetting + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Merge)
            {
                // Merge uses the same pattern with Joins as the differ list and Projections as the
                // equal list.
                if (operation.Context.Joins.Count > 0)
                {
                    MatchedCondition = MatchedCondition + " AND (" + string.Join(" OR ", operation.Context.Joins.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }
                if (operation.Context.Projections.Count > 0)
                {
                    MatchedCondition = MatchedCondition + " AND (" + string.Join(" AND ", operation.Context.Projections.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }

                if (!string.IsNullOrEmpty(operation.MergeMatchedAndFormulaSetting))
                {
                    MatchedCondition = MatchedCondition + " AND ( " + operation.MergeMatchedAndFormulaSetting + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Delete)
            {
                // Delete uses the same pattern with Commands as the differ list and Parameters as
                // the equal list.
                if (operation.Context.Commands.Count > 0)
                {
                    MatchedCondition = MatchedCondition + " AND (" + string.Join(" OR ", operation.Context.Commands.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }
                if (operation.Context.Parameters.Count > 0)
                {
                    MatchedCondition = MatchedCondition + " AND (" + string.Join(" AND ", operation.Context.Parameters.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }

                if (!string.IsNullOrEmpty(operation.DeleteMatchedAndFormulaSetting))
                {
                    MatchedCondition = MatchedCondition + " AND ( " + operation.DeleteMatchedAndFormulaSetting + " ) ";
                }
            }
        }
    }

    /// <summary>
    /// Same as AppendMatchedCondition but without the partition part, so the result begins with '
    /// AND (' from the first non-empty list; when every list is empty it stays empty and is rebuilt
    /// on each call.
    /// </summary>
    public void AppendNotMatchedCondition(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(NotMatchedCondition))
        {
            var operation = batch.Operation;

            if (operation.ActionType == BulkOperationActionType.Update)
            {
                if (operation.Context.Orderings.Count > 0)
                {
                    NotMatchedCondition = NotMatchedCondition + " AND (" + string.Join(" OR ", operation.Context.Orderings.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }
                if (operation.Context.Groupings.Count > 0)
                {
                    NotMatchedCondition = NotMatchedCondition + " AND (" + string.Join(" AND ", operation.Context.Groupings.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }

                if (!string.IsNullOrEmpty(operation.UpdateMatchedAndFormulaSetting))
                {
                    NotMatchedCondition = NotMatchedCondition + " AND ( " + operation.UpdateMatchedAndFormulaSetting + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Merge)
            {
                if (operation.Context.Joins.Count > 0)
                {
                    NotMatchedCondition = NotMatchedCondition + " AND (" + string.Join(" OR ", operation.Context.Joins.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }
                if (operation.Context.Projections.Count > 0)
                {
                    NotMatchedCondition = NotMatchedCondition + " AND (" + string.Join(" AND ", operation.Context.Projections.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }

                if (!string.IsNullOrEmpty(operation.MergeMatchedAndFormulaSetting))
                {
                    NotMatchedCondition = NotMatchedCondition + " AND ( " + operation.MergeMatchedAndFormulaSetting + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Delete)
            {
                if (operation.Context.Commands.Count > 0)
                {
                    NotMatchedCondition = NotMatchedCondition + " AND (" + string.Join(" OR ", operation.Context.Commands.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }
                if (operation.Context.Parameters.Count > 0)
                {
                    NotMatchedCondition = NotMatchedCondition + " AND (" + string.Join(" AND ", operation.Context.Parameters.Select(c =>
                    {
                        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.Collation, c.SourceName);
                    })) + ")";
                }

                if (!string.IsNullOrEmpty(operation.DeleteMatchedAndFormulaSetting))
                {
                    NotMatchedCondition = NotMatchedCondition + " AND ( " + operation.DeleteMatchedAndFormulaSetting + " ) ";
                }
            }
        }
    }

    /// <summary>
    /// Sets IsOutputEnabled only while it is null, so the first decision for a batch sticks even if
    /// a later call passes another key condition.
    /// </summary>
    public void SetOutputRequirement(BulkBatch batch, string keyCondition)
    {
        if (!batch.IsOutputEnabled.HasValue)
        {
            batch.IsOutputEnabled = NeedsExistenceCheck(batch.Operation, keyCondition);
        }
    }

    /// <summary>
    /// Decides whether written rows are read back by joining on the key condition instead of by
    /// identity range: AppendInsertCommand and AppendMergeCommand pick the key-join templates when
    /// this is true.
    /// </summary>
    public static bool NeedsExistenceCheck(BulkOperation operation, string keyCondition)
    {
        // With the keep-identity setting for the current action, the result is true only for an
        // identity primary key, a non-empty key condition and exactly one Warnings column; the
        // ColumnPrimaryKeyLambda test below is then never reached.
        if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentitySetting)
            || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentitySetting)
            || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentitySetting))
        {
            if (operation.Context.TargetTable.IdentityColumn != null
                && operation.Context.TargetTable.IdentityColumn.IsPrimaryKey
                && !string.IsNullOrEmpty(keyCondition)
                && operation.Context.Warnings.Count == 1)
            {
                return true;
            }

            return false;
        }

        bool result = false;

        // Otherwise a ColumnPrimaryKeyLambda forces key matching when the key condition does not mention
        // the identity column name, matched case-insensitively.
        if (operation.Context.TargetTable.IdentityColumn != null
            && operation.Context.TargetTable.IdentityColumn.IsPrimaryKey
            && !string.IsNullOrEmpty(keyCondition)
            && operation.ColumnPrimaryKeyLambda != null
            && keyCondition.IndexOf(operation.Context.TargetTable.IdentityColumn.Name, StringComparison.OrdinalIgnoreCase) == -1)
        {
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Appends a DELETE for the batch; RequiresRowsAffected or IsTableResolved selects the template
    /// that first selects the rows it will delete.
    /// </summary>
    public void AppendDeleteCommand(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        bool withOutput = operation.RequiresRowsAffected || operation.Context.IsTableResolved;

        string sql = withOutput ? DeleteWithOutputTemplate : DeleteTemplate;

        string whereMatched = ResolveMatchedCondition(batch, true);
        // The matched condition starts with ' AND', so 'WHERE 1 = 1 ' gives it something to attach
        // to; an empty condition leaves out the WHERE entirely.
        whereMatched = string.IsNullOrEmpty(whereMatched) ? "" : "WHERE 1 = 1 " + whereMatched;

        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildKeyCondition(batch))
            .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeysSetting ? "AND ZZZ_Row_Number = 1 " : "")
            .Replace("@(Model.WhereMatched)", whereMatched);

        // The staging rows are inlined after the other placeholders; this call also adds the
        // batch's parameters to the command.
        sql = ApplyStagingSource(batch, command, sql);

        if (withOutput)
        {
            // OutputDeleted lists the destination primary-key columns, or '1' when there are none.
            sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeleted(batch));
        }

        // Appended instead of assigned, so statements for several batches can build up in one
        // command text.
        command.CommandText += sql;
    }

    /// <summary>
    /// Appends an INSERT ... SELECT, or an INSERT ... VALUES when no column is inserted, choosing
    /// between no output, output by key join and output by identity range, with or without LOCK
    /// TABLES.
    /// </summary>
    public void AppendInsertCommand(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        // Unlike DELETE, output here is also needed whenever Filters are present.
        bool withOutput = operation.RequiresRowsAffected || operation.Context.Filters.Count > 0;
        string sql;

        string keyCondition = BuildKeyCondition(batch);
        SetOutputRequirement(batch, keyCondition);

        // A lock template is avoided whenever the operation's own transaction or an ambient
        // System.Transactions transaction exists; without either, IsDeferred2 decides, and false
        // means the lock is taken.
        bool canSkipLock = operation.Transaction == null && Transaction.Current == null ? batch.Operation.IsDeferred2 : true;

        string insertStagingNames = BuildInsertStagingNames(batch);

        if (insertStagingNames.Length != 0)
        {
            // Key-join read-back is used when there is no identity column or NeedsExistenceCheck
            // asked for it; with no key condition there is nothing to join on, so it throws.
            if (withOutput && (operation.Context.TargetTable.IdentityColumn == null || batch.IsOutputEnabled == true))
            {
                if (string.IsNullOrEmpty(keyCondition))
                {
                    throw new Exception(ExceptionMessage.MySql_NoOutput);
                }

                sql = InsertSelectOutputTemplate;
            }
            else
            {
                sql = withOutput ? (canSkipLock ? InsertIdentitySelectTemplate : MySqlInsertIdentityLockTemplate) : InsertSelectTemplate;
                // IsSynchronized is true exactly when a LOCK TABLES template was chosen.
                batch.IsSynchronized = withOutput ? !canSkipLock : false;
            }
        }
        else
        {
            sql = withOutput ? (canSkipLock ? InsertValuesIdentityTemplate : MySqlInsertValuesLockTemplate) : InsertValuesTemplate;
            batch.IsSynchronized = withOutput ? !canSkipLock : false;
        }

        string insertColumnNames = BuildInsertColumnNames(batch);

        // WhereNotExists must be replaced first, because its clause contains
        // @(Model.DestinationTableName), which the next Replace fills.
        sql = sql.Replace("@(Model.WhereNotExists)", BuildNotExistsClause(batch))
            .Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
            .Replace("@(Model.InsertColumnNames)", insertColumnNames)
            .Replace("@(Model.InsertStagingNames)", insertStagingNames);

        sql = ApplyStagingSource(batch, command, sql);

        // The column list and the staging list use the same filter, so they are empty together,
        // and then the VALUES template was chosen above.
        if (string.IsNullOrEmpty(insertColumnNames))
        {
            if (batch.Operation.InsertIfNotExistsSetting)
            {
                throw new Exception("Oops! You cannot perform an insert with no columns when using the InsertIfNotExists option. At least one column must be included in the insert.");
            }

            // EndIndex is the lower and StartIndex the upper row of the batch: with EndIndex 10
            // and StartIndex 12 there are 3 rows and the list becomes '(), (), ()'.
            int rowCount = batch.StartIndex - batch.EndIndex + 1;
            var emptyValues = new StringBuilder();

            for (int index = 0; index < rowCount; index++)
            {
                if (index > 0)
                {
                    emptyValues.Append(", ");
                }

                emptyValues.Append("()");
            }

            sql = sql.Replace("@(Model.EmptyValueList)", emptyValues.ToString());
        }

        if (withOutput)
        {
            // The identity templates take the identity column name, and the key-join template
            // takes the key condition for its ON clause.
            if (operation.Context.TargetTable.IdentityColumn != null && batch.IsOutputEnabled != true)
            {
                sql = sql.Replace("@(Model.OutputInserted)", BuildOutputInserted(batch))
                    .Replace("@(Model.IdentityColumnName)", operation.Context.TargetTable.IdentityColumn.EscapedName);
            }
            else if (!string.IsNullOrEmpty(keyCondition))
            {
                sql = sql.Replace("@(Model.OutputInserted)", BuildOutputInserted(batch))
                    .Replace("@(Model.PrimaryKeyStagingJoin)", keyCondition);
            }
            else
            {
                throw new Exception(ExceptionMessage.MySql_NoOutput);
            }
        }

        command.CommandText += sql;
    }

    /// <summary>
    /// Appends an update followed by an insert for the batch. The template depends on whether there
    /// are update columns, insert columns, an identity to read back, output needs and a required
    /// lock. Three flags record which output placeholders that template holds.
    /// </summary>
    public void AppendMergeCommand(BulkBatch batch, DbCommand command)
    {
        bool outputIdentity = false;
        bool outputInsertedOnly = false;
        bool outputAll = false;
        bool noInsertColumns = false;
        bool noUpdateColumns = false;
        string sql = "";

        string keyCondition = BuildKeyCondition(batch);
        SetOutputRequirement(batch, keyCondition);

        string insertStagingNames = BuildInsertStagingNames(batch);
        // With no insert columns nothing can be inserted, and the insert piece is blanked below.
        noInsertColumns = insertStagingNames.Length == 0;

        var operation = batch.Operation;
        bool withFilters = operation.Context.Filters.Count > 0;
        bool withOutput = operation.RequiresRowsAffected || batch.Operation.Context.IsTableResolved;

        bool canSkipLock = operation.Transaction == null && Transaction.Current == null ? batch.Operation.IsDeferred2 : true;

        string updateSetNames = "";

        // Without Batches there is no SET list, so the update piece is blanked.
        if (operation.Context.Batches.Count > 0)
        {
            updateSetNames = BuildUpdateSetNames(batch);
            noUpdateColumns = updateSetNames.Length == 0;
        }
        else
        {
            noUpdateColumns = true;
        }

        // Streaming is on only when nothing is updated and output from unmodified rows is not
        // forced.
        operation.EnableStreaming = noUpdateColumns && !operation.ForceOutputFromUnmodifiedRow;

        // Key-join output is used when there is no identity column, when NeedsExistenceCheck asked
        // for it, or when nothing is inserted and so no identity range would exist.
        if (operation.Context.TargetTable.IdentityColumn == null || batch.IsOutputEnabled == true || noInsertColumns)
        {
            if (noInsertColumns)
            {
                sql = withOutput ? MergeToCheckOrderedTemplate : withFilters ? MergeOrderedUnionTemplate : UpdateInsertTemplate;

                if (withOutput)
                {
                    outputAll = true;
                }
                else if (withFilters)
                {
                    outputInsertedOnly = true;
                }
            }
            else
            {
                // With filters, no update columns and no forced output from unmodified rows, the
                // full before-and-after TOCHECK template is used even without
                // RequiresRowsAffected.
                bool checkUnmodifiedRows = withFilters && noUpdateColumns && !operation.ForceOutputFromUnmodifiedRow;

                sql = withOutput || checkUnmodifiedRows ? MergeToCheckTemplate : withFilters ? MergeOrderedUnionTemplate : UpdateInsertTemplate;

                if (withOutput || checkUnmodifiedRows)
                {
                    outputAll = true;
                }
                else if (withFilters)
                {
                    outputInsertedOnly = true;
                }
            }
        }
        else
        {
            // Identity-keyed path: inserted rows come back from the identity range; lock templates
            // follow the same transaction rule as AppendInsertCommand, and IsSynchronized marks
            // when one is chosen.
            sql = withOutput ? (canSkipLock ? MergeUpdateInsertOutputTemplate : MySqlMergeLockTemplate) : withFilters ? (canSkipLock ? MergeUnionTemplate : MySqlMergeUnionLockTemplate) : UpdateInsertTemplate;
            batch.IsSynchronized = withOutput ? !canSkipLock : withFilters ? !canSkipLock : false;
            outputIdentity = withFilters | withOutput;
        }

        // The nested update and insert templates are substituted before the general replace chain,
        // so their own placeholders are filled there.
        if (noUpdateColumns)
        {
            sql = sql.Replace("@(Model.Update)", "");
        }
        else
        {
            sql = sql.Replace("@(Model.Update)", UpdateJoinSetTemplate);
        }

        if (noInsertColumns)
        {
            sql = sql.Replace("@(Model.Insert)", "").Replace("@(Model.InsertOrderBy)", "");
        }
        else
        {
            sql = sql.Replace("@(Model.Insert)", InsertNotExistsTemplate).Replace("@(Model.InsertOrderBy)", InsertNotExistsOrderedTemplate);
        }

        // Checked only after template selection: a merge with neither update nor insert columns
        // fails here.
        if (noInsertColumns & noUpdateColumns)
        {
            throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
        }

        // Both matched conditions are resolved even when the template holds only one of them.
        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", keyCondition)
            .Replace("@(Model.UpdateSetStagingNames)", updateSetNames)
            .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch))
            .Replace("@(Model.InsertStagingNames)", insertStagingNames)
            .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeysSetting ? "AND ZZZ_Row_Number = 1 " : "")
            .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", ResolveMatchedCondition(batch, true))
            .Replace("@(Model.ResolveSqlMergeMatchedAnd2Column)", ResolveMatchedCondition(batch, false));

        sql = ApplyStagingSource(batch, command, sql);

        // Only the placeholders of the chosen template are filled: the identity templates need
        // both output lists and the identity name, and the filter-only ones need just the inserted
        // list.
        if (outputIdentity)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeleted(batch))
                .Replace("@(Model.OutputInserted)", BuildOutputInserted(batch))
                .Replace("@(Model.IdentityColumnName)", operation.Context.TargetTable.IdentityColumn.EscapedName);
        }
        else if (outputInsertedOnly)
        {
            sql = sql.Replace("@(Model.OutputInserted)", BuildOutputInserted(batch));
        }
        else if (outputAll)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeleted(batch))
                .Replace("@(Model.OutputInserted)", BuildOutputInserted(batch));
        }

        command.CommandText += sql;
    }

    /// <summary>
    /// Single point where staging rows are inlined into every statement; it delegates to
    /// BuildStagingSelectUnion.
    /// </summary>
    public string ApplyStagingSource(BulkBatch batch, DbCommand command, string sql)
    {
        sql = BuildStagingSelectUnion(batch, command, sql);

        return sql;
    }

    /// <summary>
    /// Replaces @(Model.StagingTable) with one SELECT per batch row joined by UNION ALL, and adds
    /// one parameter per row and column to the command, with type and size but no value.
    /// </summary>
    public string BuildStagingSelectUnion(BulkBatch batch, DbCommand command, string sql)
    {
        var operation = batch.Operation;

        // Delete reads Sequences, or Fallbacks when Sequences is empty; every other action reads
        // Overrides. BindBulkParameters makes the same choice, and the column order must agree
        // because position x is part of each name.
        List<BulkColumnInfo> columns = batch.Operation.ActionType == BulkOperationActionType.Delete ? (operation.Context.Sequences.Count > 0 ? operation.Context.Sequences : operation.Context.Fallbacks) : operation.Context.Overrides;

        List<string> selects = new List<string>();

        // Rows run from EndIndex up to StartIndex inclusive; if EndIndex is greater, no SELECT is
        // made and the staging source is empty.
        for (int row = batch.EndIndex; row <= batch.StartIndex; row++)
        {
            var values = new List<string>();

            for (int x = 0; x < columns.Count; x++)
            {
                var column = columns[x];

                // Parameter names must match exactly the names that BindBulkParameters computes
                // later. Without CommandParameterAddRowIndexSetting the row part is relative to the batch: row 12 of a
                // batch starting at 10 becomes "2_". With CommandParameterAddRowIndexSetting it is the absolute row
                // number, "12_". The column position x follows, then the suffix.
                var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting + ((!batch.Operation.CommandParameterAddRowIndexSetting) ? (row - batch.EndIndex).ToString() + "_" : row.ToString() + "_") + x + batch.Operation.CommandParameterSuffix;

                if (object.Equals(column.SchemaColumn.DbType, 0) && column.SchemaColumn.Precision != 0)
                {
                    values.Add(string.Format("CAST({0} AS DECIMAL({1}, {2}))", parameterName, column.SchemaColumn.Precision, column.SchemaColumn.Scale) + " AS " + column.SourceName);
                }
                else
                {
                    values.Add(parameterName + " AS " + column.SourceName);
                }

                // Type and size are set here; the value stays unset until BindBulkParameters runs.
                var parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                ParameterValueSetter(parameter, column.SchemaColumn.DbType);
                parameter.Size = column.SchemaColumn.Size;
                command.Parameters.Add(parameter);
            }

            var select = "SELECT " + string.Join(", ", values);

            selects.Add(select);
        }

        // With an empty prefix and suffix and no row-index setting, two rows of columns a and b
        // give 'SELECT @0_0 AS a, @0_1 AS b', a newline, then 'UNION ALL SELECT @1_0 AS a, @1_1 AS
        // b'.
        var stagingSql = string.Join(Environment.NewLine + "UNION ALL ", selects);

        sql = sql.Replace("@(Model.StagingTable)", stagingSql);

        return sql;
    }

    /// <summary>
    /// Throws for every batch and command given.
    /// </summary>
    public void AppendUnsupportedCommand(BulkBatch batch, DbCommand command)
    {
        throw new Exception("Unsupported");
    }

    /// <summary>
    /// Appends an UPDATE joined to the staging rows; when row counts are needed it puts a SELECT
    /// before and after the update, and with filters only it adds one SELECT after it.
    /// </summary>
    public void AppendUpdateCommand(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        bool withFilters = operation.Context.Filters.Count > 0;
        bool withOutput = operation.RequiresRowsAffected || batch.Operation.Context.IsTableResolved;

        string sql = withOutput ? UpdateDeleteOutputTemplate : withFilters ? UpdateJoinOutputTemplate : UpdateJoinTemplate;

        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildKeyCondition(batch))
            .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetNames(batch))
            .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", ResolveMatchedCondition(batch, true))
            .Replace("@(Model.ResolveSqlMergeMatchedAnd2Column)", ResolveMatchedCondition(batch, false))
            .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeysSetting ? "AND ZZZ_Row_Number = 1 " : "");

        sql = ApplyStagingSource(batch, command, sql);

        // Both output lists are offered to Replace; the filter-only template holds just the
        // inserted list, so the other Replace finds nothing.
        if (withOutput | withFilters)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeleted(batch))
                .Replace("@(Model.OutputInserted)", BuildOutputInserted(batch));
        }

        command.CommandText += sql;
    }

    /// <summary>
    /// Builds a Linq to SQL XML mapping for the operation's entity from the Overrides columns, with
    /// DefaultExpression as column name and Converter's string form as member, and opens a
    /// BulkDataContext on Connection2 with it.
    /// </summary>
    public BulkDataContext CreateMappingSource(BulkBatch batch)
    {
        var operation = batch.Operation;

        string xml = XmlMappingTemplate;
        string mapping = xml.Replace("@(Model.DestinationTableName)", operation.Context.MappedName).Replace("@(Model.EntityType)", operation.EntityType.FullName);

        xml = mapping.Replace("@(Model.ColumnMappings)", string.Join(Environment.NewLine, operation.Context.Overrides.Select(c =>
        {
            return "<Column Name=\"" + c.DefaultExpression + "\" Member=\"" + c.Converter.ToString() + "\" />";
        })));

        return new BulkDataContext(operation.Connection2, XmlMappingSource.FromXml(xml));
    }

    /// <summary>
    /// The synchronize and retry variants append no SQL; they only assign values, looking up by
    /// name the parameters that an earlier staging build created.
    /// </summary>
    public void AppendSynchronizeCommand(BulkBatch batch, DbCommand command)
    {
        AppendBulkCommand(batch, command);
    }

    public void AppendSynchronizeInsertCommand(BulkBatch batch, DbCommand command)
    {
        AppendBulkCommand(batch, command);
    }

    public void AppendSynchronizeMergeCommand(BulkBatch batch, DbCommand command)
    {
        AppendBulkCommand(batch, command);
    }

    public void AppendBulkCommand(BulkBatch batch, DbCommand command)
    {
        BindBulkParameters(batch, command);
    }

    /// <summary>
    /// Assigns values to the parameters created by BuildStagingSelectUnion: for each row it
    /// advances batch.ColumnMappings once, reads each column through its Converter, and stores the
    /// value with null sent as DBNull.Value.
    /// </summary>
    public void BindBulkParameters(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;

        // Must match the column choice in BuildStagingSelectUnion, since the column position is
        // part of each parameter name.
        List<BulkColumnInfo> columns = batch.Operation.ActionType == BulkOperationActionType.Delete ? (operation.Context.Sequences.Count > 0 ? operation.Context.Sequences : operation.Context.Fallbacks) : operation.Context.Overrides;

        bool withNotices = batch.Operation.Context.Notices.Count > 0;
        DataTable sequenceTable = null;

        if (withNotices)
        {
            sequenceTable = (DataTable)batch.Sequence;
        }

        // Synchronize also records each row in the batch.Parameters table and, when Notices exist,
        // in the batch.Sequence table, then returns.
        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            var parameterTable = (DataTable)batch.Parameters;

            for (int row = batch.EndIndex; row <= batch.StartIndex; row++)
            {
                DataRow dataRow = parameterTable.NewRow();
                parameterTable.Rows.Add(dataRow);

                // Moves to the source row for this batch row, so the enumerator and the row index
                // advance together.
                batch.ColumnMappings.MoveNext();

                for (int x = 0; x < columns.Count; x++)
                {
                    var column = columns[x];

                    var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting + ((!batch.Operation.CommandParameterAddRowIndexSetting) ? (row - batch.EndIndex).ToString() + "_" : row.ToString() + "_") + x + batch.Operation.CommandParameterSuffix;

                    object value = batch.ColumnMappings.GetValue(column.Converter);

                    command.Parameters[parameterName].Value = value ?? DBNull.Value;

                    // Only columns listed in Warnings are copied into the DataTable, under their
                    // Collation; the raw value is stored there, not DBNull.
                    if (operation.Context.Warnings.Contains(column))
                    {
                        dataRow[column.Collation] = value;
                    }
                }

                if (withNotices)
                {
                    DataRow sequenceRow = sequenceTable.NewRow();
                    sequenceTable.Rows.Add(sequenceRow);

                    foreach (var notice in batch.Operation.Context.Notices)
                    {
                        object key = batch.ColumnMappings.GetValue(notice.Converter);
                        // Sequence columns are named SubsetPrefix followed by the notice's
                        // DefaultExpression.
                        sequenceRow[BulkSubsetOperationBase.SubsetPrefix + notice.DefaultExpression] = key;
                    }
                }
            }

            return;
        }

        // Other actions only assign parameter values, row by row in the order the SELECTs were
        // built.
        for (int row = batch.EndIndex; row <= batch.StartIndex; row++)
        {
            batch.ColumnMappings.MoveNext();

            for (int x = 0; x < columns.Count; x++)
            {
                var column = columns[x];

                // The name is built the same way as in BuildStagingSelectUnion, so the lookup
                // below finds the parameter created there.
                var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting + ((!batch.Operation.CommandParameterAddRowIndexSetting) ? (row - batch.EndIndex).ToString() + "_" : row.ToString() + "_") + x + batch.Operation.CommandParameterSuffix;

                object value = batch.ColumnMappings.GetValue(column.Converter);

                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    public void BindIndexRange(BulkBatch batch, DbCommand command)
    {
        // The index range is opened to its full span, from 0 to int.MaxValue. With CommandParameterAddRowIndexSetting,
        // the name carries EndIndex as its row prefix.
        var startIndexParameterName = "@" + batch.Operation.CommandParameterPrefixSetting + ((batch.Operation.CommandParameterAddRowIndexSetting) ? batch.EndIndex.ToString() + "_" : "") + "IndexStart" + batch.Operation.CommandParameterSuffix;
        var endIndexParameterName = "@" + batch.Operation.CommandParameterPrefixSetting + ((batch.Operation.CommandParameterAddRowIndexSetting) ? batch.EndIndex.ToString() + "_" : "") + "IndexEnd" + batch.Operation.CommandParameterSuffix;

        // Both parameters are looked up by name, so they must already be on the command.
        command.Parameters[startIndexParameterName].Value = 0;
        command.Parameters[endIndexParameterName].Value = int.MaxValue;
    }

    public void AppendBulkRetryCommand(BulkBatch batch, DbCommand command)
    {
        AppendBulkCommand(batch, command);
    }

    /// <summary>
    /// Builds the NOT EXISTS filter used with InsertIfNotExists, or returns an empty string when
    /// that setting is off.
    /// </summary>
    public string BuildNotExistsClause(BulkBatch batch)
    {
        if (batch.Operation.InsertIfNotExistsSetting)
        {
            string condition;

            // With null checks on and two or more key columns, nullable keys match NULL to NULL
            // through BuildKeyPairCondition; a single key column always uses plain equality.
            if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1)
            {
                condition = string.Join(" AND ", batch.Operation.Context.Warnings.Select(c => BuildKeyPairCondition(batch.Operation, c)));
            }
            else
            {
                condition = string.Join(" AND ", batch.Operation.Context.Warnings.Select(c => "DestinationTable." + c.Collation + " = StagingTable." + c.SourceName));
            }

            if (!string.IsNullOrEmpty(batch.Operation.InsertPrimaryKeyAndFormula))
            {
                condition = condition + " AND ( " + batch.Operation.InsertPrimaryKeyAndFormula + " )";
            }

            // The clause keeps a @(Model.DestinationTableName) placeholder for the caller to fill
            // after inserting it; one key column id gives a newline, then 'WHERE NOT EXISTS
            // (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE
            // DestinationTable.id = StagingTable.id)'.
            return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + condition + ")";
        }

        return "";
    }

    /// <summary>
    /// Builds and caches the comma-separated destination column list for the insert;
    /// BuildInsertStagingNames uses the same source list and filter, so the two lists line up
    /// position by position.
    /// </summary>
    public string BuildInsertColumnNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(InsertColumnNamesCache))
        {
            var operation = batch.Operation;

            List<BulkColumnInfo> columns;

            // The keep-identity setting of the current action switches the source list to
            // SortKeys; otherwise ChildTables is used.
            if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentitySetting)
                || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentitySetting)
                || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentitySetting))
            {
                columns = operation.Context.SortKeys;
            }
            else
            {
                columns = operation.Context.ChildTables;
            }

            InsertColumnNamesCache = string.Join(", ", columns.Where(c =>
            {
                if (operation.ActionType == BulkOperationActionType.Insert)
                {
                    if (c.SkipOnUpdate || (c.Mapping != null && c.Mapping.IgnoreOnInsert))
                    {
                        return false;
                    }
                }

                if (operation.ActionType == BulkOperationActionType.Merge)
                {
                    if (c.IsReadOnly || (c.Mapping != null && c.Mapping.IgnoreOnMergeInsert))
                    {
                        return false;
                    }
                }

                // For Synchronize, indexed columns are always left out, and the others are kept
                // unless their mapping sets IgnoreOnSynchronizeInsert.
                if (operation.ActionType == BulkOperationActionType.Synchronize)
                {
                    if (!c.IsIndexed)
                    {
                        return c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeInsert;
                    }

                    return false;
                }

                return true;
            }).Select(c => c.Collation));
        }

        return InsertColumnNamesCache;
    }

    /// <summary>
    /// Staging-side counterpart of BuildInsertColumnNames, cached the same way.
    /// </summary>
    public string BuildInsertStagingNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(InsertStagingNamesCache))
        {
            var operation = batch.Operation;

            List<BulkColumnInfo> columns;

            if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentitySetting)
                || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentitySetting)
                || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentitySetting))
            {
                columns = operation.Context.SortKeys;
            }
            else
            {
                columns = operation.Context.ChildTables;
            }

            InsertStagingNamesCache = string.Join(", ", columns.Where(c =>
            {
                if (operation.ActionType == BulkOperationActionType.Insert)
                {
                    if (c.SkipOnUpdate || (c.Mapping != null && c.Mapping.IgnoreOnInsert))
                    {
                        return false;
                    }
                }

                if (operation.ActionType == BulkOperationActionType.Merge)
                {
                    if (c.IsReadOnly || (c.Mapping != null && c.Mapping.IgnoreOnMergeInsert))
                    {
                        return false;
                    }
                }

                if (operation.ActionType == BulkOperationActionType.Synchronize)
                {
                    if (!c.IsIndexed)
                    {
                        return c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeInsert;
                    }

                    return false;
                }

                return true;
            }).Select(c =>
            {
                // A column's FormulaInsert, when set, takes the place of its staging name verbatim
                // in the SELECT list.
                if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaInsert))
                {
                    return c.Mapping.FormulaInsert;
                }

                return c.SourceName;
            }));
        }

        return InsertStagingNamesCache;
    }

    /// <summary>
    /// Selects the destination primary-key columns under their source names; with none, '1' keeps
    /// the SELECT list valid.
    /// </summary>
    public string BuildOutputDeleted(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(OutputDeletedCache))
        {
            OutputDeletedCache = string.Join(", ", batch.Operation.Context.PrimaryKeys.Select(c => "DestinationTable." + c.Collation + " AS " + c.SourceName));

            if (string.IsNullOrEmpty(OutputDeletedCache))
            {
                OutputDeletedCache = "1";
            }
        }

        return OutputDeletedCache;
    }

    /// <summary>
    /// Same for the Identities columns, which the templates read after the write.
    /// </summary>
    public string BuildOutputInserted(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(OutputInsertedCache))
        {
            OutputInsertedCache = string.Join(", ", batch.Operation.Context.Identities.Select(c => "DestinationTable." + c.Collation + " AS " + c.SourceName));

            if (string.IsNullOrEmpty(OutputInsertedCache))
            {
                OutputInsertedCache = "1";
            }
        }

        return OutputInsertedCache;
    }

    /// <summary>
    /// Returns the key condition for the action, cached per action type except Delete, which is
    /// rebuilt on each call; any other action type throws.
    /// </summary>
    public string BuildKeyCondition(BulkBatch batch)
    {
        if (batch.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdateKeyCondition))
            {
                UpdateKeyCondition = BuildKeyConditionFor(batch.Operation);
            }

            return UpdateKeyCondition;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(InsertKeyCondition))
            {
                InsertKeyCondition = BuildKeyConditionFor(batch.Operation);
            }

            return InsertKeyCondition;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Delete)
        {
            DeleteKeyCondition = BuildKeyConditionFor(batch.Operation);
            return DeleteKeyCondition;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergeKeyCondition))
            {
                MergeKeyCondition = BuildKeyConditionFor(batch.Operation);
            }

            return MergeKeyCondition;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(SynchronizeKeyCondition))
            {
                SynchronizeKeyCondition = BuildKeyConditionFor(batch.Operation);
            }

            return SynchronizeKeyCondition;
        }

        throw new Exception("Unsupport Action!!!");
    }

    /// <summary>
    /// Joins DestinationTable to StagingTable over the Warnings columns: null-safe pairs when null
    /// checks are on and there are two or more keys, otherwise plain equalities, where an action's
    /// per-column key formula replaces the staging side. The action's extra AND formula, if any,
    /// follows.
    /// </summary>
    public static string BuildKeyConditionFor(BulkOperation bulk)
    {
        string str;

        if (bulk.ActionType == BulkOperationActionType.Update)
        {
            if (bulk.DisablePrimaryKeyNullCheck == false && bulk.Context.Warnings.Count > 1)
            {
                // Nullable keys a and b, with equal collation and source names, give
                // '(DestinationTable.a = StagingTable.a OR (DestinationTable.a IS NULL AND
                // StagingTable.a IS NULL)) AND (...)' with the same form for b.
                str = string.Join(" AND ", bulk.Context.Warnings.Select(cm => BuildKeyPairCondition(bulk, cm)));
            }
            else
            {
                str = string.Join(" AND ", bulk.Context.Warnings.Select(c =>
                {
                    if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyUpdate))
                    {
                        return "DestinationTable." + c.Collation + " = " + c.Mapping.FormulaPrimaryKeyUpdate;
                    }

                    return "DestinationTable." + c.Collation + " = StagingTable." + c.SourceName;
                }));
            }

            // Appended after the key list, e.g. 'DestinationTable.id = StagingTable.id AND (
            // <formula> )'.
            if (!string.IsNullOrEmpty(bulk.UpdatePrimaryKeyAndFormula))
            {
                str = str + " AND ( " + bulk.UpdatePrimaryKeyAndFormula + " )";
            }

            return str;
        }
        else if (bulk.ActionType == BulkOperationActionType.Insert)
        {
            if (bulk.DisablePrimaryKeyNullCheck == false && bulk.Context.Warnings.Count > 1)
            {
                str = string.Join(" AND ", bulk.Context.Warnings.Select(cm => BuildKeyPairCondition(bulk, cm)));
            }
            else
            {
                // Insert has no per-column key formula; with no Warnings columns the result is
                // empty, which AppendInsertCommand rejects when output needs a key join.
                str = string.Join(" AND ", bulk.Context.Warnings.Select(c => "DestinationTable." + c.Collation + " = StagingTable." + c.SourceName));
            }

            if (!string.IsNullOrEmpty(bulk.InsertPrimaryKeyAndFormula))
            {
                str = str + " AND ( " + bulk.InsertPrimaryKeyAndFormula + " )";
            }

            return str;
        }
        else if (bulk.ActionType == BulkOperationActionType.Delete)
        {
            if (bulk.DisablePrimaryKeyNullCheck == false && bulk.Context.Warnings.Count > 1)
            {
                str = string.Join(" AND ", bulk.Context.Warnings.Select(cm => BuildKeyPairCondition(bulk, cm)));
            }
            else
            {
                str = string.Join(" AND ", bulk.Context.Warnings.Select(c =>
                {
                    if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyDelete))
                    {
                        return "DestinationTable." + c.Collation + " = " + c.Mapping.FormulaPrimaryKeyDelete;
                    }

                    return "DestinationTable." + c.Collation + " = StagingTable." + c.SourceName;
                }));
            }

            if (!string.IsNullOrEmpty(bulk.DeletePrimaryKeyAndFormula))
            {
                str = str + " AND ( " + bulk.DeletePrimaryKeyAndFormula + " )";
            }

            return str;
        }
        else if (bulk.ActionType == BulkOperationActionType.Merge)
        {
            if (bulk.DisablePrimaryKeyNullCheck == false && bulk.Context.Warnings.Count > 1)
            {
                str = string.Join(" AND ", bulk.Context.Warnings.Select(cm => BuildKeyPairCondition(bulk, cm)));
            }
            else
            {
                str = string.Join(" AND ", bulk.Context.Warnings.Select(c =>
                {
                    if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyMerge))
                    {
                        return "DestinationTable." + c.Collation + " = " + c.Mapping.FormulaPrimaryKeyMerge;
                    }

                    return "DestinationTable." + c.Collation + " = StagingTable." + c.SourceName;
                }));
            }

            if (!string.IsNullOrEmpty(bulk.MergePrimaryKeyAndFormula))
            {
                str = str + " AND ( " + bulk.MergePrimaryKeyAndFormula + " )";
            }

            return str;
        }
        else if (bulk.ActionType == BulkOperationActionType.Synchronize)
        {
            // Synchronize takes per-column key formulas but no extra AND formula.
            if (bulk.DisablePrimaryKeyNullCheck == false && bulk.Context.Warnings.Count > 1)
            {
                str = string.Join(" AND ", bulk.Context.Warnings.Select(cm => BuildKeyPairCondition(bulk, cm)));
            }
            else
            {
                str = string.Join(" AND ", bulk.Context.Warnings.Select(c =>
                {
                    if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeySynchronize))
                    {
                        return "DestinationTable." + c.Collation + " = " + c.Mapping.FormulaPrimaryKeySynchronize;
                    }

                    return "DestinationTable." + c.Collation + " = StagingTable." + c.SourceName;
                }));
            }

            return str;
        }

        throw new Exception("Unsupport Action!!!");
    }

    /// <summary>
    /// Returns the join term for one key column: the action's per-column formula if set, a
    /// NULL-equals-NULL test when the schema column is nullable, else plain equality; Insert has no
    /// formula branch here.
    /// </summary>
    public static string BuildKeyPairCondition(BulkOperation bulk, BulkColumnInfo matchedColumn)
    {
        string str;

        string formulaSqlMergeOn = "";

        if (matchedColumn.Mapping != null)
        {
            if (bulk.ActionType == BulkOperationActionType.Delete)
            {
                formulaSqlMergeOn = matchedColumn.Mapping.FormulaPrimaryKeyDelete;
            }
            else if (bulk.ActionType == BulkOperationActionType.Merge)
            {
                formulaSqlMergeOn = matchedColumn.Mapping.FormulaPrimaryKeyMerge;
            }
            else if (bulk.ActionType == BulkOperationActionType.Update)
            {
                formulaSqlMergeOn = matchedColumn.Mapping.FormulaPrimaryKeyUpdate;
            }
            else if (bulk.ActionType == BulkOperationActionType.Synchronize)
            {
                formulaSqlMergeOn = matchedColumn.Mapping.FormulaPrimaryKeySynchronize;
            }
        }

        if (!string.IsNullOrEmpty(formulaSqlMergeOn))
        {
            str = "DestinationTable." + matchedColumn.Collation + " = " + formulaSqlMergeOn;
        }
        else
        {
            if (matchedColumn.SchemaColumn != null && matchedColumn.SchemaColumn.isNullable)
            {
                str = "(DestinationTable." + matchedColumn.Collation + " = StagingTable." + matchedColumn.SourceName + " OR (DestinationTable." + matchedColumn.Collation + " IS NULL AND StagingTable." + matchedColumn.SourceName + " IS NULL))";
            }
            else
            {
                str = "DestinationTable." + matchedColumn.Collation + " = StagingTable." + matchedColumn.SourceName;
            }
        }
        return str;
    }

    /// <summary>
    /// Builds the UPDATE SET list once and caches it in SoftDeleteFormulaCache; a synchronize soft
    /// delete uses its formula verbatim instead.
    /// </summary>
    public string BuildUpdateSetNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(SoftDeleteFormulaCache))
        {
            var operation = batch.Operation;

            if (operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
            {
                SoftDeleteFormulaCache = operation.SynchronizeSoftDeleteFormula;
            }
            else
            {
                // Columns come from Batches, filtered per action: Update drops SkipOnDelete and
                // IgnoreOnUpdate, Merge drops IsUnique and IgnoreOnMergeUpdate, and Synchronize
                // drops IsForeignKey and IgnoreOnSynchronizeUpdate.
                SoftDeleteFormulaCache = string.Join(", ", operation.Context.Batches.Where(c =>
                {
                    if (operation.ActionType == BulkOperationActionType.Update)
                    {
                        if (c.SkipOnDelete || (c.Mapping != null && c.Mapping.IgnoreOnUpdate))
                        {
                            return false;
                        }
                    }

                    if (operation.ActionType == BulkOperationActionType.Merge)
                    {
                        if (c.IsUnique || (c.Mapping != null && c.Mapping.IgnoreOnMergeUpdate))
                        {
                            return false;
                        }
                    }

                    if (operation.ActionType == BulkOperationActionType.Synchronize)
                    {
                        if (!c.IsForeignKey)
                        {
                            return c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeUpdate;
                        }

                        return false;
                    }

                    return true;
                }).Select(c =>
                {
                    // The order of precedence is FormulaUpdate first, then staging coalescing,
                    // then destination coalescing, then plain assignment.
                    if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaUpdate))
                    {
                        return "DestinationTable." + c.Collation + " = " + c.Mapping.FormulaUpdate;
                    }

                    bool coalesceStaging = (c.Mapping != null && c.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                        || (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce)
                        || (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce)
                        || (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce)
                        || (operation.ActionType == BulkOperationActionType.Update && c.IsOutput)
                        || (operation.ActionType == BulkOperationActionType.Merge && c.IsVersion)
                        || (operation.ActionType == BulkOperationActionType.Synchronize && c.IsMatched);

                    if (coalesceStaging)
                    {
                        // IFNULL(staging, destination) keeps the current value when the staging
                        // value is NULL: staging NULL over destination 5 leaves 5, while staging 7
                        // writes 7.
                        return "DestinationTable." + c.Collation + " = IFNULL(StagingTable." + c.SourceName + ", DestinationTable." + c.Collation + ")";
                    }

                    bool coalesceDestination = (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination)
                        || (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination)
                        || (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination)
                        || (operation.ActionType == BulkOperationActionType.Update && c.IsInput)
                        || (operation.ActionType == BulkOperationActionType.Merge && c.IsNaturalKey)
                        || (operation.ActionType == BulkOperationActionType.Synchronize && c.IsTracked);

                    if (coalesceDestination)
                    {
                        // IFNULL(destination, staging) only fills a NULL destination: destination
                        // 5 stays 5 whatever staging holds, and a NULL destination takes the
                        // staging value.
                        return "DestinationTable." + c.Collation + " = IFNULL(DestinationTable." + c.Collation + ", StagingTable." + c.SourceName + ")";
                    }

                    return "DestinationTable." + c.Collation + " = StagingTable." + c.SourceName;
                }));
            }
        }

        return SoftDeleteFormulaCache;
    }
}
