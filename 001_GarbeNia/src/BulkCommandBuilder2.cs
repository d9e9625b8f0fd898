/*
 * Holds SQL Server text templates for staged bulk insert, update, delete and merge statements, and
 * two methods that fill such templates by plain string replacement. Placeholders such as
 * @(Model.DestinationTableName), @(IsLock) and @(Model.StagingTable) are swapped for concrete SQL
 * with string.Replace, as both methods here do. ZZZ_Index numbers the staged rows so that OUTPUT
 * rows can be tied back to the row that caused them, while -1 marks rows that have no staging row.
 * BuildFilteredStagingQuery inlines an action-specific filter formula whose values travel as newly
 * added command parameters, and AppendGroupByCountCommand appends a duplicate-key check on the
 * temporary table to a command's text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using GarbeNia;

#pragma warning disable 1591
#nullable enable

internal partial class BulkCommandBuilder2
{
    /// <summary>
    /// Declares the variable that the force-output MERGE templates assign on matched rows; both of
    /// those templates also carry this DECLARE inline.
    /// </summary>
    internal const string DeclareForceOutputFlag = "DECLARE @isForceOutputFromUnmodifiedRow INT;";

    /// <summary>
    /// Lets explicit values be written to the destination's identity column; SQL Server allows this
    /// setting ON for only one table per session at a time, so it must be paired with the OFF
    /// template.
    /// </summary>
    internal const string IdentityInsertOnTemplate = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";

    internal const string IdentityInsertOffTemplate = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";

    /// <summary>
    /// Mapping XML whose table name, entity type and column mapping elements are all filled from
    /// placeholders; ColumnMappings must already be valid XML element text.
    /// </summary>
    internal const string LinqToSqlMappingXml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"SampleMapping\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";

    /// <summary>
    /// HOLDLOCK keeps the locks taken on the destination until the transaction ends, with
    /// serializable semantics for that table reference.
    /// </summary>
    internal const string HoldLockHint = "WITH (HOLDLOCK)";

    internal const string TabLockHint = "WITH (TABLOCK)";

    /// <summary>
    /// Returns destination rows that match a staged row by key, tagged with the action text and the
    /// staged ZZZ_Index so each result row can be paired with its source row.
    /// </summary>
    internal const string SelectOutputFromStagingJoin = "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.ZZZ_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";

    /// <summary>
    /// Wraps the staging query in a derived table and filters it; BuildFilteredStagingQuery inserts
    /// this text with the formula already in place, leaving @(Model.StagingTable) still to be
    /// filled.
    /// </summary>
    internal const string SelectFormulaFilter = "SELECT * FROM  (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)";

    /// <summary>
    /// Updates destination rows that have no matching staged row; DestinationTableFilterFormula
    /// follows a complete WHERE predicate, so its text must begin with a connector such as AND or
    /// be blank.
    /// </summary>
    internal const string UpdateNotExistsTemplate = "UPDATE DestinationTable @(IsLock) \r\nSET @(Model.Formula)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// The second EXISTS narrows the update to destination rows whose subset key appears among the
    /// staged rows, so rows outside the staged subset are left untouched.
    /// </summary>
    internal const string UpdateNotExistsSubsetTemplate = "UPDATE DestinationTable @(IsLock) \r\nSET @(Model.Formula)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// MERGE form of the unmatched-row update; the filter formula sits between NOT MATCHED BY
    /// SOURCE and THEN, and the output carries -1 as ZZZ_Index because these rows have no staged
    /// row.
    /// </summary>
    internal const string MergeSoftDeleteOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED BY SOURCE @(Model.DestinationTableFilterFormula) THEN\r\n    UPDATE\r\n    SET     @(Model.Formula)\r\nOUTPUT\r\n    'SOFTDELETE' AS [$action], \r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    internal const string MergeSoftDeleteSubsetOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED BY SOURCE \r\nAND EXISTS (SELECT 1 FROM (@(Model.StagingTable)) AS StagingTable WHERE @(Model.PrimaryKeyStagingJoinSubset)) @(Model.DestinationTableFilterFormula)\r\nTHEN\r\n    UPDATE\r\n    SET     @(Model.Formula)\r\nOUTPUT\r\n    'SOFTDELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// TOP (BatchSize) caps each execution at BatchSize deleted rows; with BatchSize 5000 and 12000
    /// unmatched rows, one run deletes 5000 and leaves 7000.
    /// </summary>
    internal const string DeleteTopNotExistsTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// In a T-SQL DELETE the OUTPUT clause must come before the FROM clause, which is why it sits
    /// between the target and the join source here.
    /// </summary>
    internal const string DeleteTopOutputTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock)\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    internal const string DeleteTopNotExistsSubsetTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    internal const string DeleteTopSubsetOutputTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// Selects the rows the unmatched-row delete would remove, without removing them, in the same
    /// output shape as the DELETE templates.
    /// </summary>
    internal const string SelectDeletedRowsOutput = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock)\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    internal const string SelectDeletedRowsSubsetOutput = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// RowNumberCondition and ConcurrencyCondition are appended directly after the ON predicate, so
    /// each must start with AND or be blank.
    /// </summary>
    internal const string DeleteJoinStagingTemplate = "DELETE DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition)\r\n@(Model.QueryHint)\r\n;";

    internal const string MergeDeleteMatchedTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// OUTPUT $action yields 'DELETE' here, and StagingTable.ZZZ_Index identifies which staged row
    /// caused each deletion.
    /// </summary>
    internal const string MergeDeleteMatchedOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Inserts every staged row with no existence check, so a key already present in the
    /// destination reaches the table's own constraints.
    /// </summary>
    internal const string InsertSelectStagingTemplate = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable   \r\n;";

    /// <summary>
    /// WHERE 1 = 1 gives NotMatchedAnd a predicate to extend, so it can be either blank or text
    /// starting with " AND".
    /// </summary>
    internal const string InsertSelectStagingNotMatched = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable  \r\nWHERE 1 = 1@(Model.NotMatchedAnd)  \r\n;";

    /// <summary>
    /// Skips staged rows whose key already exists in the destination; NotMatchedAnd is appended
    /// after the closing parenthesis of NOT EXISTS.
    /// </summary>
    internal const string InsertSelectNotExistsTemplate = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable \r\nWHERE NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd)\r\n;";

    internal const string MergeInsertNotMatchedTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n@(Model.QueryHint)\r\n;";

    internal const string MergeInsertNotMatchedOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// The matched branch only sets a variable to NULL, which leaves destination columns unchanged
    /// yet still makes each matched row emit an UPDATE row in OUTPUT alongside the inserted ones.
    /// </summary>
    internal const string MergeUpdateForceOutputTemplate = "DECLARE @isForceOutputFromUnmodifiedRow INT;\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = NULL\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// ON 1 = 2 never matches, so every staged row falls into NOT MATCHED and inserts one
    /// all-default row; three staged rows give three new rows.
    /// </summary>
    internal const string MergeInsertDefaultValuesTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\n;";

    /// <summary>
    /// Because ON 1 = 2 matches nothing, the key check has to live in the NOT MATCHED condition as
    /// a NOT EXISTS subquery against the destination.
    /// </summary>
    internal const string MergeInsertDefaultNotExistsTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\n;";

    internal const string MergeInsertDefaultOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";

    internal const string MergeInsertDefaultNotExistsOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";

    /// <summary>
    /// Join-based update; as in the delete join, the row-number and concurrency conditions extend
    /// the ON predicate and must start with AND when present.
    /// </summary>
    internal const string UpdateJoinStagingTemplate = "UPDATE DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) \r\n@(Model.QueryHint)\r\n;";

    internal const string MergeUpdateMatchedTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n@(Model.QueryHint)\r\n;";

    internal const string MergeUpdateMatchedOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    internal const string MergeWhenTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";

    internal const string WhenMatchedUpdateClause = "WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE\r\nSET     @(Model.UpdateSetStagingNames)";

    internal const string WhenNotMatchedInsertClause = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT ( @(Model.InsertColumnNames) )\r\nVALUES ( @(Model.InsertStagingNames) )";

    /// <summary>
    /// Used when the staged row supplies no column values, since INSERT DEFAULT VALUES takes no
    /// column list.
    /// </summary>
    internal const string WhenNotMatchedInsertDefaultClause = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT DEFAULT VALUES";

    internal const string MergeWhenOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    internal const string MergeWhenNotMatchedTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// The leading space and line break add nothing to the statement and leave it valid.
    /// </summary>
    internal const string MergeWhenNotMatchedOutputTemplate = " \r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Setting the variable to 1 on every matched row forces an UPDATE row into OUTPUT even when no
    /// column changes, so existing rows are reported next to the inserted ones.
    /// </summary>
    internal const string MergeForceOutputUpdateTemplate = "DECLARE @isForceOutputFromUnmodifiedRow INT; \r\n\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = 1\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    internal const string DeclareTempTableSelectIntoTemplate = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName);";

    /// <summary>
    /// TOP 0 with a LEFT JOIN on 1 = 2 creates the temporary table with the destination's column
    /// types and no rows. The one-row derived table A supplies the ZZZ_Index column.
    /// </summary>
    internal const string SelectTopZeroIntoTempTemplate = "SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM (SELECT 1 AS ZZZ_Index) AS A LEFT JOIN @(Model.DestinationTableName) AS B ON 1 = 2;";

    /// <summary>
    /// Plain creation with no index, so rows are stored in whatever order they arrive.
    /// </summary>
    internal const string CreateTempTableTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";

    internal const string DeclareTempTableVariableTemplate = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) );";

    /// <summary>
    /// The primary key on ZZZ_Index rejects two staged rows with the same index, unlike the
    /// clustered index variant below.
    /// </summary>
    internal const string CreateTempTablePrimaryKeyTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";

    /// <summary>
    /// A non-unique clustered index keeps ZZZ_Index ordered for range reads while still accepting
    /// duplicate index values.
    /// </summary>
    internal const string CreateTempTableClusteredIndexTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )\r\n\r\nCREATE CLUSTERED INDEX [INDEX_@(Model.IndexName)] ON @(Model.TemporaryTableName) (ZZZ_Index ASC);";

    /// <summary>
    /// Returns two numbers: distinct key combinations and total rows in the temporary table; keys
    /// 1, 1 and 2 give countGroupBy 2 and count 3, which reveals a duplicate key.
    /// </summary>
    internal const string CountGroupByQuery = "DECLARE @countGroupBy INT\r\nDECLARE @count INT\r\n\r\nSELECT @countGroupBy = COUNT(1)\r\nFROM\r\n  (SELECT 1 AS DistinctValues\r\n   FROM @(Model.TemporaryTableName)\r\n   GROUP BY @(Model.PrimaryKeysName)) AS GroupByTable\r\n\r\nSELECT @count = COUNT(*)\r\nFROM @(Model.TemporaryTableName)\r\n\r\nSELECT @countGroupBy AS [countGroupBy], @count AS [count]";

    internal const string DropTempTableTemplate = "DROP TABLE @(Model.TemporaryTableName);";

    /// <summary>
    /// Clears the temporary table while keeping its definition, unlike the DROP template.
    /// </summary>
    internal const string DeleteTempRowsTemplate = "DELETE FROM @(Model.TemporaryTableName);";

    /// <summary>
    /// The extra @ targets the table variable built from the same name, as in the declare
    /// templates.
    /// </summary>
    internal const string DeleteTempTableVariableTemplate = "DELETE FROM @@(Model.TemporaryTableName);";

    /// <summary>
    /// Both bounds are inclusive, so IndexStart 0 and IndexEnd 999 select up to 1000 rows, ordered
    /// by ZZZ_Index.
    /// </summary>
    internal const string SelectTempRowRangeTemplate = "SELECT TOP 100 PERCENT * FROM @(Model.TemporaryTableName)\r\nWHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd) ORDER BY ZZZ_Index";

    /// <summary>
    /// ROW_NUMBER restarts for each key and orders by ZZZ_Index descending, so row number 1 is
    /// the last staged row for a key. Given indexes 4 and 9 for one key, index 9 gets 1.
    /// </summary>
    internal const string SelectStagingRowNumberTemplate = "SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable  ORDER BY ZZZ_Index\r\n";

    /// <summary>
    /// Joins rows captured in an output table back to the destination so that current destination
    /// values can be added to each captured row.
    /// </summary>
    internal const string SelectOutputJoinTemplate = "SELECT   A.* ,@(Model.OutputInserted) FROM @(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";

    /// <summary>
    /// Same join, reading the captured rows from the table variable named by the extra @.
    /// </summary>
    internal const string SelectOutputJoinTempVariableTemplate = "SELECT  A.* ,@(Model.OutputInserted) FROM @@(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";

    /// <summary>
    /// WHERE 1 = 1 lets ConcurrencyCondition be blank or begin with AND; every row is labelled
    /// 'DELETE'.
    /// </summary>
    internal const string SelectDeletedOutputJoinTemplate = "SELECT 'DELETE' AS [$action], A.* , @(Model.OutputDeleted) FROM (\r\n@(Model.StagingTable)\r\n) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\nWHERE 1 = 1 @(Model.ConcurrencyCondition)\r\n;";

    public string DeleteSql;

    public string InsertSql;

    public string GeneratedSql;

    public string PendingCommandText;

    public string InsertColumnList;

    public string KeyColumnList;

    public string UpdateColumnList;

    public string MatchColumnList;

    public string CreateTableSql;

    public string CleanupSql;

    public string InsertOutputSql;

    public string DeleteOutputCommandText;

    public string InsertNotMatchedFilter;

    public string MergeNotMatchedFilter;

    public string SynchronizeNotMatchedFilter;

    public string InsertPrimaryKeyCondition;

    public string DeletePrimaryKeyCondition;

    public string MergePrimaryKeyCondition;

    public string UpdatePrimaryKeyCondition;

    public string SynchronizePrimaryKeyCondition;

    public string SourceKeyCondition;

    public string DeleteColumnList;

    public string InsertStagingColumnList;

    public string ComputedColumnList;

    public string MatchCondition;

    /// <summary>
    /// Builds the filter clause for the operation's action type, lets each registered delegate add
    /// a command parameter, rewrites the formula to use those parameter names, and splices the
    /// result into query wherever @(Model.FormulaWhereFilter) appears; a query lacking that
    /// placeholder comes back unchanged.
    /// </summary>
    public string BuildFilteredStagingQuery(BulkBatch batch, DbCommand command, string query)
    {
        BulkOperation operation = batch.Operation;
        string formula = "";
        // Only Insert, Merge, Update and Delete choose a formula; any other action type throws
        // before any parameter is added to the command.
        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            formula = batch.Operation.InsertStagingTableFilterFormula;
        }
        else if (operation.ActionType == BulkOperationActionType.Merge)
        {
            formula = batch.Operation.MergeStagingTableFilterFormula;
        }
        else if (operation.ActionType == BulkOperationActionType.Update)
        {
            formula = batch.Operation.UpdateStagingTableFilterFormula;
        }
        else if (operation.ActionType == BulkOperationActionType.Delete)
        {
            formula = batch.Operation.DeleteStagingTableFilterFormula;
        }
        else
        {
            throw new Exception("Oops! no valid action has been found for ResolveCommandQueryEFCore.");
        }

        // Maps the text each delegate returns, which is the text to find in the formula, to the
        // parameter name generated for it.
        Dictionary<string, string> parameterNames = new Dictionary<string, string>();
        int parameterIndex = 0;
        foreach (Func<DbCommand, string, string> addParameter in operation.StagingTableFilterFormulaParameters)
        {
            // With CommandParameterPrefix "p", CommandParameterSuffix "s", UseBatchPrefix true and
            // RowCount 3, the second delegate gets "@p3_QueryFilter_1s"; the row-count part keeps
            // names from different batches apart within one command.
            string parameterName = string.Concat(
                "@",
                batch.Operation.CommandParameterPrefix,
                batch.Operation.UseBatchPrefix ? batch.RowCount.ToString() + "_" : "",
                "QueryFilter",
                "_",
                parameterIndex.ToString(),
                batch.Operation.CommandParameterSuffix);
            // Each delegate receives the command and the new name and returns its lookup text; if
            // two delegates return the same text, Dictionary.Add throws ArgumentException after
            // the first parameter is already on the command.
            parameterNames.Add(addParameter(command, parameterName), parameterName);
            parameterIndex++;
        }

        // Replace works on plain text, so the order decides which lookup text is rewritten first;
        // a lookup text that is the prefix of another would otherwise corrupt the longer one if
        // replaced before it.
        foreach (KeyValuePair<string, string> pair in parameterNames.OrderByDescending(DelegateCache.SelectorFactory.GetValueLength))
        {
            formula = formula.Replace(pair.Key, pair.Value);
        }

        // The formula goes into SelectFormulaFilter first, and that block then replaces the
        // placeholder in query; the inserted block still holds @(Model.StagingTable), which must
        // be filled afterwards.
        query = query.Replace("@(Model.FormulaWhereFilter)", SelectFormulaFilter.Replace("@(Model.FormulaWhereFilter)", formula));
        return query;
    }

    /// <summary>
    /// Appends the key-count query for the batch's temporary table to whatever text the command
    /// already holds, so the command can run it after earlier statements.
    /// </summary>
    public void AppendGroupByCountCommand(BulkBatch batch, DbCommand command)
    {
        string query = CountGroupByQuery;
        query = query.Replace("@(Model.TemporaryTableName)", batch.TableName);
        // Key columns are joined with commas in the order given by PrimaryKeyColumns; with keys A
        // and B the GROUP BY becomes A,B, and names are used exactly as GetColumnName returns
        // them.
        query = query.Replace("@(Model.PrimaryKeysName)", string.Join(",", batch.Operation.Context.PrimaryKeyColumns.Select(DelegateCache.SelectorFactory.GetColumnName)));
        command.CommandText += query;
    }
}
