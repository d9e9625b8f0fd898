/*
 * Holds SQL Server command templates for bulk insert, update, merge, soft delete, delete and
 * temporary-table work, written as text with @(Model.Name) placeholders that are filled by plain
 * string replacement. The builder methods pick a template from the bulk operation's settings,
 * substitute key joins, filters, output columns and lock hints, and write the result into a
 * DbCommand. BuildDeleteCommand caches its settings-dependent text in PendingCommandText on the
 * first call, then applies table names and lock hints on every call. BuildCountQuery instead
 * appends a key-count batch to the text the command already holds. Staging rows carry a ZZZ_Index
 * column, which the OUTPUT clauses return so each output row names the staging row it came from.
 */
using System;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// Command text generator for Microsoft SQL Server. This class is used to generate SQL command text for specific Microsoft SQL Server database operation.
/// </summary>
internal partial class BulkSqlBuilder
{
    #region Delegate

    #region CommandText Definition

    /// <summary>
    /// Declares the variable that the force-output MERGE templates assign in their WHEN MATCHED
    /// branch. Matched rows then count as updated and appear in OUTPUT, while the assignment
    /// touches only this local variable and leaves every column unchanged.
    /// </summary>
    internal const string ForceOutputFlagDeclaration = "DECLARE @isForceOutputFromUnmodifiedRow INT;";
    /// <summary>
    /// The ON and OFF statements are meant to bracket an insert so it can write explicit values
    /// into the destination's identity column; only one table per session can have the setting on.
    /// </summary>
    internal const string IdentityInsertOnStatement = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
    internal const string IdentityInsertOffStatement = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";

    /// <summary>
    /// LINQ to SQL external mapping document; the table name, entity type and the column mapping
    /// elements are substituted into it as text.
    /// </summary>
    internal const string LinqToSqlMappingXml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"SampleMapping\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";

    /// <summary>
    /// Fills @(IsLock) when UseTableLock is set and no TableHintSql overrides it, as done at the
    /// end of BuildDeleteCommand; TabLockHint fills @(IsTablock) the same way.
    /// </summary>
    internal const string HoldLockHint = "WITH (HOLDLOCK)";
    internal const string TabLockHint = "WITH (TABLOCK)";

    #region SqlBulkDelete

    /// <summary>
    /// Reads rather than changes: it returns destination rows that match a staging row, labelled
    /// with the action text and the staging ZZZ_Index. BuildDeleteCommand uses it on its
    /// staging-table path.
    /// </summary>
    internal const string SelectOutputFromStaging = "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.ZZZ_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";

    /// <summary>
    /// Wraps the staging source in a derived table with a WHERE clause. The wrapper keeps the
    /// @(Model.StagingTable) placeholder inside it, so whatever staging text is substituted later
    /// ends up filtered.
    /// </summary>
    internal const string SelectStagingWhereFilter =
        "SELECT * FROM  (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)";

    #endregion

    #region SqlBulkSave Default

    /// <summary>
    /// Inserts only staging rows whose key has no match in the destination. NotMatchedAnd follows
    /// NOT MATCHED with no space, so a non-empty value must start with a space and AND, for example
    /// " AND StagingTable.X &gt; 0".
    /// </summary>
    internal const string MergeInsertNotMatched = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Same insert as above, but OUTPUT sends $action, ZZZ_Index and the inserted columns into
    /// @(Model.OutputTable).
    /// </summary>
    internal const string MergeInsertNotMatchedOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Matched rows take the UPDATE branch, which only sets the local variable to NULL. They
    /// therefore appear in OUTPUT beside the newly inserted rows without any column being modified.
    /// </summary>
    internal const string MergeForceOutputInsert = "DECLARE @isForceOutputFromUnmodifiedRow INT;\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = NULL\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// ON 1 = 2 never matches, so every staging row inserts one row made only of defaults. A plain
    /// INSERT DEFAULT VALUES would add a single row no matter how many staging rows there are; for
    /// example, 5 staging rows give 5 inserts here.
    /// </summary>
    internal const string MergeInsertDefaultValues = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\n;";

    /// <summary>
    /// Because ON 1 = 2 never matches, the key check moves into the NOT EXISTS subquery: a staging
    /// row inserts a default row only when no destination row has its key.
    /// </summary>
    internal const string MergeInsertDefaultNotExists = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\n;";

