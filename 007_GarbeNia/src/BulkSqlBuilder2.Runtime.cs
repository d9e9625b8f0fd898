/*
 * Builds SQL Server command text for bulk operations by filling @(Model...) placeholders in the
 * templates below with plain string replacement. Each statement reads from a staging source
 * aliased StagingTable. Its ZZZ_Index column is copied into OUTPUT or SELECT results, and -1 is
 * used where no staging row applies. AppendCountGroupByCommand appends a key-count query for the
 * temporary table. BuildBulkMergeCommand assembles a delete-by-key or read-back statement once,
 * keeps it in PendingCommandSql, and then substitutes the target name and lock hints on every
 * call.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Z.EntityFramework.Extensions;
using GarbeNia;
using Z.EntityFramework.Extensions.Core.Mapping;


internal partial class BulkSqlBuilder2
{
    /// <summary>
    /// Declares the variable that the force-output MERGE templates assign in WHEN MATCHED, so a
    /// matched row takes an UPDATE branch that changes no column yet still appears in OUTPUT.
    /// </summary>
    internal const string DeclareForceOutputFlag = "DECLARE @isForceOutputFromUnmodifiedRow INT;";
    /// <summary>
    /// SQL Server allows IDENTITY_INSERT to be ON for only one table per session, so each ON needs
    /// the matching OFF below before another table can be switched.
    /// </summary>
    internal const string IdentityInsertOnSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
    internal const string IdentityInsertOffSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";
    /// <summary>
    /// The column mappings are inserted raw inside the Type element, so whatever replaces
    /// @(Model.ColumnMappings) must already be well-formed XML.
    /// </summary>
    internal const string LinqToSqlMappingXml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"QuaroRix\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";
    /// <summary>
    /// HOLDLOCK gives the target serializable locking until the transaction ends. The builder
    /// writes this same text inline into the @(IsLock) slot.
    /// </summary>
    internal const string HoldLockHint = "WITH (HOLDLOCK)";
    internal const string TableLockHint = "WITH (TABLOCK)";
    /// <summary>
    /// Reads destination rows that match staging, under a fixed action label. BuildBulkMergeCommand
    /// repeats this text as an inline literal, so editing this constant does not change what it
    /// emits.
    /// </summary>
    internal const string SelectStagingJoinOutputSql = "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.ZZZ_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// The filter formula is pasted verbatim after WHERE, so it must be a complete predicate that
    /// refers to staging columns through the StagingTable alias.
    /// </summary>
    internal const string StagingFilterSelectSql = "SELECT * FROM  (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)";
    /// <summary>
    /// Updates destination rows that no staging row matches. The filter formula follows the closing
    /// parenthesis of NOT EXISTS, so it must be empty or start with a connector such as AND.
    /// </summary>
    internal const string UpdateNotExistsSql = "UPDATE DestinationTable @(IsLock) \r\nSET @(Model.Formula)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// The added EXISTS limits the update to destination rows that match some staging row on the
    /// subset join, while they still have no match on the full key join.
    /// </summary>
    internal const string UpdateSubsetNotExistsSql = "UPDATE DestinationTable @(IsLock) \r\nSET @(Model.Formula)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Soft delete: destination rows missing from staging are updated instead of removed. They are
    /// output with ZZZ_Index -1 because no staging row corresponds to them.
    /// </summary>
    internal const string MergeSoftDeleteSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED BY SOURCE @(Model.DestinationTableFilterFormula) THEN\r\n    UPDATE\r\n    SET     @(Model.Formula)\r\nOUTPUT\r\n    'SOFTDELETE' AS [$action], \r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// The subset EXISTS sits inside WHEN NOT MATCHED BY SOURCE, so only unmatched rows that share
    /// the subset key with some staging row are soft-deleted.
    /// </summary>
    internal const string MergeSoftDeleteSubsetSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED BY SOURCE \r\nAND EXISTS (SELECT 1 FROM (@(Model.StagingTable)) AS StagingTable WHERE @(Model.PrimaryKeyStagingJoinSubset)) @(Model.DestinationTableFilterFormula)\r\nTHEN\r\n    UPDATE\r\n    SET     @(Model.Formula)\r\nOUTPUT\r\n    'SOFTDELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// DELETE TOP removes at most BatchSize rows per run. With BatchSize 1000 and 2500 qualifying
    /// rows, three runs are needed, removing 1000, 1000 and 500.
    /// </summary>
    internal const string DeleteBatchNotExistsSql = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Same batch delete, but each removed row is emitted through OUTPUT with the 'DELETE' label
    /// and ZZZ_Index -1.
    /// </summary>
    internal const string DeleteBatchOutputSql = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock)\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Batch delete restricted by the subset join, as in the subset update above.
    /// </summary>
    internal const string DeleteBatchSubsetSql = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Subset batch delete with OUTPUT of the removed rows.
    /// </summary>
    internal const string DeleteBatchOutputSubsetSql = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// SELECT form of the unmatched-row delete. It returns the rows the delete would remove without
    /// removing them.
    /// </summary>
    internal const string SelectDeletedRowsSql = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock)\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Subset SELECT form, combining NOT EXISTS on the full key with EXISTS on the subset key.
    /// </summary>
    internal const string SelectDeletedRowsSubsetSql = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Plain DELETE joined to staging. It uses the TABLOCK slot rather than HOLDLOCK, and
    /// BuildBulkMergeCommand repeats its text inline.
    /// </summary>
    internal const string DeleteJoinStagingSql = "DELETE DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// MERGE form of the matched delete. The row-number and concurrency conditions extend WHEN
    /// MATCHED, so each must be empty or start with AND.
    /// </summary>
    internal const string MergeDeleteMatchedSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Matched delete with OUTPUT. $action reports 'DELETE', and ZZZ_Index comes from the staging
    /// row that caused the delete.
    /// </summary>
    internal const string MergeDeleteOutputSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Inserts every staging row with no existence check.
    /// </summary>
    internal const string InsertSelectStagingSql = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable   \r\n;";
    /// <summary>
    /// WHERE 1 = 1 gives @(Model.NotMatchedAnd) a predicate to extend, so it must be empty or begin
    /// with " AND".
    /// </summary>
    internal const string InsertSelectNotMatchedSql = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable  \r\nWHERE 1 = 1@(Model.NotMatchedAnd)  \r\n;";
    /// <summary>
    /// Skips staging rows whose key already exists in the destination. The inner DestinationTable
    /// alias is scoped to the subquery.
    /// </summary>
    internal const string InsertNotExistsSql = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable \r\nWHERE NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd)\r\n;";
    /// <summary>
    /// MERGE insert of staging rows whose key has no destination match.
    /// </summary>
    internal const string MergeInsertNotMatchedSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeInsertOutputSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Matched rows take the dummy UPDATE SET on the declared variable, so OUTPUT lists them with
    /// $action 'UPDATE' beside the inserted rows while their data stays unchanged.
    /// </summary>
    internal const string MergeForceOutputSql = "DECLARE @isForceOutputFromUnmodifiedRow INT;\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = NULL\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// ON 1 = 2 never matches, so each staging row inserts one row of defaults. MERGE is used
    /// because its OUTPUT can read StagingTable.ZZZ_Index, which a plain INSERT OUTPUT cannot.
    /// </summary>
    internal const string MergeInsertDefaultSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\n;";
    /// <summary>
    /// The key check moves into WHEN NOT MATCHED as NOT EXISTS, because the ON clause is fixed to 1
    /// = 2 for the default-values insert.
    /// </summary>
    internal const string MergeInsertDefaultNotExistsSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\n;";
    /// <summary>
    /// Default-values insert whose OUTPUT pairs each new row with the ZZZ_Index of the staging row
    /// that produced it.
    /// </summary>
    internal const string MergeInsertDefaultOutputSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    internal const string MergeInsertDefaultNotExistsOutputSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    /// <summary>
    /// UPDATE joined to staging. @(Model.UpdateSetStagingNames) must be a complete SET list of
    /// assignments from staging columns.
    /// </summary>
    internal const string UpdateJoinStagingSql = "UPDATE DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) \r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// MERGE form of the matched update, using the same row-number and concurrency conditions as
    /// the deletes.
    /// </summary>
    internal const string MergeUpdateMatchedSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// OUTPUT lists both the deleted (old) and inserted (new) values for each updated row.
    /// </summary>
    internal const string MergeUpdateOutputSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeWhenTemplateSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// WHEN MATCHED update clause for the composable MERGE templates.
    /// </summary>
    internal const string WhenMatchedUpdateClause = "WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE\r\nSET     @(Model.UpdateSetStagingNames)";
    internal const string WhenNotMatchedInsertClause = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT ( @(Model.InsertColumnNames) )\r\nVALUES ( @(Model.InsertStagingNames) )";
    /// <summary>
    /// Default-values variant of the not-matched clause, for tables with no insertable columns.
    /// </summary>
    internal const string WhenNotMatchedDefaultClause = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT DEFAULT VALUES";
    /// <summary>
    /// Composable MERGE with OUTPUT of both old and new values.
    /// </summary>
    internal const string MergeWhenOutputSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeWhenNotMatchedSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeWhenNotMatchedOutputSql = " \r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Matched rows assign 1 to the variable instead of changing columns, so they appear in OUTPUT
    /// as updates even when no column value differs.
    /// </summary>
    internal const string MergeForceUpdateSql = "DECLARE @isForceOutputFromUnmodifiedRow INT; \r\n\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = 1\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Declares a table variable named @ plus the temp name, then SELECT INTO copies its column
    /// layout into an empty table under the plain temp name.
    /// </summary>
    internal const string DeclareTempTableSelectSql = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName);";
    /// <summary>
    /// TOP 0 with LEFT JOIN ON 1 = 2 creates an empty table whose columns take their types from the
    /// destination. The one-row derived table A supplies the ZZZ_Index column.
    /// </summary>
    internal const string TempTableSelectIntoSql = "SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM (SELECT 1 AS ZZZ_Index) AS A LEFT JOIN @(Model.DestinationTableName) AS B ON 1 = 2;";
    internal const string CreateTempTableSql = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";
    internal const string DeclareTempTableSql = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) );";
    /// <summary>
    /// The clustered primary key on ZZZ_Index requires every staging row to carry a distinct
    /// ZZZ_Index.
    /// </summary>
    internal const string CreateTempTablePrimaryKeySql = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";
    /// <summary>
    /// Clustered index without uniqueness, so duplicate ZZZ_Index values are accepted.
    /// </summary>
    internal const string CreateTempTableIndexSql = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )\r\n\r\nCREATE CLUSTERED INDEX [INDEX_@(Model.IndexName)] ON @(Model.TemporaryTableName) (ZZZ_Index ASC);";
    /// <summary>
    /// Compares the number of distinct key groups with the total row count. With 5 rows and 4
    /// distinct keys it returns countGroupBy 4 and count 5, which exposes one duplicated key.
    /// </summary>
    internal const string CountDistinctKeysSql = "DECLARE @countGroupBy INT\r\nDECLARE @count INT\r\n\r\nSELECT @countGroupBy = COUNT(1)\r\nFROM\r\n  (SELECT 1 AS DistinctValues\r\n   FROM @(Model.TemporaryTableName)\r\n   GROUP BY @(Model.PrimaryKeysName)) AS GroupByTable\r\n\r\nSELECT @count = COUNT(*)\r\nFROM @(Model.TemporaryTableName)\r\n\r\nSELECT @countGroupBy AS [countGroupBy], @count AS [count]";
    internal const string DropTempTableSql = "DROP TABLE @(Model.TemporaryTableName);";
    internal const string DeleteTempRowsSql = "DELETE FROM @(Model.TemporaryTableName);";
    /// <summary>
    /// The doubled @ targets the table variable declared under the same name.
    /// </summary>
    internal const string DeleteDeclaredTempRowsSql = "DELETE FROM @@(Model.TemporaryTableName);";
    /// <summary>
    /// Both bounds are inclusive. IndexStart 0 and IndexEnd 999 cover 1000 index values.
    /// </summary>
    internal const string SelectTempRangeSql = "SELECT TOP 100 PERCENT * FROM @(Model.TemporaryTableName)\r\nWHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd) ORDER BY ZZZ_Index";
    /// <summary>
    /// ROW_NUMBER counts down from the highest ZZZ_Index per key. For key 7 at indexes 2 and 5,
    /// index 5 gets 1 and index 2 gets 2, so the condition ZZZ_Row_Number = 1 keeps the later row.
    /// </summary>
    internal const string SelectStagingRowNumberSql = "SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable  ORDER BY ZZZ_Index\r\n";
    /// <summary>
    /// Only aliases A and B exist in this query, so the join text placed here must refer to A and B
    /// rather than StagingTable and DestinationTable.
    /// </summary>
    internal const string SelectOutputJoinSql = "SELECT   A.* ,@(Model.OutputInserted) FROM @(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// Table-variable variant: the doubled @ reads the output variable instead of a temp table.
    /// </summary>
    internal const string SelectOutputJoinVariableSql = "SELECT  A.* ,@(Model.OutputInserted) FROM @@(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// Returns the destination rows matching staging, labeled 'DELETE'. WHERE 1 = 1 lets the
    /// concurrency condition be empty or start with AND.
    /// </summary>
    internal const string SelectDeletedJoinSql = "SELECT 'DELETE' AS [$action], A.* , @(Model.OutputDeleted) FROM (\r\n@(Model.StagingTable)\r\n) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\nWHERE 1 = 1 @(Model.ConcurrencyCondition)\r\n;";
    /// <summary>
    /// Cached template for BuildBulkMergeCommand. Once it is non-empty, later calls on the same
    /// instance skip rebuilding it.
    /// </summary>
    public string PendingCommandSql;
    public string InsertSql;
    public string MergeSql;
    public string CommandSql;
    public string KeyColumnList;
    public string ColumnNameList;
    public string OutputColumnList;
    public string ColumnList;
    public string TempTableCreateSql;
    public string TempTableDropSql;
    public string InsertSql2;
    public string DeleteSql;
    public string InsertMatchCondition;
    public string MergeMatchCondition;
    public string SynchronizeMatchCondition;
    public string InsertPrimaryKeyJoin;
    public string DeletePrimaryKeyJoin;
    public string MergePrimaryKeyJoin;
    public string UpdatePrimaryKeyJoin;
    public string SynchronizePrimaryKeyJoin;
    public string AdditionalJoinCondition;
    public string DeleteColumnDefinitions;
    public string ColumnDefinitions;
    public string OutputColumnList2;
    public string JoinConditionSql;
    /// <summary>
    /// Appends a query to the command that counts distinct key groups and total rows in the
    /// temporary table.
    /// </summary>
    public void AppendCountGroupByCommand(BulkContext i, DbCommand s)
    {
        {
            string countSql = CountDistinctKeysSql;
            // Replace substitutes every occurrence, so the temp name fills both FROM clauses of
            // the count query.
            string tableSql = countSql.Replace("@(Model.TemporaryTableName)", i.TemporaryTableName);
            string keysPlaceholder = "@(Model.PrimaryKeysName)";
            string separator = ",";
            // An empty ConvertedColumns list leaves GROUP BY with nothing after it, so at least one key column
            // is required for the count query to be valid.
            System.Collections.Generic.List<ColumnMappingState> keyColumns = i.Operation.Context.ConvertedColumns;
            // The formatter delegate is created once and stored in a static field, so later calls
            // reuse the same instance.
            System.Func<ColumnMappingState, string> formatter = ColumnSqlFormatters.StagingColumnNameFormatter;
            if (formatter == null)
            {
                formatter = new System.Func<ColumnMappingState, string>(ColumnSqlFormatters.Instance.StagingColumnName);
                ColumnSqlFormatters.StagingColumnNameFormatter = formatter;
            }
            // Keys are joined by commas into the GROUP BY list. A formatter yielding [Id] and
            // [Code] gives "GROUP BY [Id],[Code]".
            countSql = tableSql.Replace(keysPlaceholder, string.Join(separator, keyColumns.Select(formatter)));
            // The text is appended with no separator, and it declares @countGroupBy and @count.
            // Appending it twice to one batch would declare those variables twice, which SQL
            // Server rejects.
            s.CommandText += countSql;
        }
    }
    /// <summary>
    /// Builds a statement that deletes destination rows matching staging by key, or reads them back
    /// when UseSelectOnly is set. The template is cached in PendingCommandSql.
    /// </summary>
    public void BuildBulkMergeCommand(BulkContext i, DbCommand s)
    {
        // The template is built only on the first call and reused after that. Changes to UseSelectOnly, UseRowNumberCondition,
        // QueryHint or the delete filter formula after the first build are not picked up. Only the
        // replacements on the last line run on every call.
        if (string.IsNullOrEmpty(PendingCommandSql))
        {
            {
                // Every option below is read from this operation only while the cache is empty.
                BulkOperation operation = i.Operation;
                // returnRows means the affected rows must be returned, either for row-count validation or
                // because Context.IsTransactional is set.
                bool returnRows = operation.RequiresRowsAffectedValidation || operation.Context.IsTransactional;
                // The read-back path takes precedence over the delete templates whenever
                // UseSelectOnly is set.
                if (operation.UseSelectOnly)
                {
                    // The UseSelectOnly path only reads rows back and never deletes. Without a reason to
                    // return rows it would produce nothing useful, so it fails instead.
                    if (!returnRows)
                    {
                        // The throw happens before PendingCommandSql is set, so each later call
                        // with the same options throws again.
                        throw new System.Exception(GarbeNia.ExceptionMessage.GeneralException);
                    }
                    // The output list is built with INSERTED. prefixes for OUTPUT use. A plain
                    // SELECT has no INSERTED pseudo-table, so every "INSERTED." in the text,
                    // including the key join, is rewritten case-sensitively to DestinationTable.
                    PendingCommandSql = "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.ZZZ_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;".Replace("@(Model.Action)", @"'INSERT'").Replace("@(Model.Output)", GetColumnList(i)).Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(i)).Replace(@"INSERTED.", @"DestinationTable.");
                }
                else
                {
                    // The OUTPUT form is used only when rows must be returned. Otherwise Context.SchemaTable.UseMergeStatement
                    // chooses between a MERGE and a DELETE with an INNER JOIN; neither of these
                    // returns rows.
                    string sql = (returnRows == true) ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
    DELETE
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputDeleted)
@(Model.OutputTable)
@(Model.QueryHint)
;" : ((operation.Context.SchemaTable.UseMergeStatement == true) ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
    DELETE
@(Model.QueryHint)
;" : @"DELETE DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
INNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition)
@(Model.QueryHint)
;");
                    // With UseRowNumberCondition set, only the staging row whose ZZZ_Row_Number is 1 acts for each
                    // key, so the staging source must carry that column. In the DELETE template
                    // the text joins the ON clause; in the MERGE templates it follows WHEN
                    // MATCHED. The trailing space keeps it apart from the concurrency condition
                    // that follows.
                    string commandSql = sql.Replace(@"@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(i)).Replace(@"@(Model.ConcurrencyCondition)", BuildJoinCondition(i)).Replace(@"@(Model.RowNumberCondition)", operation.UseRowNumberCondition ? "AND ZZZ_Row_Number = 1 " : "");
                    // The three templates above repeat the text of MergeDeleteOutputSql,
                    // MergeDeleteMatchedSql and DeleteJoinStagingSql as literals, so editing those
                    // constants does not change this method.
                    string hintPlaceholder = "@(Model.QueryHint)";
                    string queryHint = operation.QueryHint;
                    // A null hint becomes an empty string, which removes the placeholder. Any
                    // other text, such as OPTION (RECOMPILE), is inserted as written.
                    if (queryHint == null)
                    {
                        queryHint = @"";
                    }
                    sql = commandSql.Replace(hintPlaceholder, queryHint);
                    // Output columns are filled in here only when row-count validation or Context.IsTransactional is
                    // requested.
                    if (returnRows)
                    {
                        // Old values of each deleted row fill the OUTPUT list. The
                        // @(Model.OutputTable) placeholder is not touched here; the text is then
                        // passed to ApplyOutputClause.
                        sql = sql.Replace(@"@(Model.OutputDeleted)", BuildOutputSelect(i));
                        sql = ApplyOutputClause(i, sql, true, false, false);
                    }
                    // Storing the result marks the template as built, and the filter step below
                    // may still wrap its staging references.
                    PendingCommandSql = sql;
                }
            }
            // Every staging reference is wrapped in a filtered SELECT, so only staging rows that
            // pass the formula drive the statement. This covers the UseSelectOnly read-back as well.
            // string.Replace does not rescan its result, so each wrapper keeps one inner
            // @(Model.StagingTable) placeholder instead of nesting endlessly.
            if (!string.IsNullOrEmpty(i.Operation.DeleteStagingTableFilterFormula))
            {
                // As an example, a formula such as "StagingTable.IsActive = 1" limits the
                // statement to matching staging rows. The inner derived table keeps the
                // StagingTable alias, so the formula and the key join can use the same name.
                string filterSql = "SELECT * FROM  (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)".Replace("@(Model.FormulaWhereFilter)", i.Operation.DeleteStagingTableFilterFormula);
                // Every @(Model.StagingTable) in the cached template is wrapped, including any
                // copies inside EXISTS subqueries.
                PendingCommandSql = PendingCommandSql.Replace("@(Model.StagingTable)", filterSql);
            }
        }
        // These replacements run after FormatCommandText, so they also reach any placeholders in
        // the text it returns. An explicit TableHintSql overrides UseTableLock for both hint
        // slots. Otherwise the HOLDLOCK slot (MERGE and SELECT targets) and the TABLOCK slot
        // (DELETE, UPDATE and INSERT targets) get their hint only when UseTableLock is set. The PK
        // name drops dots, so a TemporaryTableName of "a.b" gives the output table "a.bz" and the PK name "abz".
        s.CommandText = FormatCommandText(i, s, PendingCommandSql).Replace("@(Model.DestinationTableName)", i.Operation.Context.TargetName).Replace("@(Model.OutputTableName)", i.TemporaryTableName + "z").Replace("@(Model.OutputTableNamePK)", i.TemporaryTableName.Replace(".", "") + "z").Replace("@(IsLock)", string.IsNullOrEmpty(i.Operation.TableHintSql) ? (i.Operation.UseTableLock ? "WITH (HOLDLOCK)" : "") : i.Operation.TableHintSql).Replace("@(IsTablock)", string.IsNullOrEmpty(i.Operation.TableHintSql) ? (i.Operation.UseTableLock ? "WITH (TABLOCK)" : "") : i.Operation.TableHintSql);
    }
}
