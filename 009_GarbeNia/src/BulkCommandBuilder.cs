/*
 * Builds the SQL Server command text and parameters for bulk insert, update, delete, merge and
 * synchronize operations by filling @(Model.…) placeholders in string templates with column lists,
 * join conditions, formulas and hints taken from the batch's operation and context. The delete,
 * insert, merge and update builders compose the batch-independent statement once and keep it in a
 * cached field. On every call they then substitute the per-batch parts: the staging source (inline
 * parameter rows or an index range of a staging table), the destination and output table names,
 * and the lock hints. The ApplyParameters… methods must then run on the same command to give
 * values to the parameters the staging step created, which they find by rebuilding the same names.
 * When an output table is needed, ApplyOutputClause wraps the statement with creation of that
 * table, before and after selects, and cleanup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Text;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Holds no state besides the cache fields below. The cached strings are built from the first batch
/// seen and never rebuilt, so one instance must only serve batches whose operation settings and
/// column sets stay the same.
/// </summary>
internal class BulkCommandBuilder
{
    /// <summary>
    /// T-SQL needs a variable declared in the same batch before a MERGE can assign it inside WHEN
    /// MATCHED UPDATE SET, which is how the force-output templates make matched rows produce output
    /// without changing any column.
    /// </summary>
    internal const string DeclareForceOutputFlag = "DECLARE @isForceOutputFromUnmodifiedRow INT;";
    /// <summary>
    /// Wrapped around the insert or merge statement by BuildInsertCommand and BuildMergeCommand so
    /// explicit values can be written to the identity column. The destination placeholder is
    /// resolved later, together with the rest of the cached statement, for each batch.
    /// </summary>
    internal const string IdentityInsertOnStatement = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
    internal const string IdentityInsertOffStatement = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";
    /// <summary>
    /// Used only by CreateMappingSource. The XML follows the LINQ to SQL external mapping schema:
    /// the table gets the destination name, the type gets the entity type's full name, and one
    /// Column element per mapped column replaces @(Model.ColumnMappings).
    /// </summary>
    internal const string LinqToSqlMappingTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"ZZZ_Projects\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";
    /// <summary>
    /// Resolution rule for both hint placeholders: a non-empty TableHintSql always wins. Otherwise,
    /// when UseTableLock is set, @(IsLock) gets HOLDLOCK and @(IsTablock) gets TABLOCK, and without
    /// it both become empty.
    /// </summary>
    internal const string HoldLockHint = "WITH (HOLDLOCK)";
    internal const string TableLockHint = "WITH (TABLOCK)";
    /// <summary>
    /// Read-only form shared by all four main builders. It selects the destination rows that join
    /// to staging rows and labels them with the given action and their ZZZ_Index, changing nothing.
    /// Callers rewrite INSERTED. to DestinationTable. because a plain SELECT has no INSERTED table.
    /// </summary>
    internal const string OutputSelectTemplate = "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.ZZZ_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// Wraps the staging source in a filtering subquery and keeps an inner @(Model.StagingTable).
    /// That is why applying a staging filter inside a cache block still lets BuildStagingQuery fill
    /// the real rows for each batch afterwards.
    /// </summary>
    internal const string StagingFilterSelectTemplate = "SELECT * FROM  (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)";
    /// <summary>
    /// Soft delete without output. It updates destination rows that have no matching staging row by
    /// applying the SET list given by the soft-delete formula, optionally narrowed by the
    /// destination filter, which is either empty or starts with AND.
    /// </summary>
    internal const string UpdateNotExistsTemplate = "UPDATE DestinationTable @(IsLock) \r\nSET @(Model.Formula)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Subset variant. A destination row qualifies only when no staging row matches its full key
    /// but some staging row matches the subset join, so rows outside the subset covered by this
    /// batch are left untouched.
    /// </summary>
    internal const string UpdateNotExistsSubsetTemplate = "UPDATE DestinationTable @(IsLock) \r\nSET @(Model.Formula)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Soft delete with output. A MERGE is used because WHEN NOT MATCHED BY SOURCE lets the OUTPUT
    /// clause return both DELETED and INSERTED values. ZZZ_Index is fixed at -1 because no staging
    /// row stands behind these rows.
    /// </summary>
    internal const string MergeSoftDeleteTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED BY SOURCE @(Model.DestinationTableFilterFormula) THEN\r\n    UPDATE\r\n    SET     @(Model.Formula)\r\nOUTPUT\r\n    'SOFTDELETE' AS [$action], \r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeSoftDeleteSubsetTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED BY SOURCE \r\nAND EXISTS (SELECT 1 FROM (@(Model.StagingTable)) AS StagingTable WHERE @(Model.PrimaryKeyStagingJoinSubset)) @(Model.DestinationTableFilterFormula)\r\nTHEN\r\n    UPDATE\r\n    SET     @(Model.Formula)\r\nOUTPUT\r\n    'SOFTDELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Hard delete of unmatched destination rows, limited to @(Model.BatchSize) rows per run.
    /// BuildSoftDeleteCommand puts Context.BatchSize there, so with 500 one execution removes at
    /// most 500 rows.
    /// </summary>
    internal const string DeleteTopNotExistsTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Output variant. In a DELETE the OUTPUT clause sits between the target and the FROM that
    /// holds the joins and filters. Each removed row reports the action 'DELETE', index -1 and its
    /// key columns.
    /// </summary>
    internal const string DeleteTopOutputTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock)\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    internal const string DeleteTopNotExistsSubsetTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    internal const string DeleteTopOutputSubsetTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Read-only counterpart used by BuildSynchronizeDeleteCommand. It lists the keys of
    /// destination rows that have no staging match, which are the rows a synchronize delete would
    /// remove.
    /// </summary>
    internal const string SelectDeletedTemplate = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock)\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    internal const string SelectDeletedSubsetTemplate = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Plain delete through an inner join to staging, used when no output is needed and
    /// UseMergeStatement is off. This template takes @(IsTablock), unlike the MERGE forms, which
    /// take @(IsLock).
    /// </summary>
    internal const string DeleteJoinTemplate = "DELETE DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// MERGE forms of the delete. The row-number and concurrency conditions sit in WHEN MATCHED, so
    /// matched rows that fail them are neither deleted nor output.
    /// </summary>
    internal const string MergeDeleteTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeDeleteOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Simplest insert, copying every staging row. The column list and the select list must line up
    /// position by position, which GetInsertColumnNames and GetInsertStagingNames ensure by using
    /// one shared filter.
    /// </summary>
    internal const string InsertSelectTemplate = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable   \r\n;";
    /// <summary>
    /// WHERE 1 = 1 lets @(Model.NotMatchedAnd), which always starts with ' AND' when not empty, be
    /// appended without checking whether it is empty.
    /// </summary>
    internal const string InsertSelectNotMatchedTemplate = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable  \r\nWHERE 1 = 1@(Model.NotMatchedAnd)  \r\n;";
    /// <summary>
    /// Insert that skips staging rows whose key already exists in the destination, through NOT
    /// EXISTS against the key join.
    /// </summary>
    internal const string InsertNotExistsTemplate = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable \r\nWHERE NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd)\r\n;";
    internal const string MergeInsertTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeInsertOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeForceOutputTemplate = "DECLARE @isForceOutputFromUnmodifiedRow INT;\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = NULL\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// For rows with nothing to insert explicitly. ON 1 = 2 never matches, so every staging row
    /// reaches INSERT DEFAULT VALUES once, while a plain INSERT … DEFAULT VALUES statement adds
    /// just one row.
    /// </summary>
    internal const string MergeInsertDefaultTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\n;";
    internal const string MergeInsertDefaultNotExistsTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\n;";
    internal const string MergeInsertDefaultOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    internal const string MergeInsertDefaultNotExistsOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    internal const string UpdateJoinTemplate = "UPDATE DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) \r\n@(Model.QueryHint)\r\n;";
    internal const string MergeUpdateTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeUpdateOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";
    internal const string WhenMatchedUpdateClause = "WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE\r\nSET     @(Model.UpdateSetStagingNames)";
    internal const string WhenNotMatchedInsertClause = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT ( @(Model.InsertColumnNames) )\r\nVALUES ( @(Model.InsertStagingNames) )";
    internal const string WhenNotMatchedDefaultClause = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT DEFAULT VALUES";
    internal const string MergeOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeNotMatchedTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeNotMatchedOutputTemplate = " \r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Used when no column is updated but matched rows must still be output. WHEN MATCHED only
    /// assigns the declared variable, so matched rows appear in OUTPUT with identical DELETED and
    /// INSERTED values.
    /// </summary>
    internal const string MergeForceOutputUpdateTemplate = "DECLARE @isForceOutputFromUnmodifiedRow INT; \r\n\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = 1\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Declares a table variable with the staging column definitions, then uses SELECT INTO to
    /// create the named table with the same columns. The doubled @ turns the replaced name into a
    /// variable name.
    /// </summary>
    internal const string TemporaryTableSelectIntoTemplate = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName);";
    /// <summary>
    /// For encrypted columns. SELECT TOP 0 … INTO creates an empty table whose columns take their
    /// types from the destination through a LEFT JOIN that never matches, while ZZZ_Index comes
    /// from the one-row derived table.
    /// </summary>
    internal const string TemporaryColumnsSelectTemplate = "SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM (SELECT 1 AS ZZZ_Index) AS A LEFT JOIN @(Model.DestinationTableName) AS B ON 1 = 2;";
    internal const string CreateTemporaryTableTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";
    internal const string DeclareTemporaryTableTemplate = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) );";
    /// <summary>
    /// Azure form. A clustered primary key on ZZZ_Index is declared inside CREATE TABLE, and the
    /// constraint name uses a version of the table name without dots and brackets.
    /// </summary>
    internal const string CreateClusteredPrimaryKeyTableTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";
    /// <summary>
    /// Separate CREATE CLUSTERED INDEX on ZZZ_Index, so batches that read an index range can seek
    /// on it.
    /// </summary>
    internal const string CreateClusteredIndexTableTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )\r\n\r\nCREATE CLUSTERED INDEX [INDEX_@(Model.IndexName)] ON @(Model.TemporaryTableName) (ZZZ_Index ASC);";
    /// <summary>
    /// Counts distinct key combinations and total rows in the staging table. With 10 rows and 8
    /// distinct keys the result is countGroupBy 8 and count 10, showing that duplicate keys are
    /// present.
    /// </summary>
    internal const string CountGroupByTemplate = "DECLARE @countGroupBy INT\r\nDECLARE @count INT\r\n\r\nSELECT @countGroupBy = COUNT(1)\r\nFROM\r\n  (SELECT 1 AS DistinctValues\r\n   FROM @(Model.TemporaryTableName)\r\n   GROUP BY @(Model.PrimaryKeysName)) AS GroupByTable\r\n\r\nSELECT @count = COUNT(*)\r\nFROM @(Model.TemporaryTableName)\r\n\r\nSELECT @countGroupBy AS [countGroupBy], @count AS [count]";
    internal const string DropTableTemplate = "DROP TABLE @(Model.TemporaryTableName);";
    internal const string DeleteAllRowsTemplate = "DELETE FROM @(Model.TemporaryTableName);";
    internal const string DeleteDeclaredRowsTemplate = "DELETE FROM @@(Model.TemporaryTableName);";
    /// <summary>
    /// Reads one batch from the staging table by inclusive ZZZ_Index bounds. TOP 100 PERCENT lets
    /// ORDER BY appear here, because templates embed this text as a derived table.
    /// </summary>
    internal const string IndexRangeSelectTemplate = "SELECT TOP 100 PERCENT * FROM @(Model.TemporaryTableName)\r\nWHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd) ORDER BY ZZZ_Index";
    /// <summary>
    /// Numbers the rows of each key with the highest ZZZ_Index first, so ZZZ_Row_Number = 1 marks
    /// the last staged row for that key.
    /// </summary>
    internal const string RowNumberSelectTemplate = "SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable  ORDER BY ZZZ_Index\r\n";
    /// <summary>
    /// Runs after the statement. It joins the output table rows (A) back to the destination (B) to
    /// read values under the B alias, such as identities created by the insert.
    /// </summary>
    internal const string OutputInsertedSelectTemplate = "SELECT   A.* ,@(Model.OutputInserted) FROM @(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";
    internal const string OutputInsertedSelectDeclaredTemplate = "SELECT  A.* ,@(Model.OutputInserted) FROM @@(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// Runs before the statement. It captures destination key values for matching staging rows,
    /// labelled 'DELETE', while they still hold their pre-change values.
    /// </summary>
    internal const string DeletedSelectTemplate = "SELECT 'DELETE' AS [$action], A.* , @(Model.OutputDeleted) FROM (\r\n@(Model.StagingTable)\r\n) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\nWHERE 1 = 1 @(Model.ConcurrencyCondition)\r\n;";

    /// <summary>
    /// Whole-statement caches for the delete, insert, merge and update builders. Each is built on
    /// the first call while empty and then reused, with only per-batch placeholders left unresolved
    /// in it.
    /// </summary>
    public string cachedDeleteSql;
    public string cachedInsertSql;
    public string cachedMergeSql;
    public string cachedUpdateSql;
    /// <summary>
    /// GetInsertColumnNames and GetInsertStagingNames fill these two with the same column source
    /// and filter, so the two lists stay aligned.
    /// </summary>
    public string cachedInsertColumnNames;
    public string cachedInsertStagingNames;
    /// <summary>
    /// Despite the name, GetOutputDestinationColumns and GetOutputDeletedColumns overwrite this
    /// field on every call instead of reusing it.
    /// </summary>
    public string cachedOutputDeletedColumns;
    public string cachedOutputInsertedColumns;
    public string cachedTemporaryTableDefinition;
    public string cachedTemporaryTableCleanup;
    public string cachedOutputInsertedSelect;
    public string cachedDeletedSelect;
    /// <summary>
    /// These three use null, not empty, as the unbuilt marker, so an empty result is cached as well
    /// and is not rebuilt.
    /// </summary>
    public string cachedInsertNotMatchedAnd;
    public string cachedMergeNotMatchedAnd;
    public string cachedSynchronizeNotMatchedAnd;
    /// <summary>
    /// One join cache per action type, because GetPrimaryKeyStagingJoin builds a different join and
    /// appends a different formula for each action.
    /// </summary>
    public string cachedInsertPrimaryKeyJoin;
    public string cachedDeletePrimaryKeyJoin;
    public string cachedMergePrimaryKeyJoin;
    public string cachedUpdatePrimaryKeyJoin;
    public string cachedSynchronizePrimaryKeyJoin;
    public string cachedPrimaryKeySubsetJoin;
    public string cachedDeleteColumnNames;
    public string cachedOutputColumnNames;
    public string cachedUpdateSetStagingNames;
    /// <summary>
    /// Filled once by BuildConcurrencyCondition. GetDeletedSelect reuses it after renaming the
    /// aliases.
    /// </summary>
    public string cachedConcurrencyCondition;

    /// <summary>
    /// Appends rather than replaces, so it goes after whatever the command already holds. Its GROUP
    /// BY lists the SourceName of every Warnings column.
    /// </summary>
    public void AppendCountQuery(BulkBatch batch, DbCommand command)
    {
        var sql = CountGroupByTemplate;
        sql = sql.Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.PrimaryKeysName)", string.Join(",", batch.Operation.Context.Warnings.Select(x => x.SourceName)));
        command.CommandText += sql;
    }

    /// <summary>
    /// Replaces command.CommandText instead of appending, so anything placed in the command
    /// beforehand is discarded.
    /// </summary>
    public void BuildDeleteCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(cachedDeleteSql))
        {
            var operation = batch.Operation;
            // For delete, the output path is taken when rows affected are required or when the
            // context reports IsTableResolved.
            var needOutputTable = operation.RequiresRowsAffected || operation.Context.IsTableResolved;

            if (operation.IsReadOnlySetting)
            {
                // In the IsReadOnlySetting path without an output table nothing is built, and the call
                // always throws.
                if (!needOutputTable)
                {
                    throw new Exception(ExceptionMessage.GeneralException);
                }

                // Read-only delete selects matching destination rows instead of deleting them. The
                // output columns come from GetOutputInsertedColumns and are rewritten here to
                // DestinationTable. references.
                var sqlSelect = OutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", GetOutputInsertedColumns(batch))
                    .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
                    .Replace("INSERTED.", "DestinationTable.");
                cachedDeleteSql = sqlSelect;
            }
            else
            {
                // Choice order: when output is needed, the MERGE with OUTPUT, which is the only
                // form that returns DELETED values; otherwise a MERGE when UseMergeStatement is
                // set; otherwise a join DELETE.
                var sql = needOutputTable ? MergeDeleteOutputTemplate : operation.Context.TargetTable.UseMergeStatement ? MergeDeleteTemplate : DeleteJoinTemplate;
                // With AllowDuplicateKeysSetting only the row numbered 1 for each key, the last
                // one staged, acts on the destination. The row number column itself comes from the
                // staging query built for each batch.
                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
                    .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch))
                    .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeysSetting ? "AND ZZZ_Row_Number = 1 " : "")
                    .Replace("@(Model.QueryHint)", operation.QueryHintSetting ?? "");

                if (needOutputTable)
                {
                    // Output columns are substituted before ApplyOutputClause, because that method
                    // wraps the statement with the output table and its selects but does not touch
                    // @(Model.OutputDeleted).
                    sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(batch));
                    sql = ApplyOutputClause(batch, sql, true, false, false);
                }

                cachedDeleteSql = sql;
            }

            // The filter wraps the staging source and keeps an inner @(Model.StagingTable)
            // placeholder for BuildStagingQuery. Being inside the cache block, it is applied only
            // once.
            if (!string.IsNullOrEmpty(batch.Operation.DeleteStagingTableFilterFormula))
            {
                var sqlStagingFilter = StagingFilterSelectTemplate.Replace("@(Model.FormulaWhereFilter)", batch.Operation.DeleteStagingTableFilterFormula);
                cachedDeleteSql = cachedDeleteSql.Replace("@(Model.StagingTable)", sqlStagingFilter);
            }
        }

        // Per-batch part: the staging rows and their parameters, the destination name and the
        // output table names. With TableName 'a.b' the output table becomes 'a.bz' and its key
        // name 'abz'.
        var sqlCommand = BuildStagingQuery(batch, command, cachedDeleteSql)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");

        // Both hint placeholders are resolved last, after all other substitutions, so they also
        // cover placeholders that the staging source or the output wrapping brought in.
        sqlCommand = sqlCommand.Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? HoldLockHint : "");

        command.CommandText = sqlCommand.Replace("@(IsTablock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? TableLockHint : "");
    }

    /// <summary>
    /// Builds and caches the insert statement, choosing among INSERT…SELECT, NOT EXISTS insert,
    /// MERGE and DEFAULT VALUES forms, then fills per-batch parts like the delete builder.
    /// CommandText is replaced.
    /// </summary>
    public void BuildInsertCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(cachedInsertSql))
        {
            var operation = batch.Operation;
            // For inserts, a non-empty Filters collection also forces the output path.
            var needOutputTable = operation.RequiresRowsAffected || operation.Context.Filters.Count > 0;

            if (operation.IsReadOnlySetting)
            {
                // When no output columns are needed, the read-only select returns the constant 1
                // per matched row, so its column list is never empty.
                var sqlSelect = OutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", needOutputTable ? GetOutputInsertedColumns(batch) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
                    .Replace("INSERTED.", "DestinationTable.");
                cachedInsertSql = sqlSelect;
            }
            else
            {
                // Force output applies only when a row is both ForceOutputFromUnmodifiedRowSetting and InsertIfNotExistsSetting. Its MERGE
                // sets a variable on matched rows so that they still produce output.
                var forceOutput = operation.ForceOutputFromUnmodifiedRowSetting && operation.InsertIfNotExistsSetting;
                var insertStagingNames = GetInsertStagingNames(batch);
                var notMatchedAnd = GetInsertNotMatchedAnd(batch);

                string sql;
                if (needOutputTable)
                {
                    // An empty staging list means no insertable column, so only DEFAULT VALUES
                    // forms work. InsertIfNotExistsSetting picks the form that also checks the key
                    // against the destination.
                    if (string.IsNullOrEmpty(insertStagingNames))
                    {
                        sql = operation.InsertIfNotExistsSetting ? MergeInsertDefaultNotExistsOutputTemplate : MergeInsertDefaultOutputTemplate;
                    }
                    else
                    {
                        // The output path always uses a MERGE, whose OUTPUT can reference
                        // StagingTable.ZZZ_Index and so ties each output row to its staged row.
                        sql = forceOutput ? MergeForceOutputTemplate : MergeInsertOutputTemplate;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(insertStagingNames))
                    {
                        sql = operation.InsertIfNotExistsSetting ? MergeInsertDefaultNotExistsTemplate : MergeInsertDefaultTemplate;
                    }
                    else if (operation.Context.TargetTable.UseMergeStatement || !string.IsNullOrEmpty(batch.Operation.InsertNotMatchedAndFormula))
                    {
                        // A MERGE is also chosen when InsertNotMatchedAndFormula is set; that
                        // formula reaches the WHEN NOT MATCHED condition through
                        // GetInsertNotMatchedAnd.
                        sql = MergeInsertTemplate;
                    }
                    else if (operation.InsertIfNotExistsSetting)
                    {
                        // Reached only without a MERGE requirement; skips keys already present
                        // through the NOT EXISTS join.
                        sql = InsertNotExistsTemplate;
                    }
                    else if (!string.IsNullOrEmpty(notMatchedAnd))
                    {
                        // Plain insert with the row-number or formula filter appended after WHERE
                        // 1 = 1.
                        sql = InsertSelectNotMatchedTemplate;
                    }
                    else
                    {
                        sql = InsertSelectTemplate;
                    }
                }

                // Without InsertIfNotExistsSetting the join placeholder becomes "1 = 2", unless
                // InsertPrimaryKeyAndFormula is set. This makes a MERGE treat every staging row as
                // not matched.
                var primaryKeyAndFormula = "1 = 2";
                if (!string.IsNullOrEmpty(batch.Operation.InsertPrimaryKeyAndFormula))
                {
                    primaryKeyAndFormula = batch.Operation.InsertPrimaryKeyAndFormula;
                }

                // The join placeholder appears only in NOT EXISTS and MERGE templates. With
                // InsertIfNotExistsSetting the real key join is used, and for inserts it already
                // ends with InsertPrimaryKeyAndFormula when that is set.
                sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(batch))
                    .Replace("@(Model.PrimaryKeyStagingJoin)", operation.InsertIfNotExistsSetting ? GetPrimaryKeyStagingJoin(batch) : primaryKeyAndFormula)
                    .Replace("@(Model.InsertStagingNames)", insertStagingNames)
                    .Replace("@(Model.NotMatchedAnd)", notMatchedAnd)
                    .Replace("@(Model.QueryHint)", operation.QueryHintSetting ?? "");

                if (needOutputTable)
                {
                    sql = sql.Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(batch));
                    // Inserts output only INSERTED values, so ApplyOutputClause is asked to
                    // include inserted columns and not deleted ones.
                    sql = ApplyOutputClause(batch, sql, false, true, false);
                }

                // With InsertKeepIdentitySetting and an identity column, explicit identity values are inserted
                // between IDENTITY_INSERT ON and OFF. The batch is flagged IsExternalConnection
                // alongside that.
                if (batch.Operation.InsertKeepIdentitySetting)
                {
                    if (batch.Operation.Context.TargetTable.IdentityColumn != null)
                    {
                        var resetIdentityBegin = IdentityInsertOnStatement;
                        var resetIdentityEnd = IdentityInsertOffStatement;
                        sql = resetIdentityBegin + Environment.NewLine + sql + Environment.NewLine + resetIdentityEnd;
                        batch.IsExternalConnection = true;
                    }
                }

                cachedInsertSql = sql;
            }

            // Insert Filter formula
            if (!string.IsNullOrEmpty(batch.Operation.InsertStagingTableFilterFormula))
            {
                var sqlStagingFilter = StagingFilterSelectTemplate.Replace("@(Model.FormulaWhereFilter)", batch.Operation.InsertStagingTableFilterFormula);
                cachedInsertSql = cachedInsertSql.Replace("@(Model.StagingTable)", sqlStagingFilter);
            }
        }

        // Same per-batch substitution as the delete builder; CommandText is replaced.
        var sqlNoTable = BuildStagingQuery(batch, command, cachedInsertSql)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");

        sqlNoTable = sqlNoTable.Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? HoldLockHint : "");

        command.CommandText = sqlNoTable.Replace("@(IsTablock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? TableLockHint : "");
    }

    /// <summary>
    /// Builds and caches the statement for both Merge and Synchronize actions. Only @(IsLock) is
    /// resolved at the end, because the merge templates and clauses contain no @(IsTablock).
    /// </summary>
    public void BuildMergeCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(cachedMergeSql))
        {
            var operation = batch.Operation;
            var needOutputTable = operation.RequiresRowsAffected || operation.Context.Filters.Count > 0;

            var primaryKeyJoin = GetPrimaryKeyStagingJoin(batch);
            // Synchronize appends its merge-specific formula here, since GetPrimaryKeyStagingJoin
            // appends no formula for that action.
            if (operation.ActionType == BulkOperationActionType.Synchronize)
            {
                if (!string.IsNullOrEmpty(batch.Operation.SynchronizePrimaryKeyAndFormulaMerge))
                {
                    primaryKeyJoin = primaryKeyJoin + " AND ( " + batch.Operation.SynchronizePrimaryKeyAndFormulaMerge + " )";
                }
            }

            if (operation.IsReadOnlySetting)
            {
                var sqlSelect = OutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", needOutputTable ? GetOutputInsertedColumns(batch) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                    .Replace("INSERTED.", "DestinationTable.");
                cachedMergeSql = sqlSelect;
            }
            else
            {
                var whenNotMatchedRemoved = false;
                var whenMatchedRemoved = false;
                var noWhenMatched = false;
                var replaceInsertedSelect = false;

                string sql;
                // With effective mappings the template has both WHEN MATCHED and WHEN NOT MATCHED
                // slots. Otherwise only the not-matched slot exists, plus, for force output, a
                // WHEN MATCHED branch that only sets a variable.
                if (MergeActionChecker.HasEffectiveMappings(batch))
                {
                    sql = needOutputTable ? MergeOutputTemplate : MergeTemplate;
                }
                else
                {
                    // replaceInsertedSelect follows needOutputTable only in this branch.
                    replaceInsertedSelect = needOutputTable;
                    sql = needOutputTable
                        ? (operation.ForceOutputFromUnmodifiedRow ? MergeForceOutputUpdateTemplate : MergeNotMatchedOutputTemplate)
                        : MergeNotMatchedTemplate;
                    noWhenMatched = true;
                }

                // The force-output template carries row-number and concurrency placeholders in its
                // WHEN MATCHED branch even though nothing is updated, so they are filled here. The
                // non-short-circuit & evaluates both operands, with no effect on the result.
                if (operation.ForceOutputFromUnmodifiedRow & noWhenMatched)
                {
                    sql = sql.Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch))
                        .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeysSetting ? "AND ZZZ_Row_Number = 1 " : "");
                }

                if (!noWhenMatched)
                {
                    var updateSetStagingNames = GetUpdateSetStagingNames(batch);
                    // With no updatable columns the WHEN MATCHED slot is dropped, since UPDATE SET
                    // needs at least one assignment.
                    if (updateSetStagingNames.Length == 0)
                    {
                        sql = sql.Replace("@Model.WhenMatched", "");
                        whenMatchedRemoved = true;
                    }
                    else
                    {
                        sql = sql.Replace("@Model.WhenMatched", WhenMatchedUpdateClause)
                            .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch))
                            .Replace("@(Model.UpdateSetStagingNames)", updateSetStagingNames)
                            .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeysSetting ? "AND ZZZ_Row_Number = 1 " : "");
                    }
                }

                var insertStagingNames = GetInsertStagingNames(batch);
                // Inserts are left out for Synchronize with SynchronizeIgnoreInsert or Merge with
                // IgnoreOnMergeInsert. Otherwise a DEFAULT VALUES clause is used when there are no
                // insertable columns.
                if ((operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeIgnoreInsert) ||
                    (operation.ActionType == BulkOperationActionType.Merge && operation.IgnoreOnMergeInsert))
                {
                    sql = sql.Replace("@Model.WhenNotMatched", "");
                    whenNotMatchedRemoved = true;
                }
                else
                {
                    sql = sql.Replace("@Model.WhenNotMatched", insertStagingNames.Length == 0 ? WhenNotMatchedDefaultClause : WhenNotMatchedInsertClause)
                        .Replace("@(Model.InsertStagingNames)", insertStagingNames)
                        .Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(batch))
                        .Replace("@(Model.NotMatchedAnd)", GetInsertNotMatchedAnd(batch));
                }

                // A MERGE with neither branch would do nothing, so this combination throws. For
                // example, IgnoreOnMergeInsert together with every column excluded from update
                // ends here.
                if (whenNotMatchedRemoved)
                {
                    if (whenMatchedRemoved | noWhenMatched)
                    {
                        throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
                    }
                }

                // The key join and the hint are filled after the clauses are inserted, because
                // WhenMatchedUpdateClause and WhenNotMatchedInsertClause bring placeholders of
                // their own but not these.
                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                    .Replace("@(Model.QueryHint)", operation.QueryHintSetting ?? "");

                if (needOutputTable)
                {
                    // Both DELETED and INSERTED lists are substituted, because merge output covers
                    // updated rows (old and new values) as well as inserted ones.
                    sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(batch))
                        .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(batch));

                    if (replaceInsertedSelect)
                    {
                        sql = sql.Replace("@(Model.OutputInsertedSelect)", GetOutputInsertedColumns(batch).Replace("INSERTED.", "DestinationTable."));
                    }

                    sql = ApplyOutputClause(batch, sql, true, true, false);
                }

                // Identity insert is wrapped around the statement for Merge with
                // MergeKeepIdentitySetting or Synchronize with SynchronizeKeepidentitySetting, and
                // only when the target has an identity column.
                if ((batch.Operation.ActionType == BulkOperationActionType.Merge && batch.Operation.MergeKeepIdentitySetting) ||
                    (batch.Operation.ActionType == BulkOperationActionType.Synchronize && batch.Operation.SynchronizeKeepidentitySetting))
                {
                    if (batch.Operation.Context.TargetTable.IdentityColumn != null)
                    {
                        var resetIdentityBegin = IdentityInsertOnStatement;
                        var resetIdentityEnd = IdentityInsertOffStatement;
                        sql = resetIdentityBegin + Environment.NewLine + sql + Environment.NewLine + resetIdentityEnd;
                        batch.IsExternalConnection = true;
                    }
                }

                cachedMergeSql = sql;
            }

            // Merge StagingTable Filter formula
            if (!string.IsNullOrEmpty(batch.Operation.MergeStagingTableFilterFormula) &&
                batch.Operation.ActionType == BulkOperationActionType.Merge)
            {
                // Unlike the other builders, this staging filter applies only to the Merge action,
                // so a Synchronize keeps the full staging source.
                var sqlStagingFilter = StagingFilterSelectTemplate.Replace("@(Model.FormulaWhereFilter)", batch.Operation.MergeStagingTableFilterFormula);
                cachedMergeSql = cachedMergeSql.Replace("@(Model.StagingTable)", sqlStagingFilter);
            }
        }

        // Per-batch substitution as in the other builders; CommandText is replaced.
        var sqlNoOutputTable = BuildStagingQuery(batch, command, cachedMergeSql)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");

        command.CommandText = sqlNoOutputTable.Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? HoldLockHint : "");
    }

    /// <summary>
    /// When Context.IsLoaded is set and skipOutputTable is false, wraps the statement in: create
    /// output table, optional pre-change select, the statement with OUTPUT INTO that table, the
    /// post-change select, and cleanup. Otherwise OUTPUT returns rows directly, unless trigger
    /// resolution is required, which throws.
    /// </summary>
    public string ApplyOutputClause(BulkBatch batch, string sql, bool includeDeleted, bool includeInserted, bool skipOutputTable = false)
    {
        var operation = batch.Operation;

        if (operation.Context.IsLoaded && !skipOutputTable)
        {
            // The definition is written with temporary-table placeholders and renamed to
            // output-table ones, which the calling builder resolves for each batch as TableName
            // plus 'z'.
            var createOutputTable = BuildTemporaryTableDefinition(batch, includeDeleted, includeInserted)
                .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");

            var deletedSelect = "";
            // Update and delete always capture pre-change keys.
            if (operation.ActionType == BulkOperationActionType.Update || operation.ActionType == BulkOperationActionType.Delete)
            {
                deletedSelect = GetDeletedSelect(batch) + Environment.NewLine;
            }
            else if (operation.ActionType == BulkOperationActionType.Merge || operation.ActionType == BulkOperationActionType.Synchronize)
            {
                // For Merge and Synchronize the pre-change select is added when some column in
                // Batches escapes the update exclusion that GetUpdateSetStagingNames uses:
                // IsUnique for Merge, IsForeignKey for Synchronize.
                if (operation.Context.Batches.Any(x => (operation.ActionType == BulkOperationActionType.Merge && !x.IsUnique) ||
                                                       (operation.ActionType == BulkOperationActionType.Synchronize && !x.IsForeignKey)))
                {
                    deletedSelect = GetDeletedSelect(batch) + Environment.NewLine;
                }
            }

            var insertedSelect = "";
            // A delete has no new values to read back, so only other actions get the post-change
            // select.
            if (operation.ActionType != BulkOperationActionType.Delete)
            {
                insertedSelect = GetOutputInsertedSelect(batch) + Environment.NewLine;
            }

            // The cleanup removes the output table's rows when it is a table variable and drops it
            // otherwise.
            var cleanup = GetTemporaryTableCleanup(batch).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");

            // Order matters: the pre-change select must run before the statement alters rows, and
            // the post-change select after it but before cleanup removes the output table.
            sql = createOutputTable + Environment.NewLine + deletedSelect + sql + Environment.NewLine + insertedSelect + cleanup;
            // For a table variable the doubled @ yields the variable name once
            // @(Model.OutputTableName) is replaced; otherwise OUTPUT INTO targets the created
            // table.
            sql = batch.Operation.Context.TargetTable.UseTableVariable
                ? sql.Replace("@(Model.OutputTable)", "INTO @@(Model.OutputTableName)")
                : sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
            return sql;
        }

        // Without an output table and with trigger resolution required, no statement is produced.
        if (operation.RequiresTriggerResolution())
        {
            throw new Exception(ExceptionMessage.ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution);
        }

        // Without an output table, OUTPUT has no INTO clause and its rows go straight to the
        // result set read by the caller.
        sql = sql.Replace("@(Model.OutputTable)", "");
        return sql;
    }

    /// <summary>
    /// Chooses between inline parameter rows and reading a range from the staging table.
    /// ApplyParameters makes the same choice from Configuration, so the parameters created here are
    /// the ones it later fills.
    /// </summary>
    public string BuildStagingQuery(BulkBatch batch, DbCommand command, string sql)
    {
        sql = batch.Configuration == BatchOptions.Batch ? BuildStagingValuesQuery(batch, command, sql) : BuildIndexRangeQuery(batch, command, sql);
        return sql;
    }

    public string BuildStagingValuesQuery(BulkBatch batch, DbCommand command, string sql)
    {
        var operation = batch.Operation;
        // Delete uses Sequences, or Fallbacks when Sequences is empty; other actions use
        // Overrides. SetValueParameters repeats this exact choice, so parameter positions agree.
        var columns = batch.Operation.ActionType == BulkOperationActionType.Delete
            ? (operation.Context.Sequences.Count > 0 ? operation.Context.Sequences : operation.Context.Fallbacks)
            : operation.Context.Overrides;

        var selects = new List<string>();
        // EndIndex is the lower bound and StartIndex the upper, both inclusive. With EndIndex 10
        // and StartIndex 12, rows 10, 11 and 12 are produced; when EndIndex exceeds StartIndex no
        // row is produced.
        for (var index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            var fields = new List<string>();
            for (var j = 0; j < columns.Count; j++)
            {
                var column = columns[j];
                // Parameter names must match SetValueParameters character for character, because
                // that method looks parameters up by name. With CommandParameterAddRowIndexSetting the absolute row
                // index is used, otherwise the offset from EndIndex. Row 12 with EndIndex 10 gives
                // "2_" plus the column position, or "12_" when CommandParameterAddRowIndexSetting is set.
                var parameterName = string.Concat("@", batch.Operation.CommandParameterPrefixSetting,
                    (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex).ToString() + "_",
                    j, batch.Operation.CommandParameterSuffix);

                // Each parameter is aliased to the column's SourceName, which is how templates
                // refer to it as StagingTable.SourceName.
                fields.Add(parameterName + " AS " + column.SourceName);

                var dbParameter = command.CreateParameter();
                dbParameter.ParameterName = parameterName;

                // When AutoTruncate is explicitly false, string-typed parameters get no size here
                // and SetValueParameters sizes them from each value; in every other case the
                // schema size is used.
                if (operation.AutoTruncate.HasValue && !operation.AutoTruncate.Value)
                {
                    var sqlDbType = (SqlDbType)column.SchemaColumn.DbType;
                    if (sqlDbType != SqlDbType.Char && sqlDbType != SqlDbType.VarChar &&
                        sqlDbType != SqlDbType.NChar && sqlDbType != SqlDbType.NVarChar)
                    {
                        dbParameter.Size = column.SchemaColumn.Size;
                    }
                }
                else
                {
                    dbParameter.Size = column.SchemaColumn.Size;
                }

                DbParameterBinder.SetSqlDbType(operation, dbParameter, column.SchemaColumn.DbType);
                DbParameterBinder.SetPrecisionAndScale(operation, dbParameter, Convert.ToByte(column.SchemaColumn.Precision), Convert.ToByte(column.SchemaColumn.Scale));

                // UDT columns need a type name. Names containing sqlgeometry, sqlgeography or
                // hierarchyid, compared in lower case, map to the server type names; any other UDT
                // name is passed through unchanged.
                if ((SqlDbType)column.SchemaColumn.DbType == SqlDbType.Udt)
                {
                    if (column.SchemaColumn.UdtTypeName.ToLower_InvariantCulture_Core().Contains("sqlgeometry"))
                    {
                        DbParameterBinder.SetUdtTypeName(operation, dbParameter, "Geometry");
                    }
                    else if (column.SchemaColumn.UdtTypeName.ToLower_InvariantCulture_Core().Contains("sqlgeography"))
                    {
                        DbParameterBinder.SetUdtTypeName(operation, dbParameter, "Geography");
                    }
                    else if (column.SchemaColumn.UdtTypeName.ToLower_InvariantCulture_Core().Contains("hierarchyid"))
                    {
                        DbParameterBinder.SetUdtTypeName(operation, dbParameter, "HierarchyId");
                    }
                    else
                    {
                        DbParameterBinder.SetUdtTypeName(operation, dbParameter, column.SchemaColumn.UdtTypeName);
                    }
                }

                command.Parameters.Add(dbParameter);
            }

            // One SELECT per row, with the fields in column order.
            selects.Add("SELECT " + string.Join(", ", fields));
        }

        // Each row after the first starts on a new line with UNION ALL, forming one derived table
        // for all rows of the batch.
        var stagingTable = string.Join(Environment.NewLine + "UNION ALL ", selects);

        // When AllowDuplicateKeysSetting is set, rows are numbered per Warnings key with the highest ZZZ_Index
        // first. The "ZZZ_Row_Number = 1" conditions then pick only the last row for each key.
        if (batch.Operation.AllowDuplicateKeysSetting && batch.Operation.Context.Warnings.Count > 0)
        {
            stagingTable = RowNumberSelectTemplate.Replace("@(Model.StagingTableTemplate)", stagingTable)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", batch.Operation.Context.Warnings.Select(x => x.SourceName)));
        }

        // SQL Server rejects ORDER BY in a derived table unless TOP is present, hence TOP 100
        // PERCENT. The wrap applies only when a ZZZ_Index column is present in the staging text.
        if (stagingTable.Contains("ZZZ_Index"))
        {
            stagingTable = "SELECT TOP 100 PERCENT * FROM (" + stagingTable + ") AS StagingTable ORDER BY ZZZ_Index";
        }

        // Every @(Model.StagingTable) in the statement is replaced, including one nested inside a
        // staging filter or repeated in subset templates.
        sql = sql.Replace("@(Model.StagingTable)", stagingTable);
        return sql;
    }

    /// <summary>
    /// Only creates the two range parameters; SetIndexRangeParameters or SetRowLimitParameters
    /// assigns their values later.
    /// </summary>
    public string BuildIndexRangeQuery(BulkBatch batch, DbCommand command, string sql)
    {
        // These names must match SetIndexRangeParameters and SetRowLimitParameters, which look the
        // parameters up by name. The EndIndex prefix is added only with CommandParameterAddRowIndexSetting.
        var sqlTemporaryTableIndex_Start = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexStart" + batch.Operation.CommandParameterSuffix;
        var sqlTemporaryTableIndex_End = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexEnd" + batch.Operation.CommandParameterSuffix;

        var stagingTable = IndexRangeSelectTemplate;
        // The row numbering wraps the range select, so ZZZ_Row_Number is computed only over the
        // rows of this batch.
        if (batch.Operation.AllowDuplicateKeysSetting && batch.Operation.Context.Warnings.Count > 0)
        {
            stagingTable = RowNumberSelectTemplate.Replace("@(Model.StagingTableTemplate)", stagingTable)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", batch.Operation.Context.Warnings.Select(x => x.SourceName)));
        }

        // @(Model.TemporaryTableName) is replaced after the range template is inserted, because
        // that template is what brings the placeholder in.
        sql = sql.Replace("@(Model.StagingTable)", stagingTable)
            .Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.IndexStart)", sqlTemporaryTableIndex_Start)
            .Replace("@(Model.IndexEnd)", sqlTemporaryTableIndex_End);

        // Both bounds are Int32, matching the ZZZ_Index INT column.
        var indexStartParameter = command.CreateParameter();
        indexStartParameter.ParameterName = sqlTemporaryTableIndex_Start;
        indexStartParameter.DbType = DbType.Int32;

        var indexEndParameter = command.CreateParameter();
        indexEndParameter.ParameterName = sqlTemporaryTableIndex_End;
        indexEndParameter.DbType = DbType.Int32;

        command.Parameters.Add(indexStartParameter);
        command.Parameters.Add(indexEndParameter);

        return sql;
    }

    /// <summary>
    /// Appends a read-only select of destination keys that a synchronize delete would remove for
    /// this batch. Nothing is cached, and CommandText is extended, not replaced.
    /// </summary>
    public void BuildSynchronizeDeleteCommand(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        // A subset restriction applies when Notices has columns or ColumnSynchronizeDeleteKeySubsetFormulaSetting is set. The
        // templates then also require a matching row through the subset join.
        var useSubset = operation.Context.Notices.Count > 0 || !string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormulaSetting);

        // The subset template adds an EXISTS check on the subset join beside the NOT EXISTS on the
        // full key.
        var sql = useSubset ? SelectDeletedSubsetTemplate : SelectDeletedTemplate;
        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString())
            .Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? HoldLockHint : "")
            .Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula)
                ? ""
                : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )");

        // The subset join is filled only when the subset template is in use;
        // GetPrimaryKeySubsetJoin throws for any action other than Synchronize.
        if (useSubset)
        {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", GetPrimaryKeySubsetJoin(batch));
        }

        // The staging source goes in before the result columns; those columns use DestinationTable
        // references and become '1' when PrimaryKeys is empty.
        sql = BuildStagingQuery(batch, command, sql);
        command.CommandText += sql.Replace("@(Model.OutputDeleted)", GetOutputDestinationColumns(batch));
    }

    /// <summary>
    /// Appends the statement for destination rows absent from the staging data: an update by
    /// SynchronizeSoftDeleteFormula when set, otherwise DELETE TOP (BatchSize). Output forms are
    /// chosen only when rows affected are required and Context.IsLoaded is false.
    /// </summary>
    public void BuildSoftDeleteCommand(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        var hasSoftDelete = !string.IsNullOrEmpty(batch.Operation.SynchronizeSoftDeleteFormula);
        // Since output here always means IsLoaded is false, ApplyOutputClause is later called with
        // skipOutputTable, and OUTPUT returns its rows without a temporary table.
        var needOutputTable = operation.RequiresRowsAffected && !operation.Context.IsLoaded;
        var useSubset = operation.Context.Notices.Count > 0 || !string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormulaSetting);

        string sql;
        // Four combinations: soft or hard delete, each with or without output, and each in full or
        // subset form.
        if (hasSoftDelete)
        {
            sql = useSubset
                ? (needOutputTable ? MergeSoftDeleteSubsetTemplate : UpdateNotExistsSubsetTemplate)
                : (needOutputTable ? MergeSoftDeleteTemplate : UpdateNotExistsTemplate);
        }
        else
        {
            sql = useSubset
                ? (needOutputTable ? DeleteTopOutputSubsetTemplate : DeleteTopNotExistsSubsetTemplate)
                : (needOutputTable ? DeleteTopOutputTemplate : DeleteTopNotExistsTemplate);
        }

        // Synchronize appends its delete-specific formula to the key join, separate from the merge
        // formula that BuildMergeCommand appends.
        var primaryKeyJoin = GetPrimaryKeyStagingJoin(batch);
        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (!string.IsNullOrEmpty(batch.Operation.SynchronizePrimaryKeyAndFormulaDelete))
            {
                primaryKeyJoin = primaryKeyJoin + " AND ( " + batch.Operation.SynchronizePrimaryKeyAndFormulaDelete + " )";
            }
        }

        if (hasSoftDelete)
        {
            // The formula is the whole SET list, so a value such as 'Col = 1' sets that column on
            // every unmatched destination row.
            sql = sql.Replace("@(Model.Formula)", batch.Operation.SynchronizeSoftDeleteFormula);
        }

        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
            .Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString())
            .Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? HoldLockHint : "")
            .Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula)
                ? ""
                : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )")
            .Replace("@(Model.QueryHint)", operation.QueryHintSetting ?? "");

        if (useSubset)
        {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", GetPrimaryKeySubsetJoin(batch));
        }

        // The staging source is built before the output columns are substituted; either order
        // yields the same text, since the two touch different placeholders.
        sql = BuildStagingQuery(batch, command, sql);

        // Hard-delete output templates have no @(Model.OutputInserted), so the inserted list is
        // substituted only for soft delete.
        if (needOutputTable)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(batch));
            if (hasSoftDelete)
            {
                sql = sql.Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(batch));
            }

            sql = ApplyOutputClause(batch, sql, true, false, true);
        }

        // Appended, so this statement follows whatever the command already holds.
        command.CommandText += sql;
    }

    /// <summary>
    /// Appends the creation of the batch's staging table, followed by any user SQL. Template
    /// priority: encrypted columns, then Azure, then table variable, then clustered index, then a
    /// plain table.
    /// </summary>
    public void BuildTemporaryTableCommand(BulkBatch batch, DbCommand command)
    {
        // Encrypted columns take their types straight from the destination, so the column text
        // comes from GetTemporaryColumnNames rather than type definitions.
        if (batch.Operation.HasColumnEncrypted)
        {
            var sql = TemporaryColumnsSelectTemplate;
            sql = sql.Replace("@(Model.TemporaryTableName)", batch.TableName)
                .Replace("@(Model.TemporaryColumnNames)", GetTemporaryColumnNames(batch))
                .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);
            command.CommandText += sql;
        }
        else
        {
            string sql;
            // Azure gets the clustered primary key form regardless of the other settings.
            if (batch.Operation.Context.TargetTable.IsSqlAzure)
            {
                sql = CreateClusteredPrimaryKeyTableTemplate;
            }
            else if (batch.Operation.Context.TargetTable.UseTableVariable)
            {
                sql = TemporaryTableSelectIntoTemplate;
            }
            else if (!batch.Operation.DisableTemporaryTableClusteredIndex &&
                     (command.Transaction == null || command.Transaction.IsolationLevel != IsolationLevel.Snapshot))
            {
                // The clustered index is added unless disabled, or unless the command's
                // transaction uses snapshot isolation; a command with no transaction gets it.
                sql = CreateClusteredIndexTableTemplate;
            }
            else
            {
                sql = CreateTemporaryTableTemplate;
            }

            // Dots and brackets are removed because the result sits inside a bracketed constraint
            // or index name, so '[#Stage.1]' becomes '#Stage1'.
            var temporaryTableNamePK = batch.TableName.Replace(".", "").Replace("[", "").Replace("]", "");
            sql = sql.Replace("@(Model.TemporaryTableName)", batch.TableName)
                .Replace("@(Model.TemporaryTableNamePK)", temporaryTableNamePK)
                .Replace("@(Model.TemporaryTableColumnCreate)", GetTemporaryColumnDefinitions(batch))
                .Replace("@(Model.IndexName)", temporaryTableNamePK);

            command.CommandText += sql;
        }

        // User SQL runs after the creation and may use @(Model.TemporaryTableName) to refer to the
        // new table.
        if (!string.IsNullOrEmpty(batch.Operation.TemporaryTableAppendSql))
        {
            command.CommandText += Environment.NewLine;
            command.CommandText += Environment.NewLine;
            command.CommandText += batch.Operation.TemporaryTableAppendSql.Replace("@(Model.TemporaryTableName)", batch.TableName);
        }
    }

    /// <summary>
    /// When the operation names its own temporary table and compression is off, only the rows are
    /// removed so the table can be reused; otherwise the table is dropped.
    /// </summary>
    public void BuildCleanupCommand(BulkBatch batch, DbCommand command)
    {
        var sql = !string.IsNullOrEmpty(batch.Operation.TemporaryTableName) && !batch.Operation.UseCompression
            ? DeleteAllRowsTemplate
            : DropTableTemplate;

        sql = sql.Replace("@(Model.TemporaryTableName)", batch.TableName);
        command.CommandText += sql;
    }

    /// <summary>
    /// Same shape as the delete builder: a cached statement from MERGE with OUTPUT, MERGE, or
    /// UPDATE…FROM join, then per-batch parts. CommandText is replaced.
    /// </summary>
    public void BuildUpdateCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(cachedUpdateSql))
        {
            var operation = batch.Operation;
            var needOutputTable = operation.RequiresRowsAffected || operation.Context.Filters.Count > 0;

            if (operation.IsReadOnlySetting)
            {
                var sqlSelect = OutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", needOutputTable ? GetOutputInsertedColumns(batch) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
                    .Replace("INSERTED.", "DestinationTable.");
                cachedUpdateSql = sqlSelect;
            }
            else
            {
                // Choice order: output needed gives MERGE with OUTPUT; otherwise UseMergeStatement
                // gives MERGE; otherwise UPDATE with an inner join.
                var sql = needOutputTable ? MergeUpdateOutputTemplate : operation.Context.TargetTable.UseMergeStatement ? MergeUpdateTemplate : UpdateJoinTemplate;
                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(batch))
                    .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch))
                    .Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetStagingNames(batch))
                    .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeysSetting ? "AND ZZZ_Row_Number = 1 " : "")
                    .Replace("@(Model.QueryHint)", operation.QueryHintSetting ?? "");

                if (needOutputTable)
                {
                    sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(batch))
                        .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(batch));
                    sql = ApplyOutputClause(batch, sql, true, true, false);
                }

                cachedUpdateSql = sql;
            }

            // As in the delete builder, the filter wraps the staging source once, inside the cache
            // block.
            if (!string.IsNullOrEmpty(batch.Operation.UpdateStagingTableFilterFormula))
            {
                var sqlStagingFilter = StagingFilterSelectTemplate.Replace("@(Model.FormulaWhereFilter)", batch.Operation.UpdateStagingTableFilterFormula);
                cachedUpdateSql = cachedUpdateSql.Replace("@(Model.StagingTable)", sqlStagingFilter);
            }
        }

        var sqlCommand = BuildStagingQuery(batch, command, cachedUpdateSql)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");

        sqlCommand = sqlCommand.Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? HoldLockHint : "");

        command.CommandText = sqlCommand.Replace("@(IsTablock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? TableLockHint : "");
    }

    /// <summary>
    /// Builds a LINQ to SQL context for the operation's entity type by mapping the destination
    /// table to that type with one column per Overrides entry.
    /// </summary>
    public BulkDataContext CreateMappingSource(BulkBatch batch)
    {
        var operation = batch.Operation;
        // Each Column element takes its Name from DefaultExpression and its Member from
        // Converter.ToString().
        var mapping = LinqToSqlMappingTemplate
            .Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
            .Replace("@(Model.EntityType)", operation.EntityType.FullName)
            .Replace("@(Model.ColumnMappings)", string.Join(Environment.NewLine,
                operation.Context.Overrides.Select(x => "<Column Name=\"" + x.DefaultExpression + "\" Member=\"" + x.Converter.ToString() + "\" />")));

        // XmlMappingSource.FromXml parses the text; malformed XML from odd column or type names
        // would fail here.
        return new BulkDataContext(operation.Connection2, XmlMappingSource.FromXml(mapping));
    }

    /// <summary>
    /// Insert, update, merge and synchronize all delegate to ApplyParameters; each must follow the
    /// matching build call on the same command, since the parameters are created there.
    /// </summary>
    public void ApplyParametersForInsert(BulkBatch batch, DbCommand command)
    {
        ApplyParameters(batch, command);
    }

    public void ApplyParametersForUpdate(BulkBatch batch, DbCommand command)
    {
        ApplyParameters(batch, command);
    }

    public void ApplyParametersForMerge(BulkBatch batch, DbCommand command)
    {
        ApplyParameters(batch, command);
    }

    public void ApplyParameters(BulkBatch batch, DbCommand command)
    {
        // Must agree with the choice made in BuildStagingQuery, since each path fills only the
        // parameters its own staging form created.
        if (batch.Configuration == BatchOptions.Batch)
        {
            SetValueParameters(batch, command);
            return;
        }

        SetIndexRangeParameters(batch, command);
    }

    /// <summary>
    /// Fills the parameters created by BuildStagingValuesQuery, walking rows in the same order and
    /// rebuilding the same names, and reads each value through the column's Converter.
    /// </summary>
    public void SetValueParameters(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        var columns = batch.Operation.ActionType == BulkOperationActionType.Delete
            ? (operation.Context.Sequences.Count > 0 ? operation.Context.Sequences : operation.Context.Fallbacks)
            : operation.Context.Overrides;

        // Applied before the loop, so geography information on the columns is in place when values
        // are converted below.
        SqlServerBulkProvider2.ApplyGeographyFlag(operation, columns);

        for (var index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            // One MoveNext per row keeps the source in step with the row index used in the
            // parameter names.
            batch.ColumnMappings.MoveNext();

            for (var j = 0; j < columns.Count; j++)
            {
                var column = columns[j];
                var parameterName = string.Concat("@", batch.Operation.CommandParameterPrefixSetting,
                    (batch.Operation.CommandParameterAddRowIndexSetting ? index : index - batch.EndIndex).ToString() + "_",
                    j, batch.Operation.CommandParameterSuffix);

                var value = batch.ColumnMappings.GetValue(column.Converter);

                // NetTopologySuite geometries are sent as SQL Server binary data: the parameter
                // becomes VarBinary with no UDT name, and IsGeography selects geography rather
                // than geometry encoding.
                if (value != null && value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
                {
                    var geometryParameter = command.Parameters[parameterName];
                    DbParameterBinder.SetSqlDbType(operation, geometryParameter, (int)SqlDbType.VarBinary);
                    DbParameterBinder.SetUdtTypeName(operation, geometryParameter, null);
                    value = SqlServerBytesConverter.ToSqlServerBytes(value, column.Converter.IsGeography);
                }

                // Runs only when AutoTruncate is explicitly false, and only for char, varchar,
                // nchar and nvarchar columns, which BuildStagingValuesQuery left unsized.
                if (operation.AutoTruncate.HasValue && !operation.AutoTruncate.Value)
                {
                    var sqlDbType = (SqlDbType)column.SchemaColumn.DbType;
                    if (sqlDbType == SqlDbType.Char || sqlDbType == SqlDbType.VarChar ||
                        sqlDbType == SqlDbType.NChar || sqlDbType == SqlDbType.NVarChar)
                    {
                        var size = column.SchemaColumn.Size;
                        // A size of -1 denotes a MAX column and is kept as is.
                        if (size == -1)
                        {
                            command.Parameters[parameterName].Size = size;
                        }
                        else if (value == null || value == DBNull.Value)
                        {
                            // Null values take the schema size, since there is no length to
                            // measure.
                            command.Parameters[parameterName].Size = size;
                        }
                        else
                        {
                            // Arrays are sized by element count, other values by the length of
                            // their string form. With schema size 10 and a 12-character value the
                            // size becomes 12, so the value is not cut to the column size.
                            var array = value as Array;
                            if (array != null)
                            {
                                size = Math.Max(array.Length, size);
                            }
                            else
                            {
                                size = Math.Max(value.ToString().Length, size);
                            }

                            command.Parameters[parameterName].Size = size;
                        }
                    }
                }

                // A CLR null becomes DBNull.Value, since ADO.NET sends SQL NULL only for DBNull.
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// The range is EndIndex through StartIndex in ZZZ_Index terms; the names are rebuilt exactly
    /// as in BuildIndexRangeQuery.
    /// </summary>
    public void SetIndexRangeParameters(BulkBatch batch, DbCommand command)
    {
        var sqlTemporaryTableIndex_Start = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexStart" + batch.Operation.CommandParameterSuffix;
        var sqlTemporaryTableIndex_End = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexEnd" + batch.Operation.CommandParameterSuffix;

        command.Parameters[sqlTemporaryTableIndex_Start].Value = batch.EndIndex;
        command.Parameters[sqlTemporaryTableIndex_End].Value = batch.StartIndex;
    }

    /// <summary>
    /// Sets the range to 0 through int.MaxValue, so every row of the staging table is read
    /// regardless of the batch bounds.
    /// </summary>
    public void SetRowLimitParameters(BulkBatch batch, DbCommand command)
    {
        var sqlTemporaryTableIndex_Start = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexStart" + batch.Operation.CommandParameterSuffix;
        var sqlTemporaryTableIndex_End = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexEnd" + batch.Operation.CommandParameterSuffix;

        command.Parameters[sqlTemporaryTableIndex_Start].Value = 0;
        command.Parameters[sqlTemporaryTableIndex_End].Value = int.MaxValue;
    }

    /// <summary>
    /// Same delegation as the other ApplyParametersFor… methods.
    /// </summary>
    public void ApplyParametersForSynchronize(BulkBatch batch, DbCommand command)
    {
        ApplyParameters(batch, command);
    }

    /// <summary>
    /// Built once and cached: a null-safe equality over Partitions, then, for the current action
    /// only, a set of columns that must all be equal, a set of which at least one must differ, and
    /// that action's matched formula. Each part starts with AND, so the result can follow a join or
    /// be empty.
    /// </summary>
    public string BuildConcurrencyCondition(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(cachedConcurrencyCondition))
        {
            // For column C and source S, matchFormat holds when both are NULL or both are equal.
            // mismatchFormat holds when exactly one is NULL or both are set and differ, so two
            // NULLs count as unchanged.
            const string matchFormat = "((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})";
            const string mismatchFormat = "((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})";

            var operation = batch.Operation;
            var context = operation.Context;

            cachedConcurrencyCondition = string.Join(" AND ", context.Partitions.Select(x =>
                "(DestinationTable." + x.Collation + " = StagingTable." + x.SourceName + " OR (DestinationTable." + x.Collation + " IS NULL AND StagingTable." + x.SourceName + " IS NULL))"));

            // The wrapper is added only when Partitions produced text, so an empty Partitions list
            // adds nothing.
            if (!string.IsNullOrEmpty(cachedConcurrencyCondition))
            {
                cachedConcurrencyCondition = " AND ( " + cachedConcurrencyCondition + " ) ";
            }

            // Update uses Groupings and Orderings, Merge uses Projections and Joins, Synchronize
            // uses Results and Errors, and Delete uses Parameters and Commands; Insert adds
            // nothing here.
            if (operation.ActionType == BulkOperationActionType.Update)
            {
                if (context.Groupings.Count > 0)
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND (" + string.Join(" AND ", context.Groupings.Select(x => string.Format(matchFormat, x.Collation, x.SourceName))) + ")";
                }

                if (context.Orderings.Count > 0)
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND (" + string.Join(" OR ", context.Orderings.Select(x => string.Format(mismatchFormat, x.Collation, x.SourceName))) + ")";
                }

                if (!string.IsNullOrEmpty(operation.UpdateMatchedAndFormulaSetting))
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND ( " + operation.UpdateMatchedAndFormulaSetting + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Merge)
            {
                // Merge checks: Projections must all match, at least one of Joins must differ,
                // then MergeMatchedAndFormulaSetting.
                if (context.Projections.Count > 0)
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND (" + string.Join(" AND ", context.Projections.Select(x => string.Format(matchFormat, x.Collation, x.SourceName))) + ")";
                }

                if (context.Joins.Count > 0)
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND (" + string.Join(" OR ", context.Joins.Select(x => string.Format(mismatchFormat, x.Collation, x.SourceName))) + ")";
                }

                if (!string.IsNullOrEmpty(operation.MergeMatchedAndFormulaSetting))
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND ( " + operation.MergeMatchedAndFormulaSetting + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Synchronize)
            {
                // Synchronize checks: Results must all match, at least one of Errors must differ,
                // then SynchronizeMatchedAndFormulaSetting.
                if (context.Results.Count > 0)
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND (" + string.Join(" AND ", context.Results.Select(x => string.Format(matchFormat, x.Collation, x.SourceName))) + ")";
                }

                if (context.Errors.Count > 0)
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND (" + string.Join(" OR ", context.Errors.Select(x => string.Format(mismatchFormat, x.Collation, x.SourceName))) + ")";
                }

                if (!string.IsNullOrEmpty(operation.SynchronizeMatchedAndFormulaSetting))
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND ( " + operation.SynchronizeMatchedAndFormulaSetting + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Delete)
            {
                // Delete checks: Parameters must all match, at least one of Commands must differ,
                // then DeleteMatchedAndFormulaSetting.
                if (context.Parameters.Count > 0)
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND (" + string.Join(" AND ", context.Parameters.Select(x => string.Format(matchFormat, x.Collation, x.SourceName))) + ")";
                }

                if (context.Commands.Count > 0)
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND (" + string.Join(" OR ", context.Commands.Select(x => string.Format(mismatchFormat, x.Collation, x.SourceName))) + ")";
                }

                if (!string.IsNullOrEmpty(operation.DeleteMatchedAndFormulaSetting))
                {
                    cachedConcurrencyCondition = cachedConcurrencyCondition + " AND ( " + operation.DeleteMatchedAndFormulaSetting + " ) ";
                }
            }
        }

        return cachedConcurrencyCondition;
    }

    /// <summary>
    /// Cached destination column list for inserts. GetInsertStagingNames uses the same source and
    /// filter, so both lists have the same length and order.
    /// </summary>
    public string GetInsertColumnNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(cachedInsertColumnNames))
        {
            var operation = batch.Operation;

            // Insert drops SkipOnUpdate or IgnoreOnInsert columns, Merge drops IsReadOnly or
            // IgnoreOnMergeInsert columns, and Synchronize keeps only non-IsIndexed columns not
            // ignored on insert. Other actions keep every column.
            Func<BulkColumnInfo, bool> shouldInsertColumn = column =>
            {
                if (operation.ActionType == BulkOperationActionType.Insert)
                {
                    if (column.SkipOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnInsert))
                    {
                        return false;
                    }
                }

                if (operation.ActionType == BulkOperationActionType.Merge)
                {
                    if (column.IsReadOnly || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert))
                    {
                        return false;
                    }
                }

                if (operation.ActionType == BulkOperationActionType.Synchronize)
                {
                    if (!column.IsIndexed)
                    {
                        return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
                    }

                    return false;
                }

                return true;
            };

            // When the action keeps identity values the list comes from SortKeys, otherwise from
            // ChildTables.
            if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentitySetting) ||
                (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentitySetting) ||
                (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentitySetting))
            {
                cachedInsertColumnNames = string.Join(", ", operation.Context.SortKeys.Where(shouldInsertColumn).Select(x => x.Collation));
            }
            else
            {
                cachedInsertColumnNames = string.Join(", ", operation.Context.ChildTables.Where(shouldInsertColumn).Select(x => x.Collation));
            }
        }

        return cachedInsertColumnNames;
    }

    /// <summary>
    /// Cached staging value list matching GetInsertColumnNames; each entry is the staging column or
    /// an expression that supplies a default.
    /// </summary>
    public string GetInsertStagingNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(cachedInsertStagingNames))
        {
            var operation = batch.Operation;

            List<BulkColumnInfo> columns;
            if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentitySetting) ||
                (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentitySetting) ||
                (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentitySetting))
            {
                columns = operation.Context.SortKeys;
            }
            else
            {
                columns = operation.Context.ChildTables;
            }

            // Same rules as the filter in GetInsertColumnNames; changing one without the other
            // would misalign columns and values.
            Func<BulkColumnInfo, bool> isInsertColumnIncluded = column =>
            {
                if (operation.ActionType == BulkOperationActionType.Insert)
                {
                    if (column.SkipOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnInsert))
                    {
                        return false;
                    }
                }

                if (operation.ActionType == BulkOperationActionType.Merge)
                {
                    if (column.IsReadOnly || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert))
                    {
                        return false;
                    }
                }

                if (operation.ActionType == BulkOperationActionType.Synchronize)
                {
                    if (!column.IsIndexed)
                    {
                        return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
                    }

                    return false;
                }

                return true;
            };

            // Precedence: the mapping's FormulaInsert; then, when Null resolution applies at
            // mapping or operation level and a default exists, a CASE that uses the default for
            // NULL staging values; otherwise the staging column itself.
            Func<BulkColumnInfo, string> resolveInsertDefault = column =>
            {
                var mapping = column.Mapping;
                if (mapping != null && !string.IsNullOrEmpty(mapping.FormulaInsert))
                {
                    return mapping.FormulaInsert;
                }

                // The operation-level Null setting applies only when the mapping leaves resolution
                // at None; a mapping set to Null applies regardless of the operation.
                var useOperationNull = operation.DefaultValueResolution == DefaultValueResolutionType.Null &&
                                       (mapping == null || mapping.DefaultValueResolution == DefaultValueResolutionType.None);
                var useMappingNull = mapping != null && mapping.DefaultValueResolution == DefaultValueResolutionType.Null;
                if (!useOperationNull && !useMappingNull)
                {
                    return column.SourceName;
                }

                var hasMappingDefault = mapping != null && !string.IsNullOrEmpty(mapping.DefaultValueSql);
                // The "DRALAVEL_NO_DEFAULT" marker means no schema default exists. The raw staging
                // value is then used unless the mapping gives a default.
                if (!hasMappingDefault && column.SchemaColumn.DefaultValueSql == "DRALAVEL_NO_DEFAULT")
                {
                    return column.SourceName;
                }

                // The mapping's resolution wins over the operation's unless it is None.
                var resolution = mapping == null || mapping.DefaultValueResolution == DefaultValueResolutionType.None
                    ? operation.DefaultValueResolution
                    : mapping.DefaultValueResolution;

                if (resolution == DefaultValueResolutionType.Null)
                {
                    var defaultValueSql = hasMappingDefault ? mapping.DefaultValueSql : column.SchemaColumn.DefaultValueSql;
                    // For source Qty with default ((0)) this yields 'CASE WHEN Qty IS NULL THEN
                    // ((0)) ELSE Qty END'. A mapping DefaultValueSql takes precedence over the
                    // schema default.
                    return string.Format("CASE WHEN {0} IS NULL THEN {1} ELSE {0} END", column.SourceName, defaultValueSql);
                }

                throw new Exception("Oops! There is a logic error in the default value resolution: " + resolution.ToString());
            };

            // Filter first, then map, so the values come out in the same order as the column
            // names.
            cachedInsertStagingNames = string.Join(", ", columns.Where(isInsertColumnIncluded).Select(resolveInsertDefault));
        }

        return cachedInsertStagingNames;
    }

    /// <summary>
    /// Lists each primary key read from DestinationTable under its SourceName, or '1' when there is
    /// none, so the select list is never empty.
    /// </summary>
    public string GetOutputDestinationColumns(BulkBatch batch)
    {
        cachedOutputDeletedColumns = string.Join(", ", batch.Operation.Context.PrimaryKeys.Select(x => "DestinationTable." + x.Collation + " AS " + x.SourceName));

        if (string.IsNullOrEmpty(cachedOutputDeletedColumns))
        {
            cachedOutputDeletedColumns = "1";
        }

        return cachedOutputDeletedColumns;
    }

    /// <summary>
    /// When IsLoaded, a single '1' fills the ZZZ_Deleted column that BuildTemporaryTableDefinition
    /// creates in that case. Otherwise each primary key is read from DELETED under its SourceName,
    /// matching the key columns of the output table.
    /// </summary>
    public string GetOutputDeletedColumns(BulkBatch batch)
    {
        if (batch.Operation.Context.IsLoaded)
        {
            cachedOutputDeletedColumns = "1";
        }
        else
        {
            cachedOutputDeletedColumns = string.Join(", ", batch.Operation.Context.PrimaryKeys.Select(x => "DELETED." + x.Collation + " AS " + x.SourceName));
        }

        if (string.IsNullOrEmpty(cachedOutputDeletedColumns))
        {
            cachedOutputDeletedColumns = "1";
        }

        return cachedOutputDeletedColumns;
    }

    /// <summary>
    /// Cached pre-change select. It joins staging rows A to destination rows B on the Warnings keys
    /// and returns B's PrimaryKeys values.
    /// </summary>
    public string GetDeletedSelect(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(cachedDeletedSelect))
        {
            var context = batch.Operation.Context;
            var outputDeleted = string.Join(", ", context.PrimaryKeys.Select(x => "B." + x.Collation + " AS " + x.SourceName));

            string primaryKeyJoin;
            // With more than one key each comparison also accepts two NULLs; a single key uses
            // plain equality. A mapping FormulaPrimaryKeyMerge replaces the staging side.
            if (context.Warnings.Count > 1)
            {
                primaryKeyJoin = string.Join(" AND ", context.Warnings.Select(x =>
                    x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeyMerge)
                        ? "B." + x.Collation + " = " + x.Mapping.FormulaPrimaryKeyMerge
                        : "(B." + x.Collation + " = A." + x.SourceName + " OR (B." + x.Collation + " IS NULL AND A." + x.SourceName + " IS NULL))"));
            }
            else
            {
                primaryKeyJoin = string.Join(" AND ", context.Warnings.Select(x =>
                    x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeyMerge)
                        ? "B." + x.Collation + " = " + x.Mapping.FormulaPrimaryKeyMerge
                        : "B." + x.Collation + " = A." + x.SourceName));
            }

            // Falls back to '1' so the select list is never empty.
            if (string.IsNullOrEmpty(outputDeleted))
            {
                outputDeleted = "1";
            }

            // The concurrency condition is reused with DestinationTable and StagingTable renamed
            // to B and A; the rename applies to the whole text, user formulas included.
            cachedDeletedSelect = DeletedSelectTemplate.Replace("@(Model.OutputDeleted)", outputDeleted)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                .Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? HoldLockHint : "")
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch).Replace("DestinationTable", "B").Replace("StagingTable", "A"));
        }

        return cachedDeletedSelect;
    }

    /// <summary>
    /// Cached post-change select. It joins output table rows A to destination rows B on Columns and
    /// returns B's Identities, or '1' when there are none.
    /// </summary>
    public string GetOutputInsertedSelect(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(cachedOutputInsertedSelect))
        {
            var context = batch.Operation.Context;
            var outputInserted = string.Join(", ", context.Identities.Select(x => "B." + x.Collation + " AS " + x.SourceName));

            string primaryKeyJoin;
            // A single column uses plain equality; several columns also accept two NULLs in each
            // comparison.
            if (context.Columns.Count == 1)
            {
                primaryKeyJoin = string.Join(" AND ", context.Columns.Select(x => "A." + x.EscapedName + " = " + "B." + x.EscapedName));
            }
            else
            {
                primaryKeyJoin = string.Join(" AND ", context.Columns.Select(x =>
                    "(A." + x.EscapedName + " = " + "B." + x.EscapedName + " OR (A." + x.EscapedName + " IS NULL AND B." + x.EscapedName + " IS NULL))"));
            }

            if (string.IsNullOrEmpty(outputInserted))
            {
                outputInserted = "1";
            }

            // A table variable needs the @-prefixed name form, as in the OUTPUT INTO target.
            var sql = context.TargetTable.UseTableVariable ? OutputInsertedSelectDeclaredTemplate : OutputInsertedSelectTemplate;
            cachedOutputInsertedSelect = sql.Replace("@(Model.OutputInserted)", outputInserted)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                .Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : batch.Operation.UseTableLock ? HoldLockHint : "");
        }

        return cachedOutputInsertedSelect;
    }

    /// <summary>
    /// Cached. When IsLoaded, every entry of Columns is output from INSERTED under its EscapedName;
    /// otherwise only Identities under their SourceName. '1' fills the gap when the list is empty.
    /// </summary>
    public string GetOutputInsertedColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(cachedOutputInsertedColumns))
        {
            var context = batch.Operation.Context;
            // These two shapes match the inserted columns that BuildTemporaryTableDefinition
            // creates for the same IsLoaded state.
            if (context.IsLoaded)
            {
                cachedOutputInsertedColumns = string.Join(", ", context.Columns.Select(x => "INSERTED." + x.EscapedName));
            }
            else
            {
                cachedOutputInsertedColumns = string.Join(", ", context.Identities.Select(x => "INSERTED." + x.Collation + " AS " + x.SourceName));
            }

            if (string.IsNullOrEmpty(cachedOutputInsertedColumns))
            {
                cachedOutputInsertedColumns = "1";
            }
        }

        return cachedOutputInsertedColumns;
    }

    /// <summary>
    /// Cached on the first call, so later calls return that definition whatever flags they pass;
    /// each builder instance therefore gets one output table shape.
    /// </summary>
    public string BuildTemporaryTableDefinition(BulkBatch batch, bool includeDeleted, bool includeInserted)
    {
        if (string.IsNullOrEmpty(cachedTemporaryTableDefinition))
        {
            var context = batch.Operation.Context;
            // Azure gets the clustered primary key form, a table variable gets DECLARE, and
            // anything else a CREATE TABLE.
            var sql = context.TargetTable.IsSqlAzure
                ? CreateClusteredPrimaryKeyTableTemplate
                : context.TargetTable.UseTableVariable ? DeclareTemporaryTableTemplate : CreateTemporaryTableTemplate;

            var columns = new List<string>();
            // [$action] and ZZZ_Index come first to match the OUTPUT lists, which start with the
            // action and StagingTable.ZZZ_Index; OUTPUT INTO without a column list fills columns
            // by position.
            columns.Add("[$action] VARCHAR(100) NULL");
            columns.Add("ZZZ_Index INT NULL");

            // Deleted columns: ZZZ_Deleted when IsLoaded or when there are no primary keys,
            // otherwise one column per primary key with its schema type.
            if (includeDeleted)
            {
                if (context.PrimaryKeys != null)
                {
                    if (context.IsLoaded)
                    {
                        columns.Add("ZZZ_Deleted INT NULL");
                    }
                    else if (context.PrimaryKeys.Count > 0)
                    {
                        columns.AddRange(context.PrimaryKeys.Select(x => x.SourceName + " " + x.SchemaColumn.tableSchema));
                    }
                    else
                    {
                        columns.Add("ZZZ_Deleted INT NULL");
                    }
                }
            }

            // Inserted columns: all Columns when IsLoaded, otherwise Identities, or ZZZ_Inserted
            // when there are none.
            if (includeInserted)
            {
                if (context.Identities != null)
                {
                    if (context.IsLoaded)
                    {
                        columns.AddRange(context.Columns.Select(x => x.EscapedName + " " + x.tableSchema));
                    }
                    else if (context.Identities.Count > 0)
                    {
                        columns.AddRange(context.Identities.Select(x => x.SourceName + " " + x.SchemaColumn.tableSchema));
                    }
                    else
                    {
                        columns.Add("ZZZ_Inserted INT NULL");
                    }
                }
            }

            sql = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columns));
            cachedTemporaryTableDefinition = sql;
        }

        return cachedTemporaryTableDefinition;
    }

    /// <summary>
    /// Cached cleanup: deleting rows for a table variable, which has no DROP, and dropping a real
    /// table.
    /// </summary>
    public string GetTemporaryTableCleanup(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(cachedTemporaryTableCleanup))
        {
            cachedTemporaryTableCleanup = batch.Operation.Context.TargetTable.UseTableVariable ? DeleteDeclaredRowsTemplate : DropTableTemplate;
        }

        return cachedTemporaryTableCleanup;
    }

    /// <summary>
    /// Returns the cached key join for the current action. With more than one key and the null
    /// check enabled, each comparison comes from GetKeyJoinCondition; otherwise plain equality or
    /// the mapping formula is used. Insert, Update, Delete and Merge then append their own AND
    /// formula.
    /// </summary>
    public string GetPrimaryKeyStagingJoin(BulkBatch batch)
    {
        var operation = batch.Operation;
        // The Warnings collection supplies the key columns for every action.
        var primaryKeys = operation.Context.Warnings;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(cachedInsertPrimaryKeyJoin))
            {
                // The single-key insert path ignores mapping formulas; only the multi-key path can
                // use them, through GetKeyJoinCondition.
                if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    cachedInsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetKeyJoinCondition(batch, x)));
                }
                else
                {
                    cachedInsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName));
                }

                // The formula joins with AND in parentheses, so with formula 'X > 0' the join ends
                // in ' AND ( X > 0 )'.
                if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
                {
                    cachedInsertPrimaryKeyJoin = cachedInsertPrimaryKeyJoin + " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return cachedInsertPrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(cachedUpdatePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    cachedUpdatePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetKeyJoinCondition(batch, x)));
                }
                else
                {
                    // A mapping FormulaPrimaryKeyUpdate replaces the staging side of the
                    // comparison for that key.
                    cachedUpdatePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x =>
                        x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeyUpdate)
                            ? "DestinationTable." + x.Collation + " = " + x.Mapping.FormulaPrimaryKeyUpdate
                            : "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName));
                }

                if (!string.IsNullOrEmpty(operation.UpdatePrimaryKeyAndFormula))
                {
                    cachedUpdatePrimaryKeyJoin = cachedUpdatePrimaryKeyJoin + " AND ( " + operation.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return cachedUpdatePrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(cachedDeletePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    cachedDeletePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetKeyJoinCondition(batch, x)));
                }
                else
                {
                    cachedDeletePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x =>
                        x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeyDelete)
                            ? "DestinationTable." + x.Collation + " = " + x.Mapping.FormulaPrimaryKeyDelete
                            : "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName));
                }

                if (!string.IsNullOrEmpty(operation.DeletePrimaryKeyAndFormula))
                {
                    cachedDeletePrimaryKeyJoin = cachedDeletePrimaryKeyJoin + " AND ( " + operation.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return cachedDeletePrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(cachedMergePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    cachedMergePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetKeyJoinCondition(batch, x)));
                }
                else
                {
                    cachedMergePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x =>
                        x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeyMerge)
                            ? "DestinationTable." + x.Collation + " = " + x.Mapping.FormulaPrimaryKeyMerge
                            : "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName));
                }

                if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
                {
                    cachedMergePrimaryKeyJoin = cachedMergePrimaryKeyJoin + " AND ( " + operation.MergePrimaryKeyAndFormula + " )";
                }
            }

            return cachedMergePrimaryKeyJoin;
        }

        // Synchronize appends no formula here; BuildMergeCommand and BuildSoftDeleteCommand add
        // the synchronize formulas themselves.
        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(cachedSynchronizePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    cachedSynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetKeyJoinCondition(batch, x)));
                }
                else
                {
                    cachedSynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x =>
                        x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeySynchronize)
                            ? "DestinationTable." + x.Collation + " = " + x.Mapping.FormulaPrimaryKeySynchronize
                            : "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName));
                }
            }

            return cachedSynchronizePrimaryKeyJoin;
        }

        // Insert, Update, Delete, Merge and Synchronize are the only actions handled.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds one key comparison: the action's mapping formula as the right-hand side when present,
    /// otherwise the staging column, made null-safe when the schema column is flagged isUpdatable.
    /// </summary>
    public string GetKeyJoinCondition(BulkBatch batch, BulkColumnInfo column)
    {
        var formula = "";

        // Insert has no case, so for inserts the formula stays empty and the staging column is
        // always used.
        if (column.Mapping != null)
        {
            switch (batch.Operation.ActionType)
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

        if (string.IsNullOrEmpty(formula))
        {
            // Example for key Id: '(DestinationTable.Id = StagingTable.Id OR (DestinationTable.Id
            // IS NULL AND StagingTable.Id IS NULL))', so two NULL keys still match.
            if (column.SchemaColumn != null && column.SchemaColumn.isUpdatable)
            {
                return "(DestinationTable." + column.Collation + " = StagingTable." + column.SourceName + " OR (DestinationTable." + column.Collation + " IS NULL AND StagingTable." + column.SourceName + " IS NULL))";
            }

            return "DestinationTable." + column.Collation + " = StagingTable." + column.SourceName;
        }

        return "DestinationTable." + column.Collation + " = " + formula;
    }

    /// <summary>
    /// Cached join used by the subset templates: the verbatim setting when given, otherwise a join
    /// over the Notices columns built like the key join.
    /// </summary>
    public string GetPrimaryKeySubsetJoin(BulkBatch batch)
    {
        var operation = batch.Operation;

        // Only the synchronize delete builders reach this method; any other action throws.
        if (operation.ActionType != BulkOperationActionType.Synchronize)
        {
            throw new Exception("Unsupported Action!!!");
        }

        if (string.IsNullOrEmpty(cachedPrimaryKeySubsetJoin))
        {
            // ColumnSynchronizeDeleteKeySubsetFormulaSetting, when set, is used verbatim as the subset condition.
            if (!string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormulaSetting))
            {
                cachedPrimaryKeySubsetJoin = operation.ColumnSynchronizeDeleteKeySubsetFormulaSetting;
            }
            else if (operation.Context.Notices.Count > 1)
            {
                cachedPrimaryKeySubsetJoin = string.Join(" AND ", operation.Context.Notices.Select(x => GetKeyJoinCondition(batch, x)));
            }
            else
            {
                cachedPrimaryKeySubsetJoin = string.Join(" AND ", operation.Context.Notices.Select(x =>
                    x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeySynchronize)
                        ? "DestinationTable." + x.Collation + " = " + x.Mapping.FormulaPrimaryKeySynchronize
                        : "DestinationTable." + x.Collation + " = StagingTable." + x.SourceName));
            }
        }

        return cachedPrimaryKeySubsetJoin;
    }

    /// <summary>
    /// Cached column list for the encrypted-column SELECT TOP 0 INTO, one entry per staging column
    /// under its SourceName.
    /// </summary>
    public string GetTemporaryColumnNames(BulkBatch batch)
    {
        var context = batch.Operation.Context;

        if (batch.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(cachedDeleteColumnNames))
            {
                // Delete uses Sequences, or Fallbacks when empty, matching the staging column
                // choice elsewhere.
                var columns = context.Sequences.Count > 0 ? context.Sequences : context.Fallbacks;
                cachedDeleteColumnNames = string.Join(", ", columns.Select(x =>
                {
                    // SkipOnInsert columns become a constant, so the new column's type does not
                    // come from the destination.
                    if (x.SkipOnInsert)
                    {
                        return "0 AS " + x.SourceName;
                    }

                    // Identity columns become CONVERT(INT, 1), since SELECT INTO copies the
                    // IDENTITY property from a plain identity column and the staging table needs
                    // explicit values.
                    if (x.SchemaColumn != null && x.SchemaColumn.IsIdentity)
                    {
                        return "CONVERT(INT, 1) AS " + x.SourceName;
                    }

                    return x.Collation + " AS " + x.SourceName;
                }));
            }

            return cachedDeleteColumnNames;
        }

        // Non-delete actions use Overrides with the same three rules, except that skipped columns
        // become 1 instead of 0.
        if (string.IsNullOrEmpty(cachedOutputColumnNames))
        {
            cachedOutputColumnNames = string.Join(", ", context.Overrides.Select(x =>
            {
                if (x.SkipOnInsert)
                {
                    return "1 AS " + x.SourceName;
                }

                if (x.SchemaColumn != null && x.SchemaColumn.IsIdentity)
                {
                    return "CONVERT(INT, 1) AS " + x.SourceName;
                }

                return x.Collation + " AS " + x.SourceName;
            }));
        }

        return cachedOutputColumnNames;
    }

    /// <summary>
    /// Column definitions for CREATE TABLE or DECLARE: each SourceName followed by its schema type
    /// text.
    /// </summary>
    public string GetTemporaryColumnDefinitions(BulkBatch batch)
    {
        var context = batch.Operation.Context;

        if (batch.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(cachedDeleteColumnNames))
            {
                var columns = context.Sequences.Count > 0 ? context.Sequences : context.Fallbacks;
                // This cache field is the same one GetTemporaryColumnNames uses for delete.
                cachedDeleteColumnNames = string.Join(", ", columns.Select(x => x.SourceName + " " + x.SchemaColumn.tableSchema));
            }

            return cachedDeleteColumnNames;
        }

        if (string.IsNullOrEmpty(cachedOutputColumnNames))
        {
            cachedOutputColumnNames = string.Join(", ", context.Overrides.Select(x => x.SourceName + " " + x.SchemaColumn.tableSchema));
        }

        return cachedOutputColumnNames;
    }

    /// <summary>
    /// Builds the extra WHEN NOT MATCHED (or WHERE) condition for the current action, cached
    /// separately for Insert, Merge and Synchronize; other actions throw.
    /// </summary>
    public string GetInsertNotMatchedAnd(BulkBatch batch)
    {
        var operation = batch.Operation;
        var context = operation.Context;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (cachedInsertNotMatchedAnd == null)
            {
                // The row-number part is added only when duplicates are allowed and key columns
                // exist.
                if (operation.AllowDuplicateKeysSetting && context.Warnings.Count > 0)
                {
                    var columns = operation.ActionType != BulkOperationActionType.Insert || !operation.InsertKeepIdentitySetting ? context.ChildTables : context.SortKeys;
                    // The row-number part is added only when every Warnings column is among the
                    // inserted columns, compared by SchemaColumn reference.
                    if (context.Warnings.All(x => columns.Exists(y => ReferenceEquals(x.SchemaColumn, y.SchemaColumn))))
                    {
                        var sb = new StringBuilder();
                        // Keeps the last staged row per key, and every row whose key columns are
                        // all NULL.
                        sb.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        sb.AppendLine(string.Join(" AND ", context.Warnings.Select(x => "StagingTable." + x.SourceName + " IS NULL")));
                        sb.AppendLine("))");
                        cachedInsertNotMatchedAnd = sb.ToString();
                    }
                }

                // The user formula follows the row-number part, so both must hold for a row to be
                // inserted.
                if (!string.IsNullOrEmpty(operation.InsertNotMatchedAndFormula))
                {
                    cachedInsertNotMatchedAnd = cachedInsertNotMatchedAnd + " AND ( " + operation.InsertNotMatchedAndFormula + " ) ";
                }
                else
                {
                    cachedInsertNotMatchedAnd = cachedInsertNotMatchedAnd ?? "";
                }
            }

            return cachedInsertNotMatchedAnd;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (cachedMergeNotMatchedAnd == null)
            {
                if (operation.AllowDuplicateKeysSetting && context.Warnings.Count > 0)
                {
                    var columns = operation.ActionType != BulkOperationActionType.Merge || !operation.MergeKeepIdentitySetting ? context.ChildTables : context.SortKeys;
                    if (context.Warnings.All(x => columns.Exists(y => ReferenceEquals(x.SchemaColumn, y.SchemaColumn))))
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        sb.AppendLine(string.Join(" AND ", context.Warnings.Select(x => "StagingTable." + x.SourceName + " IS NULL")));
                        sb.AppendLine("))");
                        cachedMergeNotMatchedAnd = sb.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(operation.MergeNotMatchedAndFormula))
                {
                    cachedMergeNotMatchedAnd = cachedMergeNotMatchedAnd + " AND ( " + operation.MergeNotMatchedAndFormula + " ) ";
                }
                else
                {
                    cachedMergeNotMatchedAnd = cachedMergeNotMatchedAnd ?? "";
                }
            }

            return cachedMergeNotMatchedAnd;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (cachedSynchronizeNotMatchedAnd == null)
            {
                if (operation.AllowDuplicateKeysSetting && context.Warnings.Count > 0)
                {
                    var columns = operation.ActionType != BulkOperationActionType.Synchronize || !operation.SynchronizeKeepidentitySetting ? context.ChildTables : context.SortKeys;
                    if (context.Warnings.All(x => columns.Exists(y => ReferenceEquals(x.SchemaColumn, y.SchemaColumn))))
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        sb.AppendLine(string.Join(" AND ", context.Warnings.Select(x => "StagingTable." + x.SourceName + " IS NULL")));
                        sb.AppendLine("))");
                        cachedSynchronizeNotMatchedAnd = sb.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(operation.SynchronizeNotMatchedAndFormula))
                {
                    cachedSynchronizeNotMatchedAnd = cachedSynchronizeNotMatchedAnd + " AND ( " + operation.SynchronizeNotMatchedAndFormula + " ) ";
                }
                else
                {
                    cachedSynchronizeNotMatchedAnd = cachedSynchronizeNotMatchedAnd ?? "";
                }
            }

            return cachedSynchronizeNotMatchedAnd;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Cached SET list for update branches, built from Batches: each included column gets a
    /// formula, a coalescing form or a plain staging assignment.
    /// </summary>
    public string GetUpdateSetStagingNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(cachedUpdateSetStagingNames))
        {
            var operation = batch.Operation;

            // Update drops SkipOnDelete or IgnoreOnUpdate columns, Merge drops IsUnique or
            // IgnoreOnMergeUpdate columns, and Synchronize keeps only non-IsForeignKey columns not
            // ignored on update.
            Func<BulkColumnInfo, bool> isUpdateColumnIncluded = column =>
            {
                if (operation.ActionType == BulkOperationActionType.Update)
                {
                    if (column.SkipOnDelete || (column.Mapping != null && column.Mapping.IgnoreOnUpdate))
                    {
                        return false;
                    }
                }

                if (operation.ActionType == BulkOperationActionType.Merge)
                {
                    if (column.IsUnique || (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate))
                    {
                        return false;
                    }
                }

                if (operation.ActionType == BulkOperationActionType.Synchronize)
                {
                    if (!column.IsForeignKey)
                    {
                        return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate;
                    }

                    return false;
                }

                return true;
            };

            // Precedence: the mapping's FormulaUpdate, then staging coalesce, then destination
            // coalesce, then a plain assignment.
            Func<BulkColumnInfo, string> resolveUpdateValue = column =>
            {
                if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
                {
                    return column.Collation + " = " + column.Mapping.FormulaUpdate;
                }

                // Staging coalesce gives 'C = ISNULL(StagingTable.S, DestinationTable.C)', keeping
                // the old value when the new one is NULL.
                var useStagingCoalesce =
                    (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull) ||
                    (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce) ||
                    (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce) ||
                    (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce) ||
                    (operation.ActionType == BulkOperationActionType.Update && column.IsOutput) ||
                    (operation.ActionType == BulkOperationActionType.Merge && column.IsVersion) ||
                    (operation.ActionType == BulkOperationActionType.Synchronize && column.IsMatched);

                if (useStagingCoalesce)
                {
                    return column.Collation + " = ISNULL(StagingTable." + column.SourceName + ", DestinationTable." + column.Collation + ")";
                }

                // Destination coalesce gives 'C = ISNULL(DestinationTable.C, StagingTable.S)',
                // writing only where the destination value is NULL.
                var useDestinationCoalesce =
                    (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination) ||
                    (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination) ||
                    (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination) ||
                    (operation.ActionType == BulkOperationActionType.Update && column.IsInput) ||
                    (operation.ActionType == BulkOperationActionType.Merge && column.IsNaturalKey) ||
                    (operation.ActionType == BulkOperationActionType.Synchronize && column.IsTracked);

                if (useDestinationCoalesce)
                {
                    return column.Collation + " = ISNULL(DestinationTable." + column.Collation + ", StagingTable." + column.SourceName + ")";
                }

                return column.Collation + " = StagingTable." + column.SourceName;
            };

            // An empty result makes BuildMergeCommand drop WHEN MATCHED; the update builder places
            // the list as is.
            cachedUpdateSetStagingNames = string.Join(", ", operation.Context.Batches.Where(isUpdateColumnIncluded).Select(resolveUpdateValue));
        }

        return cachedUpdateSetStagingNames;
    }
}
