/*
 * Holds the T-SQL templates that the builder methods fill by plain string replacement of
 * @(Model.Name), @(IsLock), @(IsTablock) and the @Model.WhenMatched/@Model.WhenNotMatched clause
 * slots. Statement templates join a derived StagingTable source to a DestinationTable alias. Those
 * with OUTPUT return $action plus StagingTable.DRALAVEL_Index, so each result row maps back to its
 * source item, while the synchronize delete templates use -1 because deleted destination rows have
 * no source item. The temporary-table templates create, range-read, count and drop the staging
 * table keyed on DRALAVEL_Index.
 */
using System;

internal partial class BulkSqlBuilder
{
    internal const string DeclareForceOutputFlagSql = "DECLARE @isForceOutputFromUnmodifiedRow INT;";

    /// <summary>
    /// The destination placeholder is resolved with the rest of the statement in the Build*Command
    /// final step, so wrapping the statement before that step is enough.
    /// </summary>
    internal const string IdentityInsertOnSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";

    internal const string IdentityInsertOffSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";

    /// <summary>
    /// CreateMappingSource fills the table name, the entity type's full name, and one Column
    /// element per staging column.
    /// </summary>
    internal const string XmlMappingTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"DRALAVEL_Projects\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";

    /// <summary>
    /// HOLDLOCK fills @(IsLock) in MERGE and SELECT templates, and TABLOCK fills @(IsTablock) in
    /// the join-based INSERT, UPDATE and DELETE templates.
    /// </summary>
    internal const string HoldLockHint = "WITH (HOLDLOCK)";

    internal const string TableLockHint = "WITH (TABLOCK)";

    #region Merge
    /// <summary>
    /// Used for sorted operations: a plain SELECT that reports matching destination rows with their
    /// staging index instead of modifying anything. The builders rewrite INSERTED. references in
    /// @(Model.Output) to DestinationTable.
    /// </summary>
    internal const string OutputSelectTemplate = @"
SELECT  @(Model.Action) AS [$action],
		StagingTable.DRALAVEL_Index,
		@(Model.Output)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) 
INNER JOIN (@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;";

    /// <summary>
    /// Its @(Model.StagingTable) placeholder survives the first replacement and is filled later
    /// with the real source, so the WHERE filter applies to the staging rows.
    /// </summary>
    internal const string StagingFilterTemplate = @"SELECT * FROM  (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.FormulaWhereFilter)";

    /// <summary>
    /// Soft-deletes destination rows that have no staging match by applying the formula as the SET
    /// list; the destination filter formula narrows the rows further.
    /// </summary>
    internal const string UpdateNotExistsTemplate = @"UPDATE DestinationTable @(IsLock) 
SET @(Model.Formula)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";

    /// <summary>
    /// Same as the soft delete above, but limited to destination rows that share a subset key with
    /// some staging row.
    /// </summary>
    internal const string UpdateNotExistsSubsetTemplate = @"UPDATE DestinationTable @(IsLock) 
SET @(Model.Formula)
FROM @(Model.DestinationTableName) AS DestinationTable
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
    /// NOT MATCHED BY SOURCE picks destination rows absent from the staging source, so OUTPUT can
    /// return both their before and after values.
    /// </summary>
    internal const string MergeSoftDeleteTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED BY SOURCE @(Model.DestinationTableFilterFormula) THEN
    UPDATE
    SET     @(Model.Formula)
OUTPUT
    'SOFTDELETE' AS [$action], 
    -1 AS DRALAVEL_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";

    internal const string MergeSoftDeleteSubsetTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED BY SOURCE 
AND EXISTS (SELECT 1 FROM (@(Model.StagingTable)) AS StagingTable WHERE @(Model.PrimaryKeyStagingJoinSubset)) @(Model.DestinationTableFilterFormula)
THEN
    UPDATE
    SET     @(Model.Formula)
OUTPUT
    'SOFTDELETE' AS [$action],
    -1 AS DRALAVEL_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";

    /// <summary>
    /// TOP limits each execution to BatchSize rows, so a large removal is spread over repeated
    /// executions.
    /// </summary>
    internal const string DeleteTopBatchTemplate = @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";

    internal const string DeleteTopBatchOutputTemplate = @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock)
