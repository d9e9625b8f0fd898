/*
 * Builds PostgreSQL command text and parameters for bulk insert, update, delete, merge and
 * synchronize batches by filling "@(Model.X)" placeholders in SQL templates through string
 * replacement. Most Append*Command methods build a statement once, cache it in a field, and then
 * for each batch expand the staging source through ExpandSqlTemplate: either a UNION ALL of
 * parameterized SELECT rows, or a ZZZ_Index range read from a temporary table. Expansion creates
 * the parameters without values; AppendCommandByMode later fills them, with row values through
 * AssignParameterValues or range bounds through SetRangeParameters. The caches ignore the batch
 * passed in, so every call after the first reuses the text built for the first batch's operation.
 * ZZZ_Index carries each staging row's position and is used to order inserts and to tie output
 * rows back to staging rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Second Class to isolate the sql query
/// </summary>
internal class BulkSqlBuilder2
{
    #region Property

    /// <summary>
    /// Set the parameter for the command.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter = ParameterBinding.SetDbType;

    /// <summary>
    /// Set by AppendInsertCommand when no column is insertable; after that each call rebuilds the
    /// list of (DEFAULT) rows for the current batch size, because the cached insert SQL keeps the
    /// @(Model.EmptyValueList) placeholder.
    /// </summary>
    public bool UsesEmptyValueList;
    /// <summary>
    /// The Cached*Sql fields hold statements that still contain their per-batch placeholders
    /// (staging source, destination and output table names). They are filled on first use and
    /// reused afterwards, and an empty string counts as not yet built.
    /// </summary>
    public string CachedDeleteSql;
    public string CachedInsertSql;
    public string CachedMergeSql;
    public string CachedUpdateSql;
    /// <summary>
    /// Drawn fresh by every AppendUniqueIndexCommand call and read by AppendClusterIndexCommand, so
    /// the two see the same name only when they are called on the same instance in that order.
    /// </summary>
    private string TemporaryIndexName;
    /// <summary>
    /// The column-list fragments below are cached the same way as the statements and keep the text
    /// built for the first batch's operation.
    /// </summary>
    public string CachedInsertColumnNames;
    public string CachedInsertStagingNames;
    public string CachedOutputDeletedColumns;
    public string CachedOutputInsertedColumns;
    public string CachedTempTableColumns;
    public string CachedDropTableSql;
    public string CachedOutputSelectSql;
    /// <summary>
    /// Key joins are cached per action type, so GetPrimaryKeyJoin keeps the join built for each
    /// action separate from the joins built for the others.
    /// </summary>
    public string CachedInsertKeyJoin;
    public string CachedDeleteKeyJoin;
    public string CachedMergeKeyJoin;
    public string CachedMergeConflictColumns;
    public string CachedUpdateKeyJoin;
    public string CachedSynchronizeKeyJoin;
    public string CachedSynchronizeConflictColumns;
    public string CachedSubsetJoin;
    public string CachedDeleteSelectColumns;
    public string CachedSelectColumns;
    public string CachedUpdateSetColumns;
    /// <summary>
    /// Holds the extra matched-row conditions built by BuildAdditionalFilter. When it is not empty
    /// it starts with " AND", so it can be placed directly after a key join.
    /// </summary>
    public string CachedMatchFilter;
    #endregion

    #region Public Methods

    #region SynchronizeDelete

    /// <summary>
    /// Substituted for @(Model.Overriding) in INSERT statements when
    /// UsePostgreSqlInsertOverridingSystemValue is set. That option is checked before the
    /// user-value option, so it wins when both are set.
    /// </summary>
    internal const string OverridingSystemValueText = "OVERRIDING SYSTEM VALUE";

    /// <summary>
    /// Used only when the system-value option is off and UsePostgreSqlInsertOverridingUserValue is
    /// on; with neither option set, @(Model.Overriding) becomes empty.
    /// </summary>
    internal const string OverridingUserValueText = "OVERRIDING  USER VALUE";

    #region UpdateWithSubsetTemplate
    /// <summary>
    /// Soft delete with a subset: the formula is applied to destination rows that no staging row
    /// matches by key, and the EXISTS clause limits this to rows whose subset columns match some
    /// staging row. For example, with subset column TenantId and staging rows only for tenant 5,
    /// tenant-7 rows stay untouched and unmatched tenant-5 rows get the formula. The staging source
    /// is expanded in both places with the same parameters or the same range.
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
    #endregion UpdateWithSubsetTemplate


    #region UpdateNotExistsTemplate
    /// <summary>
    /// Soft delete without a subset: every destination row that has no key match among the staging
    /// rows, and that passes the optional destination filter, gets the formula.
    /// </summary>
    internal const string UpdateNotExistsTemplate = @"UPDATE @(Model.DestinationTableName) AS DestinationTable 
SET @(Model.Formula) 
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";
    #endregion UpdateNotExistsTemplate


    #region DeleteWithSubsetReturningTemplate
    /// <summary>
    /// Hard-delete counterpart of the subset template. RETURNING tags each removed row 'DELETE' and
    /// adds the OutputDeleted columns; no ZZZ_Index is returned, because deleted rows have no
    /// staging row.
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
    #endregion DeleteWithSubsetReturningTemplate


    #region DeleteWithSubsetTemplate
    /// <summary>
    /// Same subset delete without RETURNING. The result depends only on which destination rows fall
    /// inside the subset and lack a key match.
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
    #endregion DeleteWithSubsetTemplate


    #region DeleteNotExistsTemplate
    /// <summary>
    /// Deletes every destination row with no key match in the staging rows, so a batch that holds
    /// only part of the data would remove rows that belong to other batches.
    /// </summary>
    internal const string DeleteNotExistsTemplate = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";
    #endregion DeleteNotExistsTemplate


    #region DeleteReturningTemplate
    /// <summary>
    /// Non-subset delete that returns each removed row tagged 'DELETE' with its OutputDeleted
    /// columns.
    /// </summary>
    internal const string DeleteReturningTemplate = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
RETURNING 'DELETE' AS ""$action"", @(Model.OutputDeleted)
;";
    #endregion DeleteReturningTemplate
    #endregion SynchronizeDelete

    #region BulkMerge

    #region MergeDeleteTemplate
    /// <summary>
    /// Deletes destination rows that do match a staging row by key and pass the extra matched
    /// filter; DELETE ... USING is PostgreSQL's syntax for joining another source.
    /// AppendDeleteCommand selects this template.
    /// </summary>
    internal const string MergeDeleteTemplate = @"DELETE 
FROM @(Model.DestinationTableName) AS DestinationTable
USING (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";
    #endregion MergeDeleteTemplate


    #region MergeDeleteReturningTemplate
    /// <summary>
    /// The returning variant also returns StagingTable.ZZZ_Index, so each deleted row can be tied
    /// to the staging row that matched it.
    /// </summary>
    internal const string MergeDeleteReturningTemplate = @"DELETE 
FROM @(Model.DestinationTableName) AS DestinationTable
USING (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
RETURNING 'DELETE' AS ""$action"", StagingTable.ZZZ_Index, @(Model.OutputDeleted)
;";
    #endregion MergeDeleteReturningTemplate


    #region InsertSelectTemplate
    /// <summary>
    /// Inserts the columns listed in InsertColumnNames, taking values from InsertStagingNames
    /// (staging column names or insert formulas). @(Model.WhereNotExists) becomes nothing, a WHERE
    /// clause, or an ON CONFLICT clause placed right after the FROM.
    /// </summary>
    internal const string InsertSelectTemplate = @"INSERT INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
;";
    #endregion InsertSelectTemplate


    #region InsertSelectReturningTemplate
    /// <summary>
    /// The destination is aliased as DestinationTable so RETURNING can name its columns, and the
    /// SELECT is ordered by ZZZ_Index so rows are inserted in staging order.
    /// </summary>
    internal const string InsertSelectReturningTemplate = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY StagingTable.ZZZ_Index
RETURNING 'INSERT' AS ""$action"", @(Model.OutputInserted)
;";
    #endregion InsertSelectReturningTemplate


    #region InsertValuesTemplate
    /// <summary>
    /// Used when no column is insertable. @(Model.EmptyValueList) becomes one (DEFAULT) row per
    /// staging row, and every column of each inserted row takes its default value.
    /// </summary>
    internal const string InsertValuesTemplate = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
VALUES @(Model.EmptyValueList)
;";
    #endregion InsertValuesTemplate


    #region InsertValuesReturningTemplate
    /// <summary>
    /// The returning form of the all-defaults insert. It reports each new row's OutputInserted
    /// columns under the 'INSERT' action.
    /// </summary>
    internal const string InsertValuesReturningTemplate = @"INSERT  INTO @(Model.DestinationTableName) AS DestinationTable
VALUES @(Model.EmptyValueList)
RETURNING 'INSERT' AS ""$action"", @(Model.OutputInserted)
;";
    #endregion InsertValuesReturningTemplate

    #region MergeOutputSelectTemplate
    /// <summary>
    /// Placed before an UPDATE in the same command, so the OutputDeleted columns read destination
    /// values as they were before the change. Each row is tagged 'UPDATE' with the ZZZ_Index of its
    /// staging row.
    /// </summary>
    internal const string MergeOutputSelectTemplate = @"
SELECT StagingTable.ZZZ_Index, 'UPDATE' AS ""$action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);
";
    #endregion MergeOutputSelectTemplate


    #region MergeUpdateTemplate
    /// <summary>
    /// Updates matched destination rows from the staging source through PostgreSQL's UPDATE ...
    /// FROM, limited by the key join and the extra matched filter.
    /// </summary>
    internal const string MergeUpdateTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";
    #endregion MergeUpdateTemplate


    #region MergeUpdateReturningTemplate
    /// <summary>
    /// RETURNING in PostgreSQL shows the row after the update, so both column lists here read the
    /// updated values. Values from before the update come only from a SELECT run earlier, such as
    /// MergeOutputSelectTemplate.
    /// </summary>
    internal const string MergeUpdateReturningTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
RETURNING 'UPDATE' AS ""$action"", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)
;";
    #endregion MergeUpdateReturningTemplate


    #region MergeUpdateInsertTemplate
    /// <summary>
    /// The update runs first and the insert then adds staging rows whose key has no destination
    /// match. Because of this order, rows added by the insert are not also updated, and keys the
    /// update matched are skipped by NOT EXISTS.
    /// </summary>
    internal const string MergeUpdateInsertTemplate = @"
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
    #endregion MergeUpdateInsertTemplate



    #region PostgresUpsertNothingTemplate
    /// <summary>
    /// Same update, but the insert relies on ON CONFLICT over the key columns instead of NOT
    /// EXISTS. PostgreSQL accepts this only when a unique index or constraint covers exactly those
    /// columns.
    /// </summary>
    internal const string PostgresUpsertNothingTemplate = @"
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
    #endregion PostgresUpsertNothingTemplate


    #region PostgresUpsertUpdateTemplate 
    /// <summary>
    /// A single INSERT ... ON CONFLICT DO UPDATE: new keys are inserted and conflicting keys get
    /// the SET list. For this option GetUpdateSetColumns writes that list with EXCLUDED references.
    /// </summary>
    internal const string PostgresUpsertUpdateTemplate = @"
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
    #endregion PostgresUpsertUpdateTemplate
    #endregion BulkMerge

    #region BulkSynchronize

    #region MergeUpdateOnlyTemplate
    /// <summary>
    /// Update-only path, chosen for merges that have no insertable columns or whose insert is
    /// switched off.
    /// </summary>
    internal const string MergeUpdateOnlyTemplate = @" 
UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";
    #endregion MergeUpdateOnlyTemplate


    #region MergeUpdateOutputSelectTemplate
    /// <summary>
    /// Same text as MergeOutputSelectTemplate: destination values read before an update, keyed by
    /// the staging row's ZZZ_Index.
    /// </summary>
    internal const string MergeUpdateOutputSelectTemplate = @"
SELECT StagingTable.ZZZ_Index, 'UPDATE' AS ""$action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);
";
    #endregion MergeUpdateOutputSelectTemplate


    #region MergeUpdateInsertReturningTemplate 
    /// <summary>
    /// Both statements return rows labelled with their $action. Update rows also carry ZZZ_Index,
    /// and the insert runs in ZZZ_Index order.
    /// </summary>
    internal const string MergeUpdateInsertReturningTemplate = @"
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
    #endregion MergeUpdateInsertReturningTemplate

    #region MergeUpdateReturningOnlyTemplate 
    /// <summary>
    /// Update-only returning path. Each row reports both column lists after the update, together
    /// with its ZZZ_Index.
    /// </summary>
    internal const string MergeUpdateReturningOnlyTemplate = @"
UPDATE @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
RETURNING 'UPDATE' as ""$action"", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)
;";
    #endregion MergeUpdateReturningOnlyTemplate 


    #region PostgresInsertOrderedNothingTemplate
    /// <summary>
    /// Insert-only merge that uses ON CONFLICT DO NOTHING, in staging order. AppendMergeCommand
    /// picks it when there is nothing to update and the on-conflict option is set.
    /// </summary>
    internal const string PostgresInsertOrderedNothingTemplate = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames)) @(Model.Overriding)
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
ORDER BY StagingTable.ZZZ_Index
ON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) DO NOTHING
;";
    #endregion PostgresInsertOrderedNothingTemplate
    #endregion BulkSynchronize

    #region BulkInsert
    #region InsertNotExistsOrderedTemplate
    /// <summary>
    /// Insert-only merge that adds staging rows whose key is absent from the destination, in
    /// ZZZ_Index order.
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
    #endregion InsertNotExistsOrderedTemplate 


    #region InsertNotExistsOrderedReturningTemplate
    /// <summary>
    /// Returning form of the insert-only merge, which reports each inserted row under 'INSERT'.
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
    #endregion InsertNotExistsOrderedReturningTemplate
    #endregion BulkInsert

    #region BulkSynchronize

    #region UpdateOutputSelectTemplate
    /// <summary>
    /// Lists destination rows matched by key, labelled 'UPDATE', with their current OutputInserted
    /// values. AppendMergeCommand uses it instead of the NOACTION list when
    /// ForceOutputFromUnmodifiedRow is set.
    /// </summary>
    internal const string UpdateOutputSelectTemplate = @"
SELECT StagingTable.ZZZ_Index, 'UPDATE' AS ""$action"",  @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);
";
    #endregion UpdateOutputSelectTemplate


    #region NoActionOutputSelectTemplate
    /// <summary>
    /// Same join labelled 'NOACTION'. It is placed before an insert or merge, so it lists the
    /// staging rows whose key already exists before that statement runs.
    /// </summary>
    internal const string NoActionOutputSelectTemplate = @"
SELECT StagingTable.ZZZ_Index, 'NOACTION' AS ""$action"",  @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);
";
    #endregion NoActionOutputSelectTemplate

    #region FilterOutputSelectTemplate
    /// <summary>
    /// Lists the ZZZ_Index of every staging row for which the filter formula holds, labelled
    /// 'NOACTION', in staging order.
    /// </summary>
    internal const string FilterOutputSelectTemplate = @"
SELECT StagingTable.ZZZ_Index, 'NOACTION' AS ""$action""
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.FormulaWhereFilter)
ORDER BY StagingTable.ZZZ_Index;
";
    #endregion FilterOutputSelectTemplate
    #endregion BulkSynchronize

    #region Common

    #region CreateTempTableTemplate
    /// <summary>
    /// Creates an empty temporary table whose columns take their types from the select list over
    /// the destination table; LIMIT 0 copies the shape without copying any rows.
    /// </summary>
    internal const string CreateTempTableTemplate = @"CREATE TEMP TABLE @(Model.TemporaryTableName) AS SELECT @(Model.TemporaryTableColumnCreate) FROM @(Model.DestinationTableName) LIMIT 0;";
    #endregion CreateTempTableTemplate


    #region CreateTempTableWithPrimaryKeyTemplate
    /// <summary>
    /// Used when the schema table reports IsSqlAzure. It builds a table from an explicit column
    /// list with a primary key on ZZZ_Index, and the key is named after the table name with its
    /// dots removed.
    /// </summary>
    internal const string CreateTempTableWithPrimaryKeyTemplate = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";
    #endregion CreateTempTableWithPrimaryKeyTemplate


    #region CreateUniqueIndexTemplate
    /// <summary>
    /// Unique index on ZZZ_Index, the column that range reads and ordering depend on. The name
    /// comes from AppendUniqueIndexCommand.
    /// </summary>
    internal const string CreateUniqueIndexTemplate = @"CREATE UNIQUE INDEX INDEX_@(Model.IndexName) ON @(Model.TemporaryTableName) (ZZZ_Index);";
    #endregion CreateUniqueIndexTemplate


    #region ClusterIndexTemplate
    /// <summary>
    /// CLUSTER rewrites the table in the order of the named index, so the rows are stored
    /// physically in ZZZ_Index order.
    /// </summary>
    internal const string ClusterIndexTemplate = @"CLUSTER @(Model.TemporaryTableName) USING INDEX_@(Model.IndexName);";
    #endregion  ClusterIndexTemplate

    #region SelectOutputTemplate
    /// <summary>
    /// The Append*Command methods substitute the batch table name plus "z" for OutputTableName.
    /// </summary>
    internal const string SelectOutputTemplate = @"SELECT * FROM @(Model.OutputTableName)";

    /// <summary>
    /// GetDropTableSql returns this text unchanged, so any caller using it must substitute
    /// TemporaryTableName itself.
    /// </summary>
    internal const string DropTableTemplate = @"DROP TABLE @(Model.TemporaryTableName);";
    #endregion 
    #endregion Common
    #endregion Public Methods

    #region Algoritm used for the internal query

    #region SelectRangeTemplate
    /// <summary>
    /// Staging source for the temporary-table mode. Both bounds are inclusive, so IndexStart 10 and
    /// IndexEnd 14 return the five rows 10 to 14. The bounds are parameters that SetRangeParameters
    /// fills for each batch.
    /// </summary>
    internal const string SelectRangeTemplate = @"SELECT * FROM @(Model.TemporaryTableName)
WHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd)";
    #endregion SelectRangeTemplate


    #region SelectLatestRowTemplate
    /// <summary>
    /// Keeps one staging row per primary key: the one with the highest ZZZ_Index. If rows 3 and 7
    /// share a key, row 7 is numbered 1 and row 3 is numbered 2, so only row 7 survives. The output
    /// adds a ZZZ_Row_Number column to the staging columns.
    /// </summary>
    internal const string SelectLatestRowTemplate = @"SELECT * FROM (SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable ) as ZZZ_SELECT
WHERE ZZZ_SELECT.ZZZ_Row_Number = 1 
";
    #endregion SelectLatestRowTemplate
    #endregion Algoritm used for the internal query

    /// <summary>
    /// Emits CLUSTER for the batch's temporary table using the unique index on ZZZ_Index. The index
    /// must already exist when the command runs.
    /// </summary>
    public void AppendClusterIndexCommand(BulkBatch batch, DbCommand command)
    {
        // Appends with +=, so statements already in the command run first; with a temporary schema
        // the index name comes from the latest AppendUniqueIndexCommand call.
        string sql = ClusterIndexTemplate;
        // Without a temporary schema the index name is the table name without dots; with one the
        // Guid-based name drawn by AppendUniqueIndexCommand is used.
        string indexName = batch.TableName.Replace(".", "");
        sql = sql.Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.IndexName)", string.IsNullOrEmpty(batch.Operation.TemporaryTableSchemaName) ? indexName : TemporaryIndexName);
        command.CommandText += sql;
    }

    /// <summary>
    /// Same naming rule as the cluster command; with a temporary schema it draws the name the
    /// cluster command reuses.
    /// </summary>
    public void AppendUniqueIndexCommand(BulkBatch batch, DbCommand command)
    {
        string sql = CreateUniqueIndexTemplate;
        string indexName = batch.TableName.Replace(".", "");
        // Each call draws a new name and overwrites the field, so a second unique-index call on
        // this instance changes the name the cluster command will use.
        TemporaryIndexName = "QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");
        sql = sql.Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.IndexName)", string.IsNullOrEmpty(batch.Operation.TemporaryTableSchemaName) ? indexName : TemporaryIndexName);
        command.CommandText += sql;
    }

    /// <summary>
    /// Starts from the identity-inclusive list only when the keep-identity flag for the current
    /// action is set, then drops columns marked to be ignored on that action's insert, either on
    /// the column or on its mapping. For example, a Merge with MergeKeepIdentity keeps an identity
    /// Id column unless Id has IgnoreOnMergeInsert. The result is not cached; the All() checks in
    /// the Append methods rebuild it once per key column.
    /// </summary>
    public List<ColumnMapping2> GetInsertableColumns(BulkBatch batch)
    {
        // For Update and Delete operations no branch applies, so every column passes.
        Func<ColumnMapping2, bool> isInsertColumn = column =>
        {
            BulkOperationActionType actionType = batch.Operation.ActionType;
            if (actionType == BulkOperationActionType.Insert)
            {
                if (column.IgnoreOnInsert || (column.Mapping != null && column.Mapping.IgnoreOnInsert))
                {
                    return false;
                }
            }
            if (actionType == BulkOperationActionType.Merge)
            {
                if (column.IgnoreOnMergeInsert || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert))
                {
                    return false;
                }
            }
            if (actionType == BulkOperationActionType.Synchronize)
            {
                // Synchronize decides here; the Insert and Merge checks above cannot have applied,
                // because an operation has a single action type.
                return !column.IgnoreOnSynchronizeInsert && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert);
            }
            return true;
        };

        BulkOperation operation = batch.Operation;
        if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity)
            || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity)
            || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity))
        {
            return operation.Context.InsertColumnsWithIdentity.Where(isInsertColumn).ToList();
        }

        return operation.Context.InsertColumns.Where(isInsertColumn).ToList();
    }

    /// <summary>
    /// The clause is placed right after "AS StagingTable" and starts with a newline. With
    /// InsertIfNotExists on and the on-conflict option off it yields a NOT EXISTS filter; with both
    /// on it yields ON CONFLICT; in every other case it is empty.
    /// </summary>
    public string BuildInsertNotExistsClause(BulkBatch batch)
    {
        if (batch.Operation.InsertIfNotExists && !batch.Operation.UsePostgreSqlInsertOnConflictDoNothing)
        {
            string keyJoin = GetPrimaryKeyJoin(batch);
            // The clause leaves @(Model.DestinationTableName) as text, and AppendInsertCommand
            // substitutes it on each call after the cached SQL is reused.
            return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + keyJoin + ")";
        }

        if (batch.Operation.InsertIfNotExists && batch.Operation.UsePostgreSqlInsertOnConflictDoNothing)
        {
            // With the on-conflict option, GetPrimaryKeyJoin returns a comma-separated list of key
            // column names for Insert rather than a join, which is the form ON CONFLICT expects.
            string conflictColumns = GetPrimaryKeyJoin(batch);
            return Environment.NewLine + "ON CONFLICT (" + conflictColumns + ") DO NOTHING";
        }

        return "";
    }

    /// <summary>
    /// Built once and cached. Each group of conditions is wrapped in parentheses and preceded by
    /// AND, so the result can follow the key join directly. With no MergeMatchedAndColumns, an
    /// Update with two UpdateMatchedOrColumns and the formula "x &gt; 0" gives " AND (c1 OR c2) AND
    /// ( x &gt; 0 ) ", where c1 and c2 come from ColumnNameFormatter. An empty result is rebuilt on
    /// the next call.
    /// </summary>
    public string BuildAdditionalFilter(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedMatchFilter))
        {
            BulkOperation operation = batch.Operation;
            var context = operation.Context;

            // The MergeMatchedAndColumns group is added for every action type, ahead of the
            // action-specific groups below.
            CachedMatchFilter = string.Join(" AND ", context.MergeMatchedAndColumns.Select(ColumnNameFormatter.FormatAndCondition));
            if (!string.IsNullOrEmpty(CachedMatchFilter))
            {
                CachedMatchFilter = " AND ( " + CachedMatchFilter + " ) ";
            }

            if (operation.ActionType == BulkOperationActionType.Merge)
            {
                if (context.MergeMatchedOrColumns.Count > 0)
                {
                    CachedMatchFilter = CachedMatchFilter + " AND (" + string.Join(" OR ", context.MergeMatchedOrColumns.Select(ColumnNameFormatter.FormatOrCondition)) + ")";
                }
                if (context.MergeMatchedAndColumns.Count > 0)
                {
                    CachedMatchFilter = CachedMatchFilter + " AND (" + string.Join(" AND ", context.MergeMatchedAndColumns.Select(ColumnNameFormatter.FormatAndCondition)) + ")";
                }
                if (!string.IsNullOrEmpty(operation.MergeMatchedAndFormula))
                {
                    CachedMatchFilter = CachedMatchFilter + " AND ( " + operation.MergeMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Update)
            {
                if (context.UpdateMatchedOrColumns.Count > 0)
                {
                    CachedMatchFilter = CachedMatchFilter + " AND (" + string.Join(" OR ", context.UpdateMatchedOrColumns.Select(ColumnNameFormatter.FormatOrCondition)) + ")";
                }
                if (context.UpdateMatchedAndColumns.Count > 0)
                {
                    CachedMatchFilter = CachedMatchFilter + " AND (" + string.Join(" AND ", context.UpdateMatchedAndColumns.Select(ColumnNameFormatter.FormatAndCondition)) + ")";
                }
                if (!string.IsNullOrEmpty(operation.UpdateMatchedAndFormula))
                {
                    CachedMatchFilter = CachedMatchFilter + " AND ( " + operation.UpdateMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Delete)
            {
                if (context.DeleteMatchedOrColumns.Count > 0)
                {
                    CachedMatchFilter = CachedMatchFilter + " AND (" + string.Join(" OR ", context.DeleteMatchedOrColumns.Select(ColumnNameFormatter.FormatOrCondition)) + ")";
                }
                if (context.DeleteMatchedAndColumns.Count > 0)
                {
                    CachedMatchFilter = CachedMatchFilter + " AND (" + string.Join(" AND ", context.DeleteMatchedAndColumns.Select(ColumnNameFormatter.FormatAndCondition)) + ")";
                }
                if (!string.IsNullOrEmpty(operation.DeleteMatchedAndFormula))
                {
                    CachedMatchFilter = CachedMatchFilter + " AND ( " + operation.DeleteMatchedAndFormula + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Synchronize)
            {
                if (context.SynchronizeMatchedOrColumns.Count > 0)
                {
                    CachedMatchFilter = CachedMatchFilter + " AND (" + string.Join(" OR ", context.SynchronizeMatchedOrColumns.Select(ColumnNameFormatter.FormatOrCondition)) + ")";
                }
                if (context.SynchronizeMatchedAndColumns.Count > 0)
                {
                    CachedMatchFilter = CachedMatchFilter + " AND (" + string.Join(" AND ", context.SynchronizeMatchedAndColumns.Select(ColumnNameFormatter.FormatAndCondition)) + ")";
                }
                if (!string.IsNullOrEmpty(operation.SynchronizeMatchedAndFormula))
                {
                    CachedMatchFilter = CachedMatchFilter + " AND ( " + operation.SynchronizeMatchedAndFormula + " ) ";
                }
            }
        }

        return CachedMatchFilter;
    }

    /// <summary>
    /// Only Synchronize is supported. An explicit ColumnSynchronizeDeleteKeySubsetFormula replaces
    /// the whole condition. Several subset columns go through GetKeyJoinCondition, while a single
    /// column uses plain equality or its mapping's synchronize formula. The result fills
    /// @(Model.PrimaryKeyStagingJoinSubset) inside the EXISTS clause.
    /// </summary>
    public string BuildSubsetFilter(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedSubsetJoin))
        {
            if (batch.Operation.ActionType != BulkOperationActionType.Synchronize)
            {
                // The throw comes before anything is cached, so a later call with another
                // operation checks the action again.
                throw new Exception("Unsupported Action!!!");
            }

            if (!string.IsNullOrEmpty(batch.Operation.ColumnSynchronizeDeleteKeySubsetFormula))
            {
                CachedSubsetJoin = batch.Operation.ColumnSynchronizeDeleteKeySubsetFormula;
            }
            else if (batch.Operation.Context.SubsetColumns.Count > 1)
            {
                CachedSubsetJoin = string.Join(" AND ", batch.Operation.Context.SubsetColumns.Select(column => GetKeyJoinCondition(batch, column)));
            }
            else
            {
                CachedSubsetJoin = string.Join(" AND ", batch.Operation.Context.SubsetColumns.Select(column =>
                {
                    if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeySynchronize))
                    {
                        return "DestinationTable." + column.EscapedName + " = " + column.Mapping.FormulaPrimaryKeySynchronize;
                    }
                    return "DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName;
                }));
            }
        }

        return CachedSubsetJoin;
    }

    /// <summary>
    /// Output is used when ForceOutput is set or the context reports delete output. The cached text
    /// keeps the staging and table-name placeholders, and the command text is replaced (not
    /// appended), so anything the command held before is discarded.
    /// </summary>
    public void AppendDeleteCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedDeleteSql))
        {
            BulkOperation operation = batch.Operation;
            bool useOutput = operation.ForceOutput || operation.Context.HasDeleteOutput;
            string sql = useOutput ? MergeDeleteReturningTemplate : MergeDeleteTemplate;
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(batch))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", BuildAdditionalFilter(batch));
            if (useOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(batch));
            }
            CachedDeleteSql = sql;
        }

        // The staging source is expanded first, and its parameters are added to the command here.
        // The table names are substituted afterwards, including the one the delete template itself
        // references.
        command.CommandText = ExpandSqlTemplate(batch, command, CachedDeleteSql)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Builds and caches the insert statement, choosing between the SELECT and VALUES forms,
    /// optional output, a prefix that lists NOACTION rows, and the WHERE or ON CONFLICT clause.
    /// Each call then adds the batch's staging source and replaces the command text.
    /// </summary>
    public void AppendInsertCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedInsertSql))
        {
            BulkOperation operation = batch.Operation;
            // Any output column or ForceOutput switches to the RETURNING templates.
            bool useOutput = operation.ForceOutput || operation.Context.OutputColumns.Count > 0;
            string insertStagingNames = GetInsertStagingNames(batch);
            // No insertable staging value means the VALUES (DEFAULT) form is used.
            bool hasNoColumn = insertStagingNames.Length == 0;

            // ON CONFLICT DO NOTHING needs columns to insert and cannot be combined with output.
            if (operation.UsePostgreSqlInsertOnConflictDoNothing && (hasNoColumn || useOutput))
            {
                throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used when there is no column to insert or column values to output.");
            }

            // ON CONFLICT needs every key column in the insert list, so an identity key has to be
            // inserted explicitly through InsertKeepIdentity.
            if (operation.UsePostgreSqlInsertOnConflictDoNothing && !operation.Context.PrimaryKeyColumns.All(column => GetInsertableColumns(batch).Contains(column)))
            {
                throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `InsertKeepIdentity = true`.");
            }

            string sql;
            if (!hasNoColumn)
            {
                sql = useOutput ? InsertSelectReturningTemplate : InsertSelectTemplate;
            }
            else
            {
                sql = useOutput ? InsertValuesReturningTemplate : InsertValuesTemplate;
                // This throw happens before anything is cached, so every call with the same
                // options fails the same way.
                if (operation.InsertIfNotExists)
                {
                    throw new Exception("Oops! The option `InsertIfNotExists` cannot be used if there is no columns to insert and our library need to output values.");
                }
            }

            // The NOACTION select runs before the insert, so it lists only rows whose key existed
            // beforehand. Its key-join placeholder is replaced here because the WhereNotExists
            // text already holds an expanded join.
            if (operation.InsertIfNotExists && useOutput && !hasNoColumn)
            {
                // Both prefix branches set hasNoActionOutput on the operation whenever a NOACTION
                // result set is placed ahead of the insert.
                operation.hasNoActionOutput = true;
                sql = NoActionOutputSelectTemplate + " " + sql;
                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(batch));
            }
            else if (!string.IsNullOrEmpty(operation.InsertStagingTableFilterFormula) && useOutput)
            {
                if (hasNoColumn)
                {
                    throw new Exception("Oops! The option `InsertStagingTableFilterFormula` cannot be used if there is no columns to insert and our library need to output values.");
                }
                operation.hasNoActionOutput = true;
                // The filter formula goes into this select's WHERE, and it also becomes the
                // insert's WHERE just below.
                sql = FilterOutputSelectTemplate.Replace("@(Model.FormulaWhereFilter)", operation.InsertStagingTableFilterFormula) + " " + sql;
            }

            // A staging filter formula takes the place of the InsertIfNotExists clause. With both
            // set, the insert is restricted only by the formula; the NOT EXISTS and ON CONFLICT
            // clauses are left out.
            sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(batch))
                .Replace("@(Model.WhereNotExists)", !string.IsNullOrEmpty(operation.InsertStagingTableFilterFormula) ? Environment.NewLine + "WHERE " + operation.InsertStagingTableFilterFormula : BuildInsertNotExistsClause(batch))
                .Replace("@(Model.InsertStagingNames)", insertStagingNames);

            string overriding = "";
            if (operation.UsePostgreSqlInsertOverridingSystemValue)
            {
                overriding = OverridingSystemValueText;
            }
            else if (operation.UsePostgreSqlInsertOverridingUserValue)
            {
                overriding = OverridingUserValueText;
            }
            sql = sql.Replace("@(Model.Overriding)", overriding);

            // The flag only ever turns on, and it makes every later call expand the VALUES list.
            if (hasNoColumn)
            {
                UsesEmptyValueList = true;
            }

            if (useOutput)
            {
                sql = sql.Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(batch));
            }

            CachedInsertSql = sql;
        }

        string commandSql = CachedInsertSql;
        if (UsesEmptyValueList)
        {
            // RowCount is the batch's first row index and BatchNumber its last, both inclusive.
            // RowCount 10 and BatchNumber 12 give 3 rows, rendered "(DEFAULT), (DEFAULT),
            // (DEFAULT)".
            int rowCount = batch.BatchNumber - batch.RowCount + 1;
            var values = new StringBuilder();
            for (int index = 0; index < rowCount; index++)
            {
                if (index > 0)
                {
                    values.Append(", ");
                }
                values.Append("(DEFAULT)");
            }
            commandSql = commandSql.Replace("@(Model.EmptyValueList)", values.ToString());
        }

        // The empty-values statement still goes through ExpandSqlTemplate, so parameters or range
        // parameters are added to the command even though the VALUES text does not use them.
        command.CommandText = ExpandSqlTemplate(batch, command, commandSql)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Handles both Merge and Synchronize. Because GetConflictColumns throws for any other action
    /// type, other operations fail here. The statement is assembled from three facts (update
    /// columns, insert columns, output), checked against the on-conflict options, cached, and then
    /// expanded for each batch.
    /// </summary>
    public void AppendMergeCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedMergeSql))
        {
            BulkOperation operation = batch.Operation;
            bool useOutput = operation.ForceOutput || operation.Context.OutputColumns.Count > 0;
            string sql = null;
            string insertColumnNames = GetInsertColumnNames(batch);
            bool hasUpdate = TriggerHelper.HasUpdateColumns(batch);
            // With output but nothing to update, matched rows are reported through a select placed
            // before the insert instead of through an UPDATE ... RETURNING.
            bool outputWithoutUpdate = !hasUpdate && useOutput;
            bool hasInsert = true;

            // With no insert columns, or with the action's ignore-insert flag set, the merge turns
            // into an update-only statement.
            if (insertColumnNames.Length == 0
                || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeIgnoreInsert)
                || (operation.ActionType == BulkOperationActionType.Merge && operation.IgnoreOnMergeInsert))
            {
                hasInsert = false;
            }

            // These checks run in order and throw on the first violated option. Because they run
            // before caching, every call fails the same way.
            if (operation.UsePostgreSqlInsertOnConflictDoNothing && (!hasInsert || useOutput))
            {
                throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used when there is no column to insert or column values to output.");
            }

            if (operation.UsePostgreSqlInsertOnConflictDoNothing && !operation.Context.PrimaryKeyColumns.All(column => GetInsertableColumns(batch).Contains(column)))
            {
                throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `MergeKeepIdentity = true` or `SynchronizeKeepIdentity = true`.");
            }

            if (operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !hasInsert)
            {
                throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there is no column to insert.");
            }

            if (operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && useOutput)
            {
                throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there are column values to output.");
            }

            if (operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !operation.Context.PrimaryKeyColumns.All(column => GetInsertableColumns(batch).Contains(column)))
            {
                throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `MergeKeepIdentity = true` or `SynchronizeKeepIdentity = true`.");
            }

            if (operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !hasUpdate && hasInsert)
            {
                throw new Exception("Oops! the `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there is no column to update.");
            }

            // The on-conflict templates apply only when there is no output, because the checks
            // above already reject the on-conflict options together with output. If both
            // on-conflict options are set, DO UPDATE wins because it is assigned last.
            if (hasUpdate && hasInsert)
            {
                string upsertSql = MergeUpdateInsertTemplate;
                if (operation.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    upsertSql = PostgresUpsertNothingTemplate;
                }
                if (operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                {
                    upsertSql = PostgresUpsertUpdateTemplate;
                }
                sql = useOutput ? MergeUpdateInsertReturningTemplate : upsertSql;
            }
            else if (!hasUpdate && hasInsert)
            {
                string insertSql = InsertNotExistsOrderedTemplate;
                if (operation.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    insertSql = PostgresInsertOrderedNothingTemplate;
                }
                sql = useOutput ? InsertNotExistsOrderedReturningTemplate : insertSql;
            }
            else if (hasUpdate && !hasInsert)
            {
                sql = useOutput ? MergeUpdateReturningOnlyTemplate : MergeUpdateOnlyTemplate;
            }
            else
            {
                throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
            }

            // The pre-update select is placed first when output is forced, or when output is
            // wanted and a matched filter or formula could leave some matched rows un-updated.
            // Because it runs before the update, it reads the old destination values.
            if (!outputWithoutUpdate
                && (operation.ForceOutput
                    || (useOutput && (!string.IsNullOrEmpty(operation.MergeMatchedAndFormula) || operation.Context.MergeMatchedOrColumns.Count > 0 || operation.Context.MergeMatchedAndColumns.Count > 0))))
            {
                sql = MergeOutputSelectTemplate + Environment.NewLine + sql;
            }
            else if (outputWithoutUpdate)
            {
                // With output but no update, the existing rows are listed as 'UPDATE' when
                // ForceOutputFromUnmodifiedRow is set and as 'NOACTION' otherwise.
                sql = (operation.ForceOutputFromUnmodifiedRow ? UpdateOutputSelectTemplate : NoActionOutputSelectTemplate) + " " + sql;
            }

            // The placeholders are replaced after the prefix is attached, so the prefix's key join
            // and filter are filled too. The conflict list is built only when an on-conflict
            // option is set.
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(batch))
                .Replace("@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)", GetConflictColumns(batch))
                .Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetColumns(batch))
                .Replace("@(Model.InsertColumnNames)", insertColumnNames)
                .Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(batch))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", BuildAdditionalFilter(batch));

            string overriding = "";
            if (operation.UsePostgreSqlInsertOverridingSystemValue)
            {
                overriding = OverridingSystemValueText;
            }
            else if (operation.UsePostgreSqlInsertOverridingUserValue)
            {
                overriding = OverridingUserValueText;
            }
            sql = sql.Replace("@(Model.Overriding)", overriding);

            // Output columns are replaced last, covering both the prefix and the main statement.
            if (useOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(batch))
                    .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(batch));
            }

            CachedMergeSql = sql;
        }

        // The per-batch step matches AppendDeleteCommand: the staging source is expanded, its
        // parameters are created, then the names are substituted and the command text is replaced.
        command.CommandText = ExpandSqlTemplate(batch, command, CachedMergeSql)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Direct batches inline the rows as parameters; any other ColumnKind reads a ZZZ_Index range
    /// from the batch's temporary table.
    /// </summary>
    public string ExpandSqlTemplate(BulkBatch batch, DbCommand command, string sql)
    {
        sql = batch.Options == ColumnKind.Direct ? BuildStagingValuesSource(batch, command, sql) : BuildTemporarySelectCommand(batch, command, sql);
        return sql;
    }

    /// <summary>
    /// Emits one SELECT of parameters per row from RowCount to BatchNumber, joined with UNION ALL,
    /// and adds one typed parameter per row and column without a value. AssignParameterValues later
    /// finds these parameters by the same names. Delete operations use the delete key columns, or
    /// all delete columns when there are no key columns; every other operation uses the
    /// temporary-table columns.
    /// </summary>
    public virtual string BuildStagingValuesSource(BulkBatch batch, DbCommand command, string sql)
    {
        BulkOperation operation = batch.Operation;
        List<ColumnMapping2> columns = operation.ActionType == BulkOperationActionType.Delete
            ? (operation.Context.DeleteKeyColumns.Count > 0 ? operation.Context.DeleteKeyColumns : operation.Context.DeleteColumns)
            : operation.Context.TemporaryTableColumns;
        var selects = new List<string>();
        bool isNodaTimeConnection = CoreExtensions.IsNodaTimeConnection(command.Connection);

        for (int row = batch.RowCount; row <= batch.BatchNumber; row++)
        {
            var values = new List<string>();
            for (int index = 0; index < columns.Count; index++)
            {
                ColumnMapping2 column = columns[index];
                // Names are relative to the batch unless UseAbsoluteParameterIndex is set. With
                // RowCount 10, row 12 and column 3, the name is "@" + prefix + "2_3" + suffix, or
                // "12_3" in absolute mode.
                string rowPrefix = !operation.UseAbsoluteParameterIndex ? (row - batch.RowCount).ToString() + "_" : row.ToString() + "_";
                string parameterName = "@" + operation.CommandParameterPrefix + rowPrefix + index + operation.CommandParameterSuffix;
                string castStart = "";
                string castEnd = "";

                // Columns declared json or jsonb get their parameter wrapped in a CAST to that
                // type. The type-name check ignores case.
                if (column.Column != null && column.Column.DataTypeName != null)
                {
                    if (column.Column.DataTypeName.Equals("json", StringComparison.OrdinalIgnoreCase))
                    {
                        castStart = "CAST(";
                        castEnd = " AS json)";
                    }
                    else if (column.Column.DataTypeName.Equals("jsonb", StringComparison.OrdinalIgnoreCase))
                    {
                        castStart = "CAST(";
                        castEnd = " AS jsonb)";
                    }
                }

                // Each value is aliased to the column's staging name, so the templates can refer
                // to StagingTable.<staging name>.
                values.Add(castStart + parameterName + castEnd + " AS " + column.StagingName);

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;

                // Without a NodaTime connection and without UsePostgreSqlTimeZone, a column whose
                // type code is 26 gets a parameter of code 21. AssignParameterValues switches it
                // back to 26 when the value is a DateTimeOffset.
                if (!isNodaTimeConnection && !operation.UsePostgreSqlTimeZone && column.Column.DbType != null && column.Column.DbType.ToString() == "26")
                {
                    ParameterValueSetter(parameter, 21);
                }
                else if (column.Column.DbType != null)
                {
                    ParameterValueSetter(parameter, column.Column.DbType);
                }
                else
                {
                    // A column with no DbType gets its parameter type from UdtTypeName instead.
                    ParameterBinding.SetTypeName(parameter, column.Column.UdtTypeName);
                }

                parameter.Size = column.Column.Size;
                command.Parameters.Add(parameter);
            }

            selects.Add("SELECT " + string.Join(", ", values));
        }

        // Two rows give "SELECT p0_0 AS a, p0_1 AS b", a newline, then "UNION ALL SELECT p1_0 AS
        // a, p1_1 AS b".
        string stagingSql = string.Join(Environment.NewLine + "UNION ALL ", selects);

        // Duplicate keys are collapsed to the last row unless the insert is plain (no
        // InsertIfNotExists, no key formula, no staging filter). A plain insert matches nothing by
        // key, so it keeps every row.
        if (!(operation.ActionType == BulkOperationActionType.Insert && !operation.InsertIfNotExists && string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula) && string.IsNullOrEmpty(operation.InsertStagingTableFilterFormula)))
        {
            if (operation.AllowDuplicateKeys && operation.Context.PrimaryKeyColumns.Count > 0)
            {
                stagingSql = SelectLatestRowTemplate.Replace("@(Model.StagingTableTemplate)", stagingSql)
                    .Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.Context.PrimaryKeyColumns.Select(column => column.StagingName)));
            }
        }

        // Replace substitutes every occurrence. Templates that contain the staging source twice
        // get two identical copies that refer to the same parameters, and those parameters were
        // created only once.
        sql = sql.Replace("@(Model.StagingTable)", stagingSql);
        return sql;
    }

    /// <summary>
    /// Replaces the staging source with an inclusive ZZZ_Index range read from the batch's
    /// temporary table, and adds the two bound parameters without values. In absolute mode with
    /// RowCount 10, the names are "@" + prefix + "10_IndexStart" + suffix and "@" + prefix +
    /// "10_IndexEnd" + suffix.
    /// </summary>
    public string BuildTemporarySelectCommand(BulkBatch batch, DbCommand command, string sql)
    {
        BulkOperation operation = batch.Operation;
        string rowPrefix = operation.UseAbsoluteParameterIndex ? batch.RowCount.ToString() + "_" : "";
        string indexStartName = "@" + operation.CommandParameterPrefix + rowPrefix + "IndexStart" + operation.CommandParameterSuffix;
        string indexEndName = "@" + operation.CommandParameterPrefix + rowPrefix + "IndexEnd" + operation.CommandParameterSuffix;
        string stagingSql = SelectRangeTemplate;

        // The same duplicate-key rule applies as for inline rows, here wrapped around the range
        // select.
        if (!(operation.ActionType == BulkOperationActionType.Insert && !operation.InsertIfNotExists && string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula) && string.IsNullOrEmpty(operation.InsertStagingTableFilterFormula)))
        {
            if (operation.AllowDuplicateKeys && operation.Context.PrimaryKeyColumns.Count > 0)
            {
                stagingSql = SelectLatestRowTemplate.Replace("@(Model.StagingTableTemplate)", stagingSql)
                    .Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.Context.PrimaryKeyColumns.Select(column => column.StagingName)));
            }
        }

        sql = sql.Replace("@(Model.StagingTable)", stagingSql)
            .Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.IndexStart)", indexStartName)
            .Replace("@(Model.IndexEnd)", indexEndName);

        // Both bounds are Int32 parameters; SetRangeParameters or SetFullRangeParameters later
        // look them up by these exact names.
        DbParameter indexStart = command.CreateParameter();
        indexStart.ParameterName = indexStartName;
        indexStart.DbType = DbType.Int32;
        command.Parameters.Add(indexStart);

        DbParameter indexEnd = command.CreateParameter();
        indexEnd.ParameterName = indexEndName;
        indexEnd.DbType = DbType.Int32;
        command.Parameters.Add(indexEnd);

        return sql;
    }

    /// <summary>
    /// Not cached: each call rebuilds the statement and appends it with +=, after whatever the
    /// command already holds. Soft delete picks the UPDATE templates and hard delete picks the
    /// DELETE templates. Either can be limited to a subset, and output is available only for hard
    /// deletes.
    /// </summary>
    public void AppendSynchronizeDeleteCommand(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;
        bool useSoftDelete = !string.IsNullOrEmpty(batch.Operation.SynchronizeSoftDeleteFormula);
        bool useOutput = operation.ForceOutput;
        bool useSubset = operation.Context.SubsetColumns.Count > 0 || !string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormula);

        // Soft delete is rejected together with ForceOutput, because the UPDATE templates have no
        // RETURNING clause.
        if (useSoftDelete && useOutput)
        {
            throw new Exception("Oops! some options such as `Audit`, `UseRowAffected` are not yet compatible with `SynchronizeSoftDeleteFormula`.");
        }

        string sql = useSoftDelete
            ? (useSubset ? UpdateWithSubsetTemplate : UpdateNotExistsTemplate)
            : useSubset
                ? (useOutput ? DeleteWithSubsetReturningTemplate : DeleteWithSubsetTemplate)
                : (useOutput ? DeleteReturningTemplate : DeleteNotExistsTemplate);

        // SynchronizePrimaryKeyAndFormulaDelete is added only here. GetPrimaryKeyJoin does not add
        // a formula for Synchronize, so merge statements built from the same cached join never see
        // it.
        string keyJoin = GetPrimaryKeyJoin(batch);
        if (operation.ActionType == BulkOperationActionType.Synchronize && !string.IsNullOrEmpty(batch.Operation.SynchronizePrimaryKeyAndFormulaDelete))
        {
            keyJoin = keyJoin + " AND ( " + batch.Operation.SynchronizePrimaryKeyAndFormulaDelete + " )";
        }

        if (useSoftDelete)
        {
            sql = sql.Replace("@(Model.Formula)", batch.Operation.SynchronizeSoftDeleteFormula);
        }

        // Unlike the other Append methods, this one substitutes the destination name before
        // expansion. The destination filter is appended as an AND group, or removed when it is
        // empty.
        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.TableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin)
            .Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )");

        if (useSubset)
        {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", BuildSubsetFilter(batch));
        }

        sql = ExpandSqlTemplate(batch, command, sql);

        if (useOutput)
        {
            // Output columns are substituted after expansion, which works because the staging
            // source text has no @(Model.OutputDeleted) placeholder.
            sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(batch));
        }

        command.CommandText += sql;
    }

    public void AppendCreateTempTableCommand(BulkBatch batch, DbCommand command)
    {
        // The column list comes from GetDeleteSelectColumns, which fits the SELECT form of the
        // non-Azure template.
        string sql = batch.Operation.Context.InformationSchemaTable.IsSqlAzure ? CreateTempTableWithPrimaryKeyTemplate : CreateTempTableTemplate;
        sql = sql.Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.TemporaryTableNamePK)", batch.TableName.Replace(".", ""))
            .Replace("@(Model.TemporaryTableColumnCreate)", GetDeleteSelectColumns(batch))
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName);
        command.CommandText += sql;
    }

    public void AppendDropTableCommand(BulkBatch batch, DbCommand command)
    {
        string sql = DropTableTemplate.Replace("@(Model.TemporaryTableName)", batch.TableName);
        command.CommandText += sql;
    }

    /// <summary>
    /// Uses an UPDATE ... FROM with optional RETURNING. Only ForceOutput adds the pre-update
    /// select, so output columns alone return the updated values.
    /// </summary>
    public void AppendUpdateCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedUpdateSql))
        {
            BulkOperation operation = batch.Operation;
            bool useOutput = operation.ForceOutput || operation.Context.OutputColumns.Count > 0;
            string sql = useOutput ? MergeUpdateReturningTemplate : MergeUpdateTemplate;

            if (operation.ForceOutput)
            {
                sql = MergeOutputSelectTemplate + Environment.NewLine + sql;
            }

            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(batch))
                .Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetColumns(batch))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", BuildAdditionalFilter(batch));

            if (useOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(batch))
                    .Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(batch));
            }

            CachedUpdateSql = sql;
        }

        command.CommandText = ExpandSqlTemplate(batch, command, CachedUpdateSql)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Synchronize, SaveChanges, Upsert and Output all just fill in parameter values here. The
    /// command text and parameters have to be built beforehand, for example by AppendMergeCommand
    /// or AppendSynchronizeDeleteCommand.
    /// </summary>
    public void AppendSynchronizeCommand(BulkBatch batch, DbCommand command)
    {
        AppendCommandByMode(batch, command);
    }

    public void AppendSaveChangesCommand(BulkBatch batch, DbCommand command)
    {
        AppendCommandByMode(batch, command);
    }

    public void AppendUpsertCommand(BulkBatch batch, DbCommand command)
    {
        AppendCommandByMode(batch, command);
    }

    /// <summary>
    /// Direct batches get their row values; all other batches get their ZZZ_Index bounds.
    /// </summary>
    public void AppendCommandByMode(BulkBatch batch, DbCommand command)
    {
        if (batch.Options == ColumnKind.Direct)
        {
            AssignParameterValues(batch, command);
            return;
        }

        SetRangeParameters(batch, command);
    }

    /// <summary>
    /// Walks the same rows and columns, in the same order, that BuildStagingValuesSource used to
    /// name the parameters. The column lists and name rules must match it exactly, or the lookups
    /// by name fail.
    /// </summary>
    public void AssignParameterValues(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;
        List<ColumnMapping2> columns = operation.ActionType == BulkOperationActionType.Delete
            ? (operation.Context.DeleteKeyColumns.Count > 0 ? operation.Context.DeleteKeyColumns : operation.Context.DeleteColumns)
            : operation.Context.TemporaryTableColumns;
        bool convertEnumValues = CoreExtensions.RequiresEnumConversion(command.Connection);
        bool isNodaTimeConnection = CoreExtensions.IsNodaTimeConnection(command.Connection);

        for (int row = batch.RowCount; row <= batch.BatchNumber; row++)
        {
            // The source is advanced once per row, so the source's records pair in order with
            // RowCount..BatchNumber.
            batch.Destination.MoveNext();

            for (int index = 0; index < columns.Count; index++)
            {
                ColumnMapping2 column = columns[index];
                string rowPrefix = !operation.UseAbsoluteParameterIndex ? (row - batch.RowCount).ToString() + "_" : row.ToString() + "_";
                string parameterName = "@" + operation.CommandParameterPrefix + rowPrefix + index + operation.CommandParameterSuffix;
                object value = batch.Destination.GetValue(column.Binding);

                // When the connection needs enum conversion, an enum value becomes its underlying
                // numeric type. This is skipped for columns that have a Column but no DbType.
                if (value != null && convertEnumValues && value.GetType().IsEnum
                    && (column.Column == null || column.Column.DbType != null))
                {
                    Type underlyingType = Enum.GetUnderlyingType(value.GetType());
                    value = Convert.ChangeType(value, underlyingType);
                }

                // Any enum still left is cast to int for columns whose type code is 9.
                if (value != null && column.Column.DbType != null && column.Column.DbType.ToString() == "9" && value.GetType().IsEnum)
                {
                    value = (int)value;
                }

                Type valueType = value == null ? typeof(object) : value.GetType();

                // NodaTime values are recognised by their namespace prefix. A null value becomes
                // typeof(object) and skips this block.
                if (valueType.FullName.StartsWith("NodaTime."))
                {
                    if (isNodaTimeConnection)
                    {
                        // The provider's NpgsqlDbType is read through dynamic, because DbParameter
                        // does not expose it.
                        int currentType = (int)((dynamic)command.Parameters[parameterName]).NpgsqlDbType;

                        if (valueType.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                        {
                            // On a NodaTime connection, Instant needs code 26, LocalDateTime code
                            // 21 and LocalDate code 7. The type is reset only when it differs from
                            // what the parameter already has.
                            if (currentType != 26)
                            {
                                ParameterValueSetter(command.Parameters[parameterName], 26);
                            }
                        }
                        else if (valueType.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                        {
                            if (currentType != 21)
                            {
                                ParameterValueSetter(command.Parameters[parameterName], 21);
                            }
                        }
                        else if (valueType.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                        {
                            if (currentType != 7)
                            {
                                ParameterValueSetter(command.Parameters[parameterName], 7);
                            }
                        }
                        else
                        {
                            // Any other NodaTime type on a NodaTime connection throws.
                            throw new Exception("Oops! The current type `" + valueType.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                        }
                    }
                    else if (column.Column.DbType != null)
                    {
                        int columnType = (int)column.Column.DbType;
                        if (columnType != (int)((dynamic)command.Parameters[parameterName]).NpgsqlDbType)
                        {
                            ParameterValueSetter(command.Parameters[parameterName], (int)column.Column.DbType);
                        }
                    }
                }

                // A DateTimeOffset in a parameter left at code 21 (see BuildStagingValuesSource)
                // is switched to 26.
                if (value is DateTimeOffset)
                {
                    if ((int)((dynamic)command.Parameters[parameterName]).NpgsqlDbType == 21)
                    {
                        ParameterValueSetter(command.Parameters[parameterName], 26);
                    }
                }

                // Null values are sent as DBNull.Value, because a parameter whose Value is null is
                // not sent as SQL NULL.
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// The names must match those built in BuildTemporarySelectCommand. With RowCount 10 and
    /// BatchNumber 14 the range becomes 10..14.
    /// </summary>
    public void SetRangeParameters(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;
        string rowPrefix = operation.UseAbsoluteParameterIndex ? batch.RowCount.ToString() + "_" : "";
        string indexStartName = "@" + operation.CommandParameterPrefix + rowPrefix + "IndexStart" + operation.CommandParameterSuffix;
        string indexEndName = "@" + operation.CommandParameterPrefix + rowPrefix + "IndexEnd" + operation.CommandParameterSuffix;

        command.Parameters[indexStartName].Value = batch.RowCount;
        command.Parameters[indexEndName].Value = batch.BatchNumber;
    }

    /// <summary>
    /// A range from 0 to int.MaxValue covers every ZZZ_Index, so the range select returns the whole
    /// temporary table.
    /// </summary>
    public void SetFullRangeParameters(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;
        string rowPrefix = operation.UseAbsoluteParameterIndex ? batch.RowCount.ToString() + "_" : "";
        string indexStartName = "@" + operation.CommandParameterPrefix + rowPrefix + "IndexStart" + operation.CommandParameterSuffix;
        string indexEndName = "@" + operation.CommandParameterPrefix + rowPrefix + "IndexEnd" + operation.CommandParameterSuffix;

        command.Parameters[indexEndName].Value = int.MaxValue;
        command.Parameters[indexStartName].Value = 0;
    }

    /// <summary>
    /// Like the other AppendCommandByMode wrappers, this only fills in values on a command that is
    /// already built.
    /// </summary>
    public void AppendOutputCommand(BulkBatch batch, DbCommand command)
    {
        AppendCommandByMode(batch, command);
    }

    /// <summary>
    /// Escaped destination names of the insertable columns, joined with ", ". They must line up
    /// one-for-one with GetInsertStagingNames.
    /// </summary>
    public string GetInsertColumnNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedInsertColumnNames))
        {
            CachedInsertColumnNames = string.Join(", ", GetInsertableColumns(batch).Select(column => column.EscapedName));
        }

        return CachedInsertColumnNames;
    }

    /// <summary>
    /// Repeats the GetInsertableColumns filter inline over the same source lists, so the Nth value
    /// lines up with the Nth insert column. Changing one filter without the other would misalign
    /// the columns and values.
    /// </summary>
    public string GetInsertStagingNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedInsertStagingNames))
        {
            BulkOperation operation = batch.Operation;
            List<ColumnMapping2> columns;
            if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity)
                || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity)
                || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity))
            {
                columns = operation.Context.InsertColumnsWithIdentity;
            }
            else
            {
                columns = operation.Context.InsertColumns;
            }

            IEnumerable<ColumnMapping2> insertColumns = columns.Where(column =>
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
            });

            // A mapping with a resolved insert formula supplies that formula as the value;
            // otherwise the staging column is used.
            CachedInsertStagingNames = string.Join(", ", insertColumns.Select(column =>
                column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.ResolvedFormulaInsert)
                    ? column.Mapping.ResolvedFormulaInsert
                    : column.StagingName));
        }

        return CachedInsertStagingNames;
    }

    /// <summary>
    /// Each destination column is aliased as its name plus "_zzzdeleted". With no columns the list
    /// becomes "1", so the RETURNING and SELECT lists that follow a comma stay valid SQL.
    /// </summary>
    public string GetOutputDeletedColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedOutputDeletedColumns))
        {
            CachedOutputDeletedColumns = string.Join(", ", batch.Operation.Context.OutputDeletedColumns.Select(column => "DestinationTable." + column.EscapedName + " AS \"" + column.Name + "_zzzdeleted\""));
            if (string.IsNullOrEmpty(CachedOutputDeletedColumns))
            {
                CachedOutputDeletedColumns = "1";
            }
        }

        return CachedOutputDeletedColumns;
    }

    /// <summary>
    /// Same rule as the deleted list, with a "_zzzinserted" suffix and the same "1" fallback.
    /// </summary>
    public string GetOutputInsertedColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedOutputInsertedColumns))
        {
            CachedOutputInsertedColumns = string.Join(", ", batch.Operation.Context.OutputInsertedColumns.Select(column => "DestinationTable." + column.EscapedName + " AS \"" + column.Name + "_zzzinserted\""));
            if (string.IsNullOrEmpty(CachedOutputInsertedColumns))
            {
                CachedOutputInsertedColumns = "1";
            }
        }

        return CachedOutputInsertedColumns;
    }

    /// <summary>
    /// Builds a full CREATE statement, not just a column list. It holds ZZZ_Index, an action
    /// column, and the deleted or inserted output columns, or a placeholder INT column when a list
    /// is empty. The result is cached whatever flags are passed, so later calls get the first
    /// call's shape, with @(Model.TemporaryTableName) and related placeholders still unreplaced.
    /// </summary>
    public string GetTempTableColumnDefinitions(BulkBatch batch, bool includeDeleted, bool includeInserted)
    {
        if (string.IsNullOrEmpty(CachedTempTableColumns))
        {
            var context = batch.Operation.Context;
            string sql = context.InformationSchemaTable.IsSqlAzure ? CreateTempTableWithPrimaryKeyTemplate : CreateTempTableTemplate;
            var columns = new List<string>();
            columns.Add("ZZZ_Index INT NULL");
            columns.Add("[$action] VARCHAR(100) NULL");

            if (includeDeleted && context.OutputDeletedColumns != null)
            {
                if (context.OutputDeletedColumns.Count > 0)
                {
                    columns.AddRange(context.OutputDeletedColumns.Select(column => column.StagingName + " " + column.Column.TypeDeclaration));
                }
                else
                {
                    columns.Add("ZZZ_Deleted INT NULL");
                }
            }

            if (includeInserted && context.OutputInsertedColumns != null)
            {
                if (context.OutputInsertedColumns.Count > 0)
                {
                    columns.AddRange(context.OutputInsertedColumns.Select(column => column.StagingName + " " + column.Column.TypeDeclaration));
                }
                else
                {
                    columns.Add("ZZZ_Inserted INT NULL");
                }
            }

            sql = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columns));
            CachedTempTableColumns = sql;
        }

        return CachedTempTableColumns;
    }

    /// <summary>
    /// The cached text still contains @(Model.TemporaryTableName) for the caller to replace.
    /// </summary>
    public string GetDropTableSql(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedDropTableSql))
        {
            CachedDropTableSql = DropTableTemplate;
        }

        return CachedDropTableSql;
    }

    /// <summary>
    /// @(Model.OutputTableName) is likewise left for the caller to replace.
    /// </summary>
    public string GetOutputSelectSql(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedOutputSelectSql))
        {
            CachedOutputSelectSql = SelectOutputTemplate;
        }

        return CachedOutputSelectSql;
    }

    /// <summary>
    /// Builds the key condition used to match destination rows to staging rows, cached separately
    /// for each action type. When DisablePrimaryKeyNullCheck is off and the key has several
    /// columns, each column goes through GetKeyJoinCondition; otherwise plain equalities or the
    /// mapping's action formula are joined with AND. Action-level AND formulas are appended for
    /// Insert, Update, Delete and Merge.
    /// </summary>
    public string GetPrimaryKeyJoin(BulkBatch batch)
    {
        BulkOperation operation = batch.Operation;
        List<ColumnMapping2> keyColumns = operation.Context.PrimaryKeyColumns;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(CachedInsertKeyJoin))
            {
                // For ON CONFLICT, the key is returned as a column list. Every key column's
                // escaped name must equal its staging name, ignoring case, and no extra key
                // formula may be set.
                if (operation.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used with the `InsertPrimaryKeyAndFormula` option.");
                    }

                    if (keyColumns.Any(column => !column.EscapedName.Equals(column.StagingName, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used with primary key columns that doesn't exists in the database.");
                    }

                    CachedInsertKeyJoin = string.Join(", ", keyColumns.Select(column => column.EscapedName));
                }
                else if (!operation.DisablePrimaryKeyNullCheck && keyColumns.Count > 1)
                {
                    CachedInsertKeyJoin = string.Join(" AND ", keyColumns.Select(column => GetKeyJoinCondition(batch, column)));
                }
                else
                {
                    // The simple Insert join ignores mapping formulas. For a key Id it yields
                    // "DestinationTable.<escaped Id> = StagingTable.<staging Id>".
                    CachedInsertKeyJoin = string.Join(" AND ", keyColumns.Select(column => "DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName));
                }

                if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
                {
                    // The formula is appended as an AND group, so it narrows the match for every
                    // key.
                    CachedInsertKeyJoin = CachedInsertKeyJoin + " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return CachedInsertKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(CachedUpdateKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && keyColumns.Count > 1)
                {
                    CachedUpdateKeyJoin = string.Join(" AND ", keyColumns.Select(column => GetKeyJoinCondition(batch, column)));
                }
                else
                {
                    CachedUpdateKeyJoin = string.Join(" AND ", keyColumns.Select(column =>
                    {
                        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyUpdate))
                        {
                            return "DestinationTable." + column.EscapedName + " = " + column.Mapping.FormulaPrimaryKeyUpdate;
                        }
                        return "DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName;
                    }));
                }

                if (!string.IsNullOrEmpty(operation.UpdatePrimaryKeyAndFormula))
                {
                    CachedUpdateKeyJoin = CachedUpdateKeyJoin + " AND ( " + operation.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return CachedUpdateKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeleteKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && keyColumns.Count > 1)
                {
                    CachedDeleteKeyJoin = string.Join(" AND ", keyColumns.Select(column => GetKeyJoinCondition(batch, column)));
                }
                else
                {
                    CachedDeleteKeyJoin = string.Join(" AND ", keyColumns.Select(column =>
                    {
                        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyDelete))
                        {
                            return "DestinationTable." + column.EscapedName + " = " + column.Mapping.FormulaPrimaryKeyDelete;
                        }
                        return "DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName;
                    }));
                }

                if (!string.IsNullOrEmpty(operation.DeletePrimaryKeyAndFormula))
                {
                    CachedDeleteKeyJoin = CachedDeleteKeyJoin + " AND ( " + operation.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return CachedDeleteKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(CachedMergeKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && keyColumns.Count > 1)
                {
                    CachedMergeKeyJoin = string.Join(" AND ", keyColumns.Select(column => GetKeyJoinCondition(batch, column)));
                }
                else
                {
                    CachedMergeKeyJoin = string.Join(" AND ", keyColumns.Select(column =>
                    {
                        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyMerge))
                        {
                            return "DestinationTable." + column.EscapedName + " = " + column.Mapping.FormulaPrimaryKeyMerge;
                        }
                        return "DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName;
                    }));
                }

                if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
                {
                    CachedMergeKeyJoin = CachedMergeKeyJoin + " AND ( " + operation.MergePrimaryKeyAndFormula + " )";
                }
            }

            return CachedMergeKeyJoin;
        }

        // No AND formula is appended for Synchronize; AppendSynchronizeDeleteCommand adds its
        // delete formula on its own copy.
        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(CachedSynchronizeKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && keyColumns.Count > 1)
                {
                    CachedSynchronizeKeyJoin = string.Join(" AND ", keyColumns.Select(column => GetKeyJoinCondition(batch, column)));
                }
                else
                {
                    CachedSynchronizeKeyJoin = string.Join(" AND ", keyColumns.Select(column =>
                    {
                        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeySynchronize))
                        {
                            return "DestinationTable." + column.EscapedName + " = " + column.Mapping.FormulaPrimaryKeySynchronize;
                        }
                        return "DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName;
                    }));
                }
            }

            return CachedSynchronizeKeyJoin;
        }

        // Action types other than the five handled above throw.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// The conflict list is built only when an on-conflict option is set; otherwise it is returned
    /// unbuilt, and the templates without the placeholder don't need it. The same preconditions as
    /// the Insert on-conflict path apply, checked against the Merge or Synchronize key formula.
    /// </summary>
    public string GetConflictColumns(BulkBatch batch)
    {
        BulkOperation operation = batch.Operation;

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(CachedMergeConflictColumns)
                && (operation.UsePostgreSqlInsertOnConflictDoNothing || operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate))
            {
                if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with the `MergePrimaryKeyAndFormula` option.");
                }

                if (operation.Context.PrimaryKeyColumns.Any(column => !column.EscapedName.Equals(column.StagingName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with primary key columns that doesn't exists in the database.");
                }

                CachedMergeConflictColumns = string.Join(", ", operation.Context.PrimaryKeyColumns.Select(column => column.EscapedName));
            }

            return CachedMergeConflictColumns;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(CachedSynchronizeConflictColumns)
                && (operation.UsePostgreSqlInsertOnConflictDoNothing || operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate))
            {
                if (!string.IsNullOrEmpty(operation.SynchronizePrimaryKeyAndFormulaMerge))
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with the `SynchronizePrimaryKeyAndFormulaMerge` option.");
                }

                if (operation.Context.PrimaryKeyColumns.Any(column => !column.EscapedName.Equals(column.StagingName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with primary key columns that doesn't exists in the database.");
                }

                CachedSynchronizeConflictColumns = string.Join(", ", operation.Context.PrimaryKeyColumns.Select(column => column.EscapedName));
            }

            return CachedSynchronizeConflictColumns;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Uses the mapping's key formula for the current action when one is set, giving
    /// "DestinationTable.&lt;column&gt; = &lt;formula&gt;". Otherwise it falls back to
    /// ColumnNameFormatter.FormatAndCondition. Insert has no case, so it always takes the fallback.
    /// </summary>
    public string GetKeyJoinCondition(BulkBatch batch, ColumnMapping2 column)
    {
        string formula = "";

        if (column.Mapping != null)
        {
            switch (batch.Operation.ActionType)
            {
                case BulkOperationActionType.Delete:
                    formula = column.Mapping.FormulaPrimaryKeyDelete;
                    break;
                case BulkOperationActionType.Merge:
                    formula = column.Mapping.FormulaPrimaryKeyMerge;
                    break;
                case BulkOperationActionType.Update:
                    formula = column.Mapping.FormulaPrimaryKeyUpdate;
                    break;
                case BulkOperationActionType.Synchronize:
                    formula = column.Mapping.FormulaPrimaryKeySynchronize;
                    break;
            }
        }

        if (string.IsNullOrEmpty(formula))
        {
            return ColumnNameFormatter.FormatAndCondition(column);
        }

        return "DestinationTable." + column.EscapedName + " = " + formula;
    }

    /// <summary>
    /// Produces the select list for CREATE TEMP TABLE ... AS SELECT ... FROM destination LIMIT 0.
    /// ZZZ_Index becomes the literal 0 and identity columns become typed zero literals; other
    /// columns are selected by quoted destination name, so their types come from the destination.
    /// Delete operations use the key columns, or all delete columns when there are no key columns.
    /// </summary>
    public string GetDeleteSelectColumns(BulkBatch batch)
    {
        Func<ColumnMapping2, string> formatSelectColumn = column =>
        {
            if (column.StagingName == "ZZZ_Index")
            {
                return "0 AS ZZZ_Index";
            }

            // Identity columns are selected as literals rather than by name unless
            // DisablePostgreSqlSpecializedCastForIdentity is set, so their temp column type comes
            // from the cast in GetNullCastExpression.
            if (column.Column.IsIdentity && !batch.Operation.DisablePostgreSqlSpecializedCastForIdentity)
            {
                return GetNullCastExpression(column.Column, column.StagingName);
            }

            return "\"" + column.Name + "\" AS " + column.StagingName;
        };

        var context = batch.Operation.Context;

        if (batch.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeleteSelectColumns))
            {
                CachedDeleteSelectColumns = string.Join(", ", (context.DeleteKeyColumns.Count > 0 ? context.DeleteKeyColumns : context.DeleteColumns).Select(formatSelectColumn));
            }

            return CachedDeleteSelectColumns;
        }

        if (string.IsNullOrEmpty(CachedSelectColumns))
        {
            CachedSelectColumns = string.Join(", ", context.TemporaryTableColumns.Select(formatSelectColumn));
        }

        return CachedSelectColumns;
    }

    /// <summary>
    /// Maps a column's numeric type code to a typed zero. Code 1 gives "CAST(0 as BIGINT) AS X" and
    /// code 18 gives SMALLINT. Code 13 with Precision 10 and Scale 2 gives NUMERIC(10,2), or plain
    /// NUMERIC when Precision is 0. Any other code, or a DbType that isn't numeric, gives a bare 0.
    /// </summary>
    internal static string GetNullCastExpression(Column column, string stagingName)
    {
        string expression = "";
        int dbType = 0;

        if (column.DbType != null && int.TryParse(column.DbType.ToString(), out dbType))
        {
            if (dbType == 1)
            {
                expression = "CAST(0 as BIGINT)";
            }
            else if (dbType == 18)
            {
                expression = "CAST(0 as SMALLINT)";
            }
            else if (dbType == 13)
            {
                expression = column.Precision != 0
                    ? $"CAST(0 as NUMERIC({column.Precision},{column.Scale}))"
                    : "CAST(0 as NUMERIC)";
            }
            else
            {
                expression = "0";
            }
        }
        else
        {
            expression = "0";
        }

        expression = expression + " AS " + stagingName;
        return expression;
    }

    /// <summary>
    /// Builds the SET list for UPDATE and ON CONFLICT DO UPDATE from the update columns, skipping
    /// those ignored for the current action. For each column the first matching rule wins: a
    /// resolved update formula, COALESCE preferring the staging value, COALESCE preferring the
    /// destination value, EXCLUDED for on-conflict update, and finally the plain staging value.
    /// </summary>
    public string GetUpdateSetColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedUpdateSetColumns))
        {
            BulkOperation operation = batch.Operation;

            Func<ColumnMapping2, bool> isUpdatableColumn = column =>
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
            };

            Func<ColumnMapping2, string> formatUpdateSetColumn = column =>
            {
                if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.ResolvedFormulaUpdate))
                {
                    return column.EscapedName + " = " + column.Mapping.ResolvedFormulaUpdate;
                }

                BulkOperationActionType actionType = operation.ActionType;
                bool isMergeOrSynchronize = actionType == BulkOperationActionType.Merge || actionType == BulkOperationActionType.Synchronize;

                // Coalescing toward staging keeps the old value when the new one is null. If the
                // staging Name is null, "Name = COALESCE(StagingTable.<staging Name>,
                // DestinationTable.Name)" leaves Name as it was.
                bool useCoalesce = (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    || (actionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce)
                    || (actionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce)
                    || (actionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce)
                    || (actionType == BulkOperationActionType.Update && column.CoalesceOnUpdate)
                    || (actionType == BulkOperationActionType.Merge && column.CoalesceOnMergeUpdate)
                    || (actionType == BulkOperationActionType.Synchronize && column.CoalesceOnSynchronizeUpdate);

                if (useCoalesce)
                {
                    if (isMergeOrSynchronize && operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                    {
                        throw new Exception("Oops! The 'COALESCE' column mapping option is not supported when using 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'.");
                    }

                    return column.EscapedName + " = COALESCE(StagingTable." + column.StagingName + ", DestinationTable." + column.EscapedName + ")";
                }

                // Coalescing toward the destination keeps any existing non-null value, so the
                // staging value is written only where the destination is null.
                bool useCoalesceDestination = (actionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination)
                    || (actionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination)
                    || (actionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination)
                    || (actionType == BulkOperationActionType.Update && column.CoalesceDestinationOnUpdate)
                    || (actionType == BulkOperationActionType.Merge && column.CoalesceDestinationOnMergeUpdate)
                    || (actionType == BulkOperationActionType.Synchronize && column.CoalesceDestinationOnSynchronizeUpdate);

                if (useCoalesceDestination)
                {
                    if (isMergeOrSynchronize && operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                    {
                        throw new Exception("Oops! The 'COALESCE' column mapping option is not supported when using 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'.");
                    }

                    return column.EscapedName + " = COALESCE(DestinationTable." + column.EscapedName + ", StagingTable." + column.StagingName + ")";
                }

                if (isMergeOrSynchronize && operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                {
                    // Inside ON CONFLICT DO UPDATE the proposed row is read through EXCLUDED,
                    // which carries the destination column names.
                    return column.EscapedName + " = EXCLUDED." + column.EscapedName;
                }

                return column.EscapedName + " = StagingTable." + column.StagingName;
            };

            // The list is joined with ", ". If every column is filtered out the result is empty,
            // which also counts as unbuilt and is recomputed on the next call.
            CachedUpdateSetColumns = string.Join(", ", operation.Context.UpdateColumns.Where(isUpdatableColumn).Select(formatUpdateSetColumn));
        }

        return CachedUpdateSetColumns;
    }
}
