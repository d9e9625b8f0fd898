internal partial class SqlStatementBuilder
{
    /// <summary>
    /// Filled into @(Model.Overriding) after the INSERT column list. OVERRIDING SYSTEM VALUE lets
    /// explicit values go into identity columns declared GENERATED ALWAYS.
    /// </summary>
    internal const string OverridingSystemValueKeyword = "OVERRIDING SYSTEM VALUE";
    /// <summary>
    /// OVERRIDING USER VALUE makes the database discard supplied identity values and generate its
    /// own.
    /// </summary>
    internal const string OverridingUserValueKeyword = "OVERRIDING  USER VALUE";

    #region Delete not matched

    /// <summary>
    /// Soft delete within a subset. It applies the formula to destination rows with no staged key
    /// match that do match a staged row on the subset condition. Both staging placeholders receive
    /// the same source.
    /// </summary>
    internal const string UpdateWithSubsetTemplate = @"UPDATE @(Model.DestinationTableName) AS DestinationTable 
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
    /// Soft delete of every destination row with no staged key match, narrowed only by the optional
    /// destination filter.
    /// </summary>
    internal const string UpdateNotExistsTemplate = @"UPDATE @(Model.DestinationTableName) AS DestinationTable 
SET @(Model.Formula) 
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";

    /// <summary>
    /// Hard delete within the subset that returns each removed row tagged DELETE with its key
    /// columns; there is no ZZZ_Index, as these rows have no staged counterpart.
    /// </summary>
    internal const string DeleteWithSubsetReturningTemplate = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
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

    /// <summary>
    /// Same subset delete without output, chosen when rows affected are not needed.
    /// </summary>
    internal const string DeleteWithSubsetTemplate = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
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
    /// Hard delete of every unmatched destination row, narrowed only by the destination filter.
    /// </summary>
    internal const string DeleteNotExistsTemplate = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";

    /// <summary>
    /// Returning form of the unmatched delete, used when rows affected are needed.
    /// </summary>
    internal const string DeleteNotExistsReturningTemplate = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
RETURNING 'DELETE' AS ""$action"", @(Model.OutputDeleted)
;";

    #endregion

    #region Delete

    /// <summary>
    /// The match condition is written right after the key join without a connector, which is why
    /// BuildMergeMatchCondition begins with " AND".
    /// </summary>
    internal const string DeleteUsingTemplate = @"DELETE 
FROM @(Model.DestinationTableName) AS DestinationTable
USING (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";

    /// <summary>
    /// The returning form also yields ZZZ_Index so each deleted row can be tied back to its
    /// staging position.
    /// </summary>
    internal const string DeleteUsingReturningTemplate = @"DELETE 
FROM @(Model.DestinationTableName) AS DestinationTable
USING (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
RETURNING 'DELETE' AS ""$action"", StagingTable.ZZZ_Index, @(Model.OutputDeleted)
;";

    #endregion

    #region Insert

    /// <summary>
    /// @(Model.WhereNotExists) follows the staging alias directly. It receives the conflict clause,
    /// which starts with a line break, or "WHERE" and the staging filter formula.
    /// </summary>
    internal const string InsertTemplate = @"INSERT INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
;";

    /// <summary>
    /// ORDER BY ZZZ_Index keeps inserts in staging order, so returned identities line up with
    /// the source rows.
    /// </summary>
    internal const string InsertReturningTemplate = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY StagingTable.ZZZ_Index
RETURNING 'INSERT' AS ""$action"", @(Model.OutputInserted)
;";

    /// <summary>
    /// Used when no column is insertable: each row takes every default, with one (DEFAULT) tuple
    /// per staged row in @(Model.EmptyValueList).
    /// </summary>
    internal const string InsertValuesTemplate = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
VALUES @(Model.EmptyValueList)
;";

    /// <summary>
    /// Returning form of the default-values insert; it has no ZZZ_Index, so the returned rows are
    /// not tied back to staging positions.
    /// </summary>
    internal const string InsertValuesReturningTemplate = @"INSERT  INTO @(Model.DestinationTableName) AS DestinationTable
VALUES @(Model.EmptyValueList)
RETURNING 'INSERT' AS ""$action"", @(Model.OutputInserted)
;";

    #endregion

    #region Update

    /// <summary>
    /// Prepended before the UPDATE and run first, so it returns the matched rows with ZZZ_Index and
    /// key values before they change.
    /// </summary>
    internal const string SelectUpdatedRowsTemplate = @"
SELECT StagingTable.ZZZ_Index, 'UPDATE' AS ""$action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);
";

    /// <summary>
    /// Plain UPDATE from the staged rows; the extra match condition can leave matched rows out.
    /// </summary>
    internal const string UpdateFromStagingTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";

    /// <summary>
    /// RETURNING here reads DestinationTable after the update, so both column lists show the new
    /// values.
    /// </summary>
    internal const string UpdateFromStagingReturningTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
RETURNING 'UPDATE' AS ""$action"", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)
;";

    #endregion

    #region Merge

    /// <summary>
    /// The UPDATE runs first, so the INSERT's NOT EXISTS test treats just-updated rows as present
    /// and inserts only staged keys that have no match.
    /// </summary>
    internal const string UpdateThenInsertTemplate = @"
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

    /// <summary>
    /// The insert step resolves key clashes with ON CONFLICT DO NOTHING over the list from
    /// BuildOnConflictKeyList, in place of a NOT EXISTS test.
    /// </summary>
    internal const string UpdateThenInsertOnConflictNothingTemplate = @"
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

    /// <summary>
    /// A single upsert statement: rows whose key clashes take the DO UPDATE SET list, which the SET
    /// builder writes with EXCLUDED references.
    /// </summary>
    internal const string InsertOnConflictUpdateTemplate = @"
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
    /// Update-only merge, used when no column is insertable or inserts are ignored.
    /// </summary>
    internal const string UpdateOnlyTemplate = @" 
UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";

    /// <summary>
    /// Same text as the update snapshot: it runs ahead of the merge and lists the matched rows
    /// before they change.
    /// </summary>
    internal const string SelectUpdatedOutputTemplate = @"
SELECT StagingTable.ZZZ_Index, 'UPDATE' AS ""$action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);
";

    /// <summary>
    /// Returning merge: each statement yields its own rows tagged "UPDATE" or "INSERT", and the
    /// inserts come back in ZZZ_Index order.
    /// </summary>
    internal const string UpdateThenInsertReturningTemplate = @"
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
    /// Update-only merge that returns each updated row with its ZZZ_Index.
    /// </summary>
    internal const string UpdateReturningTemplate = @"
