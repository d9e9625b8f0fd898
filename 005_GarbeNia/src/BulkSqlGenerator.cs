/*
 * Builds SQL Server command text for bulk insert, update, delete, merge and synchronize operations
 * by filling string templates with column lists, join conditions, lock hints and a staging row
 * source, and then binds each batch's parameter values. Each Generate method assembles its
 * statement once, keeps it in a cache field, and on every call fills in only the batch-specific
 * parts through ApplyStagingSource. That source either inlines the batch as parameterized SELECT
 * rows joined by UNION ALL, or reads a ZZZ_Index range from a temporary table. The matching
 * Execute or Bind method must then run on the same command, because it finds parameters by the
 * names the Generate step created. The Build helpers keep their results in shared fields that are
 * not keyed by operation, so an instance keeps whatever settings were in force when each piece was
 * first built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using GarbeNia;

internal class BulkSqlGenerator {
    internal const string DeclareForceOutputFlag = "DECLARE @isForceOutputFromUnmodifiedRow INT;";
    /// <summary>
    /// The destination placeholder stays in these wrappers when they are prepended to a statement,
    /// so the same per-call replacement that fills the statement also fills them.
    /// </summary>
    internal const string SetIdentityInsertOn = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
    internal const string SetIdentityInsertOff = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";
    /// <summary>
    /// Fed to CreateXmlMappingSource; @(Model.ColumnMappings) receives one Column element per
    /// staging column.
    /// </summary>
    internal const string XmlMappingTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"MappingDatabase\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";
    internal const string HoldLockHint = "WITH (HOLDLOCK)";
    internal const string TableLockHint = "WITH (TABLOCK)";
    /// <summary>
    /// Used instead of a data-changing statement when UseSelectOnly is set: it only reads the
    /// existing destination rows that match staging keys, and callers rewrite INSERTED. column
    /// prefixes to DestinationTable. before substituting @(Model.Output).
    /// </summary>
    internal const string MergeOutputSelectTemplate = "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.ZZZ_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// Wraps the staging source in a WHERE filter but keeps its own @(Model.StagingTable)
    /// placeholder, so substituting it into a cached statement still leaves a slot for
    /// ApplyStagingSource to fill on each batch.
    /// </summary>
    internal const string StagingFilterSelectTemplate = "SELECT * FROM  (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)";
    /// <summary>
    /// Soft-delete form: updates destination rows that have no staging row with the same key, using
    /// the caller's SET formula instead of removing them.
    /// </summary>
    internal const string UpdateNotExistsTemplate = "UPDATE DestinationTable @(IsLock) \r\nSET @(Model.Formula)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Same as the template above, plus an EXISTS test on the subset join, so only destination rows
    /// sharing a subset key with some staging row are touched.
    /// </summary>
    internal const string UpdateNotExistsSubsetTemplate = "UPDATE DestinationTable @(IsLock) \r\nSET @(Model.Formula)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// MERGE form of the soft delete, used when audit output is needed; WHEN NOT MATCHED BY SOURCE
    /// picks destination rows absent from staging, and the OUTPUT labels them 'SOFTDELETE' with
    /// ZZZ_Index -1 because they have no staging row.
    /// </summary>
    internal const string MergeSoftDeleteTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED BY SOURCE @(Model.DestinationTableFilterFormula) THEN\r\n    UPDATE\r\n    SET     @(Model.Formula)\r\nOUTPUT\r\n    'SOFTDELETE' AS [$action], \r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeSoftDeleteSubsetTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED BY SOURCE \r\nAND EXISTS (SELECT 1 FROM (@(Model.StagingTable)) AS StagingTable WHERE @(Model.PrimaryKeyStagingJoinSubset)) @(Model.DestinationTableFilterFormula)\r\nTHEN\r\n    UPDATE\r\n    SET     @(Model.Formula)\r\nOUTPUT\r\n    'SOFTDELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Hard delete capped at @(Model.BatchSize) rows per statement; rows are removed when the
    /// staging source has no row with the same key.
    /// </summary>
    internal const string DeleteBatchNotExistsTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Batched delete that also emits the removed rows through OUTPUT, labelled 'DELETE' with
    /// ZZZ_Index -1.
    /// </summary>
    internal const string DeleteBatchOutputTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock)\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    internal const string DeleteBatchSubsetTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    internal const string DeleteBatchOutputSubsetTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Reads, without changing anything, the destination rows a synchronize delete would target;
    /// GenerateDeleteFromSourceCommand appends it to a command.
    /// </summary>
    internal const string SelectDeletedTemplate = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock)\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    internal const string SelectDeletedSubsetTemplate = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";
    /// <summary>
    /// Plain DELETE join used when no output is requested and the destination is not
    /// memory-optimized; @(IsTablock) sits after the destination alias.
    /// </summary>
    internal const string DeleteJoinTemplate = "DELETE DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// MERGE variant of the matched delete, chosen for memory-optimized destinations.
    /// </summary>
    internal const string MergeDeleteMatchedTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeDeleteMatchedOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Unconditional INSERT ... SELECT of every staging row.
    /// </summary>
    internal const string InsertSelectTemplate = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable   \r\n;";
    /// <summary>
    /// WHERE 1 = 1 gives @(Model.NotMatchedAnd), which starts with AND, a clause to attach to.
    /// </summary>
    internal const string InsertSelectNotMatchedTemplate = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable  \r\nWHERE 1 = 1@(Model.NotMatchedAnd)  \r\n;";
    /// <summary>
    /// Inserts only staging rows whose key is not yet in the destination, checked with a correlated
    /// NOT EXISTS.
    /// </summary>
    internal const string InsertSelectNotExistsTemplate = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable \r\nWHERE NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd)\r\n;";
    internal const string MergeInsertNotMatchedTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeInsertOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// The WHEN MATCHED branch only assigns a local variable, so matched rows stay unchanged yet
    /// count as updated by the MERGE and therefore appear in its OUTPUT alongside inserted rows.
    /// </summary>
    internal const string MergeForceOutputTemplate = "DECLARE @isForceOutputFromUnmodifiedRow INT;\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = NULL\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// With no insertable columns, ON 1 = 2 makes every staging row unmatched, so the MERGE inserts
    /// one all-default row per staging row rather than the single row a plain INSERT DEFAULT VALUES
    /// would give.
    /// </summary>
    internal const string MergeInsertDefaultValuesTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\n;";
    /// <summary>
    /// Same default-values MERGE, but a staging row is skipped when its key already exists in the
    /// destination.
    /// </summary>
    internal const string MergeInsertDefaultNotExistsTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\n;";
    internal const string MergeInsertDefaultOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    internal const string MergeInsertDefaultNotExistsOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    internal const string UpdateJoinTemplate = "UPDATE DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) \r\n@(Model.QueryHint)\r\n;";
    internal const string MergeUpdateMatchedTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeUpdateOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeWhenTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";
    internal const string WhenMatchedUpdateFragment = "WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE\r\nSET     @(Model.UpdateSetStagingNames)";
    internal const string WhenNotMatchedInsertFragment = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT ( @(Model.InsertColumnNames) )\r\nVALUES ( @(Model.InsertStagingNames) )";
    internal const string WhenNotMatchedDefaultFragment = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT DEFAULT VALUES";
    internal const string MergeWhenOutputTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeWhenNotMatchedTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";
    internal const string MergeNotMatchedOutputTemplate = " \r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// Merge variant that forces matched rows into the OUTPUT: the update only sets a local
    /// variable, so existing rows are reported without being modified.
    /// </summary>
    internal const string MergeForceOutputWhenTemplate = "DECLARE @isForceOutputFromUnmodifiedRow INT; \r\n\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = 1\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
    /// <summary>
    /// The extra @ before the placeholder turns the substituted name into a table variable; SELECT
    /// * INTO then creates the named table with the same columns, empty.
    /// </summary>
    internal const string DeclareTempTableTemplate = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName);";
    /// <summary>
    /// TOP 0 with a LEFT JOIN on 1 = 2 creates an empty table whose column types come from the
    /// destination column expressions, while the one-row derived table A supplies the ZZZ_Index
    /// column.
    /// </summary>
    internal const string TempTableSelectTopZeroTemplate = "SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM (SELECT 1 AS ZZZ_Index) AS A LEFT JOIN @(Model.DestinationTableName) AS B ON 1 = 2;";
    internal const string CreateTempTableTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";
    internal const string DeclareTempTableVariableTemplate = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) );";
    /// <summary>
    /// Keyed on ZZZ_Index; the constraint name uses the table name with dots and brackets removed.
    /// </summary>
    internal const string CreateTempTableWithPrimaryKeyTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";
    /// <summary>
    /// Heap plus a separate clustered index on ZZZ_Index, so range reads by SelectTempRangeTemplate
    /// can seek on the index.
    /// </summary>
    internal const string CreateTempTableClusteredIndexTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )\r\n\r\nCREATE CLUSTERED INDEX [INDEX_@(Model.IndexName)] ON @(Model.TemporaryTableName) (ZZZ_Index ASC);";
    /// <summary>
    /// Returns two counts from the temporary table: distinct key groups and total rows; the two
    /// differ exactly when some key appears more than once.
    /// </summary>
    internal const string CountGroupByTemplate = "DECLARE @countGroupBy INT\r\nDECLARE @count INT\r\n\r\nSELECT @countGroupBy = COUNT(1)\r\nFROM\r\n  (SELECT 1 AS DistinctValues\r\n   FROM @(Model.TemporaryTableName)\r\n   GROUP BY @(Model.PrimaryKeysName)) AS GroupByTable\r\n\r\nSELECT @count = COUNT(*)\r\nFROM @(Model.TemporaryTableName)\r\n\r\nSELECT @countGroupBy AS [countGroupBy], @count AS [count]";
    internal const string DropTempTableTemplate = "DROP TABLE @(Model.TemporaryTableName);";
    internal const string DeleteTempTableTemplate = "DELETE FROM @(Model.TemporaryTableName);";
    internal const string DeleteTempTableVariableTemplate = "DELETE FROM @@(Model.TemporaryTableName);";
    /// <summary>
    /// Both bounds are inclusive: IndexStart 0 and IndexEnd 999 read 1000 rows.
    /// </summary>
    internal const string SelectTempRangeTemplate = "SELECT TOP 100 PERCENT * FROM @(Model.TemporaryTableName)\r\nWHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd) ORDER BY ZZZ_Index";
    /// <summary>
    /// Numbers rows per key in descending ZZZ_Index order, so the last occurrence of each key in
    /// the source gets ZZZ_Row_Number 1; the AND ZZZ_Row_Number = 1 conditions added elsewhere then
    /// act only on that row.
    /// </summary>
    internal const string StagingRowNumberTemplate = "SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable  ORDER BY ZZZ_Index\r\n";
    /// <summary>
    /// Joins the captured output rows (A) back to the destination (B) to read the current values of
    /// the output columns after the statement ran.
    /// </summary>
    internal const string OutputJoinTemplate = "SELECT   A.* ,@(Model.OutputInserted) FROM @(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";
    internal const string OutputJoinVariableTemplate = "SELECT  A.* ,@(Model.OutputInserted) FROM @@(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// Reads destination values for staging rows that match, before the main statement changes
    /// them; it takes the place of DELETED columns when output is routed through a temporary table.
    /// </summary>
    internal const string DeletedOutputJoinTemplate = "SELECT 'DELETE' AS [$action], A.* , @(Model.OutputDeleted) FROM (\r\n@(Model.StagingTable)\r\n) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\nWHERE 1 = 1 @(Model.ConcurrencyCondition)\r\n;";
    /// <summary>
    /// Cache fields for generated fragments and statements: an empty or null value means not yet
    /// built, so a fragment that comes out empty is rebuilt on every call; the NotMatchedAnd fields
    /// instead test for null, because an empty string is a valid result for them.
    /// </summary>
    public string CachedDeleteSql;
    public string CachedInsertSql;
    public string CachedMergeSql;
    public string CachedUpdateSql;
    public string CachedInsertColumnNames;
    public string CachedInsertStagingNames;
    public string CachedOutputInsertedNames;
    public string CachedOutputDeletedNames;
    public string CachedTempTableDefinition;
    public string CachedTempTableCleanup;
    public string CachedOutputInsertedSelect;
    public string CachedDeleteMatchedSql;
    public string CachedUpdateNotMatchedAnd;
    public string CachedMergeNotMatchedAnd;
    public string CachedSynchronizeNotMatchedAnd;
    public string CachedPrimaryKeyJoin;
    public string CachedDeletePrimaryKeyJoin;
    public string CachedMergePrimaryKeyJoin;
    public string CachedUpdatePrimaryKeyJoin;
    public string CachedSynchronizePrimaryKeyJoin;
    public string CachedSourceFilter;
    public string CachedDeleteOutputNames;
    public string CachedOutputNames;
    public string CachedUpdateSetNames;
    public string CachedOnCondition;

    /// <summary>
    /// Appends to, rather than replaces, the command text, so it can share a command with other
    /// generated batches; the key list is the comma-joined staging names of the primary key
    /// mappings.
    /// </summary>
    public void GenerateCountCommand(BulkOperationContext context, System.Data.Common.DbCommand command) {
        command.CommandText += CountGroupByTemplate.Replace("@(Model.TemporaryTableName)", context.TableName).Replace("@(Model.PrimaryKeysName)", string.Join(",", context.BulkOperation.Context.PrimaryKeyMappings.Select(c => c.StagingName)));
    }

    /// <summary>
    /// Builds the delete statement once and caches it; each later call only fills the staging
    /// source, table names and lock hints for the current batch.
    /// </summary>
    public void GenerateDeleteCommand(BulkOperationContext context, System.Data.Common.DbCommand command) {
        if (string.IsNullOrEmpty(CachedDeleteSql)) {
            var operation = context.BulkOperation;
            // Output here depends on HasOutputDeleted, unlike insert, update and merge, which look
            // at OutputMappings.
            var hasOutput = operation.UseAudit || operation.Context.HasOutputDeleted;
            if (operation.UseSelectOnly)
            {
                // A select-only delete has nothing to return without output, so it throws rather
                // than build an empty query.
                if (!hasOutput)
                    throw new Exception(ExceptionMessage.GeneralException);
                CachedDeleteSql = MergeOutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'").Replace("@(Model.Output)", BuildInsertedOutputColumns(context)).Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                // Output forces the MERGE form, because only that template carries an OUTPUT
                // clause; without output a memory-optimized table still gets MERGE, and other
                // tables get the plain DELETE join.
                string sql = hasOutput
                    ? MergeDeleteMatchedOutputTemplate
                    : operation.Context.Table.IsMemoryOptimized ? MergeDeleteMatchedTemplate : DeleteJoinTemplate;
                // With AllowDuplicateKeys the ZZZ_Row_Number condition limits each key to its last
                // staging row; that column exists only when the staging source is wrapped in
                // StagingRowNumberTemplate.
                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("@(Model.ConcurrencyCondition)", BuildOnCondition(context)).Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");
                sql = sql.Replace("@(Model.QueryHint)", operation.QueryHint ?? "");
                if (hasOutput)
                {
                    sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputColumnsOrDefault(context));
                    // Called with includeDeleted only, so any temporary output table gets
                    // deleted-value columns but no inserted ones.
                    sql = ResolveOutputTable(context, sql, true, false, false);
                }
                CachedDeleteSql = sql;
            }
            // Runs after the cache is set, so the filter wraps the staging slot of whichever
            // template was chosen.
            if (!string.IsNullOrEmpty(operation.DeleteStagingTableFilterFormula))
                CachedDeleteSql = CachedDeleteSql.Replace("@(Model.StagingTable)", StagingFilterSelectTemplate.Replace("@(Model.FormulaWhereFilter)", operation.DeleteStagingTableFilterFormula));
        }

        // Per-call assembly: the output table name is the batch table name plus "z", and for the
        // key-name variant the dots are removed first, so "a.b" becomes "abz". @(IsLock) takes
        // TableHintSql when set, else HOLDLOCK when UseTableLock is on, else nothing; @(IsTablock)
        // follows the same rule with TABLOCK.
        command.CommandText = ApplyStagingSource(context, command, CachedDeleteSql).Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName).Replace("@(Model.OutputTableName)", context.TableName + "z").Replace("@(Model.OutputTableNamePK)", context.TableName.Replace(".", "") + "z").Replace("@(IsLock)", string.IsNullOrEmpty(context.BulkOperation.TableHintSql) == false ? context.BulkOperation.TableHintSql : context.BulkOperation.UseTableLock ? HoldLockHint : "").Replace("@(IsTablock)", string.IsNullOrEmpty(context.BulkOperation.TableHintSql) == false ? context.BulkOperation.TableHintSql : context.BulkOperation.UseTableLock ? TableLockHint : "");
    }

    /// <summary>
    /// Chooses among the insert templates once, caches the result, and fills batch-specific parts
    /// on each call, like GenerateDeleteCommand.
    /// </summary>
    public void GenerateInsertCommand(BulkOperationContext context, System.Data.Common.DbCommand command) {
        if (string.IsNullOrEmpty(CachedInsertSql)) {
            var operation = context.BulkOperation;
            var hasOutput = operation.UseAudit || operation.Context.OutputMappings.Count > 0;

            if (operation.UseSelectOnly)
            {
                CachedInsertSql = MergeOutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'").Replace("@(Model.Output)", hasOutput ? BuildInsertedOutputColumns(context) : "1").Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                // Forcing output from unmodified rows only makes sense when existing rows can be
                // matched, so it applies only together with InsertIfNotExists.
                bool forceOutputFromExisting = operation.ForceOutputFromUnmodifiedRow && operation.InsertIfNotExists;
                string insertStagingNames = BuildInsertStagingNames(context);
                string notMatchedAnd = BuildNotMatchedAndClause(context);
                string sql;
                // Template choice: output needs a MERGE; no insertable columns needs a DEFAULT
                // VALUES form; memory-optimized tables or a not-matched formula need MERGE;
                // otherwise a plain INSERT ... SELECT, with a NOT EXISTS or not-matched filter
                // when required. For example, no output, some columns, InsertIfNotExists set and a
                // regular table yield InsertSelectNotExistsTemplate.
                if (hasOutput) {
                    if (string.IsNullOrEmpty(insertStagingNames))
                        sql = operation.InsertIfNotExists ? MergeInsertDefaultNotExistsOutputTemplate : MergeInsertDefaultOutputTemplate;
                    else
                        sql = forceOutputFromExisting ? MergeForceOutputTemplate : MergeInsertOutputTemplate;
                }
                else if (string.IsNullOrEmpty(insertStagingNames)) {
                    sql = operation.InsertIfNotExists ? MergeInsertDefaultNotExistsTemplate : MergeInsertDefaultValuesTemplate;
                }
                else if (operation.Context.Table.IsMemoryOptimized || !string.IsNullOrEmpty(operation.InsertNotMatchedAndFormula)) {
                    sql = MergeInsertNotMatchedTemplate;
                }
                else if (operation.InsertIfNotExists) {
                    sql = InsertSelectNotExistsTemplate;
                }
                else if (!string.IsNullOrEmpty(notMatchedAnd)) {
                    sql = InsertSelectNotMatchedTemplate;
                }
                else {
                    sql = InsertSelectTemplate;
                }

                // Without InsertIfNotExists the MERGE join is never true, so every staging row
                // counts as not matched and is inserted; InsertPrimaryKeyAndFormula replaces that
                // condition when given.
                string primaryKeyCondition = "1 = 2";
                if (string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula) == false) {
                    primaryKeyCondition = operation.InsertPrimaryKeyAndFormula;
                }

                // The same insert filter drives both the column list and the value list, so
                // position n of one always lines up with position n of the other.
                sql = sql.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context)).Replace("@(Model.PrimaryKeyStagingJoin)", operation.InsertIfNotExists ? BuildPrimaryKeyJoin(context) : primaryKeyCondition).Replace("@(Model.InsertStagingNames)", insertStagingNames).Replace("@(Model.NotMatchedAnd)", notMatchedAnd);
                sql = sql.Replace("@(Model.QueryHint)", operation.QueryHint ?? "");
                if (hasOutput)
                {
                    sql = sql.Replace("@(Model.OutputInserted)", BuildInsertedOutputColumns(context));
                    sql = ResolveOutputTable(context, sql, false, true, false);
                }

                // Wrapping in IDENTITY_INSERT ON and OFF lets the staging values be written into
                // the identity column; the context is also flagged to use a memory source.
                if (operation.InsertKeepIdentity && operation.Context.Table.IdentityColumn != null) {
                    sql = SetIdentityInsertOn + Environment.NewLine + sql + Environment.NewLine + SetIdentityInsertOff;
                    context.UseMemorySource = true;
                }
                CachedInsertSql = sql;
            }
            // The filter SELECT replaces @(Model.StagingTable) while keeping a slot of its own,
            // which ApplyStagingSource fills on each call.
            if (!string.IsNullOrEmpty(operation.InsertStagingTableFilterFormula)) {
                string filter = StagingFilterSelectTemplate.Replace("@(Model.FormulaWhereFilter)", operation.InsertStagingTableFilterFormula);
                CachedInsertSql = CachedInsertSql.Replace("@(Model.StagingTable)", filter);
            }
        }

        // Insert templates can contain both @(IsLock) and @(IsTablock), so both are resolved here,
        // with the same TableHintSql precedence as in delete.
        string sqlText = ApplyStagingSource(context, command, CachedInsertSql).Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName).Replace("@(Model.OutputTableName)", context.TableName + "z").Replace("@(Model.OutputTableNamePK)", context.TableName.Replace(".", "") + "z");
        sqlText = sqlText.Replace("@(IsLock)", string.IsNullOrEmpty(context.BulkOperation.TableHintSql) == false ? context.BulkOperation.TableHintSql : context.BulkOperation.UseTableLock ? HoldLockHint : "");
        command.CommandText = sqlText.Replace("@(IsTablock)", string.IsNullOrEmpty(context.BulkOperation.TableHintSql) == false ? context.BulkOperation.TableHintSql : context.BulkOperation.UseTableLock ? TableLockHint : "");
    }

    /// <summary>
    /// Builds a MERGE from a base template plus WHEN fragments, caches it, and on each call fills
    /// the staging source, destination name, output table names and @(IsLock).
    /// </summary>
    public void GenerateMergeCommand(BulkOperationContext context, System.Data.Common.DbCommand command) {
        if (string.IsNullOrEmpty(CachedMergeSql)) {
            var operation = context.BulkOperation;
            var hasOutput = operation.UseAudit || operation.Context.OutputMappings.Count > 0;
            // For Synchronize, SynchronizePrimaryKeyAndFormulaMerge is added to the join here,
            // because BuildPrimaryKeyJoin does not add an extra formula for that action.
            var primaryKeyJoin = BuildPrimaryKeyJoin(context);
            if (operation.Action == BulkOperationActionType.Synchronize) {
                if (!string.IsNullOrEmpty(operation.SynchronizePrimaryKeyAndFormulaMerge))
                    primaryKeyJoin += " AND ( " + operation.SynchronizePrimaryKeyAndFormulaMerge + " )";
            }
            if (operation.UseSelectOnly)
            {
                CachedMergeSql = MergeOutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'").Replace("@(Model.Output)", hasOutput ? BuildInsertedOutputColumns(context) : "1").Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin).Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                bool noUpdateColumns = false;
                bool updateSkipped = false;
                bool outputInsertedSelect = false;
                bool insertSkipped = false;
                string sql;
                // When BulkOperationFilters.HasExcludedMappings returns true, a template with a
                // WHEN MATCHED slot is used; otherwise the update branch is left out and only the
                // not-matched branch, or the forced-output no-op update, remains.
                if (BulkOperationFilters.HasExcludedMappings(context)) {
                    sql = hasOutput ? MergeWhenOutputTemplate : MergeWhenTemplate;
                }
                else
                {
                    outputInsertedSelect = hasOutput;
                    sql = hasOutput
                        ? (operation.ForceOutputFromUnmodifiedRow ? MergeForceOutputWhenTemplate : MergeNotMatchedOutputTemplate)
                        : MergeWhenNotMatchedTemplate;
                    updateSkipped = true;
                }
                // MergeForceOutputWhenTemplate has its own WHEN MATCHED line with row-number and
                // concurrency placeholders that the skipped update path would not fill, so they
                // are filled here.
                if (operation.ForceOutputFromUnmodifiedRow && updateSkipped) {
                    sql = sql.Replace("@(Model.ConcurrencyCondition)", BuildOnCondition(context)).Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");
                }

                if (updateSkipped == false) {
                    string updateSetNames = BuildUpdateSetNames(context);
                    // If every update column is excluded, the WHEN MATCHED slot is emptied and the
                    // merge can only insert; this is remembered for the check below.
                    if (updateSetNames.Length == 0)
                    {
                        sql = sql.Replace("@Model.WhenMatched", "");
                        noUpdateColumns = true;
                    }
                    else
                    {
                        sql = sql.Replace("@Model.WhenMatched", WhenMatchedUpdateFragment).Replace("@(Model.ConcurrencyCondition)", BuildOnCondition(context)).Replace("@(Model.UpdateSetStagingNames)", updateSetNames).Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");
                    }
                }

                string insertStagingNames = BuildInsertStagingNames(context);
                // Insert is dropped for Synchronize with SynchronizeIgnoreInsert, or for Merge
                // with IgnoreOnMergeInsert.
                bool ignoreInsert = (operation.Action == BulkOperationActionType.Synchronize && operation.SynchronizeIgnoreInsert) || (operation.Action == BulkOperationActionType.Merge && operation.IgnoreOnMergeInsert);
                if (ignoreInsert)
                {
                    sql = sql.Replace("@Model.WhenNotMatched", "");
                    insertSkipped = true;
                }
                else
                {
                    // No insertable columns picks the DEFAULT VALUES fragment; the column and
                    // value replacements then find nothing to replace in that fragment.
                    sql = sql.Replace("@Model.WhenNotMatched", insertStagingNames.Length == 0 ? WhenNotMatchedDefaultFragment : WhenNotMatchedInsertFragment).Replace("@(Model.InsertStagingNames)", insertStagingNames).Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context)).Replace("@(Model.NotMatchedAnd)", BuildNotMatchedAndClause(context));
                }
                // A MERGE with neither a WHEN MATCHED UPDATE nor a WHEN NOT MATCHED INSERT would
                // do nothing. For example, IgnoreOnMergeInsert set while the update branch was
                // skipped throws here.
                if (insertSkipped && (noUpdateColumns || updateSkipped))
                {
                    throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
                }
                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin).Replace("@(Model.QueryHint)", operation.QueryHint ?? "");
                if (hasOutput)
                {
                    // Merge can both update and insert, so both DELETED and INSERTED column lists
                    // are filled, and the output table gets both kinds of columns.
                    sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputColumnsOrDefault(context)).Replace("@(Model.OutputInserted)", BuildInsertedOutputColumns(context));
                    if (outputInsertedSelect)
                    {
                        sql = sql.Replace("@(Model.OutputInsertedSelect)", BuildInsertedOutputColumns(context).Replace("INSERTED.", "DestinationTable."));
                    }
                    sql = ResolveOutputTable(context, sql, true, true, false);
                }
                // Keep-identity for Merge and Synchronize wraps the statement in IDENTITY_INSERT
                // ON and OFF, but only when the table has an identity column.
                if ((operation.Action == BulkOperationActionType.Merge && operation.MergeKeepIdentity) || (operation.Action == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentity)) {
                    if (operation.Context.Table.IdentityColumn != null)
                    {
                        sql = SetIdentityInsertOn + Environment.NewLine + sql + Environment.NewLine + SetIdentityInsertOff;
                        context.UseMemorySource = true;
                    }
                }
                CachedMergeSql = sql;
            }

            // The staging filter applies to Merge only; a Synchronize run through this method
            // keeps its unfiltered source.
            if (string.IsNullOrEmpty(operation.MergeStagingTableFilterFormula) == false && operation.Action == BulkOperationActionType.Merge) {
                string filter = StagingFilterSelectTemplate.Replace("@(Model.FormulaWhereFilter)", operation.MergeStagingTableFilterFormula);
                CachedMergeSql = CachedMergeSql.Replace("@(Model.StagingTable)", filter);
            }
        }

        command.CommandText = ApplyStagingSource(context, command, CachedMergeSql).Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName).Replace("@(Model.OutputTableName)", context.TableName + "z").Replace("@(Model.OutputTableNamePK)", context.TableName.Replace(".", "") + "z").Replace("@(IsLock)", string.IsNullOrEmpty(context.BulkOperation.TableHintSql) == false ? context.BulkOperation.TableHintSql : context.BulkOperation.UseTableLock ? HoldLockHint : "");
    }

    /// <summary>
    /// Routes OUTPUT rows. When output keys are resolved (and skipTemporaryTable is false), the
    /// statement is wrapped as: create output table, optional SELECT of pre-change values, the
    /// statement with OUTPUT INTO the table, SELECT joining the captured rows to the destination,
    /// then cleanup. Otherwise the OUTPUT clause returns rows directly. The caller then reads up to
    /// two result sets in that order.
    /// </summary>
    public string ResolveOutputTable(BulkOperationContext context, string sql, bool includeDeleted, bool includeInserted, bool skipTemporaryTable = false)
    {
        var operation = context.BulkOperation;
        if (operation.Context.IsOutputKeyResolved && skipTemporaryTable == false) {
            // The temporary-table definition is reused with its name placeholders switched to the
            // output table ones, so the per-call replacements in the Generate methods name it
            // "<TableName>z".
            string tableDefinition = BuildTempTableDefinition(context, includeDeleted, includeInserted).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)").Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");

            string deletedSelect = "";
            var action = operation.Action;
            // The pre-change SELECT must run before the statement, because afterwards the
            // destination holds the new values; it is added for Update and Delete, and for Merge
            // or Synchronize only when at least one column is not ignored on update.
            if (action == BulkOperationActionType.Update || action == BulkOperationActionType.Delete) {
                deletedSelect = BuildDeleteMatchedSql(context) + Environment.NewLine;
            }
            else if (action == BulkOperationActionType.Merge || action == BulkOperationActionType.Synchronize) {
                if (operation.Context.UpdateColumns.Any(c => (action == BulkOperationActionType.Merge && !c.IgnoreOnMergeUpdate) || (action == BulkOperationActionType.Synchronize && !c.IgnoreOnSynchronizeUpdate)))
                    deletedSelect = BuildDeleteMatchedSql(context) + Environment.NewLine;
            }

            string insertedSelect = "";
            // Delete leaves no rows to read back, so no post-statement join is added.
            if (action != BulkOperationActionType.Delete) {
                insertedSelect = BuildInsertOutputSelect(context) + Environment.NewLine;
            }

            string cleanup = BuildTempTableCleanupSql(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");
            // OUTPUT INTO without a column list fills columns by position, so the OUTPUT order
            // ($action, ZZZ_Index, deleted values, inserted values) has to match the column order
            // built in BuildTempTableDefinition.
            sql = tableDefinition + Environment.NewLine + deletedSelect + sql + Environment.NewLine + insertedSelect + cleanup;
            // For table variables the extra @ makes the INTO target the variable declared by the
            // definition.
            sql = operation.TemporaryTableIsMemory ? sql.Replace("@(Model.OutputTable)", "INTO @@(Model.OutputTableName)") : sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
            return sql;
        }

        // Without the temporary-table route, configurations that need trigger handling are
        // rejected, since OUTPUT without INTO is what returns the rows here.
        if (operation.NeedsTriggerHandling()) {
            throw new Exception(ExceptionMessage.ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution);
        }
        sql = sql.Replace("@(Model.OutputTable)", "");
        return sql;
    }

    /// <summary>
    /// BatchKind.DirectStatement inlines the batch values as parameters; any other kind reads from
    /// the temporary table already loaded with the rows.
    /// </summary>
    public string ApplyStagingSource(BulkOperationContext context, System.Data.Common.DbCommand command, string sql)
    {
        sql = context.Kind == BatchKind.DirectStatement ? BuildStagingUnionSource(context, command, sql) : BuildStagingIndexSource(context, command, sql);
        return sql;
    }

    /// <summary>
    /// Creates one parameter per row and column and a SELECT row that aliases each parameter to its
    /// staging name; the values are bound later by BindStagingParameters, which must compute the
    /// same names.
    /// </summary>
    public string BuildStagingUnionSource(BulkOperationContext context, System.Data.Common.DbCommand command, string sql)
    {
        var operation = context.BulkOperation;
        // Delete only needs key columns: DeleteKeyMappings when present, otherwise the primary key
        // mappings.
        var mappings = operation.Action == BulkOperationActionType.Delete
                ? (operation.Context.DeleteKeyMappings.Count > 0 ? operation.Context.DeleteKeyMappings : operation.Context.PrimaryKeyMappings)
                : operation.Context.StagingColumns;
        var rows = new List<string>();
        // RowCount and BatchOffset are both inclusive: RowCount 10 and BatchOffset 12 produce 3
        // rows.
        for (int row = context.RowCount; row <= context.BatchOffset; row++)
        {
            var columns = new List<string>();
            for (var index = 0; index < mappings.Count; index++)
            {
                var mapping = mappings[index];
                // With prefix "p", no suffix and AddRowIndex off, row 11 of a batch starting at 10
                // and column 2 give "@p1_2"; with AddRowIndex on, the absolute row gives "@p11_2".
                var parameterName = "@" + operation.CommandParameterPrefix + (operation.CommandParameterAddRowIndex ? row.ToString() + "_" : (row - context.RowCount).ToString() + "_") + index + operation.CommandParameterSuffix;
                var parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                columns.Add(parameterName + " AS " + mapping.StagingName);

                var column = mapping.DestinationColumn;
                var columnType = (SqlDbType)column.DbType;
                bool isCharacterType = columnType == SqlDbType.Char
                                       || columnType == SqlDbType.VarChar
                                       || columnType == SqlDbType.NChar
                                       || columnType == SqlDbType.NVarChar;
                // Size comes from the column except for character columns when AutoTruncate is
                // off; those get their size per value at bind time.
                if (!(operation.AutoTruncate == false && isCharacterType))
                    parameter.Size = column.Size;

                ProviderParameterBinders.SetSqlDbType(operation, parameter, column.DbType);
                ProviderParameterBinders.SetSqlDecimalParameter(operation, parameter, Convert.ToByte(column.Precision), Convert.ToByte(column.Scale));
                // UDT names are compared in lower case; geometry, geography and hierarchyid map to
                // fixed type names, and any other UDT keeps the column's own name.
                if (columnType == SqlDbType.Udt)
                {
                    var udtTypeName = GarbeNia.Internal.CoreExtensions.ToLower_InvariantCulture_Core(column.UdtTypeName);
                    if (udtTypeName.Contains("sqlgeometry"))
                        ProviderParameterBinders.SetSqlUdtTypeName(operation, parameter, "Geometry");
                    else if (udtTypeName.Contains("sqlgeography"))
                        ProviderParameterBinders.SetSqlUdtTypeName(operation, parameter, "Geography");
                    else if (udtTypeName.Contains("hierarchyid"))
                        ProviderParameterBinders.SetSqlUdtTypeName(operation, parameter, "HierarchyId");
                    else
                        ProviderParameterBinders.SetSqlUdtTypeName(operation, parameter, column.UdtTypeName);
                }

                command.Parameters.Add(parameter);
            }
            rows.Add("SELECT " + string.Join(", ", columns));
        }
        // Two rows become "SELECT @p0_0 AS S1, @p0_1 AS S2" and "UNION ALL SELECT @p1_0 AS S1,
        // @p1_1 AS S2", joined by a line break.
        string stagingTable = string.Join(Environment.NewLine + "UNION ALL ", rows);
        // The row-number wrapper needs at least one primary key to partition by. Without one it is
        // skipped, and any ZZZ_Row_Number condition in the template would refer to a missing
        // column.
        if (operation.AllowDuplicateKeys && operation.Context.PrimaryKeyMappings.Count > 0)
        {
            stagingTable = StagingRowNumberTemplate.Replace("@(Model.StagingTableTemplate)", stagingTable).Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.Context.PrimaryKeyMappings.Select(c => c.StagingName)));
        }

        // When the staging text mentions ZZZ_Index (through the row-number wrapper or a staging
        // column of that name), it is wrapped in an outer SELECT ordered by ZZZ_Index.
        if (stagingTable.Contains("ZZZ_Index"))
            stagingTable = "SELECT TOP 100 PERCENT * FROM (" + stagingTable + ") AS StagingTable ORDER BY ZZZ_Index";
        sql = sql.Replace("@(Model.StagingTable)", stagingTable);
        return sql;
    }

    /// <summary>
    /// Uses the temporary table as the staging source, limited to one ZZZ_Index range per batch;
    /// the two Int32 range parameters are created here without values, and BindIndexRangeParameters
    /// sets them before execution.
    /// </summary>
    public string BuildStagingIndexSource(BulkOperationContext context, System.Data.Common.DbCommand command, string sql)
    {
        var operation = context.BulkOperation;
        // The names must match those computed in BindIndexRangeParameters and
        // BindDefaultIndexParameters; with AddRowIndex on they include the batch's starting row,
        // for example "@p0_IndexStart".
        var indexStartName = "@" + operation.CommandParameterPrefix + (operation.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + "IndexStart" + operation.CommandParameterSuffix;
        var indexEndName = "@" + operation.CommandParameterPrefix + (operation.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + "IndexEnd" + operation.CommandParameterSuffix;
        string stagingTable = SelectTempRangeTemplate;
        if (operation.AllowDuplicateKeys && operation.Context.PrimaryKeyMappings.Count > 0)
        {
            stagingTable = StagingRowNumberTemplate.Replace("@(Model.StagingTableTemplate)", stagingTable).Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.Context.PrimaryKeyMappings.Select(c => c.StagingName)));
        }
        // Replacing @(Model.TemporaryTableName) after the staging insert also fills the name
        // inside SelectTempRangeTemplate.
        sql = sql.Replace("@(Model.StagingTable)", stagingTable).Replace("@(Model.TemporaryTableName)", context.TableName).Replace("@(Model.IndexStart)", indexStartName).Replace("@(Model.IndexEnd)", indexEndName);
        var startParameter = command.CreateParameter();
        startParameter.ParameterName = indexStartName;
        startParameter.DbType = System.Data.DbType.Int32;
        var endParameter = command.CreateParameter();
        endParameter.ParameterName = indexEndName;
        endParameter.DbType = System.Data.DbType.Int32;
        command.Parameters.Add(startParameter);
        command.Parameters.Add(endParameter);
        return sql;
    }

    /// <summary>
    /// Appends a read-only SELECT of destination rows that have no staging match, the rows a
    /// synchronize would delete, filtered by the destination filter formula and, when a subset is
    /// configured, by the subset join.
    /// </summary>
    public void GenerateDeleteFromSourceCommand(BulkOperationContext context, System.Data.Common.DbCommand command) {
        var operation = context.BulkOperation;
        var hasSubset = operation.Context.SynchronizeDeleteKeySubsetMappings.Count > 0 || !string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormula);
        string sql = hasSubset ? SelectDeletedSubsetTemplate : SelectDeletedTemplate;
        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName).Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString()).Replace("@(IsLock)", string.IsNullOrEmpty(operation.TableHintSql) == false ? operation.TableHintSql : operation.UseTableLock ? HoldLockHint : "")

            .Replace("@(Model.DestinationTableFilterFormula)",
                    string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula)
                        ? ""
                        : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )"
                );

        if (hasSubset) {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", BuildSourceFilterCondition(context));
        }

        sql = ApplyStagingSource(context, command, sql);
        // This is a plain SELECT rather than an OUTPUT, so the columns use the DestinationTable
        // prefix instead of DELETED.
        command.CommandText += sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputColumns(context));
    }

    /// <summary>
    /// Appends the synchronize delete step: a soft-delete UPDATE or MERGE when
    /// SynchronizeSoftDeleteFormula is set, otherwise a batched DELETE, each in plain and subset
    /// variants, with or without audit output.
    /// </summary>
    public void GenerateSynchronizeSoftDeleteCommand(BulkOperationContext context, System.Data.Common.DbCommand command) {
        var operation = context.BulkOperation;
        var isSoftDelete = !string.IsNullOrEmpty(operation.SynchronizeSoftDeleteFormula);
        // Audit output is emitted directly only when output keys are not resolved; the
        // temporary-table route is skipped below by passing skipTemporaryTable as true.
        bool hasOutput = operation.UseAudit && !operation.Context.IsOutputKeyResolved;
        bool hasSubset = operation.Context.SynchronizeDeleteKeySubsetMappings.Count > 0 || !string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormula);
        string sql = null;
        if (isSoftDelete) {
            sql = hasSubset
                    ? (hasOutput ? MergeSoftDeleteSubsetTemplate : UpdateNotExistsSubsetTemplate)
                    : (hasOutput ? MergeSoftDeleteTemplate : UpdateNotExistsTemplate);
        }
        else {
            sql = hasSubset
                    ? (hasOutput ? DeleteBatchOutputSubsetTemplate : DeleteBatchSubsetTemplate)
                    : (hasOutput ? DeleteBatchOutputTemplate : DeleteBatchNotExistsTemplate);
        }
        // For Synchronize the delete-specific formula is added to the key join; the MERGE-side
        // formula is added separately in GenerateMergeCommand.
        var primaryKeyJoin = BuildPrimaryKeyJoin(context);
        switch (operation.Action) {
            case BulkOperationActionType.Synchronize:
                if (!string.IsNullOrEmpty(operation.SynchronizePrimaryKeyAndFormulaDelete))
                    primaryKeyJoin += " AND ( " + operation.SynchronizePrimaryKeyAndFormulaDelete + " )";
                break;
        }
        if (isSoftDelete) {
            sql = sql.Replace("@(Model.Formula)", operation.SynchronizeSoftDeleteFormula);
        }
        // BatchSize fills the DELETE TOP limit; the destination filter formula is wrapped as " AND
        // ( ... )" so it chains onto the preceding WHERE or WHEN condition.
        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin).Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString()).Replace("@(IsLock)", string.IsNullOrEmpty(operation.TableHintSql) == false ? operation.TableHintSql : operation.UseTableLock ? HoldLockHint : "")

            .Replace("@(Model.DestinationTableFilterFormula)",
                    string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula)
                        ? ""
                        : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )")

            .Replace("@(Model.QueryHint)", operation.QueryHint ?? "");

        if (hasSubset) {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", BuildSourceFilterCondition(context));
        }
        sql = ApplyStagingSource(context, command, sql);

        if (hasOutput) {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputColumnsOrDefault(context));
            if (isSoftDelete) {
                // Only the soft-delete MERGE has an INSERTED list, since it updates rows instead
                // of removing them.
                sql = sql.Replace("@(Model.OutputInserted)", BuildInsertedOutputColumns(context));
            }
            sql = ResolveOutputTable(context, sql, true, false, true);
        }
        command.CommandText += sql;
    }

    /// <summary>
    /// Appends the statement that creates the batch temporary table; several variants exist because
    /// encryption, Azure, table-variable mode and the isolation level each constrain how the table
    /// may be created.
    /// </summary>
    public void GenerateTempTableCreateCommand(BulkOperationContext context, System.Data.Common.DbCommand command) {
        var operation = context.BulkOperation;
        // With encrypted columns, the table is created by SELECT TOP 0 INTO from destination
        // columns, so its column types come from the destination rather than from the declared
        // client type names.
        if (operation.HasColumnEncrypted) {
            var sql = TempTableSelectTopZeroTemplate.Replace("@(Model.TemporaryTableName)", context.TableName).Replace("@(Model.TemporaryColumnNames)", BuildTempColumnNames(context)).Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName);
            command.CommandText += sql;
        }
        else {
            string sql;
            // Azure gets a clustered primary key on ZZZ_Index inside CREATE TABLE rather than a
            // separate index statement.
            if (operation.Context.Table.IsSqlAzure) {
                sql = CreateTempTableWithPrimaryKeyTemplate;
            }
            else if (operation.TemporaryTableIsMemory) {
                sql = DeclareTempTableTemplate;
            }
            else if (operation.DisableTemporaryTableClusteredIndex == false
                     && (command.Transaction == null || command.Transaction.IsolationLevel != IsolationLevel.Snapshot)
                     && (System.Transactions.Transaction.Current == null || System.Transactions.Transaction.Current.IsolationLevel != System.Transactions.IsolationLevel.Snapshot)
                     && operation.IsDataReaderSource == false) {
                // The separate clustered index is skipped when disabled, under Snapshot isolation
                // in either the command's transaction or the ambient System.Transactions
                // transaction, or when the source is a data reader.
                sql = CreateTempTableClusteredIndexTemplate;
            }
            else {
                sql = CreateTempTableTemplate;
            }

            // Index and key names drop dots and brackets: "[dbo].[T1]" becomes "dboT1".
            string indexName = context.TableName.Replace(".", "").Replace("[", "").Replace("]", "");
            sql = sql.Replace("@(Model.TemporaryTableName)", context.TableName).Replace("@(Model.TemporaryTableNamePK)", indexName).Replace("@(Model.TemporaryTableColumnCreate)", BuildTempColumnNamesForInsert(context)).Replace("@(Model.IndexName)", indexName);
            command.CommandText += sql;
        }
        // Caller-supplied SQL is appended after two line breaks, with the temporary table name
        // substituted.
        if (string.IsNullOrEmpty(operation.TemporaryTableAppendSql) == false) {
            command.CommandText += "\r\n\r\n" + operation.TemporaryTableAppendSql.Replace("@(Model.TemporaryTableName)", context.TableName);
        }
    }

    /// <summary>
    /// A named, persisted temporary table is emptied with DELETE so it survives; any other table is
    /// dropped.
    /// </summary>
    public void GenerateTempTableDropCommand(BulkOperationContext context, System.Data.Common.DbCommand command) {
        var sql = (string.IsNullOrEmpty(context.BulkOperation.TemporaryTableName) == false && context.BulkOperation.TemporaryTablePersist ? DeleteTempTableTemplate : DropTempTableTemplate);
        string commandText = sql.Replace("@(Model.TemporaryTableName)", context.TableName);
        command.CommandText += commandText;
    }

    /// <summary>
    /// Builds the update statement once and caches it, then fills batch-specific parts on each
    /// call, as the delete and insert generators do.
    /// </summary>
    public void GenerateUpdateCommandText(BulkOperationContext context, System.Data.Common.DbCommand command) {
        if (string.IsNullOrEmpty(CachedUpdateSql)) {
            var operation = context.BulkOperation;
            var hasOutput = operation.UseAudit || operation.Context.OutputMappings.Count > 0;
            if (operation.UseSelectOnly)
            {
                CachedUpdateSql = MergeOutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'").Replace("@(Model.Output)", hasOutput ? BuildInsertedOutputColumns(context) : "1").Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                // As with delete, output forces the MERGE form, a memory-optimized table without
                // output gets MERGE, and other tables get the plain UPDATE join.
                string sql = hasOutput
                    ? MergeUpdateOutputTemplate
                    : operation.Context.Table.IsMemoryOptimized ? MergeUpdateMatchedTemplate : UpdateJoinTemplate;
                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("@(Model.ConcurrencyCondition)", BuildOnCondition(context)).Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetNames(context)).Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");
                sql = sql.Replace("@(Model.QueryHint)", operation.QueryHint ?? "");
                if (hasOutput)
                {
                    sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputColumnsOrDefault(context)).Replace("@(Model.OutputInserted)", BuildInsertedOutputColumns(context));
                    sql = ResolveOutputTable(context, sql, true, true, false);
                }
                CachedUpdateSql = sql;
            }
            // The update staging filter keeps its own staging slot, which ApplyStagingSource fills
            // on each call.
            if (string.IsNullOrEmpty(operation.UpdateStagingTableFilterFormula) == false) {
                string filter = StagingFilterSelectTemplate.Replace("@(Model.FormulaWhereFilter)", operation.UpdateStagingTableFilterFormula);
                CachedUpdateSql = CachedUpdateSql.Replace("@(Model.StagingTable)", filter);
            }
        }
        command.CommandText = ApplyStagingSource(context, command, CachedUpdateSql).Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName).Replace("@(Model.OutputTableName)", context.TableName + "z").Replace("@(Model.OutputTableNamePK)", context.TableName.Replace(".", "") + "z").Replace("@(IsLock)", string.IsNullOrEmpty(context.BulkOperation.TableHintSql) == false ? context.BulkOperation.TableHintSql : context.BulkOperation.UseTableLock ? HoldLockHint : "").Replace("@(IsTablock)", string.IsNullOrEmpty(context.BulkOperation.TableHintSql) == false ? context.BulkOperation.TableHintSql : context.BulkOperation.UseTableLock ? TableLockHint : "");
    }

    /// <summary>
    /// Builds a LINQ to SQL XML mapping for the element type: the table is the destination, and
    /// each staging column maps its destination name to the string form of its accessor.
    /// </summary>
    public ExecutionResult CreateXmlMappingSource(BulkOperationContext context) {
        GarbeNia.BulkOperation operation = context.BulkOperation;
        string xml = XmlMappingTemplate.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName).Replace("@(Model.EntityType)", operation.ElementType.FullName);
        List<ColumnMapping2> mappings = operation.Context.StagingColumns;
        xml = xml.Replace("@(Model.ColumnMappings)", string.Join(Environment.NewLine, mappings.Select(c => "<Column Name=\"" + c.DestinationName + "\" Member=\"" + c.Accessor.ToString() + "\" />")));
        return new ExecutionResult(operation.Connection2, System.Data.Linq.Mapping.XmlMappingSource.FromXml(xml));
    }

    /// <summary>
    /// Insert, update, merge and synchronize all bind the same way, so each of these entry points
    /// forwards to ExecuteBulkOperation.
    /// </summary>
    public void ExecuteInsertOperation(BulkOperationContext context, System.Data.Common.DbCommand command) {
        ExecuteBulkOperation(context, command);
    }

    public void ExecuteUpdateOperation(BulkOperationContext context, System.Data.Common.DbCommand command) {
        ExecuteBulkOperation(context, command);
    }

    public void ExecuteMergeOperation(BulkOperationContext context, System.Data.Common.DbCommand command) {
        ExecuteBulkOperation(context, command);
    }

    /// <summary>
    /// The branch must match the one ApplyStagingSource took when the command was generated, or the
    /// parameters being set will not exist.
    /// </summary>
    public void ExecuteBulkOperation(BulkOperationContext context, System.Data.Common.DbCommand command) {
        if (context.Kind == BatchKind.DirectStatement) {
            BindStagingParameters(context, command);
        }
        else {
            BindIndexRangeParameters(context, command);
        }
    }

    /// <summary>
    /// Fills values for parameters created by BuildStagingUnionSource; it advances BatchIterator
    /// once per row, so the iterator must be positioned just before the batch's first row.
    /// </summary>
    public void BindStagingParameters(BulkOperationContext context, System.Data.Common.DbCommand command) {
        GarbeNia.BulkOperation operation = context.BulkOperation;
        List<ColumnMapping2> mappings = operation.Action == BulkOperationActionType.Delete
                ? (operation.Context.DeleteKeyMappings.Count > 0 ? operation.Context.DeleteKeyMappings : operation.Context.PrimaryKeyMappings)
                : operation.Context.StagingColumns;
        // Geography columns are marked before the loop so the geometry conversion below can read
        // IsGeography from each accessor.
        SqlServerMetadataProvider.TryMarkGeographyColumns(operation, mappings);

        for (int row = context.RowCount; row <= context.BatchOffset; row++) {
            context.BatchIterator.MoveNext();
            for (int index = 0; index < mappings.Count; index++) {
                var mapping = mappings[index];
                // Same name formula as BuildStagingUnionSource; any difference would make the
                // parameter lookups below fail.
                var parameterName = "@" + operation.CommandParameterPrefix + (operation.CommandParameterAddRowIndex ? row.ToString() + "_" : (row - context.RowCount).ToString() + "_") + index + operation.CommandParameterSuffix;
                object value = context.BatchIterator.GetValue(mapping.Accessor);
                if (value != null)
                {
                    // NetTopologySuite geometries are sent as serialized bytes: the parameter is
                    // switched to VarBinary and its UDT name cleared before the value is
                    // converted.
                    if (value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
                    {
                        var parameter = command.Parameters[parameterName];
                        ProviderParameterBinders.SetSqlDbType(operation, parameter, (int)SqlDbType.VarBinary);
                        ProviderParameterBinders.SetSqlUdtTypeName(operation, parameter, null);
                        value = SqlServerBytesConverter.SerializeGeometry(value, mapping.Accessor.IsGeography);
                    }
                }
                // With AutoTruncate off, character parameters are sized so they never fall below
                // the value's length, leaving the full value to be sent.
                if (operation.AutoTruncate == false) {
                    var dbType = (SqlDbType)mapping.DestinationColumn.DbType;
                    if (dbType == SqlDbType.Char || dbType == SqlDbType.VarChar || dbType == SqlDbType.NChar || dbType == SqlDbType.NVarChar) {
                        int size = mapping.DestinationColumn.Size;
                        // Size -1 marks a max-length column and is passed through unchanged.
                        if (size == -1) {
                            command.Parameters[parameterName].Size = size;
                        }
                        else {
                            if (value == null || (value == DBNull.Value)) {
                                command.Parameters[parameterName].Size = size;
                            }
                            else {
                                // Arrays use their element count and other values their string
                                // length; a column of size 10 with a 12-character value gets size
                                // 12, while an 8-character value keeps size 10.
                                var arrayValue = (value as System.Array);
                                if (arrayValue != null) {
                                    size = Math.Max(arrayValue.Length, size);
                                }
                                else {
                                    size = Math.Max(value.ToString().Length, size);
                                }
                                command.Parameters[parameterName].Size = size;
                            }
                        }
                    }
                }
                // Null values are sent as DBNull.Value, since a null parameter value is not sent
                // as SQL NULL.
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// Sets the inclusive ZZZ_Index range of the current batch: RowCount 0 and BatchOffset 999
    /// select rows 0 to 999 of the temporary table.
    /// </summary>
    public void BindIndexRangeParameters(BulkOperationContext context, System.Data.Common.DbCommand command) {
        var indexStartName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        var indexEndName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;
        command.Parameters[indexStartName].Value = context.RowCount;
        command.Parameters[indexEndName].Value = context.BatchOffset;
    }

    /// <summary>
    /// Sets the range from 0 to Int32.MaxValue so every row of the temporary table is selected.
    /// </summary>
    public void BindDefaultIndexParameters(BulkOperationContext context, System.Data.Common.DbCommand command) {
        var indexStartName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        var indexEndName = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;

        command.Parameters[indexStartName].Value = 0;
        command.Parameters[indexEndName].Value = Int32.MaxValue;
    }

    public void ExecuteSynchronizeOperation(BulkOperationContext context, System.Data.Common.DbCommand command) {
        ExecuteBulkOperation(context, command);
    }

    /// <summary>
    /// Builds the extra matched-row condition once and caches it: null-aware equality on each
    /// concurrency column, then per-action conditions and formula. Every part starts with AND, so
    /// the result can follow an ON clause or WHEN MATCHED directly, and an empty result adds
    /// nothing.
    /// </summary>
    public string BuildOnCondition(BulkOperationContext context) {
        if (string.IsNullOrEmpty(CachedOnCondition)) {
            var operation = context.BulkOperation;
            // For a column Version each term reads "(DestinationTable.Version =
            // StagingTable.Version OR (DestinationTable.Version IS NULL AND StagingTable.Version
            // IS NULL))", so two NULLs count as equal.
            CachedOnCondition = String.Join(" AND ", operation.Context.ConcurrencyMappings.Select(j => "(DestinationTable." + j.DestinationName + " = StagingTable." + j.StagingName + " OR (DestinationTable." + j.DestinationName + " IS NULL AND StagingTable." + j.StagingName + " IS NULL))"));
            if (string.IsNullOrEmpty(CachedOnCondition) == false)
                CachedOnCondition = " AND ( " + CachedOnCondition + " ) ";
            // Only Update, Merge, Synchronize and Delete add extra parts; an insert gets the
            // concurrency part alone.
            if (operation.Action == BulkOperationActionType.Update) {
                // "Matched and" mappings require all listed columns to be equal, with NULL equal
                // to NULL.
                if (operation.Context.UpdateMatchedAndConditionMappings.Count > 0)
                    CachedOnCondition += " AND (" + String.Join(" AND ", operation.Context.UpdateMatchedAndConditionMappings.Select(c => String.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.DestinationName, c.StagingName))) + ")";
                // "One not" mappings are joined with OR, so the row qualifies when at least one
                // listed column differs, counting NULL against a value as a difference.
                if (operation.Context.UpdateMatchedAndOneNotConditionMappings.Count > 0)
                    CachedOnCondition += " AND (" + String.Join(" OR ", operation.Context.UpdateMatchedAndOneNotConditionMappings.Select(c => String.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.DestinationName, c.StagingName))) + ")";

                if (string.IsNullOrEmpty(operation.UpdateMatchedAndFormula) == false)
                    CachedOnCondition += " AND ( " + operation.UpdateMatchedAndFormula + " ) ";
            }
            else if (operation.Action == BulkOperationActionType.Merge) {
                if (operation.Context.MergeMatchedAndConditionMappings.Count > 0)
                    CachedOnCondition += " AND (" + String.Join(" AND ", operation.Context.MergeMatchedAndConditionMappings.Select(c => String.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.DestinationName, c.StagingName))) + ")";
                if (operation.Context.MergeMatchedAndOneNotConditionMappings.Count > 0)
                    CachedOnCondition += " AND (" + String.Join(" OR ", operation.Context.MergeMatchedAndOneNotConditionMappings.Select(c => String.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.DestinationName, c.StagingName))) + ")";

                if (string.IsNullOrEmpty(operation.MergeMatchedAndFormula) == false)
                    CachedOnCondition += " AND ( " + operation.MergeMatchedAndFormula + " ) ";
            }
            else if (operation.Action == BulkOperationActionType.Synchronize) {
                if (operation.Context.SynchronizeMatchedAndConditionMappings.Count > 0)
                    CachedOnCondition += " AND (" + String.Join(" AND ", operation.Context.SynchronizeMatchedAndConditionMappings.Select(c => String.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.DestinationName, c.StagingName))) + ")";
                if (operation.Context.SynchronizeMatchedAndOneNotConditionMappings.Count > 0)
                    CachedOnCondition += " AND (" + String.Join(" OR ", operation.Context.SynchronizeMatchedAndOneNotConditionMappings.Select(c => String.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.DestinationName, c.StagingName))) + ")";

                if (string.IsNullOrEmpty(operation.SynchronizeMatchedAndFormula) == false)
                    CachedOnCondition += " AND ( " + operation.SynchronizeMatchedAndFormula + " ) ";
            }
            else if (operation.Action == BulkOperationActionType.Delete) {
                if (operation.Context.DeleteMatchedAndConditionMappings.Count > 0)
                    CachedOnCondition += " AND (" + String.Join(" AND ", operation.Context.DeleteMatchedAndConditionMappings.Select(c => String.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.DestinationName, c.StagingName))) + ")";
                if (operation.Context.DeleteMatchedAndOneNotConditionMappings.Count > 0)
                    CachedOnCondition += " AND (" + String.Join(" OR ", operation.Context.DeleteMatchedAndOneNotConditionMappings.Select(c => String.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.DestinationName, c.StagingName))) + ")";

                if (string.IsNullOrEmpty(operation.DeleteMatchedAndFormula) == false)
                    CachedOnCondition += " AND ( " + operation.DeleteMatchedAndFormula + " ) ";
            }
        }
        return CachedOnCondition;
    }

    /// <summary>
    /// Builds the comma-separated destination column list for INSERT once and caches it; the
    /// keep-identity flag for the current action decides whether the identity column is included.
    /// </summary>
    public string BuildInsertColumnNames(BulkOperationContext context) {
        if (string.IsNullOrEmpty(CachedInsertColumnNames)) {
            var operation = context.BulkOperation;
            bool keepIdentity = operation.Action == BulkOperationActionType.Merge && operation.MergeKeepIdentity
                                || operation.Action == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentity
                                || operation.Action == default(BulkOperationActionType) && operation.InsertKeepIdentity;
            List<ColumnMapping2> mappings = keepIdentity ? operation.Context.InsertColumnsWithIdentity : operation.Context.InsertColumns;
            // Columns are dropped when flagged to be ignored for the current action, either on the
            // column itself or on its user mapping; each condition is vacuous for the other
            // actions, so only the flag of the current action applies.
            CachedInsertColumnNames = String.Join(", ", mappings.Where(c => (operation.Action != default(BulkOperationActionType) || !c.IgnoreOnInsert && (c.Mapping == null || !c.Mapping.IgnoreOnInsert))
                && (operation.Action != BulkOperationActionType.Merge || !c.IgnoreOnMergeInsert && (c.Mapping == null || !c.Mapping.IgnoreOnMergeInsert))
                && (operation.Action != BulkOperationActionType.Synchronize || !c.IgnoreOnSynchronizeInsert && (c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeInsert))).Select(c => c.DestinationName));
        }
        return CachedInsertColumnNames;
    }

    /// <summary>
    /// Produces the value list that lines up with BuildInsertColumnNames, applying the same mapping
    /// list and filters so positions correspond.
    /// </summary>
    public string BuildInsertStagingNames(BulkOperationContext context) {
        if (string.IsNullOrEmpty(CachedInsertStagingNames)) {
            var operation = context.BulkOperation;
            List<ColumnMapping2> mappings;
            if (operation.Action == BulkOperationActionType.Merge && operation.MergeKeepIdentity || operation.Action == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentity || operation.Action == default(BulkOperationActionType) && operation.InsertKeepIdentity) {
                mappings = operation.Context.InsertColumnsWithIdentity;
            }
            else {
                mappings = operation.Context.InsertColumns;
            }

            CachedInsertStagingNames = String.Join(", ", mappings.Where(c => (operation.Action != default(BulkOperationActionType) || !c.IgnoreOnInsert && (c.Mapping == null || !c.Mapping.IgnoreOnInsert))
                && (operation.Action != BulkOperationActionType.Merge || !c.IgnoreOnMergeInsert && (c.Mapping == null || !c.Mapping.IgnoreOnMergeInsert))
                && (operation.Action != BulkOperationActionType.Synchronize || !c.IgnoreOnSynchronizeInsert && (c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeInsert))).Select(c =>
            {
                // An insert formula on the mapping takes precedence over both the staging value
                // and default handling.
                if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaInsert))
                    return c.Mapping.FormulaInsert;

                bool useNullResolution;
                // Null resolution applies when the operation asks for it and the mapping leaves
                // the choice unset, or when the mapping asks for it itself.
                if (operation.DefaultValueResolution == GarbeNia.DefaultValueResolutionType.Null
                    && (c.Mapping == null || c.Mapping.DefaultValueResolution == default(GarbeNia.DefaultValueResolutionType)))
                    useNullResolution = true;
                else
                    useNullResolution = c.Mapping != null && c.Mapping.DefaultValueResolution == GarbeNia.DefaultValueResolutionType.Null;
                if (!useNullResolution)
                    return c.StagingName;

                // A default defined on the mapping takes precedence over the destination column's.
                bool hasMappingDefault = c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.DefaultValueSql);
                // A column whose default is the marker ZZZ_NO_DEFAULT has no SQL default to
                // fall back on, so the staging value is used directly.
                if (!hasMappingDefault && c.DestinationColumn.DefaultValueSql == "ZZZ_NO_DEFAULT")
                    return c.StagingName;

                // The mapping's own resolution overrides the operation's unless the mapping leaves
                // it unset.
                var resolution = c.Mapping == null || c.Mapping.DefaultValueResolution == default(GarbeNia.DefaultValueResolutionType)
                    ? operation.DefaultValueResolution
                    : c.Mapping.DefaultValueResolution;
                if (resolution == GarbeNia.DefaultValueResolutionType.Null) {
                    string defaultValueSql = hasMappingDefault ? c.Mapping.DefaultValueSql : c.DestinationColumn.DefaultValueSql;
                    // A staging name S1 with default getdate() gives "CASE WHEN S1 IS NULL THEN
                    // getdate() ELSE S1 END", so a NULL staging value is replaced by the default.
                    return string.Format("CASE WHEN {0} IS NULL THEN {1} ELSE {0} END", c.StagingName, defaultValueSql);
                }
                throw new Exception("Oops! There is a logic error in the default value resolution: " + resolution.ToString());
            }));
        }
        return CachedInsertStagingNames;
    }

    /// <summary>
    /// Used by plain SELECT statements, so columns come from DestinationTable; it rebuilds on every
    /// call and falls back to "1" to keep the select list valid when no deleted-output mappings
    /// exist.
    /// </summary>
    public string BuildDeletedOutputColumns(BulkOperationContext context) {
        CachedOutputInsertedNames = String.Join(", ", context.BulkOperation.Context.OutputDeletedMappings.Select(c => "DestinationTable." + c.DestinationName + " AS " + c.StagingName));
        if (string.IsNullOrEmpty(CachedOutputInsertedNames))
            CachedOutputInsertedNames = "1";
        return CachedOutputInsertedNames;
    }

    /// <summary>
    /// Used inside OUTPUT clauses. With resolved output keys it emits "1", matching the single
    /// placeholder column of the output table, because deleted values then come from the pre-change
    /// SELECT built in BuildDeleteMatchedSql.
    /// </summary>
    public string BuildDeletedOutputColumnsOrDefault(BulkOperationContext context) {
        if (context.BulkOperation.Context.IsOutputKeyResolved)
            CachedOutputInsertedNames = "1";
        else
            CachedOutputInsertedNames = String.Join(", ", context.BulkOperation.Context.OutputDeletedMappings.Select(c => "DELETED." + c.DestinationName + " AS " + c.StagingName));
        if (string.IsNullOrEmpty(CachedOutputInsertedNames))
            CachedOutputInsertedNames = "1";
        return CachedOutputInsertedNames;
    }

    /// <summary>
    /// Builds the pre-change SELECT that ResolveOutputTable places before the statement: staging
    /// rows (A) joined to the destination (B), returning B's output columns under their staging
    /// names, labelled 'DELETE'.
    /// </summary>
    public string BuildDeleteMatchedSql(BulkOperationContext context) {
        if (string.IsNullOrEmpty(CachedDeleteMatchedSql)) {
            var operation = context.BulkOperation;
            string outputColumns = String.Join(", ", operation.Context.OutputDeletedMappings.Select(c => "B." + c.DestinationName + " AS " + c.StagingName));
            string primaryKeyJoin = "";
            // With several key columns each equality also accepts two NULLs; a single key uses
            // plain equality. Either way, a mapping's FormulaPrimaryKeyMerge replaces its staging
            // side.
            if (operation.Context.PrimaryKeyMappings.Count > 1)
                primaryKeyJoin = String.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyMerge)
                    ? "B." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyMerge
                    : "(B." + c.DestinationName + " = A." + c.StagingName + " OR (B." + c.DestinationName + " IS NULL AND A." + c.StagingName + " IS NULL))"));
            else
                primaryKeyJoin = String.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyMerge)
                    ? "B." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyMerge
                    : "B." + c.DestinationName + " = A." + c.StagingName));

            if (string.IsNullOrEmpty(outputColumns))
                outputColumns = "1";

            // The concurrency condition is converted from the DestinationTable and StagingTable
            // aliases to B and A by plain text replacement, so every occurrence of those words,
            // including inside user formulas, is rewritten.
            CachedDeleteMatchedSql = DeletedOutputJoinTemplate.Replace("@(Model.OutputDeleted)", outputColumns).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin).Replace("@(IsLock)", string.IsNullOrEmpty(operation.TableHintSql) == false ? operation.TableHintSql : operation.UseTableLock ? HoldLockHint : "").Replace("@(Model.ConcurrencyCondition)", BuildOnCondition(context).Replace("DestinationTable", "B").Replace("StagingTable", "A"));
        }
        return CachedDeleteMatchedSql;
    }

    /// <summary>
    /// Builds the post-statement SELECT that joins the output table (A) to the destination (B) on
    /// the primary key columns and returns B's inserted-output columns, cached once.
    /// </summary>
    public string BuildInsertOutputSelect(BulkOperationContext context) {
        if (string.IsNullOrEmpty(CachedOutputInsertedSelect)) {
            var operation = context.BulkOperation;
            string outputColumns = String.Join(", ", operation.Context.OutputInsertedMappings.Select(c => "B." + c.DestinationName + " AS " + c.StagingName));
            string join;

            // The join uses the escaped destination key names because that is how
            // BuildTempTableDefinition names the key columns when output keys are resolved.
            if (operation.Context.PrimaryKeyMappings.Count == 1)
                join = String.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(c => "A." + c.DestinationEscapedName + " = " + "B." + c.DestinationEscapedName));
            else
                join = String.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(c => "(A." + c.DestinationEscapedName + " = " + "B." + c.DestinationEscapedName + " OR (A." + c.DestinationEscapedName + " IS NULL AND B." + c.DestinationEscapedName + " IS NULL))"));

            if (string.IsNullOrEmpty(outputColumns))
                outputColumns = "1";
            String template;
            // The table-variable form adds the @ that names the variable declared by
            // DeclareTempTableVariableTemplate.
            if (operation.TemporaryTableIsMemory)
                template = OutputJoinVariableTemplate;
            else
                template = OutputJoinTemplate;
            CachedOutputInsertedSelect = template.Replace("@(Model.OutputInserted)", outputColumns).Replace("@(Model.PrimaryKeyStagingJoin)", join).Replace("@(IsLock)", string.IsNullOrEmpty(operation.TableHintSql) == false ? operation.TableHintSql : operation.UseTableLock ? HoldLockHint : "");
        }
        return CachedOutputInsertedSelect;
    }

    /// <summary>
    /// Builds the INSERTED column list for OUTPUT clauses, cached once: with resolved output keys
    /// only the primary key columns are captured, otherwise each inserted-output column aliased to
    /// its staging name, and "1" when there are none.
    /// </summary>
    public string BuildInsertedOutputColumns(BulkOperationContext context) {
        if (string.IsNullOrEmpty(CachedOutputDeletedNames)) {
            if (context.BulkOperation.Context.IsOutputKeyResolved)
                CachedOutputDeletedNames = String.Join(", ", context.BulkOperation.Context.PrimaryKeyMappings.Select(c => "INSERTED." + c.DestinationEscapedName));
            else
                CachedOutputDeletedNames = String.Join(", ", context.BulkOperation.Context.OutputInsertedMappings.Select(c => "INSERTED." + c.DestinationName + " AS " + c.StagingName));
            if (string.IsNullOrEmpty(CachedOutputDeletedNames))
                CachedOutputDeletedNames = "1";
        }
        return CachedOutputDeletedNames;
    }

    /// <summary>
    /// Builds the output table definition: [$action] and ZZZ_Index, then deleted columns, then
    /// inserted columns, in the same order the OUTPUT clauses emit them. It is cached on the first
    /// call, so the flags passed then fix the column set for this instance.
    /// </summary>
    public string BuildTempTableDefinition(BulkOperationContext context, bool includeDeleted, bool includeInserted) {
        if (string.IsNullOrEmpty(CachedTempTableDefinition)) {
            var operation = context.BulkOperation;
            string sql;
            if (operation.Context.Table.IsSqlAzure)
                sql = CreateTempTableWithPrimaryKeyTemplate;
            else if (operation.TemporaryTableIsMemory)
                sql = DeclareTempTableVariableTemplate;
            else
                sql = CreateTempTableTemplate;

            var columns = new List<string>();
            columns.Add("[$action] VARCHAR(100) NULL");
            columns.Add("ZZZ_Index INT NULL");
            if (includeDeleted) {
                if (operation.Context.OutputDeletedMappings != null) {
                    // With resolved output keys, or with no deleted mappings, a single INT
                    // placeholder column receives the "1" emitted by
                    // BuildDeletedOutputColumnsOrDefault.
                    if (operation.Context.IsOutputKeyResolved)
                        columns.Add("DRALAVEL_Deleted INT NULL");
                    else if (operation.Context.OutputDeletedMappings.Count > 0)
                        columns.AddRange(from c in operation.Context.OutputDeletedMappings select c.StagingName + " " + c.DestinationColumn.ClientName);
                    else
                        columns.Add("DRALAVEL_Deleted INT NULL");
                }
            }
            if (includeInserted) {
                if (operation.Context.OutputInsertedMappings != null) {
                    // With resolved output keys only the primary key columns are kept, under
                    // escaped destination names, so BuildInsertOutputSelect can join on them;
                    // otherwise each inserted-output column is typed from its destination client
                    // name.
                    if (operation.Context.IsOutputKeyResolved)
                        columns.AddRange(from c in operation.Context.PrimaryKeyMappings select c.DestinationEscapedName + " " + c.DestinationColumn.ClientName);
                    else if (operation.Context.OutputInsertedMappings.Count > 0)
                        columns.AddRange(from c in operation.Context.OutputInsertedMappings select c.StagingName + " " + c.DestinationColumn.ClientName);
                    else
                        columns.Add("DRALAVEL_Inserted INT NULL");
                }
            }

            CachedTempTableDefinition = sql.Replace("@(Model.TemporaryTableColumnCreate)", String.Join(", ", columns));
        }
        return CachedTempTableDefinition;
    }

    /// <summary>
    /// A table variable cannot be dropped, so it is emptied with DELETE; a temporary table is
    /// dropped.
    /// </summary>
    public string BuildTempTableCleanupSql(BulkOperationContext context) {
        if (string.IsNullOrEmpty(CachedTempTableCleanup)) {
            CachedTempTableCleanup = (context.BulkOperation.TemporaryTableIsMemory ? DeleteTempTableVariableTemplate : DropTempTableTemplate);
        }
        return CachedTempTableCleanup;
    }

    /// <summary>
    /// Builds the key condition between DestinationTable and StagingTable, cached separately per
    /// action, and appends that action's extra key formula where one exists.
    /// </summary>
    public string BuildPrimaryKeyJoin(BulkOperationContext context) {
        var operation = context.BulkOperation;
        var primaryKeys = operation.Context.PrimaryKeyMappings;
        // NULL-aware matching is only considered for composite keys, and
        // DisablePrimaryKeyNullCheck turns it off.
        bool useNullCheck = !operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1;

        // The default action value is treated as insert: its non-null-check join ignores
        // per-column key formulas and adds InsertPrimaryKeyAndFormula.
        if (operation.Action == default(BulkOperationActionType)) {
            if (string.IsNullOrEmpty(CachedPrimaryKeyJoin)) {
                // For keys Id and Code with the null check on and searchable columns, this
                // produces two parenthesized "equal or both NULL" terms joined by AND.
                if (useNullCheck)
                    CachedPrimaryKeyJoin = String.Join(" AND ", primaryKeys.Select(c => BuildColumnJoinCondition(context, c)));
                else
                    CachedPrimaryKeyJoin = String.Join(" AND ", primaryKeys.Select(c => "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
                if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
                    CachedPrimaryKeyJoin += " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
            }
            return CachedPrimaryKeyJoin;
        }
        if (operation.Action == BulkOperationActionType.Update) {
            if (string.IsNullOrEmpty(CachedUpdatePrimaryKeyJoin)) {
                if (useNullCheck)
                    CachedUpdatePrimaryKeyJoin = String.Join(" AND ", primaryKeys.Select(c => BuildColumnJoinCondition(context, c)));
                else
                    CachedUpdatePrimaryKeyJoin = String.Join(" AND ", primaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyUpdate)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyUpdate
                        : "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
                if (!string.IsNullOrEmpty(operation.UpdatePrimaryKeyAndFormula))
                    CachedUpdatePrimaryKeyJoin += " AND ( " + operation.UpdatePrimaryKeyAndFormula + " )";
            }
            return CachedUpdatePrimaryKeyJoin;
        }
        if (operation.Action == BulkOperationActionType.Delete) {
            if (string.IsNullOrEmpty(CachedDeletePrimaryKeyJoin)) {
                if (useNullCheck)
                    CachedDeletePrimaryKeyJoin = String.Join(" AND ", primaryKeys.Select(c => BuildColumnJoinCondition(context, c)));
                else
                    CachedDeletePrimaryKeyJoin = String.Join(" AND ", primaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyDelete)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyDelete
                        : "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
                if (!string.IsNullOrEmpty(operation.DeletePrimaryKeyAndFormula))
                    CachedDeletePrimaryKeyJoin += " AND ( " + operation.DeletePrimaryKeyAndFormula + " )";
            }
            return CachedDeletePrimaryKeyJoin;
        }
        if (operation.Action == BulkOperationActionType.Merge) {
            if (string.IsNullOrEmpty(CachedMergePrimaryKeyJoin)) {
                if (useNullCheck)
                    CachedMergePrimaryKeyJoin = String.Join(" AND ", primaryKeys.Select(c => BuildColumnJoinCondition(context, c)));
                else
                    CachedMergePrimaryKeyJoin = String.Join(" AND ", primaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyMerge)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyMerge
                        : "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
                if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
                    CachedMergePrimaryKeyJoin += " AND ( " + operation.MergePrimaryKeyAndFormula + " )";
            }
            return CachedMergePrimaryKeyJoin;
        }
        // Synchronize adds no extra formula here; GenerateMergeCommand and
        // GenerateSynchronizeSoftDeleteCommand append their own.
        if (operation.Action == BulkOperationActionType.Synchronize) {
            if (string.IsNullOrEmpty(CachedSynchronizePrimaryKeyJoin)) {
                if (useNullCheck)
                    CachedSynchronizePrimaryKeyJoin = String.Join(" AND ", primaryKeys.Select(c => BuildColumnJoinCondition(context, c)));
                else
                    CachedSynchronizePrimaryKeyJoin = String.Join(" AND ", primaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeySynchronize)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeySynchronize
                        : "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
            }
            return CachedSynchronizePrimaryKeyJoin;
        }
        // Any action outside insert, update, delete, merge and synchronize has no join rule.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds one key-column condition: the action's key formula replaces the staging side when
    /// present; otherwise searchable columns get "equal or both NULL" and other columns plain
    /// equality.
    /// </summary>
    public string BuildColumnJoinCondition(BulkOperationContext context, ColumnMapping2 mapping) {
        string formula = "";
        if (mapping.Mapping != null) {
            // Actions without a case here, such as insert, keep an empty formula and fall through
            // to the staging comparison.
            switch (context.BulkOperation.Action) {
                case BulkOperationActionType.Delete:
                    formula = mapping.Mapping.FormulaPrimaryKeyDelete;
                    break;
                case BulkOperationActionType.Merge:
                    formula = mapping.Mapping.FormulaPrimaryKeyMerge;
                    break;
                case BulkOperationActionType.Update:
                    formula = mapping.Mapping.FormulaPrimaryKeyUpdate;
                    break;
                case BulkOperationActionType.Synchronize:
                    formula = mapping.Mapping.FormulaPrimaryKeySynchronize;
                    break;
            }
        }

        string condition;
        if (string.IsNullOrEmpty(formula)) {
            if (mapping.DestinationColumn != null && mapping.DestinationColumn.IsSearchable)
                condition = "(DestinationTable." + mapping.DestinationName + " = StagingTable." + mapping.StagingName + " OR (DestinationTable." + mapping.DestinationName + " IS NULL AND StagingTable." + mapping.StagingName + " IS NULL))";
            else
                condition = "DestinationTable." + mapping.DestinationName + " = StagingTable." + mapping.StagingName;
        }
        else
            condition = "DestinationTable." + mapping.DestinationName + " = " + formula;

        return condition;
    }

    /// <summary>
    /// Builds the subset join used by the synchronize delete templates, restricted to Synchronize
    /// and cached once.
    /// </summary>
    public string BuildSourceFilterCondition(BulkOperationContext context) {
        var operation = context.BulkOperation;
        if (operation.Action != BulkOperationActionType.Synchronize)
            throw new Exception("Unsupported Action!!!");
        if (string.IsNullOrEmpty(CachedSourceFilter)) {
            // A column subset formula wins; several subset mappings go through
            // BuildColumnJoinCondition, and a single one uses plain equality or its synchronize
            // key formula.
            if (!string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormula))
                CachedSourceFilter = operation.ColumnSynchronizeDeleteKeySubsetFormula;
            else if (operation.Context.SynchronizeDeleteKeySubsetMappings.Count > 1)
                CachedSourceFilter = String.Join(" AND ", operation.Context.SynchronizeDeleteKeySubsetMappings.Select(c => BuildColumnJoinCondition(context, c)));
            else
                CachedSourceFilter = String.Join(" AND ", operation.Context.SynchronizeDeleteKeySubsetMappings.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeySynchronize)
                    ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeySynchronize
                    : "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
        }
        return CachedSourceFilter;
    }

    /// <summary>
    /// Builds the select list for SELECT TOP 0 INTO. Technical identities become literal constants
    /// and identity columns are wrapped in CONVERT, so the new table gets plain value columns
    /// rather than copying the identity property; other columns are read as destination columns
    /// under their staging names.
    /// </summary>
    public string BuildTempColumnNames(BulkOperationContext context) {
        var operation = context.BulkOperation;
        if (operation.Action == BulkOperationActionType.Delete) {
            if (string.IsNullOrEmpty(CachedDeleteOutputNames)) {
                // Delete uses only the key mappings, choosing DeleteKeyMappings when present,
                // otherwise the primary key mappings.
                CachedDeleteOutputNames = String.Join(", ", (operation.Context.DeleteKeyMappings.Count > 0 ? operation.Context.DeleteKeyMappings : operation.Context.PrimaryKeyMappings).Select(c =>
                    c.IsTechnicalIdentity ? "0 AS " + c.StagingName
                    : c.DestinationColumn != null && c.DestinationColumn.IsIdentity ? "CONVERT(INT, 1) AS " + c.StagingName
                    : c.DestinationName + " AS " + c.StagingName));
            }
            return CachedDeleteOutputNames;
        }
        if (string.IsNullOrEmpty(CachedOutputNames)) {
            CachedOutputNames = String.Join(", ", operation.Context.StagingColumns.Select(c =>
                c.IsTechnicalIdentity ? "1 AS " + c.StagingName
                : c.DestinationColumn != null && c.DestinationColumn.IsIdentity ? "CONVERT(INT, 1) AS " + c.StagingName
                : c.DestinationName + " AS " + c.StagingName));
        }
        return CachedOutputNames;
    }

    /// <summary>
    /// Builds "staging name + client type" column definitions for CREATE TABLE and DECLARE TABLE,
    /// using key mappings for Delete and all staging columns otherwise; each list is cached once.
    /// </summary>
    public string BuildTempColumnNamesForInsert(BulkOperationContext context) {
        var operation = context.BulkOperation;
        if (operation.Action == BulkOperationActionType.Delete) {
            if (string.IsNullOrEmpty(CachedDeleteOutputNames)) {
                CachedDeleteOutputNames = String.Join(", ", (operation.Context.DeleteKeyMappings.Count > 0 ? operation.Context.DeleteKeyMappings : operation.Context.PrimaryKeyMappings).Select(c => c.StagingName + " " + c.DestinationColumn.ClientName));
            }
            return CachedDeleteOutputNames;
        }
        if (string.IsNullOrEmpty(CachedOutputNames)) {
            CachedOutputNames = String.Join(", ", operation.Context.StagingColumns.Select(c => c.StagingName + " " + c.DestinationColumn.ClientName));
        }
        return CachedOutputNames;
    }

    /// <summary>
    /// Builds the extra not-matched condition per action: a duplicate-key guard plus the action's
    /// not-matched formula. It caches with null as the not-built marker, because an empty string is
    /// a valid result.
    /// </summary>
    public String BuildNotMatchedAndClause(BulkOperationContext context) {
        var operation = context.BulkOperation;
        if (operation.Action == default(BulkOperationActionType)) {
            if (CachedUpdateNotMatchedAnd == null) {
                // The duplicate guard applies only with AllowDuplicateKeys and at least one
                // primary key, and only when every key column is among the insert columns for the
                // current keep-identity choice.
                if (operation.AllowDuplicateKeys && operation.Context.PrimaryKeyMappings.Count > 0) {
                    List<ColumnMapping2> insertMappings = operation.InsertKeepIdentity ? operation.Context.InsertColumnsWithIdentity : operation.Context.InsertColumns;

                    if (operation.Context.PrimaryKeyMappings.All(c => insertMappings.Exists(x => ReferenceEquals(c.DestinationColumn, x.DestinationColumn)))) {
                        StringBuilder builder = new StringBuilder();
                        // The guard reads " AND (ZZZ_Row_Number = 1 OR (StagingTable.K1 IS NULL
                        // AND StagingTable.K2 IS NULL))", so only the last staging row of each key
                        // is inserted, while rows whose keys are all NULL are each inserted.
                        builder.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        builder.AppendLine(String.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(c => "StagingTable." + c.StagingName + " IS NULL")));
                        builder.AppendLine("))");

                        CachedUpdateNotMatchedAnd = builder.ToString();
                    }
                }
                // Adding to a null field yields just the formula text, so this works whether or
                // not the guard was built.
                if (string.IsNullOrEmpty(operation.InsertNotMatchedAndFormula) == false) {
                    CachedUpdateNotMatchedAnd += " AND ( " + operation.InsertNotMatchedAndFormula + " ) ";
                }
                else {
                    CachedUpdateNotMatchedAnd = CachedUpdateNotMatchedAnd ?? "";
                }
            }
            return CachedUpdateNotMatchedAnd;
        }
        if (operation.Action == BulkOperationActionType.Merge) {
            if (CachedMergeNotMatchedAnd == null) {
                if (operation.AllowDuplicateKeys && operation.Context.PrimaryKeyMappings.Count > 0) {
                    List<ColumnMapping2> insertMappings = operation.MergeKeepIdentity ? operation.Context.InsertColumnsWithIdentity : operation.Context.InsertColumns;

                    if (operation.Context.PrimaryKeyMappings.All(c => insertMappings.Exists(x => ReferenceEquals(c.DestinationColumn, x.DestinationColumn)))) {
                        StringBuilder builder = new StringBuilder();
                        builder.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        builder.AppendLine(String.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(c => "StagingTable." + c.StagingName + " IS NULL")));
                        builder.AppendLine("))");

                        CachedMergeNotMatchedAnd = builder.ToString();
                    }
                }
                if (string.IsNullOrEmpty(operation.MergeNotMatchedAndFormula) == false) {
                    CachedMergeNotMatchedAnd += " AND ( " + operation.MergeNotMatchedAndFormula + " ) ";
                }
                else {
                    CachedMergeNotMatchedAnd = CachedMergeNotMatchedAnd ?? "";
                }
            }
            return CachedMergeNotMatchedAnd;
        }
        if (operation.Action == BulkOperationActionType.Synchronize) {
            if (CachedSynchronizeNotMatchedAnd == null) {
                if (operation.AllowDuplicateKeys && operation.Context.PrimaryKeyMappings.Count > 0) {
                    List<ColumnMapping2> insertMappings = operation.SynchronizeKeepidentity ? operation.Context.InsertColumnsWithIdentity : operation.Context.InsertColumns;

                    if (operation.Context.PrimaryKeyMappings.All(c => insertMappings.Exists(x => ReferenceEquals(c.DestinationColumn, x.DestinationColumn)))) {
                        StringBuilder builder = new StringBuilder();
                        builder.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        builder.AppendLine(String.Join(" AND ", operation.Context.PrimaryKeyMappings.Select(c => "StagingTable." + c.StagingName + " IS NULL")));
                        builder.AppendLine("))");

                        CachedSynchronizeNotMatchedAnd = builder.ToString();
                    }
                }
                if (string.IsNullOrEmpty(operation.SynchronizeNotMatchedAndFormula) == false) {
                    CachedSynchronizeNotMatchedAnd += " AND ( " + operation.SynchronizeNotMatchedAndFormula + " ) ";
                }
                else {
                    CachedSynchronizeNotMatchedAnd = CachedSynchronizeNotMatchedAnd ?? "";
                }
            }
            return CachedSynchronizeNotMatchedAnd;
        }
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds the SET list for updates once and caches it, skipping columns ignored for the current
    /// action on either the column or its mapping.
    /// </summary>
    public string BuildUpdateSetNames(BulkOperationContext context) {
        if (string.IsNullOrEmpty(CachedUpdateSetNames)) {
            var operation = context.BulkOperation;
            var action = operation.Action;
            CachedUpdateSetNames = String.Join(", ", operation.Context.UpdateColumns.Where(c => (action != BulkOperationActionType.Update || !c.IgnoreOnUpdate && (c.Mapping == null || !c.Mapping.IgnoreOnUpdate))
                && (action != BulkOperationActionType.Merge || !c.IgnoreOnMergeUpdate && (c.Mapping == null || !c.Mapping.IgnoreOnMergeUpdate))
                && (action != BulkOperationActionType.Synchronize || !c.IgnoreOnSynchronizeUpdate && (c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeUpdate))).Select(c =>
            {
                // Value precedence: the mapping's update formula, then UpdateIfNotNull, then
                // operation- or column-level coalesce, then destination coalesce, then the plain
                // staging value.
                if (c.Mapping != null && string.IsNullOrEmpty(c.Mapping.FormulaUpdate) == false) {
                    return c.DestinationName + " = " + c.Mapping.FormulaUpdate;
                }

                // UpdateIfNotNull keeps the existing value when the staging value is NULL: for
                // Name this gives "Name = ISNULL(StagingTable.Name, DestinationTable.Name)".
                if (c.Mapping != null && c.Mapping.FormulaType == GarbeNia.ColumnMappingFormulaType.UpdateIfNotNull)
                    return c.DestinationName + " = ISNULL(StagingTable." + c.StagingName + ", DestinationTable." + c.DestinationName + ")";
                if (action == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce
                    || action == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce
                    || action == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce
                    || action == BulkOperationActionType.Update && c.CoalesceOnUpdate
                    || action == BulkOperationActionType.Merge && c.CoalesceOnMergeUpdate
                    || action == BulkOperationActionType.Synchronize && c.CoalesceOnSynchronizeUpdate)
                    return c.DestinationName + " = ISNULL(StagingTable." + c.StagingName + ", DestinationTable." + c.DestinationName + ")";
                // Destination coalesce reverses the order: the existing value wins and the staging
                // value only fills a NULL.
                if (action == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination
                    || action == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination
                    || action == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination
                    || action == BulkOperationActionType.Update && c.CoalesceDestinationOnUpdate
                    || action == BulkOperationActionType.Merge && c.CoalesceDestinationOnMergeUpdate
                    || action == BulkOperationActionType.Synchronize && c.CoalesceDestinationOnSynchronizeUpdate)
                    return c.DestinationName + " = ISNULL(DestinationTable." + c.DestinationName + ", StagingTable." + c.StagingName + ")";
                return c.DestinationName + " = StagingTable." + c.StagingName;
            }));
        }
        return CachedUpdateSetNames;
    }

}