OUTPUT
    'DELETE' AS [$action],
    -1 AS DRALAVEL_Index,
    @(Model.OutputDeleted)
@(Model.OutputTable)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";

    internal const string DeleteTopBatchSubsetTemplate = @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
FROM @(Model.DestinationTableName) AS DestinationTable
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

    internal const string DeleteTopBatchSubsetOutputTemplate = @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
OUTPUT
    'DELETE' AS [$action],
    -1 AS DRALAVEL_Index,
    @(Model.OutputDeleted)
@(Model.OutputTable)
FROM @(Model.DestinationTableName) AS DestinationTable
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
    /// Selects exactly the rows DeleteTopBatchTemplate would remove, without a TOP limit.
    /// </summary>
    internal const string SelectDeletedTemplate = @"SELECT
    'DELETE' AS [$action],
    -1 AS DRALAVEL_Index,
    @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock)
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";

    internal const string SelectDeletedSubsetTemplate = @"SELECT
    'DELETE' AS [$action],
    -1 AS DRALAVEL_Index,
    @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) 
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
    /// Join form of the matched delete, used when output is not needed and MERGE is not preferred.
    /// </summary>
    internal const string DeleteJoinTemplate = @"DELETE DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
INNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition)
@(Model.QueryHint)
;";

    internal const string MergeDeleteMatchedTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
    DELETE
@(Model.QueryHint)
;";

    /// <summary>
    /// Matched delete with output; StagingTable.DRALAVEL_Index lets each deleted row be traced back
    /// to its source entity.
    /// </summary>
    internal const string MergeDeleteMatchedOutputTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
    DELETE
OUTPUT
    $action,
    StagingTable.DRALAVEL_Index,
    @(Model.OutputDeleted)
@(Model.OutputTable)
@(Model.QueryHint)
;";

    /// <summary>
    /// Inserts every staging row with no matching test.
    /// </summary>
    internal const string InsertSelectTemplate = @"INSERT INTO @(Model.DestinationTableName) @(IsTablock)
( @(Model.InsertColumnNames) )
SELECT @(Model.InsertStagingNames)  
FROM (@(Model.StagingTable)) AS StagingTable   
;";

    /// <summary>
    /// "WHERE 1 = 1" lets @(Model.NotMatchedAnd), which is empty or begins with " AND", be appended
    /// unchanged.
    /// </summary>
    internal const string InsertSelectNotMatchedTemplate = @"INSERT INTO @(Model.DestinationTableName) @(IsTablock)
( @(Model.InsertColumnNames) )
SELECT @(Model.InsertStagingNames)  
FROM (@(Model.StagingTable)) AS StagingTable  
WHERE 1 = 1@(Model.NotMatchedAnd)  
;";

    /// <summary>
    /// Skips staging rows whose key already exists in the destination.
    /// </summary>
    internal const string InsertSelectNotExistsTemplate = @"INSERT INTO @(Model.DestinationTableName) @(IsTablock)
( @(Model.InsertColumnNames) )
SELECT @(Model.InsertStagingNames)  
FROM (@(Model.StagingTable)) AS StagingTable 
WHERE NOT EXISTS
( SELECT 1
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
WHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd)
;";

    /// <summary>
    /// For plain inserts the ON condition is "1 = 2", or a user formula, so every staging row
    /// reaches WHEN NOT MATCHED.
    /// </summary>
    internal const string MergeInsertTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
@(Model.QueryHint)
;";

    internal const string MergeInsertOutputTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
OUTPUT
    $action,
    StagingTable.DRALAVEL_Index,
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";

    /// <summary>
    /// The matched branch only assigns a local variable, so matched rows appear in OUTPUT with
    /// their staging index without changing the destination.
    /// </summary>
    internal const string MergeForceOutputTemplate = @"DECLARE @isForceOutputFromUnmodifiedRow INT;
MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED THEN
UPDATE SET @isForceOutputFromUnmodifiedRow = NULL
WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
OUTPUT
    $action,
    StagingTable.DRALAVEL_Index,
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";

    /// <summary>
    /// Used when there is no insertable column: one default row is created per staging row.
    /// </summary>
    internal const string MergeInsertDefaultTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON 1 = 2
WHEN NOT MATCHED THEN
    INSERT DEFAULT VALUES
;";
    internal const string MergeInsertDefaultNotExistsTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON 1 = 2
WHEN NOT MATCHED AND NOT EXISTS
( SELECT 1
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
WHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN
    INSERT DEFAULT VALUES
;";

    internal const string MergeInsertDefaultOutputTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON 1 = 2
WHEN NOT MATCHED THEN
    INSERT DEFAULT VALUES
OUTPUT
    $action,
    StagingTable.DRALAVEL_Index,
    @(Model.OutputInserted)
@(Model.OutputTable)
;";

    internal const string MergeInsertDefaultNotExistsOutputTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON 1 = 2
WHEN NOT MATCHED AND NOT EXISTS
( SELECT 1
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
WHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN
    INSERT DEFAULT VALUES
OUTPUT
    $action,
    StagingTable.DRALAVEL_Index,
    @(Model.OutputInserted)
@(Model.OutputTable)
;";

    /// <summary>
    /// Join form of the matched update, used when output is not needed and MERGE is not preferred.
    /// </summary>
    internal const string UpdateJoinTemplate = @"UPDATE DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
INNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) 
@(Model.QueryHint)
;";

    internal const string MergeUpdateMatchedTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
    UPDATE
    SET     @(Model.UpdateSetStagingNames)
@(Model.QueryHint)
;";

    internal const string MergeUpdateOutputTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
    UPDATE
    SET     @(Model.UpdateSetStagingNames)
OUTPUT
    $action,
    StagingTable.DRALAVEL_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";

    internal const string MergeWhenTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@Model.WhenMatched
@Model.WhenNotMatched
@(Model.QueryHint)
;";

    /// <summary>
    /// Inlined into the MERGE templates; its own placeholders are filled right after insertion.
    /// </summary>
    internal const string WhenMatchedUpdateClause = @"WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
UPDATE
SET     @(Model.UpdateSetStagingNames)";

    internal const string WhenNotMatchedInsertClause = @"WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN
INSERT ( @(Model.InsertColumnNames) )
VALUES ( @(Model.InsertStagingNames) )";

    internal const string WhenNotMatchedDefaultClause = @"WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN
INSERT DEFAULT VALUES";

    internal const string MergeWhenOutputTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@Model.WhenMatched
@Model.WhenNotMatched
OUTPUT
    $action,
    StagingTable.DRALAVEL_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";

    internal const string MergeWhenNotMatchedTemplate = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@Model.WhenNotMatched
@(Model.QueryHint)
;";

    /// <summary>
    /// Insert-only MERGE with output; the OUTPUT list still names deleted values, which are NULL
    /// for inserted rows.
    /// </summary>
    internal const string MergeWhenNotMatchedOutputTemplate = @" 
MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@Model.WhenNotMatched
OUTPUT
    $action,
    StagingTable.DRALAVEL_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";

    /// <summary>
    /// Insert-only MERGE with a variable-only matched branch, so unmodified matched rows still
    /// appear in OUTPUT.
    /// </summary>
    internal const string MergeForceOutputWhenTemplate = @"DECLARE @isForceOutputFromUnmodifiedRow INT; 

MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
UPDATE SET @isForceOutputFromUnmodifiedRow = 1
@Model.WhenNotMatched
OUTPUT
    $action,
    StagingTable.DRALAVEL_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";

    #endregion

    #region TemporaryTable

    /// <summary>
    /// Declares a table variable with the column definitions, then copies its empty shape into the
    /// named table with SELECT INTO.
    /// </summary>
    internal const string TempTableSelfCreateTemplate = @"DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName);";

    /// <summary>
    /// Creates an empty table with the destination's column types for encrypted columns; "TOP 0"
    /// with "ON 1 = 2" copies only the shape, and the one-row source supplies the DRALAVEL_Index
    /// column.
    /// </summary>
    internal const string TempTableSelectIntoTemplate = @"SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM (SELECT 1 AS DRALAVEL_Index) AS A LEFT JOIN @(Model.DestinationTableName) AS B ON 1 = 2;";

    // Use CREATE TABLE because the user can choose to create an index or not
    internal const string CreateTempTableTemplate = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";

    /// <summary>
    /// The extra "@" turns the resolved table name into a table-variable name.
    /// </summary>
    internal const string DeclareTempTableTemplate = @"DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) );";

    /// <summary>
    /// Used for Azure: the clustered primary key on DRALAVEL_Index orders the staging rows and
    /// rejects duplicate indexes.
    /// </summary>
    internal const string CreateTempTableWithPkTemplate = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( DRALAVEL_Index ASC) );";

    /// <summary>
    /// Clustered index on DRALAVEL_Index so batch range reads by index are index seeks.
    /// </summary>
    internal const string CreateTempTableWithIndexTemplate = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )

