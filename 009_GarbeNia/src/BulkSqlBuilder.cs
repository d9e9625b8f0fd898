/*
 * Builds the SQL text and the parameter set for batched insert, update, delete and merge commands
 * by filling "@(Model.…)" placeholders in template strings with string.Replace. Each command
 * builder picks a template, fills it from the batch's operation context, then calls
 * BindOutputParameters, which creates one parameter per row and column and swaps in a UNION ALL
 * staging query over RDB$DATABASE. When UseAudit is set or Filters is non-empty, single-row forms
 * with RETURNING are used instead, and BindReturningParameters adds output parameters. The
 * Execute*Operation methods later call BindParameterValues, which looks up those same parameters
 * by name and gives them row values. Building must therefore come first, and both sides must
 * compose names identically as "@" + prefix + row + "_" + column index + suffix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// Keeps no instance state; every method reads what it needs from the batch and its operation
/// context, and writes only to the command passed in.
/// </summary>
internal class BulkSqlBuilder
{
	/// <summary>
	/// Placeholders in these templates have the form @(Model.Name) and are filled by plain text
	/// replacement; any placeholder no method replaces stays in the SQL as written.
	/// </summary>
	internal const string AuditSelectSql = "SELECT * FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.AuditPK)";
	internal const string DeleteOutputSelectSql = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, 'Deleted' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
	internal const string InsertOutputSelectSql = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
	internal const string InsertOutputLastRowIdSql = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, 'Inserted' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";
	internal const string InsertOutputByRowIdSql = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
	internal const string InsertOutputByKeyOrRowIdSql = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR ROWID = last_insert_rowid();";
	internal const string DeleteWhereSql = "DELETE  FROM @(Model.DestinationTableName)  AS DestinationTable\r\nWHERE @(Model.PrimaryKeyWhere)\r\n;";
	internal const string DeleteMergeOutputSql = "SELECT StagingTable.DRALAVEL_Index, 'DELETE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nDELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
	internal const string InsertFromStagingSql = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n@(Model.StagingTable)\r\n";
	internal const string InsertValuesReturningSql = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\nVALUES (@(Model.InsertValues)) RETURNING @(Model.Returning)\r\n";
	internal const string InsertEmptyValuesSql = "INSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList)\r\n;";
	/// <summary>
	/// Inserts default rows, then reads them back by identity in the half-open range from
	/// LAST_INSERT_ID() to LAST_INSERT_ID() + row_count(), so the read covers only the ids the
	/// insert just produced.
	/// </summary>
	internal const string MySqlInsertIdentitySql = "\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n";
	/// <summary>
	/// Same insert-and-read-back as the template above, but wrapped in LOCK TABLES … UNLOCK TABLES;
	/// the aliased READ lock is needed because the SELECT names the table as DestinationTable.
	/// </summary>
	internal const string LockedInsertIdentitySql = "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;\r\n\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n\r\nUNLOCK TABLES;\r\n";
	/// <summary>
	/// ConcurrencyCondition is placed straight after WHEN MATCHED, so BuildConcurrencyCondition
	/// must return either an empty string or text that starts with " AND ".
	/// </summary>
	internal const string MergeUpdateSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n";
	internal const string UpdateReturningSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET @(Model.UpdateSetStagingNames)\r\nWHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.Returning)\r\n";
	internal const string UpdateOutputSql = "SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nSET     @(Model.UpdateSetStagingNames);\r\n\r\nSELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n";
	/// <summary>
	/// The WHEN MATCHED branch relies on a non-empty SET list; BuildMergeCommand picks this
	/// template only when Context.Batches has columns and falls back to MergeInsertOnlySql
	/// otherwise.
	/// </summary>
	internal const string MergeInsertUpdateSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )";
	/// <summary>
	/// Firebird's UPDATE OR INSERT … MATCHING form handles one row of values per statement, which
	/// is why the audit path of BuildMergeCommand fills it only from the batch's first row.
	/// </summary>
	internal const string UpdateOrInsertMatchingSql = "UPDATE or INSERT INTO @(Model.DestinationTableName) \r\n(@(Model.MergeColumnNames))\r\nVALUES (@(Model.MergeValues))\r\nMATCHING (@(Model.MergeMatching)) RETURNING @(Model.Returning)";
	internal const string MergeInsertOnlySql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )";
	internal const string MergeHoldLockOutputSql = "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";

	/// <summary>
	/// Builds a SELECT * over the destination table that picks out the single row whose match
	/// columns equal the first-row key parameters made by BuildAuditKeyClause.
	/// </summary>
	public void SetAuditCommand(BulkBatch batch, DbCommand command)
	{
		var bulkOperation = batch.Operation;

		// MappedName is inserted as raw text, so it must already be a valid and, where needed,
		// quoted table name.
		var query = AuditSelectSql
			.Replace("@(Model.DestinationTableName)", bulkOperation.Context.MappedName)
			.Replace("@(Model.AuditPK)", BuildAuditKeyClause(batch));

		command.CommandText = query;
	}

	public string BindReturningParameters(BulkBatch batch, DbCommand command, string query)
	{
		if (batch.Operation.Context.Identities.Count == 0)
		{
			return query.Replace("@(Model.Returning)", "1");
		}

		var columns = batch.Operation.Context.Identities;
		var returningNames = new List<string>();

		for (var index = 0; index < columns.Count; index++)
		{
			var column = columns[index];
			var parameterName = "@out_" + column.Collation;

			var parameter = command.CreateParameter();
			parameter.ParameterName = parameterName;
			DbParameterBinder.SetFirebirdDbType(parameter, column.SchemaColumn.DbType);
			parameter.Direction = ParameterDirection.Output;
			command.Parameters.Add(parameter);

			// Returning names follow the order of Identities, which is the same order the output
			// parameters were added in.
			returningNames.Add(column.Collation);
		}

		var returning = string.Join(", ", returningNames);
		// When the caller has already replaced @(Model.Returning), as BuildInsertCommand does,
		// this Replace finds nothing and the call's only effect is the added output parameters.
		return query.Replace("@(Model.Returning)", returning);
	}

	/// <summary>
	/// Returns one "DestinationTable.X = parameter" condition for each match column in
	/// Context.Warnings, joined with AND. Columns whose DefaultExpression is "ZZZ_Index" get no
	/// condition. Each parameter is the first-row staging parameter for that column.
	/// </summary>
	public string BuildAuditKeyClause(BulkBatch batch)
	{
		var columns = batch.Operation.Context.Warnings;
		var conditions = new List<string>();

		for (var index = 0; index < columns.Count; index++)
		{
			var column = columns[index];
			// The column index comes from its position in Overrides, not in Warnings, because the
			// staging parameters were created from Overrides; a column absent from Overrides
			// yields -1.
			var parameterIndex = batch.Operation.Context.Overrides.IndexOf(column);

			if (column.DefaultExpression != "ZZZ_Index")
			{
				// The row part is EndIndex only with CommandParameterAddRowIndexSetting, otherwise
				// 0. With prefix "p", no suffix, setting off and the key third in Overrides, this
				// gives "@p0_2".
				var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? batch.EndIndex : 0) + "_" + parameterIndex + batch.Operation.CommandParameterSuffix;
				conditions.Add("DestinationTable." + column.Collation + " = " + parameterName);
			}
		}

		return string.Join(" AND ", conditions);
	}

	/// <summary>
	/// Lists the match columns for the MATCHING clause of UPDATE OR INSERT, in Warnings order and
	/// without skipping any column.
	/// </summary>
	public string BuildMergeMatchingList(BulkBatch batch)
	{
		return string.Join(", ", batch.Operation.Context.Warnings.Select(i => i.Collation));
	}

	/// <summary>
	/// Every value uses the batch's first row (EndIndex), so this text covers one entity per command. The row
	/// part is named as in BuildStagingValuesTable: 0 without CommandParameterAddRowIndexSetting, EndIndex with it.
	/// </summary>
	public string BuildMergeValues(BulkBatch batch)
	{
		// Filters Overrides in the same way as BuildMergeColumnNames, so the VALUES list lines up
		// position by position with the column list.
		var columns = batch.Operation.Context.Overrides.Where(i => i.DefaultExpression != "ZZZ_Index").ToList();
		var values = new List<string>();
		var position = batch.EndIndex;

		for (var index = 0; index < columns.Count; index++)
		{
			var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
								(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
								batch.Operation.Context.Overrides.IndexOf(columns[index]) + batch.Operation.CommandParameterSuffix;
			values.Add(parameterName);
		}

		return string.Join(", ", values);
	}

	/// <summary>
	/// Builds the extra test that follows WHEN MATCHED. Each Partitions column adds an equality
	/// against staging. For Merge only, each Projections column adds a null-safe equality, and the
	/// Joins columns add one OR group that is true when any of them differs, counting NULL against
	/// non-NULL as a difference.
	/// </summary>
	public string BuildConcurrencyCondition(BulkBatch batch)
	{
		var concurrencyCondition = string.Join(" AND ", batch.Operation.Context.Partitions.Select(i => "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName));

		// The leading " AND " lets the text sit directly after WHEN MATCHED. With one partition
		// column A whose source is sA, the result is " AND DestinationTable.A = StagingTable.sA".
		if (!string.IsNullOrEmpty(concurrencyCondition))
		{
			concurrencyCondition = " AND " + concurrencyCondition;
		}

		if (batch.Operation.ActionType == BulkOperationActionType.Merge)
		{
			// Projections are appended with their own " AND ", so even with no partition columns
			// the result still starts with " AND ", as the template needs.
			if (batch.Operation.Context.Projections.Count > 0)
			{
				concurrencyCondition = concurrencyCondition + " AND " + string.Join(" AND ", batch.Operation.Context.Projections.Select(i =>
				{
					return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", i.Collation, i.SourceName);
				}));
			}

			// The Joins group makes the update fire only when at least one listed column has
			// changed, for example "(… OR DestinationTable.C <> StagingTable.sC)".
			if (batch.Operation.Context.Joins.Count > 0)
			{
				concurrencyCondition = concurrencyCondition + " AND (" + string.Join(" OR ", batch.Operation.Context.Joins.Select(i =>
				{
					return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", i.Collation, i.SourceName);
				})) + ")";
			}
		}

		return concurrencyCondition;
	}

	/// <summary>
	/// For Delete, builds one parenthesized AND group of key parameters per batch row and joins the
	/// groups with OR, so a single DELETE statement covers the whole batch.
	/// </summary>
	public string BuildPrimaryKeyWhere(BulkBatch batch)
	{
		if (batch.Operation.ActionType == BulkOperationActionType.Delete)
		{
			var columns = batch.Operation.Context.Warnings;
			var list = new List<string>();

			// EndIndex is the batch's first row and StartIndex its last, both inclusive. With two
			// key columns, rows 10 and 11, prefix "p" and the row setting off, the result is
			// "(DestinationTable.A = @p0_0 AND DestinationTable.B = @p0_1) OR (DestinationTable.A
			// = @p1_0 AND DestinationTable.B = @p1_1)".
			for (var position = batch.EndIndex; position <= batch.StartIndex; position++)
			{
				var keyConditions = new List<string>();

				for (var index = 0; index < columns.Count; index++)
				{
					var column = columns[index];
					if (column.DefaultExpression != "ZZZ_Index")
					{
						// The column index is the position in Warnings, counted before ZZZ_Index
						// columns are skipped, which is how BuildStagingValuesTable numbers the
						// Delete parameters it creates from the same list.
						var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
											(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
											index + batch.Operation.CommandParameterSuffix;
						keyConditions.Add("DestinationTable." + column.Collation + " = " + parameterName);
					}
				}

				list.Add("(" + string.Join(" AND ", keyConditions) + ")");
			}

			return string.Join(" OR ", list);
		}

		// Other actions produce a single AND group whose parameter names begin with "@PK_".
		var keyColumns = batch.Operation.Context.Warnings;
		var conditions = new List<string>();
		var keyPosition = 0;

		for (var index = 0; index < keyColumns.Count; index++)
		{
			var column = keyColumns[index];
			if (column.DefaultExpression != "ZZZ_Index")
			{
				var parameterName = "@PK_" + batch.Operation.CommandParameterPrefixSetting +
									(batch.Operation.CommandParameterAddRowIndexSetting ? keyPosition : keyPosition - batch.EndIndex) + "_" +
									index + batch.Operation.CommandParameterSuffix;
				conditions.Add("DestinationTable." + column.Collation + " = " + parameterName);
			}
		}

		return string.Join(" AND ", conditions);
	}

	/// <summary>
	/// Builds the VALUES list for the single-row INSERT … RETURNING: one first-row parameter per
	/// column. The columns are taken from ChildTables, or from SortKeys when InsertKeepIdentity is
	/// set, in the same order as BuildInsertColumnNames.
	/// </summary>
	public string BuildInsertValues(BulkBatch batch)
	{
		var values = new List<string>();
		var columns = batch.Operation.Context.ChildTables;
		if (batch.Operation.InsertKeepIdentity)
		{
			columns = batch.Operation.Context.SortKeys;
		}

		// Only the first row is used, so the row part of each name is EndIndex with the row
		// setting on and 0 without it; the column part is the plain list index.
		var position = batch.EndIndex;
		for (var index = 0; index < columns.Count; index++)
		{
			var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
								(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
								index + batch.Operation.CommandParameterSuffix;
			values.Add(parameterName);
		}

		return string.Join(", ", values);
	}

	/// <summary>
	/// The column list for UPDATE OR INSERT: names from Overrides with ZZZ_Index columns dropped.
	/// </summary>
	public string BuildMergeColumnNames(BulkBatch batch)
	{
		var columns = batch.Operation.Context.Overrides.Where(i => i.DefaultExpression != "ZZZ_Index");
		return string.Join(", ", columns.Select(i => i.Collation));
	}

	/// <summary>
	/// Builds the DELETE command only; it does not run it. The WHERE clause lists every row's key
	/// parameters, and BindOutputParameters then creates those parameters from the Warnings list.
	/// </summary>
	public void ExecuteDeleteCommand(BulkBatch batch, DbCommand command)
	{
		var bulkOperation = batch.Operation;

		var query = DeleteWhereSql
			.Replace("@(Model.DestinationTableName)", bulkOperation.Context.MappedName)
			.Replace("@(Model.PrimaryKeyWhere)", BuildPrimaryKeyWhere(batch));

		// Parameters must be created here, before BindParameterValues runs, because the binder
		// looks each one up by name.
		query = BindOutputParameters(batch, command, query);
		command.CommandText = query;
	}

	/// <summary>
	/// Without audit or filters, inserts every batch row through one INSERT … SELECT from the UNION
	/// ALL staging query. Otherwise, inserts only the first row with INSERT … VALUES … RETURNING so
	/// identity values can come back through output parameters.
	/// </summary>
	public void BuildInsertCommand(BulkBatch batch, DbCommand command)
	{
		var bulkOperation = batch.Operation;

		if (!(bulkOperation.UseAudit || bulkOperation.Context.Filters.Count > 0))
		{
			var query = InsertFromStagingSql
				.Replace("@(Model.DestinationTableName)", bulkOperation.Context.MappedName)
				.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch));

			query = BindOutputParameters(batch, command, query);
			command.CommandText = query;
			return;
		}

		// The RETURNING list is already filled here, so the later BindReturningParameters call
		// only contributes the "@out_" parameters.
		var returningQuery = InsertValuesReturningSql
			.Replace("@(Model.DestinationTableName)", bulkOperation.Context.MappedName)
			.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch))
			.Replace("@(Model.InsertValues)", BuildInsertValues(batch))
			.Replace("@(Model.Returning)", BuildReturningList(batch));

		// This call still creates the staging parameters even though this template has no
		// @(Model.StagingTable). The VALUES list refers to those first-row parameters, and
		// BindParameterValues fills them.
		returningQuery = BindOutputParameters(batch, command, returningQuery);
		returningQuery = BindReturningParameters(batch, command, returningQuery);
		command.CommandText = returningQuery;
	}

	/// <summary>
	/// Without audit or filters, issues a MERGE driven by the staging query. When Batches has
	/// update columns it uses the insert-and-update form; otherwise it uses the insert-only form.
	/// With audit or filters it switches to a single-row UPDATE OR INSERT … MATCHING with
	/// RETURNING.
	/// </summary>
	public void BuildMergeCommand(BulkBatch batch, DbCommand command)
	{
		var bulkOperation = batch.Operation;

		if (!(bulkOperation.UseAudit || bulkOperation.Context.Filters.Count > 0))
		{
			var query = bulkOperation.Context.Batches.Count > 0 ? MergeInsertUpdateSql : MergeInsertOnlySql;

			// @(Model.StagingTable) is left in place here; BindOutputParameters replaces it while
			// creating the matching parameters, so it must run after these replacements.
			query = query
				.Replace("@(Model.DestinationTableName)", bulkOperation.Context.MappedName)
				.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoinCondition(batch))
				.Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(batch))
				.Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch))
				.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch))
				.Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(batch));

			query = BindOutputParameters(batch, command, query);
			command.CommandText = query;
			return;
		}

		// Column names, values and MATCHING columns come from the filtered Overrides and from
		// Warnings, and every value refers to a first-row parameter.
		var matchingQuery = UpdateOrInsertMatchingSql
			.Replace("@(Model.DestinationTableName)", bulkOperation.Context.MappedName)
			.Replace("@(Model.MergeColumnNames)", BuildMergeColumnNames(batch))
			.Replace("@(Model.MergeValues)", BuildMergeValues(batch))
			.Replace("@(Model.MergeMatching)", BuildMergeMatchingList(batch));

		// The staging parameters are created before the RETURNING output parameters are added, and
		// both go into the same command's collection.
		matchingQuery = BindOutputParameters(batch, command, matchingQuery);
		matchingQuery = BindReturningParameters(batch, command, matchingQuery);
		command.CommandText = matchingQuery;
	}

	/// <summary>
	/// Delegates to BindColumnsForAction and returns the rewritten query; parameters are added to
	/// the command as a side effect.
	/// </summary>
	public string BindOutputParameters(BulkBatch batch, DbCommand command, string query)
	{
		query = BindColumnsForAction(batch, command, query);
		return query;
	}

	/// <summary>
	/// Picks the column list that matches the action, following the same choices
	/// BindParameterValues makes, and hands it to BuildStagingValuesTable. Insert uses ChildTables
	/// or SortKeys, Delete uses Warnings, and Update and Merge use Overrides. Any other action
	/// returns the query unchanged and adds no parameters.
	/// </summary>
	public string BindColumnsForAction(BulkBatch batch, DbCommand command, string query)
	{
		var bulkOperation = batch.Operation;

		if (batch.Operation.ActionType == BulkOperationActionType.Insert)
		{
			var columns = batch.Operation.Context.ChildTables;
			if (batch.Operation.InsertKeepIdentity)
			{
				columns = batch.Operation.Context.SortKeys;
			}
			return BuildStagingValuesTable(batch, command, columns, query);
		}

		if (batch.Operation.ActionType == BulkOperationActionType.Delete)
		{
			return BuildStagingValuesTable(batch, command, batch.Operation.Context.Warnings, query);
		}

		if (batch.Operation.ActionType == BulkOperationActionType.Update)
		{
			return BuildStagingValuesTable(batch, command, batch.Operation.Context.Overrides, query);
		}

		if (batch.Operation.ActionType == BulkOperationActionType.Merge)
		{
			var columns = bulkOperation.Context.Overrides;
			return BuildStagingValuesTable(batch, command, columns, query);
		}

		return query;
	}

	public void ClearValueBindings(BulkBatch batch, DbCommand command, List<BulkColumnInfo> columns)
	{
	}

	/// <summary>
	/// Builds a staging query with one "SELECT … FROM RDB$DATABASE" per batch row and creates a
	/// typed parameter, with no value yet, for every row and column it uses. Rows are joined with a
	/// newline plus "UNION ALL ". If EndIndex is greater than StartIndex, no rows are made and the
	/// placeholder becomes empty text.
	/// </summary>
	public string BuildStagingValuesTable(BulkBatch batch, DbCommand command, List<BulkColumnInfo> columns, string query)
	{
		var rows = new List<string>();

		for (var position = batch.EndIndex; position <= batch.StartIndex; position++)
		{
			var items = new List<string>();

			// The index is the column's position in the full list, counted before ZZZ_Index
			// columns are skipped. Skipped positions leave gaps in the parameter names, and the
			// binder must count the same way.
			for (var index = 0; index < columns.Count; index++)
			{
				var column = columns[index];
				if (column.DefaultExpression == "ZZZ_Index")
				{
					continue;
				}

				// The parameter name is this builder's contract with BindParameterValues, which
				// looks each parameter up by the same name. Both must use the same prefix, row
				// number and column index. Without CommandParameterAddRowIndexSetting the row number is relative to
				// the batch, so with EndIndex 10 row 12 becomes "@" + CommandParameterPrefixSetting + "2_" +
				// index.
				var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
									(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
									index + batch.Operation.CommandParameterSuffix;

				// The CAST target is chosen from the integer value of the column's DbType,
				// together with its Size, Precision and Scale. Any value not listed leaves the
				// bare parameter with no CAST.
				var columnType = (int)column.SchemaColumn.DbType;
				var value = parameterName;

				switch (columnType)
				{
					case 1:
						value = "CAST(" + value + " AS BIGINT)";
						break;
					case 2:
						// A Size of int.MaxValue selects BLOB; any other size gives a fixed-length
						// CHAR of that size, for example Size 20 gives "CAST(@p0_1 AS CHAR(20))".
						if (column.SchemaColumn.Size == int.MaxValue)
						{
							value = "CAST(" + value + " AS BLOB)";
						}
						else
						{
							value = "CAST(" + value + " AS CHAR(" + column.SchemaColumn.Size + "))";
						}
						break;
					case 3:
						value = "CAST(" + value + " AS BOOLEAN)";
						break;
					case 4:
						value = "CAST(" + value + " AS CHAR(" + column.SchemaColumn.Size + "))";
						break;
					case 5:
						value = "CAST(" + value + " AS DATE)";
						break;
					case 6:
						value = "CAST(" + value + " AS DECIMAL(" + column.SchemaColumn.Precision + ", " + column.SchemaColumn.Scale + "))";
						break;
					case 7:
						value = "CAST(" + value + " AS DOUBLE PRECISION)";
						break;
					case 8:
						value = "CAST(" + value + " AS FLOAT)";
						break;
					case 9:
						value = "CAST(" + value + " AS GUID)";
						break;
					case 10:
						value = "CAST(" + value + " AS INT)";
						break;
					case 11:
						value = "CAST(" + value + " AS NUMERIC(" + column.SchemaColumn.Precision + ", " + column.SchemaColumn.Scale + "))";
						break;
					case 12:
						value = "CAST(" + value + " AS SMALLINT)";
						break;
					case 13:
						value = "CAST(" + value + " AS BLOB SUB_TYPE TEXT)";
						break;
					case 14:
						value = "CAST(" + value + " AS TIME)";
						break;
					case 15:
						value = "CAST(" + value + " AS TIMESTAMP)";
						break;
					case 16:
						value = "CAST(" + value + " AS VARCHAR(" + column.SchemaColumn.Size + "))";
						break;
				}

				// Each value is aliased to the column's SourceName, which is how the
				// StagingTable.SourceName references in the join, SET and INSERT texts find it.
				items.Add(value + " AS " + column.SourceName);

				// The parameter gets its type and size here, but its value is set only later, in
				// BindParameterValues.
				var parameter = command.CreateParameter();
				parameter.ParameterName = parameterName;
				DbParameterBinder.SetFirebirdDbType(parameter, column.SchemaColumn.DbType);
				parameter.Size = column.SchemaColumn.Size;
				command.Parameters.Add(parameter);
			}

			// RDB$DATABASE is Firebird's one-row system table, so each SELECT yields exactly one
			// staging row.
			var stagingRow = "SELECT " + string.Join(", ", items) + " FROM RDB$DATABASE";
			rows.Add(stagingRow);
		}

		var stagingTable = string.Join(Environment.NewLine + "UNION ALL ", rows);
		query = query.Replace("@(Model.StagingTable)", stagingTable);
		return query;
	}

	/// <summary>
	/// Always throws, whatever batch or command is passed.
	/// </summary>
	public void ThrowUnsupportedOperation(BulkBatch batch, DbCommand command)
	{
		throw new Exception("Unsupported");
	}

	/// <summary>
	/// Without audit or filters, updates every batch row through a MERGE with only a WHEN MATCHED
	/// branch. Otherwise, issues a single-row UPDATE … RETURNING whose key condition and SET list
	/// use the first row's parameters.
	/// </summary>
	public void BuildUpdateCommand(BulkBatch batch, DbCommand command)
	{
		var bulkOperation = batch.Operation;

		if (!(bulkOperation.UseAudit || bulkOperation.Context.Filters.Count > 0))
		{
			var query = MergeUpdateSql
				.Replace("@(Model.DestinationTableName)", bulkOperation.Context.MappedName)
				.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoinCondition(batch))
				.Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(batch))
				.Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch));

			query = BindOutputParameters(batch, command, query);
			command.CommandText = query;
			return;
		}

		// The SET and WHERE parts here refer to Overrides-indexed parameters. BindOutputParameters
		// creates these for Update from Overrides, so the names match.
		var returningQuery = UpdateReturningSql
			.Replace("@(Model.DestinationTableName)", bulkOperation.Context.MappedName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoinCondition(batch))
			.Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(batch));

		returningQuery = BindOutputParameters(batch, command, returningQuery);
		returningQuery = BindReturningParameters(batch, command, returningQuery);
		command.CommandText = returningQuery;
	}

	/// <summary>
	/// Always returns null.
	/// </summary>
	public BulkDataContext GetNullCommandResult(BulkBatch batch)
	{
		return null;
	}

	/// <summary>
	/// Insert, update, merge and synchronize all share one path: filling the parameter values of a
	/// command built earlier.
	/// </summary>
	public void ExecuteInsertOperation(BulkBatch batch, DbCommand command)
	{
		ExecuteActionOperation(batch, command);
	}

	public void ExecuteUpdateOperation(BulkBatch batch, DbCommand command)
	{
		ExecuteActionOperation(batch, command);
	}

	public void ExecuteMergeOperation(BulkBatch batch, DbCommand command)
	{
		ExecuteActionOperation(batch, command);
	}

	public void ExecuteActionOperation(BulkBatch batch, DbCommand command)
	{
		BindParameterValues(batch, command);
	}

	/// <summary>
	/// Walks the batch rows from EndIndex to StartIndex, calls batch.ColumnMappings.MoveNext once
	/// per row, reads each column through its Converter, and writes the value into the command
	/// parameter with the same name the builder used. Null values become DBNull.Value. The command
	/// must already have been built, or the name lookups will not find the parameters.
	/// </summary>
	public void BindParameterValues(BulkBatch batch, DbCommand command)
	{
		var bulkOperation = batch.Operation;

		if (batch.Operation.ActionType == BulkOperationActionType.Insert)
		{
			var columns = batch.Operation.Context.ChildTables;
			if (batch.Operation.InsertKeepIdentity)
			{
				columns = batch.Operation.Context.SortKeys;
			}

			for (var position = batch.EndIndex; position <= batch.StartIndex; position++)
			{
				// The cursor is advanced once per row, before any column is read, so its row order
				// must follow the EndIndex-to-StartIndex order of the builder.
				batch.ColumnMappings.MoveNext();

				for (var index = 0; index < columns.Count; index++)
				{
					var column = columns[index];
					var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
										(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
										index + batch.Operation.CommandParameterSuffix;
					var value = batch.ColumnMappings.GetValue(column.Converter);
					// The database NULL needs DBNull.Value rather than a C# null.
					command.Parameters[parameterName].Value = value ?? DBNull.Value;
				}
			}
			return;
		}

		if (batch.Operation.ActionType == BulkOperationActionType.Delete)
		{
			for (var position = batch.EndIndex; position <= batch.StartIndex; position++)
			{
				batch.ColumnMappings.MoveNext();

				var columns = bulkOperation.Context.Warnings;
				for (var index = 0; index < columns.Count; index++)
				{
					var column = columns[index];
					var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
										(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
										index + batch.Operation.CommandParameterSuffix;
					var value = batch.ColumnMappings.GetValue(column.Converter);
					command.Parameters[parameterName].Value = value ?? DBNull.Value;
				}
			}
			return;
		}

		// Skips ZZZ_Index columns but keeps the unfiltered index in the name, matching
		// BuildStagingValuesTable's numbering of the Overrides list.
		if (batch.Operation.ActionType == BulkOperationActionType.Update)
		{
			var columns = batch.Operation.Context.Overrides;
			for (var position = batch.EndIndex; position <= batch.StartIndex; position++)
			{
				batch.ColumnMappings.MoveNext();

				for (var index = 0; index < columns.Count; index++)
				{
					var column = columns[index];
					if (column.DefaultExpression == "ZZZ_Index")
					{
						continue;
					}

					var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
										(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
										index + batch.Operation.CommandParameterSuffix;
					var value = batch.ColumnMappings.GetValue(column.Converter);
					command.Parameters[parameterName].Value = value ?? DBNull.Value;
				}
			}
			return;
		}

		if (batch.Operation.ActionType == BulkOperationActionType.Merge)
		{
			var columns = batch.Operation.ActionType == BulkOperationActionType.Delete
				? bulkOperation.Context.Fallbacks
				: bulkOperation.Context.Overrides;
			// The list is rebuilt without ZZZ_Index columns; each name takes the column's
			// position in Overrides, the unfiltered position BuildStagingValuesTable counts.
			columns = columns.Where(i => i.DefaultExpression != "ZZZ_Index").ToList();

			if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
			{
				var dataTable = (DataTable)batch.Parameters;
				for (var position = batch.EndIndex; position <= batch.StartIndex; position++)
				{
					var row = dataTable.NewRow();
					dataTable.Rows.Add(row);
					batch.ColumnMappings.MoveNext();

					for (var index = 0; index < columns.Count; index++)
					{
						var column = columns[index];
						var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
											(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
											index + batch.Operation.CommandParameterSuffix;
						var value = batch.ColumnMappings.GetValue(column.Converter);
						command.Parameters[parameterName].Value = value ?? DBNull.Value;

						if (bulkOperation.Context.Warnings.Contains(column))
						{
							row[column.Collation] = value;
						}
					}
				}
				return;
			}

			// For Merge, each parameter name uses the column's position in Overrides, so a
			// filtered column at list position 1 that sits at Overrides position 2 binds "@p0_2".
			for (var position = batch.EndIndex; position <= batch.StartIndex; position++)
			{
				batch.ColumnMappings.MoveNext();

				for (var index = 0; index < columns.Count; index++)
				{
					var column = columns[index];
					var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
										(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
										bulkOperation.Context.Overrides.IndexOf(column) + batch.Operation.CommandParameterSuffix;
					var value = batch.ColumnMappings.GetValue(column.Converter);
					command.Parameters[parameterName].Value = value ?? DBNull.Value;
				}
			}
		}
	}

	/// <summary>
	/// The range parameters are set to 0 and int.MaxValue, so the range covers every index. Their
	/// names include EndIndex only when CommandParameterAddRowIndexSetting is set, which must match how the parameters
	/// were named when they were created.
	/// </summary>
	public void BindIndexRangeParameters(BulkBatch batch, DbCommand command)
	{
		// With prefix "p", no suffix, the row setting on and EndIndex 5, the names are
		// "@p5_IndexStart" and "@p5_IndexEnd"; with the setting off they are "@pIndexStart" and
		// "@pIndexEnd".
		var indexStart = "@" + batch.Operation.CommandParameterPrefixSetting +
						 (batch.Operation.CommandParameterAddRowIndexSetting ? batch.EndIndex + "_" : "") +
						 "IndexStart" + batch.Operation.CommandParameterSuffix;
		var indexEnd = "@" + batch.Operation.CommandParameterPrefixSetting +
					   (batch.Operation.CommandParameterAddRowIndexSetting ? batch.EndIndex + "_" : "") +
					   "IndexEnd" + batch.Operation.CommandParameterSuffix;

		command.Parameters[indexStart].Value = 0;
		command.Parameters[indexEnd].Value = int.MaxValue;
	}

	public void ExecuteSynchronizeOperation(BulkBatch batch, DbCommand command)
	{
		ExecuteActionOperation(batch, command);
	}

	/// <summary>
	/// The destination column list for inserts: ChildTables, or SortKeys when InsertKeepIdentity is
	/// set. It must use the same list and order as BuildInsertStagingNames and BuildInsertValues.
	/// </summary>
	public string BuildInsertColumnNames(BulkBatch batch)
	{
		var columns = batch.Operation.Context.ChildTables;
		if (batch.Operation.InsertKeepIdentity)
		{
			columns = batch.Operation.Context.SortKeys;
		}

		return string.Join(", ", columns.Select(i => i.Collation));
	}

	/// <summary>
	/// The staging-side names for MERGE's INSERT VALUES, in the same order as
	/// BuildInsertColumnNames. Each entry is the column's Mapping.DestinationAlias when that is
	/// set, otherwise its SourceName.
	/// </summary>
	public string BuildInsertStagingNames(BulkBatch batch)
	{
		var columns = batch.Operation.Context.ChildTables;
		if (batch.Operation.InsertKeepIdentity)
		{
			columns = batch.Operation.Context.SortKeys;
		}

		return string.Join(", ", columns.Select(i =>
		{
			if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.DestinationAlias))
			{
				return i.Mapping.DestinationAlias;
			}
			return i.SourceName;
		}));
	}

	/// <summary>
	/// Selects each PrimaryKeys column as "DestinationTable.X AS SourceName"; when the list is
	/// empty it yields "1" so the select list is never empty.
	/// </summary>
	public string BuildOutputColumnList(BulkBatch batch)
	{
		var output = string.Join(", ", batch.Operation.Context.PrimaryKeys.Select(i => "DestinationTable." + i.Collation + " AS " + i.SourceName));

		if (string.IsNullOrEmpty(output))
		{
			output = "1";
		}

		return output;
	}

	/// <summary>
	/// Gives "1" when there are no identities. Insert gets bare column names, because
	/// InsertValuesReturningSql gives the target table no DestinationTable alias. Other actions get
	/// names qualified by the alias.
	/// </summary>
	public string BuildReturningList(BulkBatch batch)
	{
		if (batch.Operation.Context.Identities.Count == 0)
		{
			return "1";
		}

		if (batch.Operation.ActionType == BulkOperationActionType.Insert)
		{
			return string.Join(", ", batch.Operation.Context.Identities.Select(i => i.Collation));
		}

		return string.Join(", ", batch.Operation.Context.Identities.Select(i => "DestinationTable." + i.Collation + " AS " + i.SourceName));
	}

	/// <summary>
	/// Builds the ON or WHERE condition that ties destination rows to staging rows for each action.
	/// Each action uses its own FormulaPrimaryKey override from the mapping. Any other action type
	/// throws.
	/// </summary>
	public string BuildPrimaryKeyJoinCondition(BulkBatch batch)
	{
		var useAudit = batch.Operation.UseAudit || batch.Operation.Context.Filters.Count > 0;

		if (batch.Operation.ActionType == BulkOperationActionType.Update)
		{
			if (!useAudit)
			{
				// With more than one match column, each column is compared null-safely. For
				// columns A and B with sources sA and sB this gives "(DestinationTable.A =
				// StagingTable.sA OR (DestinationTable.A IS NULL AND StagingTable.sA IS NULL)) AND
				// (…)". A single column uses plain equality.
				if (batch.Operation.Context.Warnings.Count > 1)
				{
					return string.Join(" AND ", batch.Operation.Context.Warnings.Select(i =>
					{
						// A non-empty formula replaces the staging side entirely and is inserted
						// as raw SQL text.
						if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyUpdate))
						{
							return "DestinationTable." + i.Collation + " = " + i.Mapping.FormulaPrimaryKeyUpdate;
						}
						return "(DestinationTable." + i.Collation + " = StagingTable." + i.SourceName + " OR (DestinationTable." + i.Collation + " IS NULL AND StagingTable." + i.SourceName + " IS NULL))";
					}));
				}

				return string.Join(" AND ", batch.Operation.Context.Warnings.Select(i =>
				{
					if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyUpdate))
					{
						return "DestinationTable." + i.Collation + " = " + i.Mapping.FormulaPrimaryKeyUpdate;
					}
					return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
				}));
			}

			// In the audit path there is no staging table in the UPDATE, so keys are compared with
			// the first row's parameters instead.
			var columns = batch.Operation.Context.Warnings;
			var conditions = new List<string>();

			for (var index = 0; index < columns.Count; index++)
			{
				// The audit path binds keys for the batch's first row only, using each column's position in
				// Overrides to match the parameters created from that list.
				var position = batch.EndIndex;
				var column = columns[index];
				var parameterIndex = batch.Operation.Context.Overrides.IndexOf(column);

				if (column.DefaultExpression != "ZZZ_Index")
				{
					var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
										(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
										parameterIndex + batch.Operation.CommandParameterSuffix;
					conditions.Add("DestinationTable." + column.Collation + " = " + parameterName);
				}
			}

			return string.Join(" AND ", conditions);
		}

		// Delete follows the same null-safe or plain equality rule but takes its override from
		// FormulaPrimaryKeyDelete.
		if (batch.Operation.ActionType == BulkOperationActionType.Delete)
		{
			if (batch.Operation.Context.Warnings.Count > 1)
			{
				return string.Join(" AND ", batch.Operation.Context.Warnings.Select(i =>
				{
					if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyDelete))
					{
						return "DestinationTable." + i.Collation + " = " + i.Mapping.FormulaPrimaryKeyDelete;
					}
					return "(DestinationTable." + i.Collation + " = StagingTable." + i.SourceName + " OR (DestinationTable." + i.Collation + " IS NULL AND StagingTable." + i.SourceName + " IS NULL))";
				}));
			}

			return string.Join(" AND ", batch.Operation.Context.Warnings.Select(i =>
			{
				if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyDelete))
				{
					return "DestinationTable." + i.Collation + " = " + i.Mapping.FormulaPrimaryKeyDelete;
				}
				return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
			}));
		}

		// Merge builds the same shape of condition, using FormulaPrimaryKeyMerge for overrides.
		if (batch.Operation.ActionType == BulkOperationActionType.Merge)
		{
			if (batch.Operation.Context.Warnings.Count > 1)
			{
				return string.Join(" AND ", batch.Operation.Context.Warnings.Select(i =>
				{
					if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyMerge))
					{
						return "DestinationTable." + i.Collation + " = " + i.Mapping.FormulaPrimaryKeyMerge;
					}
					return "(DestinationTable." + i.Collation + " = StagingTable." + i.SourceName + " OR (DestinationTable." + i.Collation + " IS NULL AND StagingTable." + i.SourceName + " IS NULL))";
				}));
			}

			return string.Join(" AND ", batch.Operation.Context.Warnings.Select(i =>
			{
				if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeyMerge))
				{
					return "DestinationTable." + i.Collation + " = " + i.Mapping.FormulaPrimaryKeyMerge;
				}
				return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
			}));
		}

		// Synchronize builds the same shape of condition, using FormulaPrimaryKeySynchronize for
		// overrides.
		if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
		{
			if (batch.Operation.Context.Warnings.Count > 1)
			{
				return string.Join(" AND ", batch.Operation.Context.Warnings.Select(i =>
				{
					if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeySynchronize))
					{
						return "DestinationTable." + i.Collation + " = " + i.Mapping.FormulaPrimaryKeySynchronize;
					}
					return "(DestinationTable." + i.Collation + " = StagingTable." + i.SourceName + " OR (DestinationTable." + i.Collation + " IS NULL AND StagingTable." + i.SourceName + " IS NULL))";
				}));
			}

			return string.Join(" AND ", batch.Operation.Context.Warnings.Select(i =>
			{
				if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaPrimaryKeySynchronize))
				{
					return "DestinationTable." + i.Collation + " = " + i.Mapping.FormulaPrimaryKeySynchronize;
				}
				return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
			}));
		}

		throw new Exception("Unsupport Action!!!");
	}

	/// <summary>
	/// Builds the SET list from the Batches columns. UpdateIfNotNull keeps the existing value when
	/// the staging value is NULL, by way of IFNULL. A FormulaUpdate is inserted as raw SQL.
	/// Otherwise the column takes the staging value. For Update in the audit path, the list uses
	/// first-row parameters instead.
	/// </summary>
	public string BuildUpdateSetClause(BulkBatch batch)
	{
		if (batch.Operation.ActionType == BulkOperationActionType.Update)
		{
			if (!(batch.Operation.UseAudit || batch.Operation.Context.Filters.Count > 0))
			{
				return string.Join(", ", batch.Operation.Context.Batches.Select(i =>
				{
					// UpdateIfNotNull is checked before FormulaUpdate, so when a mapping has both,
					// the IFNULL form wins.
					if (i.Mapping != null && i.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
					{
						return "DestinationTable." + i.Collation + " = IFNULL(StagingTable." + i.SourceName + ", DestinationTable." + i.Collation + ")";
					}
					if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaUpdate))
					{
						return "DestinationTable." + i.Collation + " = " + i.Mapping.FormulaUpdate;
					}
					return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
				}));
			}

			// In the audit path, assignments use first-row parameters indexed by position in
			// Overrides, so they line up with the staging parameters of the single row.
			var columns = batch.Operation.Context.Batches.Where(i => i.DefaultExpression != "ZZZ_Index").ToList();
			// A Batches column that is missing from Overrides gets index -1 in its parameter name,
			// which no created parameter carries.
			var assignments = new List<string>();

			for (var index = 0; index < columns.Count; index++)
			{
				var position = batch.EndIndex;
				var column = columns[index];

				if (column.DefaultExpression != "ZZZ_Index")
				{
					var parameterIndex = batch.Operation.Context.Overrides.IndexOf(column);
					var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting +
										(batch.Operation.CommandParameterAddRowIndexSetting ? position : position - batch.EndIndex) + "_" +
										parameterIndex + batch.Operation.CommandParameterSuffix;
					assignments.Add("DestinationTable." + column.Collation + " = " + parameterName);
				}
			}

			return string.Join(", ", assignments);
		}

		// Merge and every action other than Update always use the staging form, since MERGE has a
		// StagingTable to read from.
		return string.Join(", ", batch.Operation.Context.Batches.Select(i =>
		{
			if (i.Mapping != null && i.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
			{
				return "DestinationTable." + i.Collation + " = IFNULL(StagingTable." + i.SourceName + ", DestinationTable." + i.Collation + ")";
			}
			if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaUpdate))
			{
				return "DestinationTable." + i.Collation + " = " + i.Mapping.FormulaUpdate;
			}
			return "DestinationTable." + i.Collation + " = StagingTable." + i.SourceName;
		}));
	}
}