UPDATE @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
RETURNING 'UPDATE' as ""$action"", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)
;";

    /// <summary>
    /// Insert-only merge in ZZZ_Index order that skips clashing keys through ON CONFLICT DO
    /// NOTHING.
    /// </summary>
    internal const string InsertOnConflictDoNothingOrderedTemplate = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
ORDER BY StagingTable.ZZZ_Index
ON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) DO NOTHING
;";

    /// <summary>
    /// Insert-only merge: staged rows with no key match, inserted in ZZZ_Index order.
    /// </summary>
    internal const string InsertNotExistsOrderedTemplate = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))
ORDER BY StagingTable.ZZZ_Index
;";

    /// <summary>
    /// Returning form of the ordered insert-only merge, tagging each new row INSERT.
    /// </summary>
    internal const string InsertNotExistsOrderedReturningTemplate = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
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
    /// Used with ForceOutputFromUnmodifiedRow when nothing is updated. It reports matched rows
    /// tagged UPDATE with their inserted-column values, joined on the key alone.
    /// </summary>
    internal const string SelectUpdatedOutputInsertedTemplate = @"
SELECT StagingTable.ZZZ_Index, 'UPDATE' AS ""$action"",  @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);
";

    /// <summary>
    /// Reports staged rows whose key already exists in the destination, tagged NOACTION with their
    /// inserted-column values.
    /// </summary>
    internal const string SelectNoActionTemplate = @"
SELECT StagingTable.ZZZ_Index, 'NOACTION' AS ""$action"",  @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);
";

    /// <summary>
    /// Lists the staged rows that match the insert filter formula, tagged NOACTION, without reading
    /// the destination.
    /// </summary>
    internal const string SelectNoActionFilteredTemplate = @"
SELECT StagingTable.ZZZ_Index, 'NOACTION' AS ""$action""
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.FormulaWhereFilter)
ORDER BY StagingTable.ZZZ_Index;
";

    #endregion

    #region Temporary table

    /// <summary>
    /// LIMIT 0 creates the table from the SELECT's column shapes and copies no rows; a TEMP table
    /// lasts only for the session unless dropped sooner.
    /// </summary>
    internal const string CreateTempTableTemplate = "CREATE TEMP TABLE @(Model.TemporaryTableName) AS SELECT @(Model.TemporaryTableColumnCreate) FROM @(Model.DestinationTableName) LIMIT 0;";

    /// <summary>
    /// Used instead of the temp-table form when the target is flagged IsSqlAzure; the key is on
    /// ZZZ_Index.
    /// </summary>
    internal const string CreateTempTableWithPrimaryKeyTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";
    /// <summary>
    /// The index name is INDEX_ followed by either the table name without dots or the generated
    /// TemporaryIndexName.
    /// </summary>
    internal const string CreateUniqueIndexTemplate = "CREATE UNIQUE INDEX INDEX_@(Model.IndexName) ON @(Model.TemporaryTableName) (ZZZ_Index);";
    /// <summary>
    /// CLUSTER rewrites the table in the order of the named index, here by ZZZ_Index, so that index
    /// must already exist.
    /// </summary>
    internal const string ClusterIndexTemplate = "CLUSTER @(Model.TemporaryTableName) USING INDEX_@(Model.IndexName);";

    /// <summary>
    /// Selects every column and row of the output table.
    /// </summary>
    internal const string SelectOutputTableTemplate = "SELECT * FROM @(Model.OutputTableName)";

    /// <summary>
    /// Drops the staging table named by batch.TableName.
    /// </summary>
    internal const string DropTempTableTemplate = "DROP TABLE @(Model.TemporaryTableName);";

    #endregion

    #region Staging source

    /// <summary>
    /// Inclusive range on ZZZ_Index. The bounds are parameter names that BuildIndexRangeSource
    /// substitutes.
    /// </summary>
    internal const string SelectIndexRangeTemplate = @"SELECT * FROM @(Model.TemporaryTableName)
WHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd)";

    /// <summary>
    /// Keeps one row per key: ROW_NUMBER in descending ZZZ_Index order gives 1 to the last
    /// staged row, so for duplicate keys the later value wins.
    /// </summary>
    internal const string RowNumberDedupeTemplate = @"SELECT * FROM (SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS DRALAVEL_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable ) as DRALAVEL_SELECT
WHERE DRALAVEL_SELECT.DRALAVEL_Row_Number = 1 
";

    #endregion
}