CREATE CLUSTERED INDEX [INDEX_@(Model.IndexName)] ON @(Model.TemporaryTableName) (DRALAVEL_Index ASC);";

    /// <summary>
    /// Returns one row with the distinct-key count and the total row count of the staging table.
    /// </summary>
    internal const string GroupByCountTemplate = @"DECLARE @countGroupBy INT
DECLARE @count INT

SELECT @countGroupBy = COUNT(1)
FROM
  (SELECT 1 AS DistinctValues
   FROM @(Model.TemporaryTableName)
   GROUP BY @(Model.PrimaryKeysName)) AS GroupByTable

SELECT @count = COUNT(*)
FROM @(Model.TemporaryTableName)

SELECT @countGroupBy AS [countGroupBy], @count AS [count]";

    internal const string DropTempTableTemplate = @"DROP TABLE @(Model.TemporaryTableName);";

    internal const string DeleteTempTableTemplate = @"DELETE FROM @(Model.TemporaryTableName);";

    internal const string DeleteTempVariableTemplate = @"DELETE FROM @@(Model.TemporaryTableName);";
    #endregion

    /// <summary>
    /// Reads one batch, with both bounds inclusive; TOP 100 PERCENT lets ORDER BY stand inside a
    /// derived table.
    /// </summary>
    internal const string SelectBatchTemplate = @"SELECT TOP 100 PERCENT * FROM @(Model.TemporaryTableName)
WHERE DRALAVEL_Index >= @(Model.IndexStart) AND DRALAVEL_Index <= @(Model.IndexEnd) ORDER BY DRALAVEL_Index";

    /// <summary>
    /// Numbers rows per primary key, highest DRALAVEL_Index first, so DRALAVEL_Row_Number = 1 marks
    /// the last occurrence of each key in the staging rows.
    /// </summary>
    internal const string SelectRowNumberTemplate = @"SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY DRALAVEL_Index DESC ) AS DRALAVEL_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable  ORDER BY DRALAVEL_Index
";

    /// <summary>
    /// Reads the rows captured in the output table together with their current destination values,
    /// joined by key.
    /// </summary>
    internal const string SelectOutputInsertedTemplate = @"SELECT   A.* ,@(Model.OutputInserted) FROM @(Model.OutputTableName) AS A
INNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)
;";

    internal const string SelectOutputInsertedVariableTemplate = @"SELECT  A.* ,@(Model.OutputInserted) FROM @@(Model.OutputTableName) AS A
INNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)
;";

    /// <summary>
    /// Captures pre-change destination values for each staging row before the statement runs, with
    /// the concurrency filter applied in A/B aliases.
    /// </summary>
    internal const string SelectOutputDeletedTemplate = @"SELECT 'DELETE' AS [$action], A.* , @(Model.OutputDeleted) FROM (
@(Model.StagingTable)
) AS A
INNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)
WHERE 1 = 1 @(Model.ConcurrencyCondition)
;";
}
