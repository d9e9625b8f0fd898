/*
 * Builds PostgreSQL text for bulk insert, update, delete, merge and synchronize operations by
 * filling @(Model.X) placeholders in fixed templates with string.Replace. Each Append*Command
 * method picks a template from the operation's options, fills key joins, column lists and filters
 * from the Get* helpers, and caches the result in an instance field. Every call then passes it
 * through BuildCommandText, which supplies the StagingTable source and creates the matching
 * parameters without values. AppendOperation must run afterwards for each batch to set those
 * values under the same names. Temporary-table helpers create, index, cluster and drop the table
 * the range select reads.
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
/// One instance holds one operation's cached SQL and fragments. The fields are filled lazily and
/// nothing shown resets them, so a builder assumes the operation's columns and options stay fixed
/// across batches.
/// </summary>
internal class SqlStatementBuilder
{
	/// <summary>
	/// GetOverridingClause places one of these after the insert column list. The system-value form
	/// wins when both options are set.
	/// </summary>
	internal const string OverridingSystemValueClause = "OVERRIDING SYSTEM VALUE";

	internal const string OverridingUserValueClause = "OVERRIDING  USER VALUE";

	/// <summary>
	/// Soft-delete forms of synchronize use SynchronizeSoftDeleteFormula as the SET list for
	/// destination rows with no matching staging row. The Subset form adds an EXISTS test, so only
	/// destination rows that match some staging row under the subset filter are touched.
	/// DestinationTableFilterFormula becomes an extra " AND ( ... )" or nothing.
	/// </summary>
	internal const string UpdateNotExistsSubsetTemplate = "UPDATE @(Model.DestinationTableName) AS DestinationTable \r\nSET @(Model.Formula) \r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

	internal const string UpdateNotExistsTemplate = "UPDATE @(Model.DestinationTableName) AS DestinationTable \r\nSET @(Model.Formula) \r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

	/// <summary>
	/// Delete forms of synchronize remove destination rows with no staging match. The Returning
	/// forms label each removed row 'DELETE' in "$action" and return old values through
	/// OutputDeleted, which is the constant 1 when no output columns exist.
	/// </summary>
	internal const string DeleteNotExistsSubsetReturningTemplate = "DELETE FROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\nRETURNING 'DELETE' AS \"$action\", @(Model.OutputDeleted)\r\n;";

	internal const string DeleteNotExistsSubsetTemplate = "DELETE FROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

	internal const string DeleteNotExistsTemplate = "DELETE FROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

	internal const string DeleteNotExistsReturningTemplate = "DELETE FROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\nRETURNING 'DELETE' AS \"$action\", @(Model.OutputDeleted)\r\n;";

	/// <summary>
	/// Plain bulk delete joins destination to staging rows with USING and removes matches that also
	/// pass the matched filter. The returning form adds StagingTable.ZZZ_Index so each deleted row
	/// can be tied back to its staging position.
	/// </summary>
	internal const string DeleteUsingTemplate = "DELETE \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nUSING (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;";

	internal const string DeleteUsingReturningTemplate = "DELETE \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nUSING (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nRETURNING 'DELETE' AS \"$action\", StagingTable.ZZZ_Index, @(Model.OutputDeleted)\r\n;";

	/// <summary>
	/// @(Model.WhereNotExists) becomes nothing, a NOT EXISTS test, ON CONFLICT DO NOTHING, or a
	/// WHERE with the staging filter formula. The ordered returning form sorts by ZZZ_Index so rows
	/// go in, and come back, in staging order.
	/// </summary>
	internal const string InsertSelectTemplate = "INSERT INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable@(Model.WhereNotExists)\r\n;";

	internal const string InsertSelectOrderedReturningTemplate = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable@(Model.WhereNotExists)\r\nORDER BY StagingTable.ZZZ_Index\r\nRETURNING 'INSERT' AS \"$action\", @(Model.OutputInserted)\r\n;";

	/// <summary>
	/// Used when no column can be inserted; AppendInsertCommand replaces EmptyValueList with one
	/// (DEFAULT) row per record of the batch on every call.
	/// </summary>
	internal const string InsertValuesTemplate = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\nVALUES @(Model.EmptyValueList)\r\n;";

	internal const string InsertValuesReturningTemplate = "INSERT  INTO @(Model.DestinationTableName) AS DestinationTable\r\nVALUES @(Model.EmptyValueList)\r\nRETURNING 'INSERT' AS \"$action\", @(Model.OutputInserted)\r\n;";

	/// <summary>
	/// Placed before the UPDATE in the same command text, so it reads the destination values of
	/// matched rows before they change and labels them 'UPDATE'.
	/// </summary>
	internal const string SelectUpdatedRowsTemplate = "\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS \"$action\", @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n";

	/// <summary>
	/// The update joins staging rows by key plus the matched filter. The returning form gives both
	/// output lists along with ZZZ_Index for each updated row.
	/// </summary>
	internal const string UpdateTemplate = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;";

	internal const string UpdateReturningTemplate = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nRETURNING 'UPDATE' AS \"$action\", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)\r\n;";

	/// <summary>
	/// The UPDATE runs first and the INSERT then skips every key already present, including rows
	/// just updated. With the order reversed, the update would also touch the rows the insert had
	/// just added.
	/// </summary>
	internal const string UpdateThenInsertTemplate = "\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;\r\n\r\nINSERT INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\n;";

	/// <summary>
	/// Same order, but the insert relies on the destination's unique key through ON CONFLICT
	/// instead of NOT EXISTS. The conflict target is the comma-separated destination key list from
	/// GetPrimaryKeyJoinForInsertOnConflict.
	/// </summary>
	internal const string UpdateThenInsertOnConflictTemplate = "\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;\r\n\r\nINSERT INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) DO NOTHING\r\n;";

	/// <summary>
	/// Single-statement upsert: there is no separate UPDATE, and conflicting rows take the SET
	/// list, which GetUpdateSetExpression writes with EXCLUDED references when this mode is on.
	/// </summary>
	internal const string InsertOnConflictDoUpdateTemplate = "\r\nINSERT INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) \r\nDO UPDATE SET\r\n@(Model.UpdateSetStagingNames)\r\n;";

	/// <summary>
	/// Merge with nothing to insert: only the joined update, with no output.
	/// </summary>
	internal const string UpdateJoinLeadingSpaceTemplate = " \r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;";

	/// <summary>
	/// Prefixed by AppendMergeCommand, ahead of the update, to report matched rows with their
	/// values as they were before the update.
	/// </summary>
	internal const string SelectUpdatedRowsJoinTemplate = "\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS \"$action\", @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n";

	/// <summary>
	/// Merge with output: both statements return labelled rows. The insert's NOT EXISTS test sees
	/// rows the update just changed, so a key is reported only once, and inserts follow ZZZ_Index
	/// order.
	/// </summary>
	internal const string UpdateReturningThenInsertReturningTemplate = "\r\nUPDATE @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nRETURNING 'UPDATE' as \"$action\", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)\r\n;\r\n\r\nINSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\nORDER BY StagingTable.ZZZ_Index\r\nRETURNING 'INSERT' as \"$action\", @(Model.OutputInserted)\r\n;";

	internal const string UpdateOnlyReturningTemplate = "\r\nUPDATE @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nRETURNING 'UPDATE' as \"$action\", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)\r\n;";

	/// <summary>
	/// Merge insert-only with ON CONFLICT DO NOTHING; the select is ordered by ZZZ_Index before the
	/// conflict clause applies.
	/// </summary>
	internal const string InsertOnConflictOrderedTemplate = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nORDER BY StagingTable.ZZZ_Index\r\nON CONFLICT (@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)) DO NOTHING\r\n;";

	/// <summary>
	/// Merge insert-only without output: inserts staging rows whose keys are absent from the
	/// destination, in ZZZ_Index order.
	/// </summary>
	internal const string InsertNotExistsOrderedTemplate = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\nORDER BY StagingTable.ZZZ_Index\r\n;";

	/// <summary>
	/// Same as the previous template, with each inserted row returned labelled 'INSERT' and
	/// carrying the inserted output columns.
	/// </summary>
	internal const string InsertNotExistsOrderedReturningTemplate = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames)) @(Model.Overriding)\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\nORDER BY StagingTable.ZZZ_Index\r\nRETURNING 'INSERT' as \"$action\", @(Model.OutputInserted)\r\n;";

	/// <summary>
	/// Both selects report destination rows that already match a staging key, with current values;
	/// this one labels them 'UPDATE' and the next 'NOACTION'. They go before the insert so rows it
	/// adds are not counted.
	/// </summary>
	internal const string SelectUpdatedRowsNoAliasTemplate = "\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS \"$action\",  @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n";

	internal const string SelectNoActionRowsTemplate = "\r\nSELECT StagingTable.ZZZ_Index, 'NOACTION' AS \"$action\",  @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n";

	/// <summary>
	/// Reports staging rows that satisfy InsertStagingTableFilterFormula as 'NOACTION', ordered by
	/// ZZZ_Index.
	/// </summary>
	internal const string SelectFilteredRowsTemplate = "\r\nSELECT StagingTable.ZZZ_Index, 'NOACTION' AS \"$action\"\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)\r\nORDER BY StagingTable.ZZZ_Index;\r\n";

	/// <summary>
	/// LIMIT 0 creates a table whose columns take the types of the selected expressions while
	/// copying no rows.
	/// </summary>
	internal const string CreateTempTableTemplate = "CREATE TEMP TABLE @(Model.TemporaryTableName) AS SELECT @(Model.TemporaryTableColumnCreate) FROM @(Model.DestinationTableName) LIMIT 0;";

	/// <summary>
	/// Chosen instead of the temp-table form when the destination's IsSqlAzure flag is set; the
	/// column list must end with a comma because the constraint follows directly.
	/// </summary>
	internal const string CreateTableWithIndexTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";

	/// <summary>
	/// Index and cluster statements share INDEX_ plus the same IndexName, so both must be built
	/// from the same name.
	/// </summary>
	internal const string CreateUniqueIndexTemplate = "CREATE UNIQUE INDEX INDEX_@(Model.IndexName) ON @(Model.TemporaryTableName) (ZZZ_Index);";

	internal const string ClusterIndexTemplate = "CLUSTER @(Model.TemporaryTableName) USING INDEX_@(Model.IndexName);";

	/// <summary>
	/// Reads the output table, whose name FinishCommandText forms as the temporary table name plus
	/// "z".
	/// </summary>
	internal const string SelectOutputTableTemplate = "SELECT * FROM @(Model.OutputTableName)";

	internal const string DropTempTableTemplate = "DROP TABLE @(Model.TemporaryTableName);";

	/// <summary>
	/// Both bounds are inclusive: IndexStart 100 and IndexEnd 199 select the 100 rows with
	/// ZZZ_Index 100 through 199.
	/// </summary>
	internal const string SelectIndexRangeTemplate = "SELECT * FROM @(Model.TemporaryTableName)\r\nWHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd)";

	/// <summary>
	/// Keeps one row per key: rows are numbered within each key by ZZZ_Index descending, so the row
	/// with the highest index wins. Staging rows with Id 5 at indexes 3 and 7 leave only index 7.
	/// </summary>
	internal const string SelectLatestRowPerKeyTemplate = "SELECT * FROM (SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable ) as ZZZ_SELECT\r\nWHERE ZZZ_SELECT.ZZZ_Row_Number = 1 \r\n";

	/// <summary>
	/// Types a parameter from either an integer code or a column's DbType value; it can be replaced
	/// on the instance to change how parameters are typed.
	/// </summary>
	public Action<DbParameter, object> ParameterValueSetter = ProviderParameterSetters.SetNpgsqlDbType;

	/// <summary>
	/// Set by AppendInsertCommand when no column is insertable; once true it stays true, and every
	/// later insert call expands the (DEFAULT) list.
	/// </summary>
	public bool UseDefaultValues;

	/// <summary>
	/// The Cached*Sql fields hold a template after option-dependent replacements but before the
	/// StagingTable source and parameters are added, so each batch reuses them and only reruns
	/// FinishCommandText.
	/// </summary>
	public string CachedDeleteSql;

	public string CachedInsertSql;

	public string CachedMergeSql;

	public string CachedUpdateSql;

	/// <summary>
	/// Written by AppendUniqueIndexStatement and read by AppendClusterStatement; it is null until
	/// the unique index statement has been built.
	/// </summary>
	private string TemporaryIndexName;

	/// <summary>
	/// This field and those below cache fragments built by the Get* methods. Null or empty means
	/// not yet built, so a fragment that legitimately comes out empty is rebuilt on each call.
	/// </summary>
	public string InsertColumnNameList;

	public string InsertStagingNameList;

	public string OutputDeletedList;

	public string OutputInsertedList;

	public string TemporaryTableColumnsSql;

	public string DropTableSql;

	public string OutputSelectSql;

	public string InsertPrimaryKeyJoin;

	public string DeletePrimaryKeyJoin;

	public string MergePrimaryKeyJoin;

	public string MergeInsertPrimaryKeyList;

	public string UpdatePrimaryKeyJoin;

	public string SynchronizePrimaryKeyJoin;

	public string SynchronizeInsertPrimaryKeyList;

	public string SynchronizeDeleteFilter;

	public string DeleteOutputColumnList;

	public string OutputColumnList;

	public string UpdateSetStagingNames;

	/// <summary>
	/// Begins with " AND" when not empty, so templates can place it right after the key join.
	/// </summary>
	public string MatchedAndFilter;

	#region Temporary Table
	/// <summary>
	/// Without a schema name, the index name is the staging name with dots removed, so "tmp.t1"
	/// gives "INDEX_tmpt1". With a schema name, the GUID-based name of the unique index is used.
	/// </summary>
	public void AppendClusterStatement(OperationContext context, DbCommand command)
	{
		// When TemporaryTableSchemaName is set this needs TemporaryIndexName, which only
		// AppendUniqueIndexStatement generates, so that method must run first on the same builder.
		var query = ClusterIndexTemplate;

		var defaultIndexName = context.TemporaryTableName.Replace(".", "");
		query = query.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName).Replace("@(Model.IndexName)", string.IsNullOrEmpty(context.BulkOperation.TemporaryTableSchemaName) ? defaultIndexName :
			TemporaryIndexName);

		// Appends rather than assigns, so the statement follows whatever the command text already
		// holds.
		command.CommandText += query;
	}

	/// <summary>
	/// Generates a new TemporaryIndexName on each call, even when the schema-less default name is
	/// used; hyphens in the GUID become underscores so the name stays a plain identifier.
	/// </summary>
	public void AppendUniqueIndexStatement(OperationContext context, DbCommand command)
	{
		var query = CreateUniqueIndexTemplate;

		var defaultIndexName = context.TemporaryTableName.Replace(".", "");
		TemporaryIndexName = "QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");
		query = query.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName).Replace("@(Model.IndexName)", string.IsNullOrEmpty(context.BulkOperation.TemporaryTableSchemaName) ? defaultIndexName :
			TemporaryIndexName);

		command.CommandText += query;
	}

	/// <summary>
	/// Column expressions come from GetOutputColumns, so identity columns arrive as typed zero
	/// constants and ZZZ_Index as 0. TemporaryTableNamePK strips dots so a schema-qualified name
	/// still forms one constraint identifier.
	/// </summary>
	public void AppendCreateTempTable(OperationContext context, DbCommand command)
	{
		var query = context.BulkOperation.context.DestinationTable.IsSqlAzure ? CreateTableWithIndexTemplate : CreateTempTableTemplate;

		query = query.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
			.Replace("@(Model.TemporaryTableNamePK)", context.TemporaryTableName.Replace(".", ""))
			.Replace("@(Model.TemporaryTableColumnCreate)", GetOutputColumns(context))
			.Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName);

		command.CommandText += query;
	}

	public void AppendDropTable(OperationContext context, DbCommand command)
	{
		// The temporary table name is substituted directly, with no existence check in the
		// statement.
		var query = DropTempTableTemplate.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName);
		command.CommandText += query;
	}
	#endregion

	#region Columns
	/// <summary>
	/// KeepIdentity for the current action switches to the column list that includes identity
	/// columns; CanInsertColumn then drops columns ignored for this action.
	/// </summary>
	public List<ColumnMapping2> GetInsertColumns(OperationContext context)
	{
		var bulk = context.BulkOperation;
		var columns = UsesIdentityInsertColumns(bulk) ? bulk.context.InsertColumnsWithIdentity : bulk.context.InsertColumns;

		return columns.Where(x => CanInsertColumn(bulk, x)).ToList();
	}

	/// <summary>
	/// Filters the same list in the same order as GetInsertStagingNames, so destination names and
	/// staging values line up position by position.
	/// </summary>
	public string GetInsertColumnNames(OperationContext context)
	{
		if (string.IsNullOrEmpty(InsertColumnNameList))
		{
			InsertColumnNameList = string.Join(", ", GetInsertColumns(context).Select(x => x.DestinationName));
		}

		return InsertColumnNameList;
	}

	public string GetInsertStagingNames(OperationContext context)
	{
		if (string.IsNullOrEmpty(InsertStagingNameList))
		{
			var bulk = context.BulkOperation;
			var columns = UsesIdentityInsertColumns(bulk) ? bulk.context.InsertColumnsWithIdentity : bulk.context.InsertColumns;

			// A non-empty InsertFormula replaces the staging reference at that position, so the
			// SQL expression is inserted instead of the staged value.
			InsertStagingNameList = string.Join(", ", columns.Where(x => CanInsertColumn(bulk, x)).Select(x =>
				x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.InsertFormula) ? x.ColumnMapping.InsertFormula : x.StagingName));
		}

		return InsertStagingNameList;
	}

	/// <summary>
	/// A column named Price staged as ZZZ_3 becomes "DestinationTable.Price AS ZZZ_3". With no
	/// output columns the list is 1, which keeps RETURNING and SELECT lists valid.
	/// </summary>
	public string GetOutputDeletedColumns(OperationContext context)
	{
		if (string.IsNullOrEmpty(OutputDeletedList))
		{
			OutputDeletedList = string.Join(", ", context.BulkOperation.context.DeletedOutputColumns.Select(x => "DestinationTable." + x.DestinationName + " AS " + x.StagingName));

			if (string.IsNullOrEmpty(OutputDeletedList))
			{
				OutputDeletedList = "1";
			}
		}

		return OutputDeletedList;
	}

	/// <summary>
	/// Same form and fallback as the deleted list, built from InsertedOutputColumns.
	/// </summary>
	public string GetOutputInsertedColumns(OperationContext context)
	{
		if (string.IsNullOrEmpty(OutputInsertedList))
		{
			OutputInsertedList = string.Join(", ", context.BulkOperation.context.InsertedOutputColumns.Select(x => "DestinationTable." + x.DestinationName + " AS " + x.StagingName));

			if (string.IsNullOrEmpty(OutputInsertedList))
			{
				OutputInsertedList = "1";
			}
		}

		return OutputInsertedList;
	}

	/// <summary>
	/// Builds the column list for an output table: "$action", ZZZ_Index, then output columns typed
	/// by destination type name, or a ZZZ_Deleted or ZZZ_Inserted INT placeholder when a requested
	/// list is empty. The first result is cached, so later calls ignore the flags passed.
	/// </summary>
	public string GetTemporaryTableColumns(OperationContext context, bool includeDeleted, bool includeInserted)
	{
		if (string.IsNullOrEmpty(TemporaryTableColumnsSql))
		{
			var sql = context.BulkOperation.context.DestinationTable.IsSqlAzure ? CreateTableWithIndexTemplate : CreateTempTableTemplate;

			var columns = new List<string>();
			columns.Add("[$action] VARCHAR(100) NULL");
			columns.Add("ZZZ_Index INT NULL");

			if (includeDeleted && context.BulkOperation.context.DeletedOutputColumns != null)
			{
				if (context.BulkOperation.context.DeletedOutputColumns.Count > 0)
					columns.AddRange(context.BulkOperation.context.DeletedOutputColumns.Select(x => x.StagingName + " " + x.DestinationColumn.DataTypeName));
				else
					columns.Add("ZZZ_Deleted INT NULL");
			}

			if (includeInserted && context.BulkOperation.context.InsertedOutputColumns != null)
			{
				if (context.BulkOperation.context.InsertedOutputColumns.Count > 0)
					columns.AddRange(context.BulkOperation.context.InsertedOutputColumns.Select(x => x.StagingName + " " + x.DestinationColumn.DataTypeName));
				else
					columns.Add("ZZZ_Inserted INT NULL");
			}

			sql = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columns));
			TemporaryTableColumnsSql = sql;
		}

		return TemporaryTableColumnsSql;
	}

	/// <summary>
	/// Both getters return the raw templates with their table-name placeholders still unfilled; the
	/// caller must replace them.
	/// </summary>
	public string GetDropTableSql(OperationContext context)
	{
		if (string.IsNullOrEmpty(DropTableSql))
		{
			DropTableSql = DropTempTableTemplate;
		}

		return DropTableSql;
	}

	public string GetOutputTableSelectSql(OperationContext context)
	{
		if (string.IsNullOrEmpty(OutputSelectSql))
		{
			OutputSelectSql = SelectOutputTableTemplate;
		}

		return OutputSelectSql;
	}

	/// <summary>
	/// Delete builds its staging table from the key columns only and other actions from all staging
	/// columns; the two lists are cached in separate fields.
	/// </summary>
	public string GetOutputColumns(OperationContext context)
	{
		var bulk = context.BulkOperation;

		if (bulk.ActionType == BulkOperationActionType.Delete)
		{
			if (string.IsNullOrEmpty(DeleteOutputColumnList))
			{
				DeleteOutputColumnList = string.Join(", ", GetStagingColumns(bulk).Select(x => GetIdentityCastColumn(bulk, x)));
			}

			return DeleteOutputColumnList;
		}

		if (string.IsNullOrEmpty(OutputColumnList))
		{
			OutputColumnList = string.Join(", ", bulk.context.StagingColumns.Select(x => GetIdentityCastColumn(bulk, x)));
		}

		return OutputColumnList;
	}

	/// <summary>
	/// Picks a typed zero for identity columns by DbType when it parses as an integer: 1 gives
	/// BIGINT, 18 SMALLINT, 13 NUMERIC. Precision 10 and Scale 2 on 13 give "CAST(0 as
	/// NUMERIC(10,2)) AS col"; anything else is plain 0.
	/// </summary>
	internal static string GetNullColumnExpression(Column column, string columnName)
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
				expression = column.Precision != 0 ? $"CAST(0 as NUMERIC({column.Precision},{column.Scale}))" : "CAST(0 as NUMERIC)";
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

		return expression + " AS " + columnName;
	}

	/// <summary>
	/// Joins one SET expression per updatable column with commas; GetUpdateSetExpression decides
	/// each one.
	/// </summary>
	public string GetUpdateSetColumns(OperationContext context)
	{
		if (string.IsNullOrEmpty(UpdateSetStagingNames))
		{
			var bulk = context.BulkOperation;
			UpdateSetStagingNames = string.Join(", ", bulk.context.UpdateColumns.Where(x => CanUpdateColumn(bulk, x)).Select(x => GetUpdateSetExpression(bulk, x)));
		}

		return UpdateSetStagingNames;
	}
	#endregion

	#region Conditions
	/// <summary>
	/// The NOT EXISTS form keeps the @(Model.DestinationTableName) placeholder, so it must be
	/// inserted before FinishCommandText runs. With ON CONFLICT the key join here is a comma list,
	/// giving e.g. "ON CONFLICT (Id, Code) DO NOTHING".
	/// </summary>
	public string GetWhereNotExistsClause(OperationContext context)
	{
		if (context.BulkOperation.InsertIfNotExistsEnabled && !context.BulkOperation.UsePostgreSqlInsertOnConflictDoNothing)
		{
			var formulaPrimaryKey = GetPrimaryKeyJoinCondition(context);
			return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + formulaPrimaryKey + ")";
		}

		if (context.BulkOperation.InsertIfNotExistsEnabled && context.BulkOperation.UsePostgreSqlInsertOnConflictDoNothing)
		{
			var formulaPrimaryKey = GetPrimaryKeyJoinCondition(context);
			return Environment.NewLine + "ON CONFLICT (" + formulaPrimaryKey + ") DO NOTHING";
		}

		return "";
	}

	/// <summary>
	/// Starts from null-safe equality on MatchedAndConditionColumns, then adds the current action's
	/// mismatch and match columns and its matched formula. An insert adds nothing beyond the first
	/// part.
	/// </summary>
	public string GetMatchedAndFilter(OperationContext context)
	{
		if (string.IsNullOrEmpty(MatchedAndFilter))
		{
			var bulk = context.BulkOperation;

			MatchedAndFilter = string.Join(" AND ", bulk.context.MatchedAndConditionColumns.Select(NullSafeEquals));

			if (!string.IsNullOrEmpty(MatchedAndFilter))
			{
				MatchedAndFilter = " AND ( " + MatchedAndFilter + " ) ";
			}

			if (bulk.ActionType == BulkOperationActionType.Merge)
			{
				AppendMatchFilters(bulk.context.MergeMismatchColumns, bulk.context.MergeMatchColumns, bulk.MergeMatchedAndFilterFormula);
			}
			else if (bulk.ActionType == BulkOperationActionType.Update)
			{
				AppendMatchFilters(bulk.context.UpdateMismatchColumns, bulk.context.UpdateMatchColumns, bulk.UpdateMatchedAndFilterFormula);
			}
			else if (bulk.ActionType == BulkOperationActionType.Delete)
			{
				AppendMatchFilters(bulk.context.DeleteMismatchColumns, bulk.context.DeleteMatchColumns, bulk.DeleteMatchedAndFilterFormula);
			}
			else if (bulk.ActionType == BulkOperationActionType.Synchronize)
			{
				AppendMatchFilters(bulk.context.SynchronizeMismatchColumns, bulk.context.SynchronizeMatchColumns, bulk.SynchronizeMatchedAndFilterFormula);
			}
		}

		return MatchedAndFilter;
	}

	/// <summary>
	/// Mismatch columns are joined with OR, so any one differing column qualifies; match columns
	/// are joined with AND, so all must be equal. Nulls count as equal to nulls in both.
	/// </summary>
	private void AppendMatchFilters(List<ColumnMapping2> mismatchColumns, List<ColumnMapping2> matchColumns, string formula)
	{
		if (mismatchColumns.Count > 0)
		{
			MatchedAndFilter = MatchedAndFilter + " AND (" + string.Join(" OR ", mismatchColumns.Select(MismatchCondition)) + ")";
		}

		if (matchColumns.Count > 0)
		{
			MatchedAndFilter = MatchedAndFilter + " AND (" + string.Join(" AND ", matchColumns.Select(MatchCondition)) + ")";
		}

		if (!string.IsNullOrEmpty(formula))
		{
			MatchedAndFilter = MatchedAndFilter + " AND ( " + formula + " ) ";
		}
	}

	/// <summary>
	/// Builds the filter for the EXISTS subset test in synchronize deletes. The subset formula
	/// wins. More than one key column goes through GetPrimaryKeyFormula; a single column uses its
	/// SynchronizeKeyFormula or plain equality.
	/// </summary>
	public string GetSynchronizeDeleteFilter(OperationContext context)
	{
		var bulk = context.BulkOperation;

		// Only synchronize has a delete subset; any other action throws before the cache is read.
		if (bulk.ActionType != BulkOperationActionType.Synchronize)
		{
			throw new Exception("Unsupported Action!!!");
		}

		if (string.IsNullOrEmpty(SynchronizeDeleteFilter))
		{
			if (!string.IsNullOrEmpty(bulk.SynchronizeDeleteKeySubsetFormula))
				SynchronizeDeleteFilter = bulk.SynchronizeDeleteKeySubsetFormula;
			else if (bulk.context.SynchronizeDeleteKeyColumns.Count > 1)
				SynchronizeDeleteFilter = string.Join(" AND ", bulk.context.SynchronizeDeleteKeyColumns.Select(x => GetPrimaryKeyFormula(context, x)));
			else
				SynchronizeDeleteFilter = string.Join(" AND ", bulk.context.SynchronizeDeleteKeyColumns.Select(x => JoinWithFormula(x, x.ColumnMapping?.SynchronizeKeyFormula)));
		}

		return SynchronizeDeleteFilter;
	}

	/// <summary>
	/// Each action builds and caches its own join. Insert with ON CONFLICT yields a comma list of
	/// destination key names rather than a condition, since it fills the conflict target.
	/// </summary>
	public string GetPrimaryKeyJoinCondition(OperationContext context)
	{
		var bulk = context.BulkOperation;
		var primaryKeys = bulk.context.PrimaryKeyColumns;

		if (bulk.ActionType == BulkOperationActionType.Insert)
		{
			if (string.IsNullOrEmpty(InsertPrimaryKeyJoin))
			{
				// ON CONFLICT names destination columns, so an extra key formula or a key whose
				// staging name differs from its destination name cannot be expressed there and
				// throws.
				if (bulk.UsePostgreSqlInsertOnConflictDoNothing)
				{
					if (!string.IsNullOrEmpty(bulk.InsertPrimaryKeyAndFormula))
					{
						throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used with the `InsertPrimaryKeyAndFormula` option.");
					}

					if (primaryKeys.Any(IsKeyNameDifferent))
					{
						throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used with primary key columns that doesn't exists in the database.");
					}

					InsertPrimaryKeyJoin = string.Join(", ", primaryKeys.Select(x => x.DestinationName));
				}
				else if (!bulk.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
				{
					// With keys Id (not nullable) and Code (nullable), GetPrimaryKeyFormula gives
					// "DestinationTable.Id = StagingTable.Id AND (DestinationTable.Code =
					// StagingTable.Code OR (... IS NULL AND ... IS NULL))".
					InsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => GetPrimaryKeyFormula(context, x)));
				}
				else
				{
					InsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
				}

				// Added after either form, so under ON CONFLICT it would be appended to the column
				// list; the check above throws first in that case.
				if (!string.IsNullOrEmpty(bulk.InsertPrimaryKeyAndFormula))
				{
					InsertPrimaryKeyJoin = InsertPrimaryKeyJoin + " AND ( " + bulk.InsertPrimaryKeyAndFormula + " )";
				}
			}

			return InsertPrimaryKeyJoin;
		}

		if (bulk.ActionType == BulkOperationActionType.Update)
		{
			if (string.IsNullOrEmpty(UpdatePrimaryKeyJoin))
			{
				UpdatePrimaryKeyJoin = BuildKeyJoin(context, x => JoinWithFormula(x, x.ColumnMapping?.UpdateKeyFormula), bulk.UpdatePrimaryKeyAndFormula);
			}

			return UpdatePrimaryKeyJoin;
		}

		if (bulk.ActionType == BulkOperationActionType.Delete)
		{
			if (string.IsNullOrEmpty(DeletePrimaryKeyJoin))
			{
				DeletePrimaryKeyJoin = BuildKeyJoin(context, x => JoinWithFormula(x, x.ColumnMapping?.DeleteKeyFormula), bulk.DeletePrimaryKeyAndFormula);
			}

			return DeletePrimaryKeyJoin;
		}

		if (bulk.ActionType == BulkOperationActionType.Merge)
		{
			if (string.IsNullOrEmpty(MergePrimaryKeyJoin))
			{
				MergePrimaryKeyJoin = BuildKeyJoin(context, x => JoinWithFormula(x, x.ColumnMapping?.MergeKeyFormula), bulk.MergePrimaryKeyAndFormula);
			}

			return MergePrimaryKeyJoin;
		}

		if (bulk.ActionType == BulkOperationActionType.Synchronize)
		{
			if (string.IsNullOrEmpty(SynchronizePrimaryKeyJoin))
			{
				SynchronizePrimaryKeyJoin = BuildKeyJoin(context, x => JoinWithFormula(x, x.ColumnMapping?.SynchronizeKeyFormula), null);
			}

			return SynchronizePrimaryKeyJoin;
		}

		throw new Exception("Unsupported Action!!!");
	}

	/// <summary>
	/// Composite keys use GetPrimaryKeyFormula, which adds null-safe matching for nullable columns
	/// unless the null check is disabled. A single key, or a disabled null check, uses the action's
	/// key formula or plain equality.
	/// </summary>
	private string BuildKeyJoin(OperationContext context, Func<ColumnMapping2, string> simpleJoin, string andFormula)
	{
		var bulk = context.BulkOperation;
		var primaryKeys = bulk.context.PrimaryKeyColumns;
		string join;

		if (!bulk.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
			join = string.Join(" AND ", primaryKeys.Select(x => GetPrimaryKeyFormula(context, x)));
		else
			join = string.Join(" AND ", primaryKeys.Select(simpleJoin));

		if (!string.IsNullOrEmpty(andFormula))
		{
			join = join + " AND ( " + andFormula + " )";
		}

		return join;
	}

	/// <summary>
	/// Merge and synchronize only. The list is built only when an ON CONFLICT option is set, so
	/// without one the result stays null and the Replace that uses it removes the placeholder.
	/// </summary>
	public string GetPrimaryKeyJoinForInsertOnConflict(OperationContext context)
	{
		var bulk = context.BulkOperation;
		var primaryKeys = bulk.context.PrimaryKeyColumns;

		if (bulk.ActionType == BulkOperationActionType.Merge)
		{
			if (string.IsNullOrEmpty(MergeInsertPrimaryKeyList) && (bulk.UsePostgreSqlInsertOnConflictDoNothing || bulk.UsePostgreOnMergeSqlInsertOnConflictDoUpdate))
			{
				if (!string.IsNullOrEmpty(bulk.MergePrimaryKeyAndFormula))
				{
					throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with the `MergePrimaryKeyAndFormula` option.");
				}

				if (primaryKeys.Any(IsKeyNameDifferent))
				{
					throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with primary key columns that doesn't exists in the database.");
				}

				MergeInsertPrimaryKeyList = string.Join(", ", primaryKeys.Select(x => x.DestinationName));
			}

			return MergeInsertPrimaryKeyList;
		}

		if (bulk.ActionType == BulkOperationActionType.Synchronize)
		{
			if (string.IsNullOrEmpty(SynchronizeInsertPrimaryKeyList) && (bulk.UsePostgreSqlInsertOnConflictDoNothing || bulk.UsePostgreOnMergeSqlInsertOnConflictDoUpdate))
			{
				if (!string.IsNullOrEmpty(bulk.SynchronizePrimaryKeyAndFormulaMerge))
				{
					throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with the `SynchronizePrimaryKeyAndFormulaMerge` option.");
				}

				if (primaryKeys.Any(IsKeyNameDifferent))
				{
					throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` and `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used with primary key columns that doesn't exists in the database.");
				}

				SynchronizeInsertPrimaryKeyList = string.Join(", ", primaryKeys.Select(x => x.DestinationName));
			}

			return SynchronizeInsertPrimaryKeyList;
		}

		throw new Exception("Unsupported Action!!!");
	}

	/// <summary>
	/// Insert has no case, so an insert column gets no formula and falls through to the nullable or
	/// plain comparison.
	/// </summary>
	public string GetPrimaryKeyFormula(OperationContext context, ColumnMapping2 column)
	{
		string formula = "";

		if (column.ColumnMapping != null)
		{
			switch (context.BulkOperation.ActionType)
			{
				case BulkOperationActionType.Delete:
					formula = column.ColumnMapping.DeleteKeyFormula;
					break;
				case BulkOperationActionType.Merge:
					formula = column.ColumnMapping.MergeKeyFormula;
					break;
				case BulkOperationActionType.Update:
					formula = column.ColumnMapping.UpdateKeyFormula;
					break;
				case BulkOperationActionType.Synchronize:
					formula = column.ColumnMapping.SynchronizeKeyFormula;
					break;
			}
		}

		if (!string.IsNullOrEmpty(formula))
		{
			// The formula becomes the right side, e.g. "DestinationTable.Code =
			// UPPER(StagingTable.Code)" for a formula "UPPER(StagingTable.Code)".
			return string.Concat("DestinationTable.", column.DestinationName, " = " + formula);
		}

		if (column.DestinationColumn != null && column.DestinationColumn.IsNullable)
		{
			return NullSafeEquals(column);
		}

		return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
	}
	#endregion

	#region Delete
	/// <summary>
	/// Output is returned when forced or when the operation has output values; the delete template
	/// itself is cached, while FinishCommandText reruns per batch.
	/// </summary>
	public void AppendDeleteCommand(OperationContext context, DbCommand command)
	{
		if (string.IsNullOrEmpty(CachedDeleteSql))
		{
			var bulk = context.BulkOperation;
			var hasOutput = bulk.ForceSelectOutput || bulk.context.HasOutputValues;

			var sql = hasOutput ? DeleteUsingReturningTemplate : DeleteUsingTemplate;
			sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoinCondition(context))
				.Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetMatchedAndFilter(context));

			if (hasOutput)
			{
				sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context));
			}

			CachedDeleteSql = sql;
		}

		// Assigns rather than appends, replacing anything already in the command text.
		command.CommandText = FinishCommandText(context, command, CachedDeleteSql);
	}
	#endregion

	#region Insert
	public void AppendInsertCommand(OperationContext context, DbCommand command)
	{
		if (string.IsNullOrEmpty(CachedInsertSql))
		{
			var bulk = context.BulkOperation;
			// Output depends on ForceSelectOutput or on having output mappings; it also chooses
			// between ordered RETURNING and plain templates below.
			var hasOutput = bulk.ForceSelectOutput || bulk.context.OutputMappings.Count > 0;
			var insertStagingNames = GetInsertStagingNames(context);
			var hasNoColumn = insertStagingNames.Length == 0;

			// ON CONFLICT DO NOTHING is rejected with output or with no insertable columns, and it
			// requires every key column to be among the insert columns.
			if (bulk.UsePostgreSqlInsertOnConflictDoNothing && (hasNoColumn || hasOutput))
			{
				throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used when there is no column to insert or column values to output.");
			}

			if (bulk.UsePostgreSqlInsertOnConflictDoNothing && !bulk.context.PrimaryKeyColumns.All(x => GetInsertColumns(context).Contains(x)))
			{
				throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `InsertKeepIdentity = true`.");
			}

			string sql;
			// With no insertable column the statement falls back to VALUES (DEFAULT) rows;
			// InsertIfNotExists then throws, with or without output.
			if (!hasNoColumn)
			{
				sql = hasOutput ? InsertSelectOrderedReturningTemplate : InsertSelectTemplate;
			}
			else
			{
				sql = hasOutput ? InsertValuesReturningTemplate : InsertValuesTemplate;

				if (bulk.InsertIfNotExistsEnabled)
				{
					throw new Exception("Oops! The option `InsertIfNotExists` cannot be used if there is no columns to insert and our library need to output values.");
				}
			}

			// With InsertIfNotExists and output, a NOACTION select is put in front to report
			// staging rows whose key already exists, read before the insert adds rows. Its key
			// join is replaced here because the insert templates have no such placeholder.
			if (bulk.InsertIfNotExistsEnabled && hasOutput && !hasNoColumn)
			{
				bulk.HasNoActionSelect = true;
				sql = SelectNoActionRowsTemplate + " " + sql;
				sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoinCondition(context));
			}
			else if (!string.IsNullOrEmpty(bulk.InsertStagingTableFilterFormula) && hasOutput)
			{
				// A staging filter with output also gets a prefixed select, but only when there
				// are columns to insert.
				if (hasNoColumn)
				{
					throw new Exception("Oops! The option `InsertStagingTableFilterFormula` cannot be used if there is no columns to insert and our library need to output values.");
				}

				bulk.HasNoActionSelect = true;
				sql = SelectFilteredRowsTemplate.Replace("@(Model.FormulaWhereFilter)", bulk.InsertStagingTableFilterFormula) + " " + sql;
			}

			// A staging filter formula takes the place of the NOT EXISTS or ON CONFLICT clause in
			// this spot.
			sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
				.Replace("@(Model.WhereNotExists)", string.IsNullOrEmpty(bulk.InsertStagingTableFilterFormula) ? GetWhereNotExistsClause(context) : Environment.NewLine + "WHERE " + bulk.InsertStagingTableFilterFormula)
				.Replace("@(Model.InsertStagingNames)", insertStagingNames);

			sql = sql.Replace("@(Model.Overriding)", GetOverridingClause(bulk));

			if (hasNoColumn)
			{
				UseDefaultValues = true;
			}

			if (hasOutput)
			{
				sql = sql.Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context));
			}

			CachedInsertSql = sql;
		}

		var commandText = CachedInsertSql;

		// Recomputed on each call because the row count varies: StartIndex 0 and EndIndex 2 give
		// "(DEFAULT), (DEFAULT), (DEFAULT)".
		if (UseDefaultValues)
		{
			var rowCount = context.EndIndex - context.StartIndex + 1;
			var values = new StringBuilder();

			for (int k = 0; k < rowCount; k++)
			{
				if (k > 0)
				{
					values.Append(", ");
				}

				values.Append("(DEFAULT)");
			}

			commandText = commandText.Replace("@(Model.EmptyValueList)", values.ToString());
		}

		command.CommandText = FinishCommandText(context, command, commandText);
	}
	#endregion

	#region Merge
	/// <summary>
	/// Serves both merge and synchronize; any other action throws in
	/// GetPrimaryKeyJoinForInsertOnConflict below.
	/// </summary>
	public void AppendMergeCommand(OperationContext context, DbCommand command)
	{
		if (string.IsNullOrEmpty(CachedMergeSql))
		{
			var bulk = context.BulkOperation;
			var hasOutput = bulk.ForceSelectOutput || bulk.context.OutputMappings.Count > 0;
			var hasUpdate = ContextChecks.HasColumnsToUpdate(context);
			var hasOutputWithoutUpdate = !hasUpdate && hasOutput;
			var insertColumnNames = GetInsertColumnNames(context);
			var hasInsert = true;

			// No insert happens when there are no insert columns or the action's ignore-insert
			// option is set.
			if (insertColumnNames.Length == 0
				|| (bulk.ActionType == BulkOperationActionType.Synchronize && bulk.SynchronizeIgnoreInsert)
				|| (bulk.ActionType == BulkOperationActionType.Merge && bulk.IgnoreOnMergeInsert))
			{
				hasInsert = false;
			}

			// The checks below reject ON CONFLICT options that cannot be combined with output, a
			// missing insert, a missing update, a key outside the insert columns, or an extra key
			// formula.
			if (bulk.UsePostgreSqlInsertOnConflictDoNothing && (!hasInsert || hasOutput))
			{
				throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used when there is no column to insert or column values to output.");
			}

			if (bulk.UsePostgreSqlInsertOnConflictDoNothing && !bulk.context.PrimaryKeyColumns.All(x => GetInsertColumns(context).Contains(x)))
			{
				throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `MergeKeepIdentity = true` or `SynchronizeKeepIdentity = true`.");
			}

			if (bulk.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !hasInsert)
			{
				throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there is no column to insert.");
			}

			if (bulk.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && hasOutput)
			{
				throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there are column values to output.");
			}

			if (bulk.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !bulk.context.PrimaryKeyColumns.All(x => GetInsertColumns(context).Contains(x)))
			{
				throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `MergeKeepIdentity = true` or `SynchronizeKeepIdentity = true`.");
			}

			// Reaching here with the DoUpdate option means hasInsert is already true, since the
			// earlier check threw otherwise.
			if (bulk.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !hasUpdate && hasInsert)
			{
				throw new Exception("Oops! the `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there is no column to update.");
			}

			string sql;
			if (hasUpdate && hasInsert)
			{
				var sqlWithoutOutput = UpdateThenInsertTemplate;

				if (bulk.UsePostgreSqlInsertOnConflictDoNothing)
				{
					sqlWithoutOutput = UpdateThenInsertOnConflictTemplate;
				}

				if (bulk.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
				{
					sqlWithoutOutput = InsertOnConflictDoUpdateTemplate;
				}

				// The output template may ignore both ON CONFLICT options because the checks above
				// throw when either is combined with output.
				sql = hasOutput ? UpdateReturningThenInsertReturningTemplate : sqlWithoutOutput;
			}
			else if (!hasUpdate && hasInsert)
			{
				var sqlWithoutOutput = InsertNotExistsOrderedTemplate;

				if (bulk.UsePostgreSqlInsertOnConflictDoNothing)
				{
					sqlWithoutOutput = InsertOnConflictOrderedTemplate;
				}

				// Insert-only output uses NOT EXISTS; ON CONFLICT DO NOTHING cannot reach here
				// with output.
				sql = hasOutput ? InsertNotExistsOrderedReturningTemplate : sqlWithoutOutput;
			}
			else if (hasUpdate)
			{
				sql = hasOutput ? UpdateOnlyReturningTemplate : UpdateJoinLeadingSpaceTemplate;
			}
			else
			{
				throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
			}

			// With an update, a pre-update select of matched rows is put first when output is
			// forced, or when output is wanted and matched filters or match/mismatch columns
			// apply; it reads values before the update.
			if (!hasOutputWithoutUpdate
				&& (bulk.ForceSelectOutput
					|| (hasOutput && (!string.IsNullOrEmpty(bulk.MergeMatchedAndFilterFormula) || bulk.context.MergeMismatchColumns.Count > 0 || bulk.context.MergeMatchColumns.Count > 0))))
			{
				sql = SelectUpdatedRowsJoinTemplate + Environment.NewLine + sql;
			}
			else if (hasOutputWithoutUpdate)
			{
				// Without an update, existing matched rows are reported before the insert,
				// labelled 'UPDATE' when ForceOutputFromUnmodifiedRow is set and 'NOACTION'
				// otherwise.
				sql = (bulk.ForceOutputFromUnmodifiedRow ? SelectUpdatedRowsNoAliasTemplate : SelectNoActionRowsTemplate) + " " + sql;
			}

			// These run after the prefixes are added so the placeholders in the prefix selects are
			// filled too.
			sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoinCondition(context))
				.Replace("@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)", GetPrimaryKeyJoinForInsertOnConflict(context))
				.Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetColumns(context))
				.Replace("@(Model.InsertColumnNames)", insertColumnNames)
				.Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context))
				.Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetMatchedAndFilter(context));

			sql = sql.Replace("@(Model.Overriding)", GetOverridingClause(bulk));

			if (hasOutput)
			{
				sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context))
					.Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context));
			}

			CachedMergeSql = sql;
		}

		// The cached merge text is reused for each batch; only the staging source and parameters
		// are rebuilt.
		command.CommandText = FinishCommandText(context, command, CachedMergeSql);
	}
	#endregion

	#region Sync
	public void AppendSynchronizeCommand(OperationContext context, DbCommand command)
	{
		BulkOperation bulk = context.BulkOperation;

		// Nothing here is cached: the text is rebuilt and appended on each call, after anything
		// already in the command.
		var hasSoftDeleteDestinationTableFilterFormula = !string.IsNullOrEmpty(context.BulkOperation.SynchronizeSoftDeleteFormula);
		var hasOutput = bulk.ForceSelectOutput;

		// A delete subset exists when there are synchronize delete key columns or a subset
		// formula; it selects the EXISTS templates.
		var hasOutputPrimaryKeysExists =
			bulk.context.SynchronizeDeleteKeyColumns.Count > 0 ||
			!string.IsNullOrEmpty(bulk.SynchronizeDeleteKeySubsetFormula);

		// Soft delete throws when output is forced, since its UPDATE templates have no RETURNING
		// list.
		if (hasSoftDeleteDestinationTableFilterFormula && hasOutput)
		{
			throw new Exception("Oops! some options such as `Audit`, `UseRowAffected` are not yet compatible with `SynchronizeSoftDeleteFormula`.");
		}

		string ResultFormula =
			hasSoftDeleteDestinationTableFilterFormula ?
				(hasOutputPrimaryKeysExists ? UpdateNotExistsSubsetTemplate : UpdateNotExistsTemplate) :
			hasOutputPrimaryKeysExists ?
				(hasOutput ? DeleteNotExistsSubsetReturningTemplate : DeleteNotExistsSubsetTemplate) :
				(hasOutput ? DeleteNotExistsReturningTemplate : DeleteNotExistsTemplate);

		// SynchronizePrimaryKeyAndFormulaDelete extends only this delete join, not the cached key
		// join used by the merge part.
		var joinOnColumnName = GetPrimaryKeyJoinCondition(context);
		if (bulk.ActionType == BulkOperationActionType.Synchronize)
		{
			if (!string.IsNullOrEmpty(context.BulkOperation.SynchronizePrimaryKeyAndFormulaDelete))
				joinOnColumnName += " AND ( " + context.BulkOperation.SynchronizePrimaryKeyAndFormulaDelete + " )";
		}

		if (hasSoftDeleteDestinationTableFilterFormula)
		{
			ResultFormula = ResultFormula.Replace("@(Model.Formula)", context.BulkOperation.SynchronizeSoftDeleteFormula);
		}

		// The destination name is replaced here because BuildCommandText, unlike
		// FinishCommandText, leaves it in place.
		ResultFormula = ResultFormula
			.Replace("@(Model.DestinationTableName)", bulk.context.DestinationTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", joinOnColumnName)
			.Replace("@(Model.DestinationTableFilterFormula)",
				string.IsNullOrEmpty(bulk.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND ( " + bulk.SynchronizeDeleteDestinationTableFilterFormula + " )");

		if (hasOutputPrimaryKeysExists)
		{
			ResultFormula = ResultFormula.Replace(
				"@(Model.PrimaryKeyStagingJoinSubset)",
				GetSynchronizeDeleteFilter(context));
		}

		ResultFormula = BuildCommandText(context, command, ResultFormula);

		if (hasOutput)
		{
			ResultFormula = ResultFormula.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context));
		}

		// Appended, so it follows any statements already present in the command text.
		command.CommandText += ResultFormula;
	}
	#endregion

	#region Update
	public void AppendUpdateCommand(OperationContext context, DbCommand command)
	{
		if (string.IsNullOrEmpty(CachedUpdateSql))
		{
			var bulk = context.BulkOperation;
			var hasOutput = bulk.ForceSelectOutput || bulk.context.OutputMappings.Count > 0;

			// Output is returned when forced or when output mappings exist; forced output also
			// puts the pre-update select first.
			var sql = hasOutput ? UpdateReturningTemplate : UpdateTemplate;

			if (bulk.ForceSelectOutput)
			{
				sql = SelectUpdatedRowsTemplate + Environment.NewLine + sql;
			}

			sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoinCondition(context))
				.Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetColumns(context))
				.Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetMatchedAndFilter(context));

			if (hasOutput)
			{
				sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context))
					.Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context));
			}

			CachedUpdateSql = sql;
		}

		command.CommandText = FinishCommandText(context, command, CachedUpdateSql);
	}
	#endregion

	#region Generic
	/// <summary>
	/// Streaming inlines the batch as parameter rows; any other stage reads a ZZZ_Index range from
	/// the temporary table. Both add parameters that are named here but get their values later.
	/// </summary>
	public string BuildCommandText(OperationContext context, DbCommand command, string outputFormula)
	{
		outputFormula = context.Stage == StageKind.Streaming ?
			CreateStagingTableTemplateFillParams(context, command, outputFormula) :
			BuildRangeSelectCommand(context, command, outputFormula);

		return outputFormula;
	}

	public virtual string CreateStagingTableTemplateFillParams(OperationContext context, DbCommand command, string outputFormula)
	{
		var bulk = context.BulkOperation;
		var columns = GetStagingColumns(bulk);
		var rows = new List<string>();
		var isEnumCodeLargeConnection = CoreExtensions.IsEnumCodeLargeConnection(command.Connection);

		for (int index = context.StartIndex; index <= context.EndIndex; index++)
		{
			List<string> stagingColumns = [];
			for (int j = 0; j < columns.Count; j++)
			{
				var mapping = columns[j];
				var parameterName = GetParameterName(context, index, j);
				string start = "";
				string end = "";

				if (mapping.DestinationColumn != null && mapping.DestinationColumn.DataTypeName != null)
				{
					// json and jsonb columns wrap the parameter in CAST so the value is typed as
					// that column type.
					if (mapping.DestinationColumn.DataTypeName.Equals("json", StringComparison.OrdinalIgnoreCase))
					{
						start = "CAST(";
						end = " AS json)";
					}
					else if (mapping.DestinationColumn.DataTypeName.Equals("jsonb", StringComparison.OrdinalIgnoreCase))
					{
						start = "CAST(";
						end = " AS jsonb)";
					}
				}

				stagingColumns.Add(start + parameterName + end + " AS " + mapping.StagingName);

				var addParam = command.CreateParameter();

				addParam.ParameterName = parameterName;
				// A DbType printing as 26 is typed with code 21 unless the large-connection check
				// or UsePostgreSqlTimeZone applies. Otherwise the column's DbType is used, and
				// columns without one are typed by UdtTypeName.
				if (!isEnumCodeLargeConnection && !bulk.UsePostgreSqlTimeZone && mapping.DestinationColumn.DbType != null && mapping.DestinationColumn.DbType.ToString() == "26")
					ParameterValueSetter(addParam, 21);
				else if (mapping.DestinationColumn.DbType != null)
					ParameterValueSetter(addParam, mapping.DestinationColumn.DbType);
				else
					ProviderParameterSetters.SetNpgsqlDataTypeName(addParam, mapping.DestinationColumn.UdtTypeName);

				addParam.Size = mapping.DestinationColumn.Size;

				command.Parameters.Add(addParam);
			}

			rows.Add("SELECT " + string.Join(", ", stagingColumns));
		}

		// ApplyLatestRowPerKey may wrap the union to keep only the last row per key before it
		// becomes the StagingTable subquery.
		var query = string.Join(Environment.NewLine + "UNION ALL ", rows);
		query = ApplyLatestRowPerKey(bulk, query);

		outputFormula = outputFormula.Replace("@(Model.StagingTable)", query);

		return outputFormula;
	}

	/// <summary>
	/// Adds two Int32 parameters with no value; AppendIndexRangeQuery or
	/// AppendUnboundedIndexRangeQuery must set them before execution.
	/// </summary>
	public string BuildRangeSelectCommand(OperationContext context, DbCommand command, string outputFormula)
	{
		var indexStartName = GetIndexParameterName(context, "IndexStart");
		var indexEndName = GetIndexParameterName(context, "IndexEnd");

		var query = SelectIndexRangeTemplate;
		query = ApplyLatestRowPerKey(context.BulkOperation, query);

		outputFormula = outputFormula.Replace("@(Model.StagingTable)", query)
			.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
			.Replace("@(Model.IndexStart)", indexStartName)
			.Replace("@(Model.IndexEnd)", indexEndName);

		var addParam = command.CreateParameter();

		addParam.ParameterName = indexStartName;
		addParam.DbType = System.Data.DbType.Int32;
		command.Parameters.Add(addParam);

		var addParam2 = command.CreateParameter();

		addParam2.ParameterName = indexEndName;
		addParam2.DbType = System.Data.DbType.Int32;
		command.Parameters.Add(addParam2);

		return outputFormula;
	}

	/// <summary>
	/// The staging, source, target and default variants all delegate to AppendOperation.
	/// </summary>
	public void AppendStagingOperation(OperationContext context, DbCommand command)
	{
		AppendOperation(context, command);
	}

	public void AppendSourceOperation(OperationContext context, DbCommand command)
	{
		AppendOperation(context, command);
	}

	public void AppendTargetOperation(OperationContext context, DbCommand command)
	{
		AppendOperation(context, command);
	}

	/// <summary>
	/// Sets values on the parameters BuildCommandText created for this batch, so it must run after
	/// the command was built with the same context.
	/// </summary>
	public void AppendOperation(OperationContext context, DbCommand command)
	{
		if (context.Stage == StageKind.Streaming)
		{
			SetBulkParameterValues(context, command);
			return;
		}

		AppendIndexRangeQuery(context, command);
	}

	public void AppendDefaultOperation(OperationContext context, DbCommand command)
	{
		AppendOperation(context, command);
	}

	/// <summary>
	/// Fills every row/column parameter from BatchRecords, adjusting the parameter type for enums,
	/// NodaTime values and DateTimeOffset before assigning the value.
	/// </summary>
	public void SetBulkParameterValues(OperationContext context, DbCommand command)
	{
		var bulk = context.BulkOperation;
		var columns = GetStagingColumns(bulk);
		var isEnumCodeSmallConnection = CoreExtensions.IsEnumCodeSmallConnection(command.Connection);
		var isEnumCodeLargeConnection = CoreExtensions.IsEnumCodeLargeConnection(command.Connection);

		for (int index = context.StartIndex; index <= context.EndIndex; index++)
		{
			// Advances once per index, so the record cursor must sit just before the batch's first
			// record and hold at least EndIndex - StartIndex + 1 records.
			context.BatchRecords.MoveNext();

			for (int j = 0; j < columns.Count; j++)
			{
				var mapping = columns[j];
				var parameterName = GetParameterName(context, index, j);
				var value = context.BatchRecords.GetValue(mapping.Accessor);

				// With the small-connection check, an enum becomes its underlying integral value,
				// unless the column is known and has no DbType.
				if (value != null && isEnumCodeSmallConnection && value.GetType().IsEnum)
				{
					if (mapping.DestinationColumn == null || mapping.DestinationColumn.DbType != null)
					{
						var underlyingType = Enum.GetUnderlyingType(value.GetType());
						value = Convert.ChangeType(value, underlyingType);
					}
				}

				// For a DbType printing as 9, a still-enum value is cast to int.
				if (value != null && mapping.DestinationColumn.DbType != null && mapping.DestinationColumn.DbType.ToString() == "9" && value.GetType().IsEnum)
				{
					value = (int)value;
				}

				var parameter = command.Parameters[parameterName];
				var valueType = value == null ? typeof(object) : value.GetType();

				// With the large-connection check, Instant, LocalDateTime and LocalDate set codes
				// 26, 21 and 7 when the parameter differs, and other NodaTime types throw.
				// Elsewhere the column's DbType is applied when it differs.
				if (valueType.FullName.StartsWith("NodaTime."))
				{
					if (isEnumCodeLargeConnection)
					{
						int currentDbType = (int)((dynamic)parameter).NpgsqlDbType;

						if (valueType.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
						{
							if (currentDbType != 26)
								ParameterValueSetter(parameter, 26);
						}
						else if (valueType.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
						{
							if (currentDbType != 21)
								ParameterValueSetter(parameter, 21);
						}
						else if (valueType.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
						{
							if (currentDbType != 7)
								ParameterValueSetter(parameter, 7);
						}
						else
						{
							throw new Exception("Oops! The current type `" + valueType.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
						}
					}
					else if (mapping.DestinationColumn.DbType != null)
					{
						int expectedDbType = (int)mapping.DestinationColumn.DbType;

						if (expectedDbType != (int)((dynamic)parameter).NpgsqlDbType)
							ParameterValueSetter(parameter, (int)mapping.DestinationColumn.DbType);
					}
				}

				// Runs for any connection: a DateTimeOffset bound to a parameter typed 21 is
				// switched to 26.
				if (value is DateTimeOffset && (int)((dynamic)parameter).NpgsqlDbType == 21)
				{
					ParameterValueSetter(parameter, 26);
				}

				// Null becomes DBNull.Value, the ADO.NET marker for SQL NULL.
				parameter.Value = value ?? DBNull.Value;
			}
		}
	}

	/// <summary>
	/// The parameter names are rebuilt the same way BuildRangeSelectCommand built them, so the
	/// lookups find those parameters.
	/// </summary>
	public void AppendIndexRangeQuery(OperationContext context, DbCommand command)
	{
		var indexStartName = GetIndexParameterName(context, "IndexStart");
		var indexEndName = GetIndexParameterName(context, "IndexEnd");

		command.Parameters[indexStartName].Value = context.StartIndex;
		command.Parameters[indexEndName].Value = context.EndIndex;
	}

	/// <summary>
	/// 0 to int.MaxValue covers every non-negative ZZZ_Index, so the whole temporary table is read.
	/// </summary>
	public void AppendUnboundedIndexRangeQuery(OperationContext context, DbCommand command)
	{
		var indexStartName = GetIndexParameterName(context, "IndexStart");
		var indexEndName = GetIndexParameterName(context, "IndexEnd");

		command.Parameters[indexStartName].Value = 0;
		command.Parameters[indexEndName].Value = int.MaxValue;
	}

	private string FinishCommandText(OperationContext context, DbCommand command, string sql)
	{
		// The output table name adds "z" to the temporary name: "tmp_abc" becomes "tmp_abcz", and
		// the PK form also drops dots.
		return BuildCommandText(context, command, sql)
			.Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
			.Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
			.Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z");
	}

	private static string ApplyLatestRowPerKey(BulkOperation bulk, string query)
	{
		// A plain insert (no InsertIfNotExists and no key or not-matched formula) keeps duplicate
		// keys untouched.
		if (bulk.ActionType == BulkOperationActionType.Insert
			&& !bulk.InsertIfNotExists
			&& string.IsNullOrEmpty(bulk.InsertPrimaryKeyAndFormula)
			&& string.IsNullOrEmpty(bulk.InsertNotMatchedAndFormula))
		{
			return query;
		}

		// Deduplication also needs RemoveDuplicateKeys and at least one key; keys are partitioned
		// by staging name.
		if (bulk.RemoveDuplicateKeys && bulk.context.PrimaryKeyColumns.Count > 0)
		{
			query = SelectLatestRowPerKeyTemplate
				.Replace("@(Model.StagingTableTemplate)", query)
				.Replace("@(Model.PrimaryKeysName)", string.Join(",", bulk.context.PrimaryKeyColumns.Select(x => x.StagingName)));
		}

		return query;
	}

	private static string GetParameterName(OperationContext context, int index, int columnIndex)
	{
		var bulk = context.BulkOperation;
		// Prefix "p", empty suffix, StartIndex 100, row 102, column 3: relative naming gives
		// "@p2_3", absolute gives "@p102_3". Absolute names keep different batches apart when they
		// share a command.
		var rowPart = bulk.UseAbsoluteParameterIndex ? index.ToString() + "_" : (index - context.StartIndex).ToString() + "_";

		return "@" + bulk.CommandParameterPrefix + rowPart + columnIndex + bulk.CommandParameterSuffix;
	}

	private static string GetIndexParameterName(OperationContext context, string name)
	{
		var bulk = context.BulkOperation;

		// Absolute naming includes the batch's StartIndex, e.g. "@p100_IndexStart"; otherwise it
		// is "@pIndexStart".
		return "@" + bulk.CommandParameterPrefix + (bulk.UseAbsoluteParameterIndex ? context.StartIndex.ToString() + "_" : "") + name + bulk.CommandParameterSuffix;
	}

	private static List<ColumnMapping2> GetStagingColumns(BulkOperation bulk)
	{
		// Delete stages its DeleteKeyColumns when there are any and otherwise the primary keys;
		// other actions stage all staging columns.
		if (bulk.ActionType == BulkOperationActionType.Delete)
		{
			return bulk.context.DeleteKeyColumns.Count > 0 ? bulk.context.DeleteKeyColumns : bulk.context.PrimaryKeyColumns;
		}

		return bulk.context.StagingColumns;
	}

	private static string GetOverridingClause(BulkOperation bulk)
	{
		if (bulk.UsePostgreSqlInsertOverridingSystemValue)
			return OverridingSystemValueClause;

		if (bulk.UsePostgreSqlInsertOverridingUserValue)
			return OverridingUserValueClause;

		return "";
	}

	private static bool UsesIdentityInsertColumns(BulkOperation bulk)
	{
		// Only the KeepIdentity option for the current action counts; Update and Delete never use
		// the identity list.
		return (bulk.ActionType == BulkOperationActionType.Merge && bulk.MergeKeepIdentity)
			|| (bulk.ActionType == BulkOperationActionType.Synchronize && bulk.SynchronizeKeepIdentity)
			|| (bulk.ActionType == BulkOperationActionType.Insert && bulk.InsertKeepIdentity);
	}

	private static bool CanInsertColumn(BulkOperation bulk, ColumnMapping2 column)
	{
		// Insert and merge fall through to true after their ignore checks; synchronize returns its
		// own result, and update and delete accept every column.
		if (bulk.ActionType == BulkOperationActionType.Insert)
		{
			if (column.IgnoreOnInsert || (column.ColumnMapping != null && column.ColumnMapping.IgnoreOnInsert))
				return false;
		}

		if (bulk.ActionType == BulkOperationActionType.Merge)
		{
			if (column.IgnoreOnMergeInsert || (column.ColumnMapping != null && column.ColumnMapping.IgnoreOnMergeInsert))
				return false;
		}

		if (bulk.ActionType == BulkOperationActionType.Synchronize)
		{
			return !column.IgnoreOnSynchronizeInsert && (column.ColumnMapping == null || !column.ColumnMapping.IgnoreOnSynchronizeInsert);
		}

		return true;
	}

	private static bool CanUpdateColumn(BulkOperation bulk, ColumnMapping2 column)
	{
		// Mirrors CanInsertColumn for updates: the mapping's ignore flag or the column's own flag
		// excludes it for the matching action.
		if (bulk.ActionType == BulkOperationActionType.Update)
		{
			if (column.IgnoreOnUpdate || (column.ColumnMapping != null && column.ColumnMapping.IgnoreOnUpdate))
				return false;
		}

		if (bulk.ActionType == BulkOperationActionType.Merge)
		{
			if (column.IgnoreOnMergeUpdate || (column.ColumnMapping != null && column.ColumnMapping.IgnoreOnMergeUpdate))
				return false;
		}

		if (bulk.ActionType == BulkOperationActionType.Synchronize)
		{
			return !column.IgnoreOnSynchronizeUpdate && (column.ColumnMapping == null || !column.ColumnMapping.IgnoreOnSynchronizeUpdate);
		}

		return true;
	}

	/// <summary>
	/// Precedence: UpdateFormula first, then COALESCE preferring the staging value, then COALESCE
	/// preferring the destination value, then EXCLUDED under ON CONFLICT DO UPDATE, then the plain
	/// staging value.
	/// </summary>
	private static string GetUpdateSetExpression(BulkOperation bulk, ColumnMapping2 column)
	{
		// An UpdateFormula wins over every COALESCE option and ON CONFLICT mode.
		if (column.ColumnMapping != null && !string.IsNullOrEmpty(column.ColumnMapping.UpdateFormula))
		{
			return column.DestinationName + " = " + column.ColumnMapping.UpdateFormula;
		}

		var actionType = bulk.ActionType;
		var isMergeOrSynchronize = actionType == BulkOperationActionType.Merge || actionType == BulkOperationActionType.Synchronize;

		// Coalescing keeps the destination value when the staging value is null:
		// COALESCE(StagingTable.x, DestinationTable.x).
		var useCoalesce = (column.ColumnMapping != null && column.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
			|| (actionType == BulkOperationActionType.Update && bulk.OnUpdateUseCoalesce)
			|| (actionType == BulkOperationActionType.Merge && bulk.OnMergeUpdateUseCoalesce)
			|| (actionType == BulkOperationActionType.Synchronize && bulk.OnSynchronizeUpdateUseCoalesce)
			|| (actionType == BulkOperationActionType.Update && column.UseCoalesceOnUpdate)
			|| (actionType == BulkOperationActionType.Merge && column.UseCoalesceOnMergeUpdate)
			|| (actionType == BulkOperationActionType.Synchronize && column.UseCoalesceOnSynchronizeUpdate);

		if (useCoalesce)
		{
			// The ON CONFLICT DO UPDATE statement declares no DestinationTable alias and has no
			// StagingTable in its SET list, so COALESCE there throws.
			if (isMergeOrSynchronize && bulk.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
			{
				throw new Exception("Oops! The 'COALESCE' column mapping option is not supported when using 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'.");
			}

			return column.DestinationName + " = COALESCE(StagingTable." + column.StagingName + ", DestinationTable." + column.DestinationName + ")";
		}

		var useCoalesceDestination = (actionType == BulkOperationActionType.Update && bulk.OnUpdateUseCoalesceDestination)
			|| (actionType == BulkOperationActionType.Merge && bulk.OnMergeUpdateUseCoalesceDestination)
			|| (actionType == BulkOperationActionType.Synchronize && bulk.OnSynchronizeUpdateUseCoalesceDestination)
			|| (actionType == BulkOperationActionType.Update && column.UseCoalesceDestinationOnUpdate)
			|| (actionType == BulkOperationActionType.Merge && column.UseCoalesceDestinationOnMergeUpdate)
			|| (actionType == BulkOperationActionType.Synchronize && column.UseCoalesceDestinationOnSynchronizeUpdate);

		if (useCoalesceDestination)
		{
			if (isMergeOrSynchronize && bulk.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
			{
				throw new Exception("Oops! The 'COALESCE' column mapping option is not supported when using 'UsePostgreOnMergeSqlInsertOnConflictDoUpdate'.");
			}

			// Here the existing value wins and staging only fills nulls, so a stored 5 stays 5
			// while a stored null takes the staging value.
			return column.DestinationName + " = COALESCE(DestinationTable." + column.DestinationName + ", StagingTable." + column.StagingName + ")";
		}

		if (isMergeOrSynchronize && bulk.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
		{
			// EXCLUDED carries the destination column names.
			return column.DestinationName + " = EXCLUDED." + column.DestinationName;
		}

		// Default: overwrite with the staging value, nulls included.
		return column.DestinationName + " = StagingTable." + column.StagingName;
	}

	private static string GetIdentityCastColumn(BulkOperation bulk, ColumnMapping2 column)
	{
		// ZZZ_Index is always staged as 0 here; its real values come from the staging data.
		if (column.StagingName == "ZZZ_Index")
		{
			return "0 AS ZZZ_Index";
		}

		// Identity columns become typed zero constants, so the temporary table does not carry the
		// destination's identity column, unless the specialized cast is disabled.
		if (column.DestinationColumn.IsIdentity && !bulk.DisablePostgreSqlSpecializedCastForIdentity)
		{
			return GetNullColumnExpression(column.DestinationColumn, column.StagingName);
		}

		// Quotes column.Name as an identifier: Name Id staged as ZZZ_1 gives "\"Id\" AS ZZZ_1".
		return "\"" + column.Name + "\" AS " + column.StagingName;
	}

	private static string NullSafeEquals(ColumnMapping2 column)
	{
		// Treats two nulls as equal, which plain = does not: a row with null Code on both sides
		// matches.
		return "(DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName
			+ " OR (DestinationTable." + column.DestinationName + " IS NULL AND StagingTable." + column.StagingName + " IS NULL))";
	}

	private static string MismatchCondition(ColumnMapping2 column)
	{
		// True when exactly one side is null or both are non-null and differ; two nulls count as
		// no change.
		return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.DestinationName, column.StagingName);
	}

	private static string MatchCondition(ColumnMapping2 column)
	{
		// True when both are null or both are equal, the complement of MismatchCondition.
		return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.DestinationName, column.StagingName);
	}

	private static string JoinWithFormula(ColumnMapping2 column, string formula)
	{
		if (!string.IsNullOrEmpty(formula))
		{
			// The formula becomes the right side of the comparison; with no formula the staging
			// column is compared directly.
			return string.Concat("DestinationTable.", column.DestinationName, " = " + formula);
		}

		return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
	}

	private static bool IsKeyNameDifferent(ColumnMapping2 column)
	{
		// Compares names case-insensitively, so "Id" and "ID" count as the same key name.
		return !column.DestinationName.Equals(column.StagingName, StringComparison.OrdinalIgnoreCase);
	}
	#endregion
}
