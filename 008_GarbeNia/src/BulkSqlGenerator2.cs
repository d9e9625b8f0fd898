/*
 * Builds and fills parameterised SQL batches for bulk delete, insert, update and merge (update
 * then insert) against one destination table. Each row from context.StartIndex to context.EndIndex
 * becomes a SELECT of parameters, and these are joined with UNION ALL into an inline staging table
 * that is pasted into text templates whose "@(Model.X)" placeholders are filled by string.Replace.
 * The Build*Command methods append the SQL to command.CommandText and create untyped-value
 * parameters. ExecuteBulkParameters later sets those values using the same naming formula, so it
 * must run over the same row range after the build. Fragments such as column lists, key joins and
 * SET lists are cached in instance fields after first use. Output variants return rows tagged with
 * DRALAVEL_Index and $action, found either by joining back to staging on the key or by the
 * identity range after LAST_INSERT_ID().
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Text;
using GarbeNia;

/// <summary>
/// Instance fields cache SQL fragments built from the first context passed in; later calls return
/// the cached text whatever context argument they receive.
/// </summary>
internal class BulkSqlGenerator2
{
	#region Resource
	/// <summary>
	/// Mapping XML for CreateMappingSource; the table name, the entity type's full name and one
	/// Column element per staging column are substituted in.
	/// </summary>
	internal const string XmlMappingTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"BulkMapping\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";

	/// <summary>
	/// WhereMatched is either empty or "WHERE 1 = 1" followed by the resolve clause, which always
	/// begins with " AND".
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
	/// The old values are selected before the DELETE because the rows are gone afterwards. Both
	/// staging placeholders receive the same text from one BuildStagingUnion call, so they share
	/// one set of parameters.
	/// </summary>
	internal const string DeleteWithOutputTemplate = @"SELECT StagingTable.DRALAVEL_Index, 'DELETE' AS $action, @(Model.OutputDeleted)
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
	/// Rows are inserted in staging order (DRALAVEL_Index). WhereNotExists is empty unless the
	/// operation is synchronized.
	/// </summary>
	internal const string InsertTemplate = @"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY DRALAVEL_Index;
";
	/// <summary>
	/// The read-back takes identities from LAST_INSERT_ID() up to, but not including,
	/// LAST_INSERT_ID() + row_count(). For example, a first id of 100 and 3 inserted rows give ids
	/// 100, 101 and 102, and ordering by identity lines them up with the ordered insert.
	/// </summary>
	internal const string InsertWithOutputTemplate = @"
INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY DRALAVEL_Index;

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);
";
	/// <summary>
	/// Instead of an identity range, inserted rows are read back by joining staging to the
	/// destination on the key join. This is used when there is no identity column or when
	/// UseKeyJoinOutput is true.
	/// </summary>
	internal const string InsertJoinOutputTemplate = @"
INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY DRALAVEL_Index;

SELECT StagingTable.DRALAVEL_Index, 'INSERT' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
";
	/// <summary>
	/// Chosen when output is needed but no transaction is present. LOCK TABLES must also lock the
	/// table under its DestinationTable alias because the read-back SELECT refers to it by that
	/// alias.
	/// </summary>
	internal const string InsertLockedTemplate = @"LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;

INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable@(Model.WhereNotExists)
ORDER BY DRALAVEL_Index;

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);

UNLOCK TABLES;
";
	/// <summary>
	/// Used when no column is insertable; EmptyValueList becomes one "()" per batch row.
	/// </summary>
	internal const string InsertValuesTemplate = @"INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList)
;";
	/// <summary>
	/// The empty-values insert followed by the same identity-range read-back as
	/// InsertWithOutputTemplate.
	/// </summary>
	internal const string InsertValuesWithOutputTemplate = @"
INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList);

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);
";
	/// <summary>
	/// The empty-values insert and its identity read-back, wrapped in table locks for the
	/// no-transaction case.
	/// </summary>
	internal const string InsertValuesLockedTemplate = @"LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;

INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList);

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);

UNLOCK TABLES;
";
	/// <summary>
	/// A multi-table UPDATE joined to staging. The resolve clause follows the key join in ON, so
	/// only rows meeting both are updated.
	/// </summary>
	internal const string UpdateTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
SET     @(Model.UpdateSetStagingNames)
;";
	/// <summary>
	/// New values are read after the UPDATE by repeating the same join and resolve condition.
	/// </summary>
	internal const string UpdateWithOutputTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
SET     @(Model.UpdateSetStagingNames);

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
;";
	/// <summary>
	/// Old values come from the first join, then the UPDATE runs, then new values are selected with
	/// the alternate clause. The alternate clause omits the ResolveColumns equality tests and keeps
	/// only the matched conditions.
	/// </summary>
	internal const string UpdateWithOutputBothTemplate = @"SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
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

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column);
";
	/// <summary>
	/// The insert fragment for merges: only staging rows with no key match in the destination are
	/// inserted.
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
	/// Same as InsertNotExistsTemplate but ordered by DRALAVEL_Index. It is used inside the locked
	/// merge templates so that identity order follows staging order for the range read-back.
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
ORDER BY DRALAVEL_Index;";
	/// <summary>
	/// The update fragment for merges; unlike UpdateTemplate it ends with a semicolon so more
	/// statements can follow.
	/// </summary>
	internal const string UpdateSimpleTemplate = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn) 
SET     @(Model.UpdateSetStagingNames);";
	/// <summary>
	/// A merge with no output: the update fragment, then the insert fragment, either of which may
	/// be replaced by an empty string.
	/// </summary>
	internal const string UpdateInsertTemplate = @"@(Model.Update)

@(Model.Insert)";
	/// <summary>
	/// Old values first; the final SELECT unions updated rows, found by the key join, with inserted
	/// rows, found by the identity range. Both are ordered by DRALAVEL_Index, which holds the
	/// staging index for updates and the identity value for inserts.
	/// </summary>
	internal const string UpdateInsertOutputTemplate = @"SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

@(Model.Update)

@(Model.Insert)

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column) 
UNION ALL
SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY DRALAVEL_Index;
";
	/// <summary>
	/// The last join runs after both the update and the insert, so it matches updated and newly
	/// inserted rows alike. That is why those rows are tagged 'TOCHECK' rather than with a definite
	/// action.
	/// </summary>
	internal const string UpdateInsertCheckTemplate = @"SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

@(Model.Update)

@(Model.Insert)

SELECT StagingTable.DRALAVEL_Index, 'TOCHECK' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column) 
ORDER BY DRALAVEL_Index;
";
	/// <summary>
	/// Used for merges with no insertable columns but with old-value output; the Insert placeholder
	/// is emptied.
	/// </summary>
	internal const string UpdateInsertOrderedTemplate = @"SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

@(Model.Update)

@(Model.Insert)

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column)
ORDER BY DRALAVEL_Index;
";
	/// <summary>
	/// The update and its new-value read-back run before the lock. Only the ordered insert and its
	/// identity-range read-back sit inside LOCK TABLES, with both the table and its alias locked
	/// for WRITE.
	/// </summary>
	internal const string UpdateInsertLockedTemplate = @"SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

@(Model.Update)

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column);

LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;

@(Model.InsertOrderBy)

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY DRALAVEL_Index;

UNLOCK TABLES;
";
	/// <summary>
	/// No old values are selected: updated rows come from the key join and inserted rows from the
	/// identity range, merged by UNION ALL and sorted by DRALAVEL_Index.
	/// </summary>
	internal const string UpdateInsertUnionTemplate = @"
@(Model.Update)

@(Model.Insert)

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn) 
UNION ALL
SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY DRALAVEL_Index;
";
	/// <summary>
	/// Reads rows back only through the key join. This is used when the identity range cannot or
	/// need not be used.
	/// </summary>
	internal const string UpdateInsertOrderedNoUnionTemplate = @"
@(Model.Update)

@(Model.Insert)

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)
ORDER BY DRALAVEL_Index;
";
	/// <summary>
	/// Like UpdateInsertLockedTemplate but without the initial old-value SELECT.
	/// </summary>
	internal const string UpdateInsertLockedOrderedTemplate = @"
@(Model.Update)

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);

LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;

@(Model.InsertOrderBy)

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY DRALAVEL_Index;

UNLOCK TABLES;
";
	/// <summary>
	/// A single MERGE with HOLDLOCK that inserts only unmatched staging rows.
	/// </summary>
	internal const string MergeInsertTemplate = @"MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable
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
	/// The same MERGE, with an OUTPUT clause returning $action, the staging index and the old and
	/// new columns from one statement.
	/// </summary>
	internal const string MergeInsertOutputTemplate = @"MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable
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
    StagingTable.DRALAVEL_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
;";
	#endregion

	/// <summary>
	/// BuildStagingUnion calls this with each new parameter and its column's DbType to set the
	/// provider-specific type; replacing it changes how every staging parameter is typed.
	/// </summary>
	public Action<DbParameter, object> ParameterValueSetter = ProviderParameterSetters.SetMySqlDbType;
	/// <summary>
	/// Cached comma-separated insert column list. An empty string counts as "not built", so an
	/// empty result is rebuilt on each call.
	/// </summary>
	public string insertColumnNames;
	/// <summary>
	/// Staging-side insert expressions, in the same order as insertColumnNames.
	/// </summary>
	public string insertStagingNames;
	/// <summary>
	/// Cached old-value output list; it falls back to "1" when there are no columns.
	/// </summary>
	public string outputDeletedColumns;
	/// <summary>
	/// Cached new-value output list; it falls back to "1" when there are no columns.
	/// </summary>
	public string outputInsertedColumns;
	/// <summary>
	/// Key-join text for each action type, filled by GetPrimaryKeyJoin.
	/// </summary>
	public string deleteWhereCache;
	public string mergeWhereCache;
	public string updateWhereCache;
	public string insertWhereCache;
	public string synchronizeWhereCache;
	public string cachedFragmentOne;
	public string cachedFragmentTwo;
	/// <summary>
	/// Cached SET list for updates, or the soft-delete formula when the operation asks for it.
	/// </summary>
	public string synchronizeSoftDeleteFormula;
	/// <summary>
	/// Resolve clause holding only the matched conditions; it fills the
	/// ResolveSqlMergeMatchedAnd2Column placeholder.
	/// </summary>
	public string alternateWhereClause;
	/// <summary>
	/// Resolve clause holding the ResolveColumns equality tests plus the matched conditions; it
	/// fills the ResolveSqlMergeMatchedAndColumn placeholder.
	/// </summary>
	public string whereClause;

	/// <summary>
	/// first selects the full clause used in ON and WHERE before modification; false selects the
	/// alternate clause used in after-update read-backs.
	/// </summary>
	public string GetResolveClause(BulkContext context, bool first) {
		if (first) {
			this.AppendWhereClause(context);
			return this.whereClause;
		}

		this.AppendAlternateWhereClause(context);
		return this.alternateWhereClause;
	}

	/// <summary>
	/// For ResolveColumns A and B the result starts as " AND ( (A null-safe match) AND (B null-safe
	/// match) ) ", and the matched conditions are then appended. It always begins with " AND" or is
	/// empty, so it can follow a join condition directly.
	/// </summary>
	public void AppendWhereClause(BulkContext context) {
		if (!string.IsNullOrEmpty(this.whereClause)) {
			return;
		}

		this.whereClause = string.Join(" AND ", context.Operation.Context.ResolveColumns.Select(NullSafeMatch));
		if (!string.IsNullOrEmpty(this.whereClause)) {
			this.whereClause = " AND ( " + this.whereClause + " ) ";
		}

		this.whereClause = AppendMatchedConditions(context.Operation, this.whereClause);
	}

	/// <summary>
	/// Starts from the current value, which is null on first use. Concatenating null with " AND ("
	/// yields " AND (" in C#, so the result still begins with " AND".
	/// </summary>
	public void AppendAlternateWhereClause(BulkContext context) {
		if (!string.IsNullOrEmpty(this.alternateWhereClause)) {
			return;
		}

		// When the action adds no conditions this stays null. A later String.Replace with a null
		// value removes the placeholder entirely.
		this.alternateWhereClause = AppendMatchedConditions(context.Operation, this.alternateWhereClause);
	}

	/// <summary>
	/// Chooses the mismatch columns, match columns and formula for Update, Merge or Delete; Insert
	/// and Synchronize return the clause unchanged. Mismatch columns are OR-ed, so a row qualifies
	/// when any one of them differs. Match columns are AND-ed, so all of them must be equal. For
	/// example, mismatch columns X and Y with match column Z give " AND (X differs OR Y differs)
	/// AND (Z equal)".
	/// </summary>
	private static string AppendMatchedConditions(BulkOperation operation, string clause) {
		List<ColumnMapping2> mismatchColumns;
		List<ColumnMapping2> matchColumns;
		string formula;

		if (operation.ActionType == BulkOperationActionType.Update) {
			mismatchColumns = operation.Context.UpdateMismatchColumns;
			matchColumns = operation.Context.UpdateMatchColumns;
			formula = operation.TextValue06;
		} else if (operation.ActionType == BulkOperationActionType.Merge) {
			mismatchColumns = operation.Context.MergeMismatchColumns;
			matchColumns = operation.Context.MergeMatchColumns;
			formula = operation.TextValue04;
		} else if (operation.ActionType == BulkOperationActionType.Delete) {
			mismatchColumns = operation.Context.DeleteMismatchColumns;
			matchColumns = operation.Context.DeleteMatchColumns;
			formula = operation.TextValue07;
		} else {
			return clause;
		}

		if (mismatchColumns.Count > 0) {
			clause = clause + " AND (" + string.Join(" OR ", mismatchColumns.Select(NotNullSafeMismatch)) + ")";
		}

		if (matchColumns.Count > 0) {
			clause = clause + " AND (" + string.Join(" AND ", matchColumns.Select(NullSafeEqualMatch)) + ")";
		}

		if (!string.IsNullOrEmpty(formula)) {
			clause = clause + " AND ( " + formula + " ) ";
		}

		return clause;
	}

	/// <summary>
	/// Plain "=" is never true when either side is NULL, so the extra branch lets two NULLs count
	/// as a match.
	/// </summary>
	private static string NullSafeMatch(ColumnMapping2 column) {
		return "(DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName + " OR (DestinationTable." + column.DestinationName + " IS NULL AND StagingTable." + column.StagingName + " IS NULL))";
	}

	/// <summary>
	/// True when exactly one side is NULL, or when both are non-null and unequal; two NULLs count
	/// as unchanged.
	/// </summary>
	private static string NotNullSafeMismatch(ColumnMapping2 column) {
		return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.DestinationName, column.StagingName);
	}

	/// <summary>
	/// The same test as NullSafeMatch with the operands reversed, used for match columns.
	/// </summary>
	private static string NullSafeEqualMatch(ColumnMapping2 column) {
		return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.DestinationName, column.StagingName);
	}

	/// <summary>
	/// UseKeyJoinOutput is nullable, so it is computed once per context; later calls keep the first
	/// answer even if keyJoin differs.
	/// </summary>
	public void InitializeUpdateFlag(BulkContext context, string keyJoin) {
		if (!context.UseKeyJoinOutput.HasValue) {
			context.UseKeyJoinOutput = ShouldCheckColumn(context.Operation, keyJoin);
		}
	}

	/// <summary>
	/// True for the action and option pairs that insert the identity column explicitly, via
	/// InsertColumnsWithIdentity.
	/// </summary>
	private static bool KeepsIdentity(BulkOperation operation) {
		return (operation.ActionType == BulkOperationActionType.Merge && operation.IsCached)
			|| (operation.ActionType == BulkOperationActionType.Synchronize && operation.IsCompiled)
			|| (operation.ActionType == BulkOperationActionType.Insert && operation.IsTraced);
	}

	/// <summary>
	/// When the identity is inserted explicitly, key-join output is chosen only for a single-column
	/// primary key that is the identity and a non-empty key join. Otherwise it is chosen only when
	/// the identity is a primary key, ExpressionMap04 is set, and the identity name does not appear
	/// (case-insensitive substring) in the key join.
	/// </summary>
	public static bool ShouldCheckColumn(BulkOperation operation, string keyJoin) {
		var identity = operation.Context.TableInfo.IdentityColumn;

		if (KeepsIdentity(operation)) {
			return identity != null && identity.IsPrimaryKey && !string.IsNullOrEmpty(keyJoin) && operation.Context.PrimaryKeyColumns.Count == 1;
		}

		bool result = false;
		if (identity != null && identity.IsPrimaryKey && !string.IsNullOrEmpty(keyJoin)) {
			if (operation.ExpressionMap04 != null && keyJoin.IndexOf(identity.Name, StringComparison.OrdinalIgnoreCase) == -1) {
				result = true;
			}
		}
		return result;
	}

	/// <summary>
	/// Output is needed when affected rows must be checked or deleted columns are requested. Either
	/// way the staging table is joined on the key and filtered by the resolve clause.
	/// </summary>
	public void BuildDeleteCommand(BulkContext context, DbCommand command) {
		BulkOperation operation = context.Operation;
		bool hasOutput = operation.RequiresRowsAffectedValidation || operation.Context.HasDeletedOutput;
		string sql = hasOutput ? DeleteWithOutputTemplate : DeleteTemplate;

		string whereMatched = this.GetResolveClause(context, true);
		// The "WHERE 1 = 1" prefix lets the resolve clause, which starts with " AND", be appended
		// unchanged.
		whereMatched = string.IsNullOrEmpty(whereMatched) ? "" : "WHERE 1 = 1 " + whereMatched;

		sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", this.GetPrimaryKeyJoin(context))
			.Replace("@(Model.RowNumberCondition)", operation.HasComputed ? "AND DRALAVEL_Row_Number = 1 " : "")
			.Replace("@(Model.WhereMatched)", whereMatched);

		// The staging rows are substituted after the other placeholders, and BuildStagingUnion
		// creates one parameter per row and column on the command.
		sql = this.ReplaceStagingTable(context, command, sql);

		if (hasOutput) {
			sql = sql.Replace("@(Model.OutputDeleted)", this.BuildOutputDeletedColumns(context));
		}

		// Appends rather than assigns, so the statement joins whatever text the command already
		// holds.
		command.CommandText += sql;
	}

	/// <summary>
	/// Chooses among three paths. With insertable columns and output that cannot use the identity
	/// range, it reads back through the key join and throws if there is none. With insertable
	/// columns otherwise, it uses a plain, output or locked insert. With no insertable columns, it
	/// uses the empty VALUES variants.
	/// </summary>
	public void BuildInsertCommand(BulkContext context, DbCommand command) {
		BulkOperation operation = context.Operation;
		bool hasOutput = operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0;

		string keyJoin = this.GetPrimaryKeyJoin(context);
		this.InitializeUpdateFlag(context, keyJoin);

		// A table lock is used only when none of these holds: an operation transaction, an ambient
		// System.Transactions transaction, or UseMergeOutput.
		bool hasTransaction = operation.Transaction != null || System.Transactions.Transaction.Current != null || context.Operation.UseMergeOutput;

		var identity = operation.Context.TableInfo.IdentityColumn;
		// The identity range is used only when an identity column exists and UseKeyJoinOutput is
		// not true; null counts as not true.
		bool useIdentityOutput = identity != null && context.UseKeyJoinOutput != true;

		string sql;
		string stagingNames = this.BuildInsertStagingNames(context);
		// BuildInsertStagingNames and BuildInsertColumnNames filter the same column list with the
		// same predicate, so one is empty exactly when the other is.
		if (stagingNames.Length != 0) {
			if (hasOutput && !useIdentityOutput) {
				if (string.IsNullOrEmpty(keyJoin)) {
					throw new Exception(ExceptionMessage.MySql_NoOutput);
				}
				sql = InsertJoinOutputTemplate;
			} else {
				sql = hasOutput ? (hasTransaction ? InsertWithOutputTemplate : InsertLockedTemplate) : InsertTemplate;
				context.UseTableLock = hasOutput && !hasTransaction;
			}
		} else {
			sql = hasOutput ? (hasTransaction ? InsertValuesWithOutputTemplate : InsertValuesLockedTemplate) : InsertValuesTemplate;
			context.UseTableLock = hasOutput && !hasTransaction;
		}

		string columnNames = this.BuildInsertColumnNames(context);
		// WhereNotExists is replaced first because its text itself contains
		// @(Model.DestinationTableName), which the next replacement fills.
		sql = sql.Replace("@(Model.WhereNotExists)", this.BuildNotExistsClause(context))
			.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
			.Replace("@(Model.InsertColumnNames)", columnNames)
			.Replace("@(Model.InsertStagingNames)", stagingNames);
		sql = this.ReplaceStagingTable(context, command, sql);

		if (string.IsNullOrEmpty(columnNames)) {
			if (context.Operation.IsSynchronized) {
				throw new Exception("Oops! You cannot perform an insert with no columns when using the InsertIfNotExists option. At least one column must be included in the insert.");
			}

			// Example: StartIndex 10 and EndIndex 12 give 3 rows, so EmptyValueList becomes "(),
			// (), ()".
			int rowCount = context.EndIndex - context.StartIndex + 1;
			StringBuilder values = new StringBuilder();
			for (int index = 0; index < rowCount; index++) {
				if (index > 0) {
					values.Append(", ");
				}
				values.Append("()");
			}
			sql = sql.Replace("@(Model.EmptyValueList)", values.ToString());
		}

		// The identity path also fills IdentityColumnName with the escaped identity name; the
		// key-join path fills the join placeholder left in InsertJoinOutputTemplate.
		if (hasOutput) {
			if (useIdentityOutput) {
				sql = sql.Replace("@(Model.OutputInserted)", this.BuildOutputInsertedColumns(context))
					.Replace("@(Model.IdentityColumnName)", identity.EscapedName);
			} else if (!string.IsNullOrEmpty(keyJoin)) {
				sql = sql.Replace("@(Model.OutputInserted)", this.BuildOutputInsertedColumns(context))
					.Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin);
			} else {
				throw new Exception(ExceptionMessage.MySql_NoOutput);
			}
		}

		command.CommandText += sql;
	}

	/// <summary>
	/// Merge is an UPDATE joined on the key followed by an INSERT ... WHERE NOT EXISTS. The
	/// template depends on whether there is an identity range to read, whether old values or output
	/// columns are requested, and whether a transaction exists. Either half is dropped when it has
	/// no columns, and the method throws when both are empty.
	/// </summary>
	public void BuildMergeCommand(BulkContext context, DbCommand command) {
		BulkOperation operation = context.Operation;
		bool replaceIdentityOutput = false;
		bool replaceInsertedOutput = false;
		bool replaceBothOutput = false;
		string sql;

		string keyJoin = this.GetPrimaryKeyJoin(context);
		this.InitializeUpdateFlag(context, keyJoin);

		bool hasOutputColumns = operation.Context.OutputColumns.Count > 0;
		string stagingNames = this.BuildInsertStagingNames(context);
		bool noInsert = stagingNames.Length == 0;
		bool hasDeletedOutput = operation.RequiresRowsAffectedValidation || context.Operation.Context.HasDeletedOutput;
		bool hasTransaction = operation.Transaction != null || System.Transactions.Transaction.Current != null || context.Operation.UseMergeOutput;

		string updateSet = "";
		// The SET list is built only when there are update columns; an empty list means the update
		// half is left out.
		if (operation.Context.UpdateColumns.Count > 0) {
			updateSet = this.BuildSynchronizeSoftDelete(context);
		}
		bool noUpdate = updateSet.Length == 0;

		// Records on the operation whether the merge has nothing to update and is not forced to
		// output unmodified rows.
		operation.IsDeleteEnabled = noUpdate && !operation.ForceOutputFromUnmodifiedRow;

		var identity = operation.Context.TableInfo.IdentityColumn;
		// The key-join templates are used when there is no identity, when key-join output was
		// chosen, or when nothing is inserted, because in each case no identity range is available
		// or needed.
		if (identity == null || context.UseKeyJoinOutput == true || noInsert) {
			if (noInsert) {
				sql = hasDeletedOutput ? UpdateInsertOrderedTemplate : hasOutputColumns ? UpdateInsertOrderedNoUnionTemplate : UpdateInsertTemplate;
				if (hasDeletedOutput) {
					replaceBothOutput = true;
				} else if (hasOutputColumns) {
					replaceInsertedOutput = true;
				}
			} else {
				// With outputs but no update, matched rows are left unmodified, so the read-back
				// join cannot tell them from inserted ones and the TOCHECK template is chosen.
				bool checkUnmodified = hasOutputColumns && noUpdate && !operation.ForceOutputFromUnmodifiedRow;
				if (hasDeletedOutput || checkUnmodified) {
					sql = UpdateInsertCheckTemplate;
					replaceBothOutput = true;
				} else {
					sql = hasOutputColumns ? UpdateInsertOrderedNoUnionTemplate : UpdateInsertTemplate;
					replaceInsertedOutput = hasOutputColumns;
				}
			}
		} else {
			// Identity path: old values plus the union or locked read-back, outputs only, or no
			// output, depending on the flags; the locked forms apply when no transaction is
			// present.
			sql = hasDeletedOutput
				? (hasTransaction ? UpdateInsertOutputTemplate : UpdateInsertLockedTemplate)
				: hasOutputColumns
					? (hasTransaction ? UpdateInsertUnionTemplate : UpdateInsertLockedOrderedTemplate)
					: UpdateInsertTemplate;
			context.UseTableLock = (hasDeletedOutput || hasOutputColumns) && !hasTransaction;
			replaceIdentityOutput = hasOutputColumns | hasDeletedOutput;
		}

		// The fragments are pasted in before the shared placeholders are replaced, since the
		// fragments carry those placeholders too.
		if (noUpdate) {
			sql = sql.Replace("@(Model.Update)", "");
		} else {
			sql = sql.Replace("@(Model.Update)", UpdateSimpleTemplate);
		}

		if (noInsert) {
			sql = sql.Replace("@(Model.Insert)", "").Replace("@(Model.InsertOrderBy)", "");
		} else {
			sql = sql.Replace("@(Model.Insert)", InsertNotExistsTemplate).Replace("@(Model.InsertOrderBy)", InsertNotExistsOrderedTemplate);
		}

		// Both are plain bools, so the non-short-circuit & gives the same result as &&.
		if (noInsert & noUpdate) {
			throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
		}

		// All template families are covered by one chain; a placeholder absent from the chosen
		// template is simply not found.
		sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin)
			.Replace("@(Model.UpdateSetStagingNames)", updateSet)
			.Replace("@(Model.InsertColumnNames)", this.BuildInsertColumnNames(context))
			.Replace("@(Model.InsertStagingNames)", stagingNames)
			.Replace("@(Model.RowNumberCondition)", operation.HasComputed ? "AND DRALAVEL_Row_Number = 1 " : "")
			.Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", this.GetResolveClause(context, true))
			.Replace("@(Model.ResolveSqlMergeMatchedAnd2Column)", this.GetResolveClause(context, false));

		sql = this.ReplaceStagingTable(context, command, sql);

		// Only one of the three flags can lead here. The identity form is the only one that also
		// fills IdentityColumnName, which is non-null on that path.
		if (replaceIdentityOutput) {
			sql = sql.Replace("@(Model.OutputDeleted)", this.BuildOutputDeletedColumns(context))
				.Replace("@(Model.OutputInserted)", this.BuildOutputInsertedColumns(context))
				.Replace("@(Model.IdentityColumnName)", operation.Context.TableInfo.IdentityColumn.EscapedName);
		} else if (replaceInsertedOutput) {
			sql = sql.Replace("@(Model.OutputInserted)", this.BuildOutputInsertedColumns(context));
		} else if (replaceBothOutput) {
			sql = sql.Replace("@(Model.OutputDeleted)", this.BuildOutputDeletedColumns(context))
				.Replace("@(Model.OutputInserted)", this.BuildOutputInsertedColumns(context));
		}

		command.CommandText += sql;
	}

	/// <summary>
	/// Delegates to BuildStagingUnion, which both builds the text and creates the parameters.
	/// </summary>
	public string ReplaceStagingTable(BulkContext context, DbCommand command, string sql) {
		sql = this.BuildStagingUnion(context, command, sql);
		return sql;
	}

	/// <summary>
	/// Each row becomes "SELECT p AS s, ..." with one parameter per column. Deletes use the delete
	/// key columns, or the delete columns when there are none; ExecuteBulkParameters makes the same
	/// choice, so the two must agree.
	/// </summary>
	public string BuildStagingUnion(BulkContext context, DbCommand command, string sql) {
		BulkOperation operation = context.Operation;
		List<ColumnMapping2> columns = (operation.ActionType == BulkOperationActionType.Delete) ? ((operation.Context.DeleteKeyColumns.Count > 0) ? operation.Context.DeleteKeyColumns : operation.Context.DeleteColumns) : operation.Context.StagingColumns;

		List<string> selects = new List<string>();
		for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++) {
			List<string> values = new List<string>();
			for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++) {
				ColumnMapping2 column = columns[columnIndex];
				// Example: with StartIndex 20, row 21 and column 3, the row part is "1_" normally,
				// giving "@" + ConnectionStringName + "1_3" + suffix; with SkipCache it is "21_".
				// Relative names make the text identical for equal-sized batches.
				string parameterName = "@" + operation.ConnectionStringName + (operation.SkipCache ? rowIndex.ToString() + "_" : (rowIndex - context.StartIndex).ToString() + "_") + columnIndex + operation.CommandParameterSuffix;
				// Columns with a non-zero Precision that pass the DbType check are wrapped in CAST
				// AS DECIMAL with their precision and scale.
				if (object.Equals(column.DbColumn.DbType, 0) && column.DbColumn.Precision != 0) {
					values.Add(string.Format("CAST({0} AS DECIMAL({1}, {2}))", parameterName, column.DbColumn.Precision, column.DbColumn.Scale) + " AS " + column.StagingName);
				} else {
					values.Add(parameterName + " AS " + column.StagingName);
				}

				// The parameter is created with name, type and size only; its value is set later
				// by ExecuteBulkParameters, which looks it up by this exact name.
				DbParameter parameter = command.CreateParameter();
				command.Parameters.Add(parameter);
				parameter.ParameterName = parameterName;
				this.ParameterValueSetter(parameter, column.DbColumn.DbType);
				parameter.Size = column.DbColumn.Size;
			}
			string select = "SELECT " + string.Join(", ", values);
			selects.Add(select);
		}

		// Rows are separated by a new line and "UNION ALL "; an empty range produces empty staging
		// text.
		string staging = string.Join(Environment.NewLine + "UNION ALL ", selects);
		sql = sql.Replace("@(Model.StagingTable)", staging);

		return sql;
	}

	/// <summary>
	/// Stands in for a build step the action does not support; it always throws.
	/// </summary>
	public void NotSupportedCommand(BulkContext context, DbCommand command) {
		throw new Exception("Unsupported");
	}

	/// <summary>
	/// Picks the update template by whether old values, new values only, or nothing is returned,
	/// then fills the placeholders and the staging rows before the output lists.
	/// </summary>
	public void BuildUpdateCommand(BulkContext context, DbCommand command) {
		BulkOperation operation = context.Operation;

		bool hasOutputColumns = operation.Context.OutputColumns.Count > 0;

		bool hasDeletedOutput = operation.RequiresRowsAffectedValidation || context.Operation.Context.HasDeletedOutput;

		string sql = hasDeletedOutput
			? UpdateWithOutputBothTemplate
			: hasOutputColumns
			? UpdateWithOutputTemplate
			: UpdateTemplate;

		// Both resolve placeholders are always replaced; templates that lack the second one are
		// unaffected.
		sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", this.GetPrimaryKeyJoin(context))
			.Replace("@(Model.UpdateSetStagingNames)", this.BuildSynchronizeSoftDelete(context))
			.Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", this.GetResolveClause(context, true))
			.Replace("@(Model.ResolveSqlMergeMatchedAnd2Column)", this.GetResolveClause(context, false))
			.Replace("@(Model.RowNumberCondition)", operation.HasComputed ? "AND DRALAVEL_Row_Number = 1 " : "");

		sql = this.ReplaceStagingTable(context, command, sql);

		if (hasDeletedOutput || hasOutputColumns) {
			sql = sql.Replace("@(Model.OutputDeleted)", this.BuildOutputDeletedColumns(context))
			   .Replace("@(Model.OutputInserted)", this.BuildOutputInsertedColumns(context));
		}

		command.CommandText += sql;
	}

	/// <summary>
	/// Builds a mapping that ties the destination table and entity type to each staging column's
	/// name and member, and wraps it with the operation's Connection2 in a BulkQuery.
	/// </summary>
	public BulkQuery CreateMappingSource(BulkContext context) {
		BulkOperation operation = context.Operation;

		string mapping = XmlMappingTemplate;
		string replaced = mapping.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName).Replace("@(Model.EntityType)", operation.EntityType.FullName);
		string columnMappingsKey = "@(Model.ColumnMappings)";
		string separator = Environment.NewLine;
		List<ColumnMapping2> columns = operation.Context.StagingColumns;
		mapping = replaced.Replace(columnMappingsKey, string.Join(separator, columns.Select(column => "<Column Name=\"" + column.ColumnName + "\" Member=\"" + column.Member.ToString() + "\" />")));
		return new BulkQuery(operation.Connection2, XmlMappingSource.FromXml(mapping));
	}

	public void ExecuteDelete(BulkContext context, DbCommand command) {
		this.ExecuteCore(context, command);
	}

	public void ExecuteUpdate(BulkContext context, DbCommand command) {
		this.ExecuteCore(context, command);
	}

	public void ExecuteMerge(BulkContext context, DbCommand command) {
		this.ExecuteCore(context, command);
	}

	/// <summary>
	/// Every Execute* entry point ends here, so value binding is identical for all actions.
	/// </summary>
	public void ExecuteCore(BulkContext context, DbCommand command) {
		this.ExecuteBulkParameters(context, command);
	}

	/// <summary>
	/// Advances the accessor once per row with MoveNext before reading, so its next item must be
	/// the row at StartIndex. Each member value is bound to the parameter built for that row and
	/// column, and null becomes DBNull.Value.
	/// </summary>
	public void ExecuteBulkParameters(BulkContext context, DbCommand command) {
		BulkOperation operation = context.Operation;
		List<ColumnMapping2> columns = (context.Operation.ActionType == BulkOperationActionType.Delete) ? ((operation.Context.DeleteKeyColumns.Count > 0) ? operation.Context.DeleteKeyColumns : operation.Context.DeleteColumns) : operation.Context.StagingColumns;
		DataTable outputTable = null;
		bool hasSynchronizeOutput = context.Operation.Context.SynchronizeOutputColumns.Count > 0;
		if (hasSynchronizeOutput) {
			outputTable = (DataTable)context.SynchronizeOutputTable;
		}

		// Synchronize also records each row's primary key values in SynchronizeTable, under the
		// columns' destination names, and fills an output row when synchronize output columns
		// exist.
		if (operation.ActionType == BulkOperationActionType.Synchronize) {
			DataTable table = (DataTable)context.SynchronizeTable;

			for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++) {
				DataRow row = table.NewRow();
				context.Accessor.MoveNext();
				// The row is added before its key values are set; DataRow values may be assigned
				// after the row joins the table.
				table.Rows.Add(row);

				for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++) {
					ColumnMapping2 column = columns[columnIndex];
					string parameterName = "@" + operation.ConnectionStringName + (operation.SkipCache ? rowIndex.ToString() + "_" : (rowIndex - context.StartIndex).ToString() + "_") + columnIndex + operation.CommandParameterSuffix;
					object value = context.Accessor.GetValue(column.Member);
					command.Parameters[parameterName].Value = value ?? DBNull.Value;

					if (operation.Context.PrimaryKeyColumns.Contains(column)) {
						row[column.DestinationName] = value;
					}
				}

				if (hasSynchronizeOutput) {
					DataRow outputRow = outputTable.NewRow();
					outputTable.Rows.Add(outputRow);

					foreach (var outputColumn in context.Operation.Context.SynchronizeOutputColumns) {
						object value = context.Accessor.GetValue(outputColumn.Member);
						// Output columns are keyed by SubsetPrefix plus the column name, and nulls
						// become DBNull.Value.
						outputRow[BulkSubsetOperationBase.SubsetPrefix + outputColumn.ColumnName] = value ?? DBNull.Value;
					}
				}
			}
			// Returns so that the plain binding loop below does not advance the accessor a second
			// time over the same rows.
			return;
		}

		for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++) {
			context.Accessor.MoveNext();
			for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++) {
				ColumnMapping2 column = columns[columnIndex];
				string parameterName = "@" + operation.ConnectionStringName + (operation.SkipCache ? rowIndex.ToString() + "_" : (rowIndex - context.StartIndex).ToString() + "_") + columnIndex + operation.CommandParameterSuffix;
				object value = context.Accessor.GetValue(column.Member);
				command.Parameters[parameterName].Value = value == null ? DBNull.Value : value;
			}
		}
	}

	/// <summary>
	/// Sets the index window to 0 through int.MaxValue. The names carry StartIndex only when
	/// SkipCache is set, and the parameters must already exist on the command.
	/// </summary>
	public void SetIndexParameters(BulkContext context, DbCommand command) {
		var indexStart = "@" + context.Operation.ConnectionStringName + (context.Operation.SkipCache ? context.StartIndex.ToString() + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
		var indexEnd = "@" + context.Operation.ConnectionStringName + (context.Operation.SkipCache ? context.StartIndex.ToString() + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;

		command.Parameters[indexStart].Value = 0;
		command.Parameters[indexEnd].Value = int.MaxValue;
	}

	public void ExecuteSynchronize(BulkContext context, DbCommand command) {
		this.ExecuteCore(context, command);
	}

	/// <summary>
	/// Synchronized inserts skip rows whose key already exists; composite keys use null-aware
	/// comparisons unless the null check is disabled. The returned text keeps an
	/// @(Model.DestinationTableName) placeholder for the caller to replace, and is empty otherwise.
	/// </summary>
	public string BuildNotExistsClause(BulkContext context) {
		BulkOperation operation = context.Operation;
		if (operation.IsSynchronized) {
			string condition;
			List<ColumnMapping2> keys = operation.Context.PrimaryKeyColumns;

			if (!operation.DisablePrimaryKeyNullCheck && keys.Count > 1) {
				condition = string.Join(" AND ", keys.Select(column => BuildKeyComparison(operation, column)));
			} else {
				condition = string.Join(" AND ", keys.Select(column => KeyCondition(column, null)));
			}

			if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula)) {
				condition = condition + " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
			}

			return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + condition + ")";
		}

		return "";
	}

	/// <summary>
	/// When the identity is inserted explicitly, the identity column is included in the insert
	/// list.
	/// </summary>
	private static List<ColumnMapping2> GetInsertColumns(BulkOperation operation) {
		return KeepsIdentity(operation) ? operation.Context.InsertColumnsWithIdentity : operation.Context.InsertColumns;
	}

	/// <summary>
	/// Insert and Merge drop columns flagged to be ignored on insert for that action, and
	/// Synchronize keeps only those not flagged; any other action keeps every column.
	/// </summary>
	private static bool ShouldInsertColumn(BulkOperation operation, ColumnMapping2 column) {
		if (operation.ActionType == BulkOperationActionType.Insert && (column.IgnoreInsert || (column.Options != null && column.Options.IgnoreOnInsert))) return false;
		if (operation.ActionType == BulkOperationActionType.Merge && (column.IgnoreMergeInsert || (column.Options != null && column.Options.IgnoreOnMergeInsert))) return false;
		if (operation.ActionType == BulkOperationActionType.Synchronize) {
			return !column.IgnoreSynchronizeInsert && (column.Options == null || !column.Options.IgnoreOnSynchronizeInsert);
		}
		return true;
	}

	/// <summary>
	/// Cached after first build; the order matches BuildInsertStagingNames so columns and values
	/// line up by position.
	/// </summary>
	public string BuildInsertColumnNames(BulkContext context) {
		if (string.IsNullOrEmpty(this.insertColumnNames)) {
			BulkOperation operation = context.Operation;
			List<ColumnMapping2> columns = GetInsertColumns(operation);
			this.insertColumnNames = string.Join(", ", columns.Where(column => ShouldInsertColumn(operation, column)).Select(column => column.DestinationName));
		}
		return this.insertColumnNames;
	}

	/// <summary>
	/// A column's InsertFormula, when present, is used in place of its staging name, keeping its
	/// position in the list.
	/// </summary>
	public string BuildInsertStagingNames(BulkContext context) {
		if (string.IsNullOrEmpty(this.insertStagingNames)) {
			BulkOperation operation = context.Operation;
			List<ColumnMapping2> columns = GetInsertColumns(operation);
			this.insertStagingNames = string.Join(", ", columns.Where(column => ShouldInsertColumn(operation, column)).Select(column => {
				if (column.Options != null && !string.IsNullOrEmpty(column.Options.InsertFormula)) {
					return column.Options.InsertFormula;
				}
				return column.StagingName;
			}));
		}
		return this.insertStagingNames;
	}

	/// <summary>
	/// "1" keeps the SELECT list valid when no deleted columns are requested.
	/// </summary>
	public string BuildOutputDeletedColumns(BulkContext context) {
		if (string.IsNullOrEmpty(this.outputDeletedColumns)) {
			this.outputDeletedColumns = string.Join(", ", context.Operation.Context.OutputDeletedColumns.Select(column => "DestinationTable." + column.DestinationName + " AS " + column.StagingName));
			if (string.IsNullOrEmpty(this.outputDeletedColumns)) {
				this.outputDeletedColumns = "1";
			}
		}

		return this.outputDeletedColumns;
	}

	/// <summary>
	/// "1" keeps the SELECT list valid when no inserted columns are requested.
	/// </summary>
	public string BuildOutputInsertedColumns(BulkContext context) {
		if (string.IsNullOrEmpty(this.outputInsertedColumns)) {
			this.outputInsertedColumns = string.Join(", ", context.Operation.Context.OutputInsertedColumns.Select(column => "DestinationTable." + column.DestinationName + " AS " + column.StagingName));
			if (string.IsNullOrEmpty(this.outputInsertedColumns)) {
				this.outputInsertedColumns = "1";
			}
		}

		return this.outputInsertedColumns;
	}

	/// <summary>
	/// Caches the key join per action type, except Delete, which rebuilds it on every call; any
	/// other action throws.
	/// </summary>
	public string GetPrimaryKeyJoin(BulkContext context) {
		if (context.Operation.ActionType == BulkOperationActionType.Update) {
			if (string.IsNullOrEmpty(this.updateWhereCache)) {
				this.updateWhereCache = BuildPrimaryKeyJoin(context.Operation);
			}
			return this.updateWhereCache;
		} else if (context.Operation.ActionType == BulkOperationActionType.Insert) {
			if (string.IsNullOrEmpty(this.insertWhereCache)) {
				this.insertWhereCache = BuildPrimaryKeyJoin(context.Operation);
			}
			return this.insertWhereCache;
		} else if (context.Operation.ActionType == BulkOperationActionType.Delete) {
			this.deleteWhereCache = BuildPrimaryKeyJoin(context.Operation);
			return this.deleteWhereCache;
		} else if (context.Operation.ActionType == BulkOperationActionType.Merge) {
			if (string.IsNullOrEmpty(this.mergeWhereCache)) {
				this.mergeWhereCache = BuildPrimaryKeyJoin(context.Operation);
			}
			return this.mergeWhereCache;
		} else if (context.Operation.ActionType == BulkOperationActionType.Synchronize) {
			if (string.IsNullOrEmpty(this.synchronizeWhereCache)) {
				this.synchronizeWhereCache = BuildPrimaryKeyJoin(context.Operation);
			}
			return this.synchronizeWhereCache;
		}

		throw new Exception("Unsupport Action!!!");
	}

	/// <summary>
	/// A non-empty formula replaces the staging side of the equality.
	/// </summary>
	private static string KeyCondition(ColumnMapping2 column, string formula) {
		if (!string.IsNullOrEmpty(formula)) {
			return "DestinationTable." + column.DestinationName + " = " + formula;
		}
		return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
	}

	/// <summary>
	/// Null-aware comparisons are used only for composite keys when the null check is on; for
	/// example, keys A and B give "(A null-safe match) AND (B null-safe match)". Otherwise each key
	/// is a plain equality, using the action's key formula when set. Each action except Synchronize
	/// then appends its extra AND formula, and any other action throws.
	/// </summary>
	public static string BuildPrimaryKeyJoin(BulkOperation operation) {
		string join;
		List<ColumnMapping2> keys = operation.Context.PrimaryKeyColumns;
		bool compareNulls = !operation.DisablePrimaryKeyNullCheck && keys.Count > 1;

		if (operation.ActionType == BulkOperationActionType.Update) {
			join = compareNulls
				? string.Join(" AND ", keys.Select(column => BuildKeyComparison(operation, column)))
				: string.Join(" AND ", keys.Select(column => KeyCondition(column, column.Options != null ? column.Options.UpdateKeyFormula : null)));
			if (!string.IsNullOrEmpty(operation.UpdatePrimaryKeyAndFormula)) {
				join = join + " AND ( " + operation.UpdatePrimaryKeyAndFormula + " )";
			}
			return join;
		} else if (operation.ActionType == BulkOperationActionType.Insert) {
			join = compareNulls
				? string.Join(" AND ", keys.Select(column => BuildKeyComparison(operation, column)))
				: string.Join(" AND ", keys.Select(column => KeyCondition(column, null)));
			if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula)) {
				join = join + " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
			}
			return join;
		} else if (operation.ActionType == BulkOperationActionType.Delete) {
			join = compareNulls
				? string.Join(" AND ", keys.Select(column => BuildKeyComparison(operation, column)))
				: string.Join(" AND ", keys.Select(column => KeyCondition(column, column.Options != null ? column.Options.DeleteKeyFormula : null)));
			if (!string.IsNullOrEmpty(operation.DeletePrimaryKeyAndFormula)) {
				join = join + " AND ( " + operation.DeletePrimaryKeyAndFormula + " )";
			}
			return join;
		} else if (operation.ActionType == BulkOperationActionType.Merge) {
			join = compareNulls
				? string.Join(" AND ", keys.Select(column => BuildKeyComparison(operation, column)))
				: string.Join(" AND ", keys.Select(column => KeyCondition(column, column.Options != null ? column.Options.MergeKeyFormula : null)));
			if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula)) {
				join = join + " AND ( " + operation.MergePrimaryKeyAndFormula + " )";
			}
			return join;
		} else if (operation.ActionType == BulkOperationActionType.Synchronize) {
			join = compareNulls
				? string.Join(" AND ", keys.Select(column => BuildKeyComparison(operation, column)))
				: string.Join(" AND ", keys.Select(column => KeyCondition(column, column.Options != null ? column.Options.SynchronizeKeyFormula : null)));
			return join;
		}

		throw new Exception("Unsupport Action!!!");
	}

	/// <summary>
	/// Takes the action's FormulaPrimaryKey* value when options exist; Insert and other actions get
	/// none. Without a formula, a nullable column gets NullSafeMatch and any other column plain
	/// equality.
	/// </summary>
	public static string BuildKeyComparison(BulkOperation operation, ColumnMapping2 column) {
		string formula = "";

		if (column.Options != null) {
			switch (operation.ActionType) {
				case BulkOperationActionType.Delete:
					formula = column.Options.FormulaPrimaryKeyDelete;
					break;
				case BulkOperationActionType.Update:
					formula = column.Options.FormulaPrimaryKeyUpdate;
					break;
				case BulkOperationActionType.Merge:
					formula = column.Options.FormulaPrimaryKeyMerge;
					break;
				case BulkOperationActionType.Synchronize:
					formula = column.Options.FormulaPrimaryKeySynchronize;
					break;
				default:
					break;
			}
		}

		string comparison;
		if (string.IsNullOrEmpty(formula)) {
			if (column.DbColumn != null && column.DbColumn.IsNullable) {
				comparison = NullSafeMatch(column);
			} else {
				comparison = "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
			}
		} else {
			comparison = "DestinationTable." + column.DestinationName + " = " + formula;
		}
		return comparison;
	}

	/// <summary>
	/// Either takes the operation's soft-delete formula as the whole SET text, or joins one
	/// assignment per updatable column; the result is cached. An empty result makes
	/// BuildMergeCommand leave out the update half.
	/// </summary>
	public string BuildSynchronizeSoftDelete(BulkContext context) {
		if (string.IsNullOrEmpty(this.synchronizeSoftDeleteFormula)) {
			BulkOperation operation = context.Operation;
			if (operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete) {
				this.synchronizeSoftDeleteFormula = operation.SynchronizeSoftDeleteFormula;
			} else {
				this.synchronizeSoftDeleteFormula = string.Join(", ", operation.Context.UpdateColumns
					.Where(column => ShouldUpdateColumn(operation, column))
					.Select(column => BuildUpdateAssignment(operation, column)));
			}
		}

		return this.synchronizeSoftDeleteFormula;
	}

	/// <summary>
	/// Mirrors ShouldInsertColumn, using the update ignore flags for Update, Merge and Synchronize.
	/// </summary>
	private static bool ShouldUpdateColumn(BulkOperation operation, ColumnMapping2 column) {
		if (operation.ActionType == BulkOperationActionType.Update && (column.IgnoreUpdate || (column.Options != null && column.Options.IgnoreOnUpdate))) return false;
		if (operation.ActionType == BulkOperationActionType.Merge && (column.IgnoreMergeUpdate || (column.Options != null && column.Options.IgnoreOnMergeUpdate))) return false;
		if (operation.ActionType == BulkOperationActionType.Synchronize) {
			return !column.IgnoreSynchronizeUpdate && (column.Options == null || !column.Options.IgnoreOnSynchronizeUpdate);
		}
		return true;
	}

	/// <summary>
	/// Precedence: a column UpdateFormula wins, then coalescing the staging value, then coalescing
	/// the destination value, then plain assignment. Example with staging NULL and destination 5:
	/// the staging coalesce keeps 5. With the destination coalesce, a non-null destination is kept
	/// and only a NULL destination takes the staging value.
	/// </summary>
	private static string BuildUpdateAssignment(BulkOperation operation, ColumnMapping2 column) {
		string destination = "DestinationTable." + column.DestinationName;

		if (column.Options != null && !string.IsNullOrEmpty(column.Options.UpdateFormula)) {
			return destination + " = " + column.Options.UpdateFormula;
		}

		BulkOperationActionType action = operation.ActionType;

		bool coalesceStaging = (column.Options != null && column.Options.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
			|| (action == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce)
			|| (action == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce)
			|| (action == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce)
			|| (action == BulkOperationActionType.Update && column.CoalesceOnUpdate)
			|| (action == BulkOperationActionType.Merge && column.CoalesceOnMergeUpdate)
			|| (action == BulkOperationActionType.Synchronize && column.CoalesceOnSynchronizeUpdate);
		if (coalesceStaging) {
			return destination + " = IFNULL(StagingTable." + column.StagingName + ", " + destination + ")";
		}

		bool coalesceDestination = (action == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination)
			|| (action == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination)
			|| (action == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination)
			|| (action == BulkOperationActionType.Update && column.CoalesceDestinationOnUpdate)
			|| (action == BulkOperationActionType.Merge && column.CoalesceDestinationOnMergeUpdate)
			|| (action == BulkOperationActionType.Synchronize && column.CoalesceDestinationOnSynchronizeUpdate);
		if (coalesceDestination) {
			return destination + " = IFNULL(" + destination + ", StagingTable." + column.StagingName + ")";
		}

		return destination + " = StagingTable." + column.StagingName;
	}
}