    internal const string MergeInsertDefaultOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";

    internal const string MergeInsertDefaultNotExistsOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";

    /// <summary>
    /// Copies every staging row with no key check, so rows whose key already exists are inserted
    /// again.
    /// </summary>
    internal const string InsertSelectFromStaging = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable   \r\n;";

    /// <summary>
    /// WHERE 1 = 1 keeps the statement valid when NotMatchedAnd is replaced by an empty string; a
    /// non-empty value must begin with " AND".
    /// </summary>
    internal const string InsertSelectNotMatchedFilter = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable  \r\nWHERE 1 = 1@(Model.NotMatchedAnd)  \r\n;";

    /// <summary>
    /// Skips staging rows whose key already exists in the destination, giving a MERGE-free
    /// insert-if-missing.
    /// </summary>
    internal const string InsertSelectNotInDestination = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable \r\nWHERE NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd)\r\n;";

    /// <summary>
    /// RowNumberCondition and ConcurrencyCondition are appended to the join's ON clause, so each
    /// must be empty or start with AND.
    /// </summary>
    internal const string UpdateJoinStaging = "UPDATE DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) \r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Updates destination rows that match a staging key and pass the optional row-number and
    /// concurrency conditions.
    /// </summary>
    internal const string MergeUpdateMatched = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// OUTPUT returns both the deleted (old) and inserted (new) values of each updated row.
    /// </summary>
    internal const string MergeUpdateMatchedOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    internal const string MergeWhenTemplate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";

    internal const string WhenMatchedUpdateClause = "WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE\r\nSET     @(Model.UpdateSetStagingNames)";

    internal const string WhenNotMatchedInsertClause = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT ( @(Model.InsertColumnNames) )\r\nVALUES ( @(Model.InsertStagingNames) )";

    /// <summary>
    /// Not-matched block for tables where only default values are inserted.
    /// </summary>
    internal const string WhenNotMatchedDefaultClause = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT DEFAULT VALUES";

    /// <summary>
    /// Composite MERGE with OUTPUT of old and new values for whichever WHEN blocks are spliced in.
    /// </summary>
    internal const string MergeWhenOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Composite MERGE with only a not-matched block, so existing destination rows are left alone.
    /// </summary>
    internal const string MergeWhenNotMatchedOnly = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Output form of the not-matched-only MERGE; OutputDeleted values are NULL for inserted rows.
    /// </summary>
    internal const string MergeWhenNotMatchedOutput = " \r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Matched rows set the variable to 1 instead of changing columns, so they are reported in
    /// OUTPUT with unchanged values next to the rows the not-matched block inserts.
    /// </summary>
    internal const string MergeForceOutputUpdate = "DECLARE @isForceOutputFromUnmodifiedRow INT; \r\n\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = 1\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Changes destination rows that no staging row matches, setting the Formula columns. These
    /// rows have no staging index, so OUTPUT tags them 'SOFTDELETE' with ZZZ_Index -1.
    /// DestinationTableFilterFormula follows BY SOURCE directly and must begin with AND when used.
    /// </summary>
    internal const string MergeSoftDeleteUpdate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED BY SOURCE @(Model.DestinationTableFilterFormula) THEN\r\n    UPDATE\r\n    SET     @(Model.Formula)\r\nOUTPUT\r\n    'SOFTDELETE' AS [$action], \r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Limits the soft delete to destination rows that share a subset key with some staging row.
    /// For example, with a subset key of a group column, only groups present in staging are
    /// touched.
    /// </summary>
    internal const string MergeSoftDeleteSubsetUpdate = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED BY SOURCE \r\nAND EXISTS (SELECT 1 FROM (@(Model.StagingTable)) AS StagingTable WHERE @(Model.PrimaryKeyStagingJoinSubset)) @(Model.DestinationTableFilterFormula)\r\nTHEN\r\n    UPDATE\r\n    SET     @(Model.Formula)\r\nOUTPUT\r\n    'SOFTDELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// Performs the same soft delete as an UPDATE with NOT EXISTS instead of MERGE.
    /// </summary>
    internal const string UpdateNotInStagingTemplate = "UPDATE DestinationTable @(IsLock) \r\nSET @(Model.Formula)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// Subset version of the UPDATE soft delete: the row must be missing from staging by full key
    /// yet present by subset key.
    /// </summary>
    internal const string UpdateNotInStagingSubsetTemplate = "UPDATE DestinationTable @(IsLock) \r\nSET @(Model.Formula)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    #endregion

    #region SqlBulkDelete Default

    /// <summary>
    /// Each execution removes at most BatchSize destination rows that no staging row matches; for
    /// example, BatchSize 1000 with 2500 such rows leaves 1500 after one run.
    /// </summary>
    internal const string DeleteBatchNotInStaging = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// Batched delete that also sends each removed row into the output table, tagged 'DELETE' with
    /// ZZZ_Index -1.
    /// </summary>
    internal const string DeleteBatchWithOutput = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock)\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// Batched delete restricted to rows whose subset key appears in staging.
    /// </summary>
    internal const string DeleteBatchSubsetNotInStaging = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// Subset batched delete with output of the removed rows.
    /// </summary>
    internal const string DeleteBatchSubsetWithOutput = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) \r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// Uses the same predicate as the batched delete but only selects the rows, returning what
    /// would be removed without removing it.
    /// </summary>
    internal const string SelectDeletedRows = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock)\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    /// <summary>
    /// Subset form of the preview select above.
    /// </summary>
    internal const string SelectDeletedRowsSubset = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

    #endregion

    #region SqlBulkDelete

    /// <summary>
    /// Deletes destination rows joined to staging by key, with the optional row-number and
    /// concurrency conditions appended to the ON clause.
    /// </summary>
    internal const string DeleteJoinStaging = "DELETE DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition)\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// MERGE form of the keyed delete, chosen in BuildDeleteCommand when UseMergeForDelete is set
    /// and no output is needed.
    /// </summary>
    internal const string MergeDeleteMatched = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\n@(Model.QueryHint)\r\n;";

    /// <summary>
    /// MERGE delete whose OUTPUT reports $action, the staging ZZZ_Index and the deleted values.
    /// </summary>
    internal const string MergeDeleteMatchedOutput = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";

    #endregion

    #region Helpers

    #region Template

    internal const string DeclareTempTableSelect =
        "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName);";

    /// <summary>
    /// Creates an empty temporary table whose column types come from the destination columns. The
    /// one-row derived table A supplies ZZZ_Index, the LEFT JOIN ON 1 = 2 exposes B's columns, and
    /// TOP 0 copies no rows.
    /// </summary>
    internal const string SelectTopZeroIntoTemp =
        "SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM (SELECT 1 AS ZZZ_Index) AS A LEFT JOIN @(Model.DestinationTableName) AS B ON 1 = 2;";

    internal const string CreateTempTable =
        "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";

    internal const string DeclareTempTableVariable =
        "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) );";

    /// <summary>
    /// Clusters the temporary table on ZZZ_Index as its primary key, so every staging row needs a
    /// distinct index. The constraint name uses TemporaryTableNamePK.
    /// </summary>
    internal const string CreateTempTablePrimaryKey =
        "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";

    /// <summary>
    /// Uses a clustered index instead of a primary key on ZZZ_Index, which allows duplicate index
    /// values.
    /// </summary>
    internal const string CreateTempTableClusteredIndex = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )\r\n\r\nCREATE CLUSTERED INDEX [INDEX_@(Model.IndexName)] ON @(Model.TemporaryTableName) (ZZZ_Index ASC);";

    #endregion

    #region GetCount

    /// <summary>
    /// Returns two numbers: the count of distinct key combinations and the total row count of the
    /// temporary table. Keys 1, 1, 2 give countGroupBy 2 and count 3, so a smaller countGroupBy
    /// means duplicate keys.
    /// </summary>
    internal const string CountGroupByQuery = "DECLARE @countGroupBy INT\r\nDECLARE @count INT\r\n\r\nSELECT @countGroupBy = COUNT(1)\r\nFROM\r\n  (SELECT 1 AS DistinctValues\r\n   FROM @(Model.TemporaryTableName)\r\n   GROUP BY @(Model.PrimaryKeysName)) AS GroupByTable\r\n\r\nSELECT @count = COUNT(*)\r\nFROM @(Model.TemporaryTableName)\r\n\r\nSELECT @countGroupBy AS [countGroupBy], @count AS [count]";

    #endregion

    #region Count

    /// <summary>
    /// Fills the distinct-key and total-count batch for the context's temporary table and appends
    /// it to the command, keeping any statements already in CommandText before it.
    /// </summary>
    public void BuildCountQuery(OperationContext tableContext, DbCommand command)
    {
        var commandText =
            "DECLARE @countGroupBy INT\r\nDECLARE @count INT\r\n\r\nSELECT @countGroupBy = COUNT(1)\r\nFROM\r\n  (SELECT 1 AS DistinctValues\r\n   FROM @(Model.TemporaryTableName)\r\n   GROUP BY @(Model.PrimaryKeysName)) AS GroupByTable\r\n\r\nSELECT @count = COUNT(*)\r\nFROM @(Model.TemporaryTableName)\r\n\r\nSELECT @countGroupBy AS [countGroupBy], @count AS [count]".Replace("@(Model.TemporaryTableName)", tableContext.TemporaryTableName);
        // Key column DestinationName values are joined as given with commas, for example Id and
        // Code give GROUP BY Id,Code.
        commandText = commandText.Replace("@(Model.PrimaryKeysName)",
            string.Join(",", tableContext.BulkOperation.context.PrimaryKeyColumns.Select(x => x.DestinationName)));
        // Appends rather than assigns, unlike BuildDeleteCommand, so this batch runs after
        // whatever the command already contains.
        command.CommandText += commandText;
    }

    #endregion

    internal const string DropTempTable = "DROP TABLE @(Model.TemporaryTableName);";
    internal const string DeleteFromTempTable = "DELETE FROM @(Model.TemporaryTableName);";

    internal const string DeleteFromTempTableVariable = "DELETE FROM @@(Model.TemporaryTableName);";

    #endregion

    #region CommandText Queries

    internal const string SelectTempIndexRange =
        "SELECT TOP 100 PERCENT * FROM @(Model.TemporaryTableName)\r\nWHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd) ORDER BY ZZZ_Index";

    internal const string SelectStagingRowNumber = "SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable  ORDER BY ZZZ_Index\r\n";

    #endregion

    #region Output Queries

    internal const string SelectOutputInserted = "SELECT   A.* ,@(Model.OutputInserted) FROM @(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";

    internal const string SelectOutputInsertedVariable = "SELECT  A.* ,@(Model.OutputInserted) FROM @@(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";

    internal const string SelectDeletedStaging = "SELECT 'DELETE' AS [$action], A.* , @(Model.OutputDeleted) FROM (\r\n@(Model.StagingTable)\r\n) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\nWHERE 1 = 1 @(Model.ConcurrencyCondition)\r\n;";

    #endregion

    #endregion

    #endregion

    /// <summary>
    /// Builds delete command text from the bulk operation's settings, caches it in
    /// PendingCommandText, and on every call writes it into the command with table names and lock
    /// hints filled in.
    /// </summary>
    public void BuildDeleteCommand(OperationContext tableContext, DbCommand command)
    {
        // The template choice and key, filter and output substitutions run only while
        // PendingCommandText is empty. Later calls reuse that text, so settings changed after the
        // first call have no effect until the field is cleared.
        if (string.IsNullOrEmpty(PendingCommandText))
        {
            BulkOperation bulkOperation = tableContext.BulkOperation;
            // Output is needed either for the caller's OUTPUT data or to validate affected row
            // counts.
            bool hasOutput = bulkOperation.RequiresRowsAffectedValidation || bulkOperation.context.UseOutput;

            // On the staging-table path the text selects the matching destination rows labelled
            // 'DELETE' instead of removing them. This path only makes sense with output, so
            // without it the method throws.
            if (bulkOperation.UseStagingTable)
            {
                if (!hasOutput)
                {
                    throw new Exception(ExceptionMessage.GeneralException);
                }

                // Output columns are written with an INSERTED. prefix. A plain SELECT has no
                // INSERTED table, so the prefix is rewritten to read the same columns from
                // DestinationTable.
                string replacement = "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.ZZZ_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;".Replace("@(Model.Action)", "'DELETE'").Replace("@(Model.Output)", BuildOutputColumns2(tableContext)).Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(tableContext))
                    .Replace("INSERTED.", "DestinationTable.");
                PendingCommandText = replacement;
            }
            else
            {
                // Output forces the MERGE form with OUTPUT; otherwise UseMergeForDelete picks
                // MERGE over the DELETE join.
                string commandText = hasOutput
                    ? MergeDeleteMatchedOutput
                    : bulkOperation.context.DestinationTable.UseMergeForDelete
                        ? MergeDeleteMatched
                        : DeleteJoinStaging;

                // Setting UseRowNumberFilter adds AND ZZZ_Row_Number = 1, which, with the
                // ROW_NUMBER ordering by ZZZ_Index descending, keeps only the highest-indexed
                // staging row per key. For example, if key 5 sits at indexes 2 and 7, only index 7
                // is used.
                commandText = commandText.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(tableContext))
                    .Replace("@(Model.ConcurrencyCondition)", BuildFilterSql(tableContext))
                    .Replace("@(Model.RowNumberCondition)", bulkOperation.UseRowNumberFilter ? "AND ZZZ_Row_Number = 1 " : "");
                // A null QueryHint is replaced by an empty string so no placeholder is left in the
                // SQL.
                commandText = commandText.Replace("@(Model.QueryHint)", bulkOperation.QueryHint ?? "");

                if (hasOutput)
                {
                    // The deleted columns are inserted before ApplyOutputClause runs, so that call
                    // sees the finished column list.
                    commandText = commandText.Replace("@(Model.OutputDeleted)", BuildOutputColumnsIfEnabled(tableContext));
                    commandText = ApplyOutputClause(tableContext, commandText, true, false, false);
                }

                PendingCommandText = commandText;
            }

            // A staging filter wraps the staging source in a filtered derived table.
            // String.Replace does not rescan the text it inserts, so the placeholder kept inside
            // the wrapper is not expanded again here.
            if (!string.IsNullOrEmpty(tableContext.BulkOperation.DeleteStagingTableFilterFormula))
            {
                string stagingTable = SelectStagingWhereFilter.Replace("@(Model.FormulaWhereFilter)", tableContext.BulkOperation.DeleteStagingTableFilterFormula);
                PendingCommandText = PendingCommandText.Replace("@(Model.StagingTable)", stagingTable);
            }
        }

        // These replacements run on every call, after the cached text is formatted. The output
        // table name is the temporary name plus z, and its PK form drops dots, so a.b gives abz. A
        // non-empty TableHintSql overrides both lock placeholders; otherwise UseTableLock picks
        // HOLDLOCK or TABLOCK, and with neither set they become empty.
        command.CommandText = FormatCommandText(tableContext, command, PendingCommandText)
                                                .Replace("@(Model.DestinationTableName)", tableContext.BulkOperation.context.DestinationTableName)
                                                .Replace("@(Model.OutputTableName)", $"{tableContext.TemporaryTableName}z")
                                                .Replace("@(Model.OutputTableNamePK)", $"{tableContext.TemporaryTableName.Replace(".", "")}z")
                                                .Replace("@(IsLock)", !string.IsNullOrEmpty(tableContext.BulkOperation.TableHintSql) ? tableContext.BulkOperation.TableHintSql : (tableContext.BulkOperation.UseTableLock ? HoldLockHint : ""))
                                                .Replace("@(IsTablock)", !string.IsNullOrEmpty(tableContext.BulkOperation.TableHintSql) ? tableContext.BulkOperation.TableHintSql : (tableContext.BulkOperation.UseTableLock ? TabLockHint : ""));
    }

    /// <summary>
    /// Cached delete command text: empty or null means BuildDeleteCommand must rebuild it, and any
    /// other value is reused as is.
    /// </summary>
    public string PendingCommandText;
    public string InsertCommandText;
    public string MergeCommandText;
    public string MergeSql;
    public string SelectColumnList;
    public string InsertColumnList;
    public string OutputColumnList;
    public string OutputColumnList2;
    public string TemporaryTableSql;
    public string TemporaryTableCleanupSql;
    public string InsertOutputSql;
    public string DeleteSql;
    public string CachedInsertFilter;
    public string CachedMergeFilter;
    public string CachedSynchronizeFilter;
    public string InsertPrimaryKeyJoin;
    public string DeletePrimaryKeyJoin;
    public string MergePrimaryKeyJoin;
    public string UpdatePrimaryKeyJoin;
    public string SynchronizePrimaryKeyJoin;
    public string UpdateJoinCondition;
    public string CachedDeleteColumns;
    public string CachedInsertColumns;
    public string CachedSourceColumns;
    public string FilterPredicate;
}
