/*
 * Builds the SQL text that bulk operations run: statements that read back deleted or inserted
 * rows, temp table create and drop scripts, column lists and primary-key join conditions. Most
 * methods fill a cached string property on the first call and return it on later calls while it is
 * non-empty, so the first BulkContext passed in fixes the text. Templates carry @(...)
 * placeholders; column lists are substituted here, while table-name placeholders such as
 * @(Model.DestinationTableName) are left in the text. Join conditions written with
 * DestinationTable and StagingTable tokens are rewritten to the aliases B and A where they are
 * embedded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;

/// <summary>A class building the SQL used by bulk operations.</summary>
internal partial class BulkSqlBuilder2
{
	/// <summary>
	/// Selects each staged row A that matches a destination row B on the primary key, tags it
	/// 'DELETE' in [$action] and adds the output columns; the result is cached in DeleteSql.
	/// </summary>
	public string GetDeleteStatement(BulkContext context)
	{
		#region Cached Sql

		if (string.IsNullOrEmpty(DeleteSql))
		{
			var operation = context.Operation;
			var internalContext = operation.Context;

			string outputDeleted = string.Join(", ", internalContext.OutputColumns.Select(ColumnSqlFormatters.Instance.SourceAliasedColumn));

			string primaryKeyStagingJoin;
			// With several keys each key gets a null-safe match clause; a single key gets a plain
			// equality. Keys Id1 and Id2 give two clauses joined by " AND ".
			if (internalContext.PrimaryKeys.Count > 1)
			{
				primaryKeyStagingJoin = string.Join(" AND ", internalContext.PrimaryKeys.Select(ColumnSqlFormatters.Instance.SourceNullSafeMatchClause));
			}
			else
			{
				primaryKeyStagingJoin = string.Join(" AND ", internalContext.PrimaryKeys.Select(ColumnSqlFormatters.Instance.SourceEqualityAssignment));
			}

			// An empty output list becomes "1" so the text after "A.* ," is still a valid select
			// item.
			if (string.IsNullOrEmpty(outputDeleted))
			{
				outputDeleted = "1";
			}

			// @(Model.StagingTable) and @(Model.DestinationTableName) are not replaced here and
			// stay in the cached text.
			string sql = "SELECT 'DELETE' AS [$action], A.* , @(Model.OutputDeleted) FROM (\r\n@(Model.StagingTable)\r\n) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\nWHERE 1 = 1 @(Model.ConcurrencyCondition)\r\n;";

			// TableHintSql takes priority over UseTableLock; with neither set the hint placeholder
			// becomes an empty string. BuildJoinCondition's tokens are renamed to the B and A
			// aliases so they fit this query.
			DeleteSql = sql
								.Replace("@(Model.OutputDeleted)", outputDeleted)
								.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
								.Replace("@(IsLock)", !string.IsNullOrEmpty(operation.TableHintSql) ? operation.TableHintSql : (operation.UseTableLock ? "WITH (HOLDLOCK)" : ""))
								.Replace("@(Model.ConcurrencyCondition)", BuildJoinCondition(context).Replace("DestinationTable", "B").Replace("StagingTable", "A"));
		}
		#endregion

		return DeleteSql;
	}

	/// <summary>
	/// Joins the output table A back to the destination B to read inserted rows together with the
	/// input columns; the result is cached in InsertSql2.
	/// </summary>
	public string GetInsertStatement(BulkContext context)
	{
		#region Cached Sql
		if (string.IsNullOrEmpty(InsertSql2))
		{
			var operation = context.Operation;
			var internalContext = operation.Context;

			string outputInserted = string.Join(", ", internalContext.InputColumns.Select(ColumnSqlFormatters.Instance.SourceAliasSelection));

			string primaryKeyStagingJoin;
			// Exactly one converted column gives a plain equality; otherwise each column gets the
			// null-safe form.
			if (internalContext.ConvertedColumns.Count == 1)
			{
				primaryKeyStagingJoin = string.Join(" AND ", internalContext.ConvertedColumns.Select(ColumnSqlFormatters.Instance.ColumnEqualityPair));
			}
			else
			{
				primaryKeyStagingJoin = string.Join(" AND ", internalContext.ConvertedColumns.Select(ColumnSqlFormatters.Instance.ColumnNullSafeEquality));
			}

			if (string.IsNullOrEmpty(outputInserted))
			{
				outputInserted = "1";
			}

			// For a table variable the template has an extra @, so once @(Model.OutputTableName)
			// is replaced the name reads as a variable reference.
			string sql = (internalContext.SchemaTable.UseTableVariable) ?
					"SELECT  A.* ,@(Model.OutputInserted) FROM @@(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;" :
					"SELECT   A.* ,@(Model.OutputInserted) FROM @(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";

			InsertSql2 = sql
								.Replace("@(Model.OutputInserted)", outputInserted)
								.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
								.Replace("@(IsLock)", !string.IsNullOrEmpty(operation.TableHintSql) ? operation.TableHintSql : (operation.UseTableLock ? "WITH (HOLDLOCK)" : ""));
		}
		#endregion

		return InsertSql2;
	}

	/// <summary>
	/// With audit off the list names the converted columns; with audit on it lists the input
	/// columns with aliases. An empty list becomes "1".
	/// </summary>
	public string GetColumnList(BulkContext context)
	{
		#region Cached Sql
		if (string.IsNullOrEmpty(ColumnList))
		{
			var internalContext = context.Operation.Context;

			if (!context.Operation.IsAuditEnabled)
			{
				ColumnList = string.Join(", ", internalContext.ConvertedColumns.Select(ColumnSqlFormatters.Instance.InsertedColumnName));
			}
			else
			{
				ColumnList = string.Join(", ", internalContext.InputColumns.Select(ColumnSqlFormatters.Instance.InsertedAliasedColumn));
			}

			if (string.IsNullOrEmpty(ColumnList))
			{
				ColumnList = "1";
			}
		}
		#endregion

		return ColumnList;
	}

	/// <summary>Gets create temporary table SQL.</summary>
	/// <param name="context">The bulk context.</param>
	/// <param name="includeDeleted">Whether the deleted columns are created.</param>
	/// <param name="includeInserted">Whether the inserted columns are created.</param>
	/// <returns>The create temporary table SQL.</returns>
	public string GetTempTableCreateSql(BulkContext context, bool includeDeleted, bool includeInserted)
	{
		#region Cached Sql

		// The flags only matter on the first call; later calls return the cached text whatever
		// flags they pass.
		if (string.IsNullOrEmpty(TempTableCreateSql))
		{
			var internalContext = context.Operation.Context;

			string sql;
			// The Azure form adds a clustered primary key on ZZZ_Index, so that column is declared
			// NOT NULL there, because a primary key column cannot be nullable.
			if (internalContext.SchemaTable.IsSqlAzure)
			{
				sql = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";
			}
			else if (internalContext.SchemaTable.UseTableVariable)
			{
				// The double @ makes the name a table variable once the placeholder is filled in.
				sql = @"DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) );";
			}
			else
			{
				sql = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";
			}

			var columnSql = new List<string>();

			columnSql.Add("[$action] VARCHAR(100) NULL");

			columnSql.Add(internalContext.SchemaTable.IsSqlAzure ? "ZZZ_Index INT NOT NULL" : "ZZZ_Index INT NULL");

			// A null OutputColumns adds nothing. With audit off, or audit on but no output
			// columns, only the ZZZ_Deleted INT column is added; with audit on and output columns,
			// each column gets a definition.
			if (includeDeleted)
			{
				if (internalContext.OutputColumns != null)
				{
					if (!context.Operation.IsAuditEnabled)
					{
						columnSql.Add("ZZZ_Deleted INT NULL");
					}
					else if (internalContext.OutputColumns.Count > 0)
					{
						columnSql.AddRange(internalContext.OutputColumns.Select(ColumnSqlFormatters.Instance.ColumnDefinition));
					}
					else
					{
						columnSql.Add("ZZZ_Deleted INT NULL");
					}
				}
			}

			// Mirrors the deleted branch, but with audit off the converted columns are defined,
			// and the ZZZ_Inserted placeholder is used only when audit is on and InputColumns is
			// empty.
			if (includeInserted)
			{
				if (internalContext.InputColumns != null)
				{
					if (!context.Operation.IsAuditEnabled)
					{
						columnSql.AddRange(internalContext.ConvertedColumns.Select(ColumnSqlFormatters.Instance.EscapedColumnDefinition));
					}
					else if (internalContext.InputColumns.Count > 0)
					{
						columnSql.AddRange(internalContext.InputColumns.Select(ColumnSqlFormatters.Instance.TypedColumnDefinition));
					}
					else
					{
						columnSql.Add("ZZZ_Inserted INT NULL");
					}
				}
			}

			sql = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columnSql));
			TempTableCreateSql = sql;
		}

		#endregion

		return TempTableCreateSql;
	}

	/// <summary>
	/// A table variable cannot be dropped, so its rows are deleted instead; the choice is cached in
	/// TempTableDropSql.
	/// </summary>
	public string GetTempTableDropSql(BulkContext context)
	{
		#region Cached Sql
		if (string.IsNullOrEmpty(TempTableDropSql))
		{
			if (context.Operation.Context.SchemaTable.UseTableVariable)
			{
				TempTableDropSql = "DELETE FROM @@(Model.TemporaryTableName);";
			}
			else
			{
				TempTableDropSql = "DROP TABLE @(Model.TemporaryTableName);";
			}
		}
		#endregion

		return TempTableDropSql;
	}

	/// <summary>
	/// Each action type caches its own join text. The ExpressionContext carries this builder and
	/// the context for its render methods.
	/// </summary>
	public string GetPrimaryKeyJoin(BulkContext context)
	{
		var expressionContext = new ExpressionContext();
		expressionContext.Builder = this;
		expressionContext.Context = context;

		var operation = context.Operation;
		var primaryKeys = operation.Context.PrimaryKeys;

		#region Cached Sql

		if (operation.ActionType == BulkOperationActionType.Insert)
		{
			if (string.IsNullOrEmpty(InsertPrimaryKeyJoin))
			{
				// When the null check is enabled and there are several keys, each key is rendered
				// through the expression context; otherwise a formatter assignment is used. An
				// extra formula is appended in parentheses, so two keys plus "x > 0" give "k1 AND
				// k2 AND ( x > 0 )".
				if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
				{
					InsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(expressionContext.RenderKeyExpression));
				}
				else
				{
					InsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(ColumnSqlFormatters.Instance.DestinationStagingAssignment));
				}

				if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
				{
					InsertPrimaryKeyJoin = InsertPrimaryKeyJoin + " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
				}
			}

			return InsertPrimaryKeyJoin;
		}

		if (operation.ActionType == BulkOperationActionType.Update)
		{
			if (string.IsNullOrEmpty(UpdatePrimaryKeyJoin))
			{
				if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
				{
					UpdatePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(expressionContext.RenderInsertExpression));
				}
				else
				{
					UpdatePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(ColumnSqlFormatters.Instance.DestinationAssignmentOverride));
				}

				if (!string.IsNullOrEmpty(operation.UpdatePrimaryKeyAndFormula))
				{
					UpdatePrimaryKeyJoin = UpdatePrimaryKeyJoin + " AND ( " + operation.UpdatePrimaryKeyAndFormula + " )";
				}
			}

			return UpdatePrimaryKeyJoin;
		}

		if (operation.ActionType == BulkOperationActionType.Delete)
		{
			if (string.IsNullOrEmpty(DeletePrimaryKeyJoin))
			{
				if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
				{
					DeletePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(expressionContext.RenderUpdateExpression));
				}
				else
				{
					DeletePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(ColumnSqlFormatters.Instance.DestinationCustomAssignment));
				}

				if (!string.IsNullOrEmpty(operation.DeletePrimaryKeyAndFormula))
				{
					DeletePrimaryKeyJoin = DeletePrimaryKeyJoin + " AND ( " + operation.DeletePrimaryKeyAndFormula + " )";
				}
			}

			return DeletePrimaryKeyJoin;
		}

		if (operation.ActionType == BulkOperationActionType.Merge)
		{
			if (string.IsNullOrEmpty(MergePrimaryKeyJoin))
			{
				if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
				{
					MergePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(expressionContext.RenderDeleteExpression));
				}
				else
				{
					MergePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(ColumnSqlFormatters.Instance.DestinationDefaultAssignment));
				}

				if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
				{
					MergePrimaryKeyJoin = MergePrimaryKeyJoin + " AND ( " + operation.MergePrimaryKeyAndFormula + " )";
				}
			}

			return MergePrimaryKeyJoin;
		}

		// Synchronize has no extra formula to append.
		if (operation.ActionType == BulkOperationActionType.Synchronize)
		{
			if (string.IsNullOrEmpty(SynchronizePrimaryKeyJoin))
			{
				if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
				{
					SynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(expressionContext.RenderMergeExpression));
				}
				else
				{
					SynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(ColumnSqlFormatters.Instance.DestinationFixedAssignment));
				}
			}

			return SynchronizePrimaryKeyJoin;
		}
		#endregion

		// Reached for any action type other than the five handled above.
		throw new Exception("Unsupported Action!!!");
	}

	/// <summary>Gets the match condition of a column.</summary>
	/// <param name="context">The bulk context.</param>
	/// <param name="column">The column.</param>
	/// <returns>The match condition SQL.</returns>
	public string GetColumnMatchCondition(BulkContext context, ColumnMappingState column)
	{
		string formula = "";

		if (column.Mapping != null)
		{
			switch (context.Operation.ActionType)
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

		string condition;
		// A formula replaces the staging side. A nullable schema column also matches when both
		// sides are NULL; for example, column Name gives "(DestinationTable.X = StagingTable.Name
		// OR (... IS NULL AND ... IS NULL))". Otherwise the result is a plain equality. The
		// destination side uses DbTypeName and the staging side uses ColumnName.
		if (!string.IsNullOrEmpty(formula))
		{
			condition = $"DestinationTable.{column.DbTypeName} = {formula}";
		}
		else if (column.SchemaColumn != null && column.SchemaColumn.IsNullable)
		{
			condition = $"(DestinationTable.{column.DbTypeName} = StagingTable.{column.ColumnName} OR (DestinationTable.{column.DbTypeName} IS NULL AND StagingTable.{column.ColumnName} IS NULL))";
		}
		else
		{
			condition = $"DestinationTable.{column.DbTypeName} = StagingTable.{column.ColumnName}";
		}

		return condition;
	}

	public string GetAdditionalJoinCondition(BulkContext context)
	{
		var columnContext = new ColumnExpressionContext();
		columnContext.Builder = this;
		columnContext.Context = context;

		var operation = context.Operation;

		// The action check runs before the cache lookup, so any action other than Synchronize
		// throws even when a condition is already cached.
		if (operation.ActionType != BulkOperationActionType.Synchronize)
		{
			throw new Exception("Unsupported Action!!!");
		}

		#region Cached Sql

		if (string.IsNullOrEmpty(AdditionalJoinCondition))
		{
			// A subset formula wins. Otherwise several columns are rendered through the column
			// context and one column through a formatter; no columns give an empty string, which
			// is not kept, so it is rebuilt on each call.
			if (!string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormula))
			{
				AdditionalJoinCondition = operation.ColumnSynchronizeDeleteKeySubsetFormula;
			}
			else if (operation.Context.DeleteMatchedAndConditionColumns.Count > 1)
			{
				AdditionalJoinCondition = string.Join(" AND ", operation.Context.DeleteMatchedAndConditionColumns.Select(columnContext.RenderExpression));
			}
			else
			{
				AdditionalJoinCondition = string.Join(" AND ", operation.Context.DeleteMatchedAndConditionColumns.Select(ColumnSqlFormatters.Instance.DestinationFixedValueAssignment));
			}
		}
		#endregion

		return AdditionalJoinCondition;
	}

	public string GetOutputColumns(BulkContext context)
	{
		var internalContext = context.Operation.Context;

		#region Cached Sql

		// Delete uses AliasedColumns when there are any, else ReorderedColumns, and caches the
		// result separately from the other actions.
		if (context.Operation.ActionType == BulkOperationActionType.Delete)
		{
			if (string.IsNullOrEmpty(DeleteColumnDefinitions))
			{
				var columns = internalContext.AliasedColumns.Count > 0 ? internalContext.AliasedColumns : internalContext.ReorderedColumns;
				DeleteColumnDefinitions = string.Join(", ", columns.Select(ColumnSqlFormatters.Instance.IdentityAwareSelection));
			}

			return DeleteColumnDefinitions;
		}

		// All other actions share the ColumnDefinitions cache, built from OutputColumns.
		if (string.IsNullOrEmpty(ColumnDefinitions))
		{
			ColumnDefinitions = string.Join(", ", internalContext.OutputColumns.Select(ColumnSqlFormatters.Instance.IdentityAwareSourceSelection));
		}
		#endregion

		return ColumnDefinitions;
	}
}
