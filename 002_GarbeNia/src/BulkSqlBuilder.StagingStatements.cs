/*
 * Generates the SQL for bulk operations by substituting "@(Model.X)" placeholders in fixed
 * templates and either returning the text or appending it to a DbCommand's CommandText.
 * BuildStagingSelect inlines the rows as a parameterized SELECT/UNION ALL. BuildBatchSelect
 * instead reads an index range of a temporary table, bound by two Int32 parameters. The delete and
 * merge builders fill their own placeholders, pass the text through FormatCommandText, and fill
 * output columns only afterwards. BuildCreateTemporaryTable and BuildCleanupTemporaryTable add the
 * statements that create and then empty or drop that temporary table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Transactions;
using GarbeNia;
using GarbeNia.Internal;

#nullable enable

internal partial class BulkSqlBuilder
{
	public string BuildStagingSelect(OperationContext operationContext, DbCommand command, string sql)
	{
		var bulk = operationContext.BulkOperation;
		// A delete sends only key columns: DeleteKeyColumns when there are any, otherwise
		// PrimaryKeyColumns. Every other action sends StagingColumns.
		List<ColumnMapping2> columns = bulk.ActionType == BulkOperationActionType.Delete
			? bulk.context.DeleteKeyColumns.Count > 0
				? bulk.context.DeleteKeyColumns
				: bulk.context.PrimaryKeyColumns
			: bulk.context.StagingColumns;

		var sqlArray = new List<string>();

		// If EndIndex is below StartIndex no row is built, and the staging text becomes an empty
		// string.
		for (int i = operationContext.StartIndex; i <= operationContext.EndIndex; i++)
		{
			var fields = new List<string>();
			for (var j = 0; j < columns.Count; j++)
			{
				var column = columns[j];
				var parameter = command.CreateParameter();
				// The row part is the absolute row number or the offset from StartIndex, then "_",
				// then the column position, so names stay unique within the command.
				parameter.ParameterName = $"@{bulk.CommandParameterPrefix}{(bulk.UseAbsoluteParameterIndex ? $"{i}_" : $"{(i - operationContext.StartIndex)}_")}{j}{bulk.CommandParameterSuffix}";
				var columnName = $"{parameter.ParameterName} AS {column.DestinationName}";
				fields.Add(columnName);

				bool? autoTruncate = bulk.AutoTruncate;
				// Size is skipped only when AutoTruncate is explicitly false and the column is a
				// char or varchar type. A null AutoTruncate still sets Size.
				if (autoTruncate != false || (SqlDbType)column.DestinationColumn.DbType is not (SqlDbType.Char or SqlDbType.VarChar or SqlDbType.NChar or SqlDbType.NVarChar))
					parameter.Size = column.DestinationColumn.Size;

				ProviderParameterSetters.SetSqlDbType(bulk, parameter, column.DestinationColumn.DbType);
				ProviderParameterSetters.SetSqlPrecisionAndScale(bulk, parameter, Convert.ToByte(column.DestinationColumn.Precision), Convert.ToByte(column.DestinationColumn.Scale));

				// UDT type names are matched case-insensitively by substring and mapped to the
				// short names Geometry, Geography or HierarchyId. Any other name is passed through
				// unchanged.
				if ((SqlDbType)column.DestinationColumn.DbType == SqlDbType.Udt)
				{
					if (column.DestinationColumn.UdtTypeName.ToLower_InvariantCulture_Core().Contains("sqlgeometry"))
						ProviderParameterSetters.SetSqlUdtTypeName(bulk, parameter, "Geometry");
					else if (column.DestinationColumn.UdtTypeName.ToLower_InvariantCulture_Core().Contains("sqlgeography"))
						ProviderParameterSetters.SetSqlUdtTypeName(bulk, parameter, "Geography");
					else if (column.DestinationColumn.UdtTypeName.ToLower_InvariantCulture_Core().Contains("hierarchyid"))
						ProviderParameterSetters.SetSqlUdtTypeName(bulk, parameter, "HierarchyId");
					else
						ProviderParameterSetters.SetSqlUdtTypeName(bulk, parameter, column.DestinationColumn.UdtTypeName);
				}

				command.Parameters.Add(parameter);
			}

			var currentSql = $"SELECT {string.Join(", ", fields)}";
			sqlArray.Add(currentSql);
		}

		var sqlUnion = string.Join(@$"{Environment.NewLine}UNION ALL ", sqlArray);
		// Wraps the rows so that each primary-key group is numbered by descending ZZZ_Index. The
		// row with the highest ZZZ_Index for a key gets DRALAVEL_Row_Number 1.
		if (bulk.PartitionStagingByPrimaryKey && bulk.context.PrimaryKeyColumns.Count > 0)
		{
			sqlUnion = @"SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS DRALAVEL_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable  ORDER BY ZZZ_Index
"
				.Replace("@(Model.StagingTableTemplate)", sqlUnion)
				.Replace("@(Model.PrimaryKeysName)", string.Join(",", bulk.context.PrimaryKeyColumns.Select(c => c.DestinationName)));
		}

		// Triggered by any occurrence of ZZZ_Index in the text, including the one the partition
		// wrapper adds. The wrapped result is therefore ordered by ZZZ_Index.
		if (sqlUnion.Contains("ZZZ_Index"))
			sqlUnion = @$"SELECT TOP 100 PERCENT * FROM ({sqlUnion}) AS StagingTable ORDER BY ZZZ_Index";

		// Only the "@(Model.StagingTable)" placeholder is filled; the rest of the caller's
		// template is returned as given.
		sql = sql.Replace("@(Model.StagingTable)", sqlUnion);
		return sql;
	}

	/// <summary>
	/// Selects the rows of the temporary table whose ZZZ_Index lies in an inclusive range. The two
	/// bounds are added as Int32 parameters without values, which the caller must set before
	/// execution.
	/// </summary>
	public string BuildBatchSelect(OperationContext operationContext, DbCommand command, string sql)
	{
		var bulk = operationContext.BulkOperation;
		// With absolute indexing and StartIndex 500, prefix "p" and an empty suffix, the bound
		// names are @p500_IndexStart and @p500_IndexEnd. Without it they are @pIndexStart and
		// @pIndexEnd.
		var rowPrefix = bulk.UseAbsoluteParameterIndex ? operationContext.StartIndex.ToString() + "_" : "";
		var indexStartName = $"@{bulk.CommandParameterPrefix}{rowPrefix}IndexStart{bulk.CommandParameterSuffix}";
		var indexEndName = $"@{bulk.CommandParameterPrefix}{rowPrefix}IndexEnd{bulk.CommandParameterSuffix}";

		string staging = @"SELECT TOP 100 PERCENT * FROM @(Model.TemporaryTableName)
WHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd) ORDER BY ZZZ_Index";

		if (bulk.PartitionStagingByPrimaryKey && bulk.context.PrimaryKeyColumns.Count > 0)
		{
			staging = @"SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS DRALAVEL_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable  ORDER BY ZZZ_Index
"
				.Replace("@(Model.StagingTableTemplate)", staging)
				.Replace("@(Model.PrimaryKeysName)", string.Join(",", bulk.context.PrimaryKeyColumns.Select(c => c.DestinationName)));
		}

		// StagingTable must be replaced first, because the inserted staging text itself holds the
		// TemporaryTableName, IndexStart and IndexEnd placeholders that the later calls fill.
		sql = sql
			.Replace("@(Model.StagingTable)", staging)
			.Replace("@(Model.TemporaryTableName)", operationContext.TemporaryTableName)
			.Replace("@(Model.IndexStart)", indexStartName)
			.Replace("@(Model.IndexEnd)", indexEndName);

		var parameterIndexStart = command.CreateParameter();
		parameterIndexStart.ParameterName = indexStartName;
		parameterIndexStart.DbType = System.Data.DbType.Int32;

		var parameterIndexEnd = command.CreateParameter();
		parameterIndexEnd.ParameterName = indexEndName;
		parameterIndexEnd.DbType = System.Data.DbType.Int32;

		command.Parameters.Add(parameterIndexStart);
		command.Parameters.Add(parameterIndexEnd);

		return sql;
	}

	/// <summary>
	/// Builds a SELECT, not a DELETE, listing destination rows that have no matching staging row.
	/// Each row is tagged with action 'DELETE' and ZZZ_Index -1, and the text is appended after any
	/// existing CommandText.
	/// </summary>
	public void BuildDeleteStatement(OperationContext operationContext, DbCommand command)
	{
		var bulk = operationContext.BulkOperation;
		// A subset check is added when synchronize-delete key columns exist or a subset formula is
		// given. The chosen template then also requires a staging row matching the subset
		// condition.
		var synchronizeDelete = bulk.context.SynchronizeDeleteKeyColumns.Count > 0 || !string.IsNullOrEmpty(bulk.SynchronizeDeleteSubsetFormula);
		string query = synchronizeDelete
			? "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n@(Model.DestinationTableFilterFormula)\r\n;"
			: "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS ZZZ_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock)\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n@(Model.DestinationTableFilterFormula)\r\n;";

		// TableHintSql takes precedence over UseTableLock, which yields "WITH (HOLDLOCK)". A
		// non-empty destination filter is appended as " AND ( formula )".
		string sql = query.Replace("@(Model.DestinationTableName)", bulk.context.DestinationTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", this.BuildPrimaryKeyJoin(operationContext))
			.Replace("@(Model.BatchSize)", bulk.context.BatchSize.ToString())
			.Replace("@(IsLock)", !string.IsNullOrEmpty(operationContext.BulkOperation.TableHintSql) ? operationContext.BulkOperation.TableHintSql : (operationContext.BulkOperation.UseTableLock ? "WITH (HOLDLOCK)" : ""))
			.Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(bulk.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND ( " + bulk.SynchronizeDeleteDestinationTableFilterFormula + " )");

		// Only the subset template contains this placeholder, so it is filled only in that case.
		if (synchronizeDelete)
			sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", this.BuildUpdateJoinCondition(operationContext));

		sql = this.FormatCommandText(operationContext, command, sql);

		// Output columns are substituted after FormatCommandText, so their text is not passed
		// through that formatting step.
		command.CommandText += sql.Replace("@(Model.OutputDeleted)", this.BuildOutputColumns(operationContext));
	}

	/// <summary>
	/// Chooses among four templates by two flags. Soft delete gives an UPDATE through MERGE WHEN
	/// NOT MATCHED BY SOURCE or a plain UPDATE; otherwise a DELETE TOP (BatchSize) is used.
	/// useMerge selects the variants with an OUTPUT clause.
	/// </summary>
	public void BuildMergeStatement(OperationContext operationContext, DbCommand command)
	{
		var bulk = operationContext.BulkOperation;
		var softDelete = !string.IsNullOrEmpty(operationContext.BulkOperation.SynchronizeSoftDeleteFormula);
		// Output is produced only when UseMergeOutput is on and the merge table is not disabled in
		// the context.
		var useMerge = bulk.UseMergeOutput && !bulk.context.DisableMergeTable;
		var synchronizeDeletePredicate = bulk.context.SynchronizeDeleteKeyColumns.Count > 0 || !string.IsNullOrEmpty(bulk.SynchronizeDeleteSubsetFormula);

		string? query = null;
		if (softDelete)
		{
			query = synchronizeDeletePredicate
				? (useMerge ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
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
    -1 AS ZZZ_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;"
					: @"UPDATE DestinationTable @(IsLock) 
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
;")
				: (useMerge ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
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
    -1 AS ZZZ_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;"
					: @"UPDATE DestinationTable @(IsLock) 
SET @(Model.Formula)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;");
		}
		else
		{
			query = synchronizeDeletePredicate
				? (useMerge ? @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
OUTPUT
    'DELETE' AS [$action],
    -1 AS ZZZ_Index,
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
;"
					: @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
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
;")
				: (useMerge ? @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock)
OUTPUT
    'DELETE' AS [$action],
    -1 AS ZZZ_Index,
    @(Model.OutputDeleted)
@(Model.OutputTable)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;"
					: @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;");
		}

		// For Synchronize with an extra delete formula, the join grows to "join AND ( formula )"
		// in every place the join placeholder appears.
		var primaryKeyFormula = this.BuildPrimaryKeyJoin(operationContext);
		if (bulk.ActionType == BulkOperationActionType.Synchronize &&
			!string.IsNullOrEmpty(operationContext.BulkOperation.SynchronizePrimaryKeyAndFormulaDelete))
		{
			primaryKeyFormula += " AND ( " + operationContext.BulkOperation.SynchronizePrimaryKeyAndFormulaDelete + " )";
		}

		// The soft-delete formula is inserted before the shared replacements, so any model
		// placeholders written inside the formula are also filled by them.
		if (softDelete)
			query = query.Replace("@(Model.Formula)", operationContext.BulkOperation.SynchronizeSoftDeleteFormula);

		// A null QueryHint becomes empty text. BatchSize fills the TOP count of the DELETE
		// templates.
		string sql = query.Replace("@(Model.DestinationTableName)", bulk.context.DestinationTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyFormula)
			.Replace("@(Model.BatchSize)", bulk.context.BatchSize.ToString())
			.Replace("@(IsLock)", !string.IsNullOrEmpty(operationContext.BulkOperation.TableHintSql) ? operationContext.BulkOperation.TableHintSql : (operationContext.BulkOperation.UseTableLock ? "WITH (HOLDLOCK)" : ""))
			.Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(bulk.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND ( " + bulk.SynchronizeDeleteDestinationTableFilterFormula + " )")
			.Replace("@(Model.QueryHint)", bulk.QueryHint ?? "");

		if (synchronizeDeletePredicate)
			sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", this.BuildUpdateJoinCondition(operationContext));

		sql = this.FormatCommandText(operationContext, command, sql);

		// Without useMerge the templates contain no output placeholders, so none are filled.
		// OutputInserted exists only in the soft-delete MERGE templates.
		if (useMerge)
		{
			sql = sql.Replace("@(Model.OutputDeleted)", this.BuildOutputColumnsIfEnabled(operationContext));

			if (softDelete)
				sql = sql.Replace("@(Model.OutputInserted)", this.BuildOutputColumns2(operationContext));

			sql = this.ApplyOutputClause(operationContext, sql, true, false, true);
		}

		command.CommandText += sql;
	}

	/// <summary>
	/// Appends the statement that creates the temporary table, followed optionally by user-supplied
	/// SQL.
	/// </summary>
	public void BuildCreateTemporaryTable(OperationContext operationContext, DbCommand command)
	{
		var bulk = operationContext.BulkOperation;
		if (bulk.HasColumnEncrypted)
		{
			// With encrypted columns, SELECT TOP 0 INTO over a LEFT JOIN on 1 = 2 creates an empty
			// table shaped by the listed columns. No rows are copied from the destination table.
			string sql = @"SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM (SELECT 1 AS ZZZ_Index) AS A LEFT JOIN @(Model.DestinationTableName) AS B ON 1 = 2;";
			command.CommandText += sql.Replace("@(Model.TemporaryTableName)", operationContext.TemporaryTableName)
				.Replace("@(Model.TemporaryColumnNames)", this.BuildOutputColumnList(operationContext))
				.Replace("@(Model.DestinationTableName)", bulk.context.DestinationTableName);
		}
		else
		{
			// Azure gets a clustered primary key on ZZZ_Index. SQL Server 2008 declares a table
			// variable named "@" plus the temporary table name and copies it with SELECT INTO.
			// Elsewhere a separate clustered index on ZZZ_Index is added only outside snapshot
			// isolation, checked on both the command transaction and the ambient
			// Transaction.Current, and only when the operation is not parallel.
			string query = bulk.context.DestinationTable.IsSqlAzure
				? @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );"
				: bulk.context.DestinationTable.IsSqlServer2008
				? @"DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName);"
					: operationContext.BulkOperation.DisableTemporaryTableClusteredIndex
						? @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );"
											: (command.Transaction == null || command.Transaction.IsolationLevel != System.Data.IsolationLevel.Snapshot) &&
															(Transaction.Current == null || Transaction.Current.IsolationLevel != System.Transactions.IsolationLevel.Snapshot)
							? !bulk.IsParallel
								? @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )

CREATE CLUSTERED INDEX [INDEX_@(Model.IndexName)] ON @(Model.TemporaryTableName) (ZZZ_Index ASC);"
									: @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );"
										: @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";

			// Dots and brackets are stripped to form the constraint and index names, so
			// "[dbo].[#T]" becomes "dbo#T".
			string temporaryTableNamePK = operationContext.TemporaryTableName
				.Replace(".", "").Replace("[", "").Replace("]", "");

			string sql = query
				.Replace("@(Model.TemporaryTableName)", operationContext.TemporaryTableName)
				.Replace("@(Model.TemporaryTableNamePK)", temporaryTableNamePK)
				.Replace("@(Model.TemporaryTableColumnCreate)", this.BuildActionColumnList(operationContext))
				.Replace("@(Model.IndexName)", temporaryTableNamePK);

			command.CommandText += sql;
		}

		// The appended SQL follows two newlines, and any temporary-table placeholder in it is
		// replaced with the actual name.
		if (!string.IsNullOrEmpty(bulk.TemporaryTableAppendSql))
		{
			command.CommandText += Environment.NewLine;
			command.CommandText += Environment.NewLine;
			command.CommandText += bulk.TemporaryTableAppendSql.Replace("@(Model.TemporaryTableName)", operationContext.TemporaryTableName);
		}
	}

	/// <summary>
	/// When the operation names its own temporary table and DropTemporaryTable is off, only the
	/// rows are deleted so the table can be reused. In every other case the table is dropped.
	/// </summary>
	public void BuildCleanupTemporaryTable(OperationContext operationContext, DbCommand command)
	{
		string query = !string.IsNullOrEmpty(operationContext.BulkOperation.TemporaryTableName)
			&& !operationContext.BulkOperation.DropTemporaryTable
				? "DELETE FROM @(Model.TemporaryTableName);"
				: "DROP TABLE @(Model.TemporaryTableName);";
		string sql = query.Replace("@(Model.TemporaryTableName)", operationContext.TemporaryTableName);
		command.CommandText += sql;
	}
}
