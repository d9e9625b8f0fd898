/*
 * Synchronizes a destination table with a batch of source rows, runs delete and update statements
 * over a LINQ query's rows, and executes the per-action bulk commands while reading their result
 * sets back. Synchronization is split over two calls that share state through the batch.
 * PrepareSynchronizeOperation stores empty source tables in Parameters and Sequence and the
 * destination snapshot in Translator; ProcessSynchronizeOperation reads all three, so it must run
 * second. It then deletes, or updates through a soft-delete formula, the destination rows the
 * source no longer holds, using a nested BulkOperation. The Finish*Command methods either execute
 * the command plainly or read its result sets into row counts, audit entries and values written
 * back to the batch's rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using GarbeNia;

/// <summary>
/// A bulk synchronize processor.
/// </summary>
internal class BulkSynchronizer : BulkOperationExecutor
{
	/// <summary>
	/// The Before*Command and After*Command methods pass the batch and command straight to this
	/// builder; the matching Finish*Command method then executes that command.
	/// </summary>
	internal BulkStatementBuilder Hooks = new BulkStatementBuilder();

	#region Synchronize

	/// <summary>
	/// Builds the column layout of the source key tables and reads the destination's current key
	/// values into batch.Translator before ProcessSynchronizeOperation compares the two.
	/// </summary>
	public override void PrepareSynchronizeOperation(BulkBatch batch)
	{
		DataTable destinationTableToDelete;
		DbCommand command;
		// When Notices holds any column, a second comparison on those columns narrows which
		// destination rows can be removed.
		bool hasSoftDeleteColumns = batch.Operation.Context.Notices.Count > 0;

		// Columns come from Warnings in order; ProcessSynchronizeOperation builds source and
		// destination keys column by column, so this order must match the key order of the select
		// below.
		DataTable sourceKeys = new DataTable();
		batch.Parameters = sourceKeys;
		foreach (BulkColumnInfo column in batch.Operation.Context.Warnings)
		{
			sourceKeys.Columns.Add(column.Collation);
		}

		if (hasSoftDeleteColumns)
		{
			DataTable sourceSoftDeleteValues = new DataTable();
			foreach (BulkColumnInfo column in batch.Operation.Context.Notices)
			{
				// These prefixed names are the same aliases the select gives the Notices columns,
				// which lets ProcessSynchronizeOperation tell them apart from key columns.
				sourceSoftDeleteValues.Columns.Add(BulkSubsetOperationBase.SubsetPrefix + column.DefaultExpression);
			}
			batch.Sequence = sourceSoftDeleteValues;
		}

		// Get DestinationTable
		string destinationTableSelectQuery = @"SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) DestinationTable @(Model.DestinationTableFilterFormula)";
		// With Warnings collations Id and Code and one Notices column with collation Region and
		// DefaultExpression Region, this yields "Id, Code, Region AS " followed by SubsetPrefix
		// and "Region".
		string primaryKeys = string.Join(", ", batch.Operation.Context.Warnings.Select(x => x.Collation));
		primaryKeys += hasSoftDeleteColumns
			? ", " + string.Join(", ", batch.Operation.Context.Notices.Select(x => x.Collation + " AS " + BulkSubsetOperationBase.SubsetPrefix + x.DefaultExpression))
			: "";

		// An empty or null filter adds no WHERE clause, so the whole destination table is read.
		string destinationTableFilterFormula = string.IsNullOrEmpty(batch.Operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : "WHERE " + batch.Operation.SynchronizeDeleteDestinationTableFilterFormula;
		// Plain text replacement: the table name and filter formula go into the SQL exactly as
		// given.
		destinationTableSelectQuery = destinationTableSelectQuery.Replace("@(Model.PrimaryKeys)", primaryKeys)
			.Replace("@(Model.DestinationTable)", batch.Operation.Context.MappedName)
			.Replace("@(Model.DestinationTableFilterFormula)", destinationTableFilterFormula);

		command = batch.Adapter.Connection.CreateCommand();
		command.CommandTimeout = batch.Operation.Context.Timeout;
		command.Transaction = batch.Transaction;
		command.CommandText = destinationTableSelectQuery;
		// The select runs now, inside the batch transaction, so the snapshot reflects the
		// destination at preparation time.
		destinationTableToDelete = FillDataTable(command, batch.Operation, 0);
		batch.Translator = destinationTableToDelete;
	}

	/// <summary>
	/// Finds destination rows whose key is absent from the source, keeps only those whose Notices
	/// values occur in the source, then either updates them with the soft-delete formula or deletes
	/// them.
	/// </summary>
	public override void ProcessSynchronizeOperation(BulkBatch batch)
	{
		DataTable sourceKeys = (DataTable)batch.Parameters;
		DataTable destinationTable = (DataTable)batch.Translator;
		DataTable sourceSoftDeleteValues = null;
		bool hasSoftDeleteColumns = batch.Operation.Context.Notices.Count > 0;
		if (hasSoftDeleteColumns)
		{
			sourceSoftDeleteValues = (DataTable)batch.Sequence;
		}

		// Destination rows are indexed by a string key built from their key columns; matched
		// source keys are removed, leaving the rows to act on.
		Dictionary<string, DataRow> rowsByKey = new Dictionary<string, DataRow>();
		if (destinationTable.Rows.Count > 0)
		{
			foreach (DataRow row in destinationTable.Rows)
			{
				List<string> keyValues = new List<string>();
				foreach (DataColumn column in destinationTable.Columns)
				{
					// Prefixed Notices columns are skipped case-insensitively so only the key
					// columns form the key.
					if (hasSoftDeleteColumns && batch.Operation.Context.Notices.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DefaultExpression).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
					{
						continue;
					}
					// DBNull and an empty string both become "", so they produce the same key
					// part.
					keyValues.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
				}

				// A row whose key values are all null or empty is never entered, so it is never
				// deleted.
				if (!string.IsNullOrEmpty(string.Join("", keyValues)))
				{
					// Keys 5 and A join to "5;zzz;A". Dictionary.Add throws if two destination
					// rows produce the same key string.
					rowsByKey.Add(string.Join(";zzz;", keyValues), row);
				}
			}

			foreach (DataRow row in sourceKeys.Rows)
			{
				List<string> keyValues = new List<string>();
				foreach (DataColumn column in sourceKeys.Columns)
				{
					keyValues.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
				}

				if (!string.IsNullOrEmpty(string.Join("", keyValues)))
				{
					// Removing a key that no destination row has just returns false, so extra
					// source rows are harmless.
					rowsByKey.Remove(string.Join(";zzz;", keyValues));
				}
			}
		}

		// Empty when the destination snapshot had no rows, in which case neither bulk operation
		// has anything to act on.
		List<DataRow> destinationRows = rowsByKey.Select(x => x.Value).ToList();

		if (hasSoftDeleteColumns)
		{
			// Every destination row is grouped by the joined values of its Notices columns,
			// including rows already matched to the source; removing those from destinationRows
			// later is a no-op.
			Dictionary<string, List<DataRow>> destinationRowsBySoftDeleteValues = new Dictionary<string, List<DataRow>>();
			HashSet<string> sourceSoftDeleteKeys = new HashSet<string>();

			if (destinationTable.Rows.Count > 0)
			{
				foreach (DataRow row in destinationTable.Rows)
				{
					List<string> softDeleteValues = new List<string>();
					foreach (DataColumn column in destinationTable.Columns)
					{
						if (batch.Operation.Context.Notices.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DefaultExpression).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
						{
							softDeleteValues.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
						}
					}

					List<DataRow> groupedRows = null;
					string softDeleteKey = string.Join(";zzz;", softDeleteValues);
					if (destinationRowsBySoftDeleteValues.TryGetValue(softDeleteKey, out groupedRows))
					{
						groupedRows.Add(row);
					}
					else
					{
						destinationRowsBySoftDeleteValues.Add(softDeleteKey, new List<DataRow> { row });
					}
				}
			}

			// Collects each distinct combination of Notices values found in the source rows.
			if (sourceSoftDeleteValues.Rows.Count > 0)
			{
				foreach (DataRow row in sourceSoftDeleteValues.Rows)
				{
					List<string> softDeleteValues = new List<string>();
					foreach (DataColumn column in sourceSoftDeleteValues.Columns)
					{
						softDeleteValues.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
					}

					string softDeleteKey = string.Join(";zzz;", softDeleteValues);
					if (!sourceSoftDeleteKeys.Contains(softDeleteKey))
					{
						sourceSoftDeleteKeys.Add(softDeleteKey);
					}
				}
			}

			// If the source holds only rows with Region X, every destination group with Region Y
			// is dropped from destinationRows, so those rows are left untouched.
			foreach (KeyValuePair<string, List<DataRow>> group in destinationRowsBySoftDeleteValues)
			{
				if (!sourceSoftDeleteKeys.Contains(group.Key))
				{
					foreach (DataRow row in group.Value)
					{
						destinationRows.Remove(row);
					}
				}
			}
		}

		// Execute DataSource
		if (!string.IsNullOrEmpty(batch.Operation.SynchronizeSoftDeleteFormula))
		{
			// With a soft-delete formula, the remaining rows are updated instead of deleted,
			// through a nested operation flagged as coming from synchronize.
			BulkOperation bulkOperationUpdate = new BulkOperation();
			bulkOperationUpdate.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true;
			bulkOperationUpdate.SynchronizeSoftDeleteFormula = batch.Operation.SynchronizeSoftDeleteFormula;
			bulkOperationUpdate.DataSource = destinationRows;
			bulkOperationUpdate.Connection = batch.Adapter.Connection;
			bulkOperationUpdate.Transaction = batch.Transaction;
			bulkOperationUpdate.BatchSize = batch.Operation.BatchSize;
			bulkOperationUpdate.DestinationTableName = batch.Operation.Context.MappedName;
			// The prefixed Notices columns carry aliases rather than the destination's column
			// names, so only the key columns are mapped, each passed with true.
			foreach (DataColumn column in destinationTable.Columns)
			{
				if (hasSoftDeleteColumns && batch.Operation.Context.Notices.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DefaultExpression).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
				{
					continue;
				}
				bulkOperationUpdate.ColumnMappings.Add(column.ColumnName, true);
			}

			//Perform Update
			bulkOperationUpdate.BulkUpdate();
			// Returning here means the soft-delete path never also deletes.
			return;
		}

		// Without a formula the remaining rows are deleted on the same connection, transaction and
		// batch size.
		BulkOperation bulkOperationDelete = new BulkOperation();
		bulkOperationDelete.DataSource = destinationRows;
		bulkOperationDelete.Connection = batch.Adapter.Connection;
		bulkOperationDelete.Transaction = batch.Transaction;
		bulkOperationDelete.BatchSize = batch.Operation.BatchSize;
		bulkOperationDelete.DestinationTableName = batch.Operation.Context.MappedName;
		foreach (DataColumn column in destinationTable.Columns)
		{
			if (hasSoftDeleteColumns && batch.Operation.Context.Notices.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DefaultExpression).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
			{
				continue;
			}
			bulkOperationDelete.ColumnMappings.Add(column.ColumnName, true);
		}

		//Perform Delete
		bulkOperationDelete.BulkDelete();
	}

	#endregion

	#region Query Operations

	/// <summary>
	/// Deletes the rows of the destination that the cached query selects (DeleteFromQuery): the
	/// query's key projection, one batch at a time, matched to the table on its columns. The
	/// statement is repeated until a run deletes nothing.
	/// </summary>
	public override void ProcessDeleteFromQuery(BulkBatch batch)
	{
		BulkOperation operation = batch.Operation;
		// The staging query's rows pick the destination rows to delete through an EXISTS join on
		// their key columns.
		string template = "DELETE FROM @(Model.DestinationTableName)\r\nWHERE EXISTS\r\n(\r\nSELECT 1 FROM\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin)\r\n)\r\n;";

		using (DbCommand command = CreateQueryCommand(batch))
		{
			IQueryable query = (IQueryable)operation.CachedValue;
			// ReadStagingJoin executes a one-row query on this command, so it must run before the
			// final CommandText is set.
			string join = ReadStagingJoin(command, query, operation);
			// Each run of the statement reads at most BatchSize rows of the query.
			command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
				.Replace("@(Model.StagingTable)", DynamicQueryHelper.Take(query, batch.BatchSize).ToString())
				.Replace("@(Model.PrimaryKeyStagingJoin)", join);

			int total = 0;
			int affected;
			bool isFirst = true;
			// If runs delete 1000, 1000, 500 and then 0 rows, total is 2500, the statement runs
			// four times and the delay applies before the last three.
			do
			{
				if (!isFirst && operation.BatchDelayIntervalValue > 0)
				{
					SleepBeforeRetry(batch, operation);
				}

				// Cancellation is checked before each run, so a cancelled operation stops between
				// runs.
				operation.OperationCancellation.ThrowIfCancellationRequested();
				affected = ExecuteCommand(command, operation);
				total += affected;
				isFirst = false;

				// The callback fires after every run, including the final run that deletes
				// nothing.
				if (operation.DeleteFromQueryExecuted != null)
				{
					operation.DeleteFromQueryExecuted(operation);
				}
			} while (affected > 0);

			operation.RowsAffected = total;
		}
	}

	/// <summary>
	/// Updates the rows of the destination that the cached query selects (UpdateFromQuery) with the
	/// values of the update expression: a constant becomes a parameter, an expression on the entity
	/// becomes the SQL the provider writes for it over the destination table.
	/// </summary>
	public override void ProcessUpdateFromQuery(BulkBatch batch)
	{
		BulkOperation operation = batch.Operation;
		string template = "UPDATE @(Model.DestinationTableName)\r\nSET @(Model.UpdateSetStagingNames)\r\nWHERE EXISTS\r\n(\r\nSELECT 1 FROM\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin)\r\n)\r\n;";

		// The command already holds the source query's parameters; each SET value adds its own
		// below.
		using (DbCommand command = CreateQueryCommand(batch))
		{
			IQueryable query = (IQueryable)operation.CachedValue;
			List<string> setValues = new List<string>();
			int valueIndex = 0;

			// Each pair names a destination column and holds either a constant or an expression on
			// the entity.
			foreach (KeyValuePair<string, object> pair in BuildUpdateDictionary(operation))
			{
				// Incremented first, so value suffixes start at 1.
				valueIndex++;
				// With no data source the column names are mapped case-insensitively, marked "(?i:)".
				BulkColumnInfo column = operation.Context.Overrides.Find(x => x.Converter.ToString() == pair.Key || string.Equals(x.Converter.ToString(), "(?i:)" + pair.Key, StringComparison.OrdinalIgnoreCase));
				if (column == null)
				{
					throw new Exception("The destination column could not be found:" + pair.Key);
				}

				string valueSql;
				if (pair.Value is Expression)
				{
					Expression expression = (Expression)pair.Value;
					ParameterExpression parameter = null;
					// The visitor returns each node unchanged; it is used only to capture the
					// parameter whose type is the entity type.
					ExpressionExtensions.Replace<ParameterExpression>(expression, x =>
					{
						if (x.Type == operation.EntityType)
						{
							parameter = x;
						}
						return x;
					});

					// The provider writes the value as the single column of a projection of the
					// source query: "SELECT <value> AS [C1] FROM ... AS [Extent1] ...".
					IQueryable selectQuery = (IQueryable)Expression.Lambda(Expression.Call(typeof(Queryable), "Select", new Type[] { operation.EntityType, expression.Type }, Expression.Constant(operation.ExtraState), Expression.Lambda(expression, parameter))).Compile().DynamicInvoke();
					string sql = selectQuery.ToString();
					int start = sql.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase) + "SELECT".Length;
					// For "SELECT [Extent1].[Price] * 2 AS [C1] FROM ...", start lands after
					// SELECT, end at the " AS " before FROM, giving "[Extent1].[Price] * 2", whose
					// alias is then replaced by the destination name.
					int end = sql.LastIndexOf(" AS ", sql.IndexOf("FROM", start, StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase);
					valueSql = sql.Substring(start, end - start).Trim().Replace("[Extent1]", operation.Context.MappedName);

					// The parameters get a suffix per value, so two values never bind one name.
					foreach (Tuple<string, Type, object> selectParameter in ReadQueryParameters(selectQuery))
					{
						// A parameter @p0 of the second value becomes @p0_2 in both the SQL text
						// and the command.
						string parameterName = selectParameter.Item1 + "_" + valueIndex;
						valueSql = valueSql.Replace(selectParameter.Item1, parameterName);
						AddParameter(command, parameterName, selectParameter.Item2, selectParameter.Item3);
					}
				}
				else
				{
					// Constants become @zzzupdate_1, @zzzupdate_2 and so on; a null value is typed
					// as object and sent as DBNull.
					valueSql = "@zzzupdate_" + valueIndex;
					AddParameter(command, valueSql, pair.Value == null ? typeof(object) : pair.Value.GetType(), pair.Value);
				}

				// The SET target is the quoted DefaultExpression of the matched column.
				setValues.Add(operation.Compiler.QuoteName(column.DefaultExpression) + " = " + valueSql);
			}

			// The one-row key query runs on this command too, with the update parameters already
			// attached.
			string join = ReadStagingJoin(command, query, operation);
			command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
				.Replace("@(Model.UpdateSetStagingNames)", string.Join(", ", setValues))
				.Replace("@(Model.StagingTable)", query.ToString())
				.Replace("@(Model.PrimaryKeyStagingJoin)", join);

			operation.OperationCancellation.ThrowIfCancellationRequested();
			operation.RowsAffected = ExecuteCommand(command, operation);
		}
	}

	/// <summary>A command on the batch's connection and transaction, with the source query's parameters.</summary>
	internal DbCommand CreateQueryCommand(BulkBatch batch)
	{
		DbCommand command = batch.Adapter.Connection.CreateCommand();
		// The batch transaction wins; the operation's transaction is used only when the batch has
		// none.
		command.Transaction = batch.Transaction ?? batch.Operation.Transaction;
		command.CommandTimeout = batch.Operation.Context.Timeout;
		foreach (Tuple<string, Type, object> queryParameter in ReadQueryParameters(batch.Operation))
		{
			AddParameter(command, queryParameter.Item1, queryParameter.Item2, queryParameter.Item3);
		}
		return command;
	}

	internal static void AddParameter(DbCommand command, string name, Type type, object value)
	{
		DbParameter parameter = command.CreateParameter();
		parameter.ParameterName = name;
		// The DbType comes from the value's CLR type; a null value is stored as DBNull.Value.
		parameter.DbType = CollectionHelpers.ToDbType(type);
		parameter.Value = value ?? DBNull.Value;
		command.Parameters.Add(parameter);
	}

	/// <summary>
	/// The key columns are the columns of the query's key projection, read from one row of it
	/// (without the constant C1 column the provider adds); each is matched to the destination's
	/// column of the same name.
	/// </summary>
	internal string ReadStagingJoin(DbCommand command, IQueryable query, BulkOperation operation)
	{
		// Overwrites CommandText and executes the query; callers set the final statement
		// afterward.
		command.CommandText = DynamicQueryHelper.Take(query, 1).ToString();
		DataTable table = FillDataTable(command, operation);
		// For result columns Id and C1, this yields "StagingTable." plus quoted Id, " = ", the
		// destination name, "." and quoted Id; several key columns join with AND.
		return string.Join(" AND ", table.Columns.Cast<DataColumn>().Where(x => x.ColumnName != "C1").Select(x => "StagingTable." + operation.Compiler.QuoteName(x.ColumnName) + " = " + operation.Context.MappedName + "." + operation.Compiler.QuoteName(x.ColumnName)));
	}

	#endregion

	#region Base Methods

	public void OnBeforeBulkOperation(BulkOperation operation)
	{
	}

	public void PauseForBulkOperation(BulkBatch batch, BulkOperation operation)
	{
		// Blocks the calling thread for BatchDelayIntervalValue milliseconds; the batch argument
		// is not read.
		Thread.Sleep(operation.BatchDelayIntervalValue);
	}

	/// <summary>
	/// Reads per-row result sets from a bulk command into row counts and audit entries holding
	/// primary key values; an unrecognized action type does nothing.
	/// </summary>
	public void AddAuditEntries(BulkOperation operation, DataSet dataResult, string actionType)
	{
		if (actionType == "INSERT")
		{
			for (int index = 0; index < dataResult.Tables.Count; index++)
			{
				// Each table counts as one inserted row, even when it has no row to audit.
				operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
				operation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, 1);
				DataRow output = dataResult.Tables[index].Rows.Count > 0 ? dataResult.Tables[index].Rows[0] : null;
				if (output != null)
				{
					// The entry is built for every output row but kept only when auditing is
					// enabled.
					AuditEntry entry = new AuditEntry { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };
					foreach (BulkColumnInfo column in operation.Context.PrimaryKeys)
					{
						object newValue = output[column.DefaultExpression + "_zzzinserted"];
						entry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, NewValue = newValue });
					}

					if (operation.AuditEnabled)
					{
						operation.AuditBag.Add(entry);
					}
				}
			}
			return;
		}

		if (actionType == "UPDATE")
		{
			// Tables come in pairs, old values first: six tables give rows (0,1), (2,3) and (4,5).
			// An odd final table is ignored by the integer division.
			for (int index = 0; index < dataResult.Tables.Count / 2; index++)
			{
				operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
				operation.AddRowsAffected(BulkOperation.RowOperationKind.Updated, 1);
				// Both rows of a pair must exist for an entry; the counts are added either way.
				DataRow outputDeleted = dataResult.Tables[index * 2].Rows.Count > 0 ? dataResult.Tables[index * 2].Rows[0] : null;
				DataRow outputInserted = dataResult.Tables[index * 2 + 1].Rows.Count > 0 ? dataResult.Tables[index * 2 + 1].Rows[0] : null;
				if (outputDeleted != null && outputInserted != null)
				{
					AuditEntry entry = new AuditEntry { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };
					foreach (BulkColumnInfo column in operation.Context.PrimaryKeys)
					{
						object oldValue = outputDeleted[column.DefaultExpression + "_zzzdeleted"];
						object newValue = outputInserted[column.DefaultExpression + "_zzzinserted"];
						entry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue, NewValue = newValue });
					}

					if (operation.AuditEnabled)
					{
						operation.AuditBag.Add(entry);
					}
				}
			}
			return;
		}

		if (actionType == "MERGE")
		{
			for (int index = 0; index < dataResult.Tables.Count / 2; index++)
			{
				DataRow outputDeleted = dataResult.Tables[index * 2].Rows.Count > 0 ? dataResult.Tables[index * 2].Rows[0] : null;
				DataRow outputInserted = dataResult.Tables[index * 2 + 1].Rows.Count > 0 ? dataResult.Tables[index * 2 + 1].Rows[0] : null;
				// Pairs without a new-values row are neither counted nor audited.
				if (outputInserted != null)
				{
					// No old-values row means the merge inserted the row; otherwise it updated it.
					AuditActionType differenceType = outputDeleted == null ? AuditActionType.Insert : AuditActionType.Update;
					operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
					if (differenceType == AuditActionType.Update)
					{
						operation.AddRowsAffected(BulkOperation.RowOperationKind.Updated, 1);
					}
					else
					{
						operation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, 1);
					}

					AuditEntry entry = new AuditEntry { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = differenceType, Values = new List<AuditEntryItem>() };
					if (differenceType == AuditActionType.Insert)
					{
						foreach (BulkColumnInfo column in operation.Context.PrimaryKeys)
						{
							object newValue = outputInserted[column.DefaultExpression + "_zzzinserted"];
							entry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, NewValue = newValue });
						}
					}
					else
					{
						foreach (BulkColumnInfo column in operation.Context.PrimaryKeys)
						{
							object oldValue = outputDeleted[column.DefaultExpression + "_zzzdeleted"];
							object newValue = outputInserted[column.DefaultExpression + "_zzzinserted"];
							entry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue, NewValue = newValue });
						}
					}

					if (operation.AuditEnabled)
					{
						operation.AuditBag.Add(entry);
					}
				}
			}
			return;
		}

		if (actionType == "DELETE")
		{
			// Each table counts as one deleted row; old key values come from the "_zzzdeleted"
			// columns.
			for (int index = 0; index < dataResult.Tables.Count; index++)
			{
				operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
				operation.AddRowsAffected(BulkOperation.RowOperationKind.Deleted, 1);
				DataRow output = dataResult.Tables[index].Rows.Count > 0 ? dataResult.Tables[index].Rows[0] : null;
				if (output != null)
				{
					AuditEntry entry = new AuditEntry { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };
					foreach (BulkColumnInfo column in operation.Context.PrimaryKeys)
					{
						object oldValue = output[column.DefaultExpression + "_zzzdeleted"];
						entry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue });
					}

					if (operation.AuditEnabled)
					{
						operation.AuditBag.Add(entry);
					}
				}
			}
		}
	}

	public override OwnedConnection CreateContext(BulkBatch batch)
	{
		return new BulkOperationConnection(batch.Operation);
	}

	/// <summary>
	/// Execute the specify command and fill the data in it.
	/// </summary>
	/// <param name="dbCommand">The database command.</param>
	/// <param name="operation">The bulk operation.</param>
	/// <returns>Return the data filled in a <see cref="DataSet"/>.</returns>
	public virtual DataSet FillDataSet(DbCommand dbCommand, BulkOperation operation)
	{
		DataSet result = new DataSet();
		if (operation.IsSqlTimingEnabled())
		{
			operation.LogExecutingCommand(dbCommand);
		}

		// Filling executes the command and keeps every result set it returns as a table.
		using (DbDataAdapter dbDataAdapter = DataAdapterFactory.CreateSQLiteAdapterFromCommand(dbCommand))
		{
			dbDataAdapter.Fill(result);
		}

		if (operation.IsSqlTimingEnabled())
		{
			// The log records how many tables came back.
			operation.LogExecutedCommand(dbCommand, result.Tables.Count.ToString() + " tables");
		}

		return result;
	}

	/// <summary>
	/// Execute the specify command and fill the data in it.
	/// </summary>
	/// <param name="dbCommand">The database command.</param>
	/// <param name="operation">The bulk operation.</param>
	/// <returns>Return the data filled in a <see cref="DataTable"/>.</returns>
	public virtual DataTable FillDataTable(DbCommand dbCommand, BulkOperation operation, int tableIndex = 0)
	{
		DataTable result = new DataTable();
		if (operation.IsSqlTimingEnabled())
		{
			operation.LogExecutingCommand(dbCommand);
		}

		using (DbDataAdapter dbDataAdapter = DataAdapterFactory.CreateSQLiteAdapterFromCommand(dbCommand))
		{
			dbDataAdapter.Fill(result);
		}

		if (operation.IsSqlTimingEnabled())
		{
			// The log records how many rows came back.
			operation.LogExecutedCommand(dbCommand, result.Rows.Count.ToString() + " rows");
		}

		return result;
	}

	/// <summary>
	/// Execute the specify command using direct DbCommand.
	/// </summary>
	/// <param name="dbCommand">The database command.</param>
	/// <param name="operation">The bulk operation.</param>
	public virtual int ExecuteCommand(DbCommand dbCommand, BulkOperation operation, int index = 0)
	{
		if (operation.IsSqlTimingEnabled())
		{
			operation.LogExecutingCommand(dbCommand);
		}

		// Returns the count ExecuteNonQuery reports.
		int result = dbCommand.ExecuteNonQuery();

		if (operation.IsSqlTimingEnabled())
		{
			operation.LogExecutedCommand(dbCommand, result.ToString());
		}

		return result;
	}

	/// <summary>
	/// Writes values from the command's result rows back into batch.Mappings. Each row's ZZZ_Index
	/// gives the batch position, and each Filters column's "_zzzinserted" value is set through its
	/// Converter.
	/// </summary>
	internal void ApplyIdentityValues(BulkBatch batch, DataSet dataResult, string actionType, bool requiresRowsAffected)
	{
		List<DataRow> outputRows = new List<DataRow>();
		if (actionType == "INSERT")
		{
			for (int index = 0; index < dataResult.Tables.Count; index++)
			{
				DataRow output = dataResult.Tables[index].Rows.Count > 0 ? dataResult.Tables[index].Rows[0] : null;
				if (output != null)
				{
					outputRows.Add(output);
				}
			}
		}
		else if (actionType == "UPDATE" || actionType == "MERGE")
		{
			// With rows affected required, results come in old/new pairs, as AddAuditEntries reads
			// them, and only the new-values table of each pair is used; otherwise every table
			// holds one output row.
			if (requiresRowsAffected)
			{
				for (int index = 0; index < dataResult.Tables.Count / 2; index++)
				{
					DataRow outputInserted = dataResult.Tables[index * 2 + 1].Rows.Count > 0 ? dataResult.Tables[index * 2 + 1].Rows[0] : null;
					if (outputInserted != null)
					{
						outputRows.Add(outputInserted);
					}
				}
			}
			else
			{
				for (int index = 0; index < dataResult.Tables.Count; index++)
				{
					DataRow output = dataResult.Tables[index].Rows.Count > 0 ? dataResult.Tables[index].Rows[0] : null;
					if (output != null)
					{
						outputRows.Add(output);
					}
				}
			}
		}

		// For any other action type, such as "DELETE", outputRows stays empty and no value is
		// written.
		BulkOperation operation = batch.Operation;
		foreach (DataRow output in outputRows)
		{
			// ZZZ_Index 3 writes the returned values into position 3 of batch.Mappings.
			int position = Convert.ToInt32(output["ZZZ_Index"]);
			foreach (BulkColumnInfo column in operation.Context.Filters)
			{
				object value = output[column.DefaultExpression + "_zzzinserted"];
				batch.Mappings.SetValue(position, column.Converter, value);
			}
		}
	}

	#endregion

	#region Delete

	public override void BeforeDeleteCommand(BulkBatch batch, DbCommand command)
	{
		Hooks.BuildDeleteCommand(batch, command);
	}

	public override void AfterDeleteCommand(BulkBatch batch, DbCommand command)
	{
		Hooks.AssignDeleteParameterValues(batch, command);
	}

	public override void FinishDeleteCommand(BulkBatch batch, DbCommand command)
	{
		// Values are written back when Filters has columns and the operation is not a plain
		// delete.
		bool applyIdentityValues = batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete;
		if (batch.Operation.RequiresRowsAffected || applyIdentityValues)
		{
			// The command runs exactly once: read as result sets when counts or values are needed,
			// otherwise as a non-query. Audit entries are added before values are written back.
			DataSet dataResult = FillDataSet(command, batch.Operation);
			if (batch.Operation.RequiresRowsAffected)
			{
				AddAuditEntries(batch.Operation, dataResult, "DELETE");
			}
			if (applyIdentityValues)
			{
				ApplyIdentityValues(batch, dataResult, "DELETE", batch.Operation.RequiresRowsAffected);
			}
		}
		else
		{
			ExecuteCommand(command, batch.Operation, 0);
		}
	}

	#endregion

	#region Insert

	public override void BeforeInsertCommand(BulkBatch batch, DbCommand command)
	{
		Hooks.BuildInsertCommand(batch, command);
	}

	public override void AfterInsertCommand(BulkBatch batch, DbCommand command)
	{
		Hooks.AssignInsertParameterValues(batch, command);
	}

	public override void FinishInsertCommand(BulkBatch batch, DbCommand command)
	{
		// Same rule as the delete finish: Filters must be non-empty and the operation must not be
		// a delete.
		bool applyIdentityValues = batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete;
		if (batch.Operation.RequiresRowsAffected || applyIdentityValues)
		{
			DataSet dataResult = FillDataSet(command, batch.Operation);
			if (batch.Operation.RequiresRowsAffected)
			{
				AddAuditEntries(batch.Operation, dataResult, "INSERT");
			}
			if (applyIdentityValues)
			{
				ApplyIdentityValues(batch, dataResult, "INSERT", batch.Operation.RequiresRowsAffected);
			}
		}
		else
		{
			ExecuteCommand(command, batch.Operation, 0);
		}
	}

	#endregion

	#region Merge

	public override void BeforeMergeCommand(BulkBatch batch, DbCommand command)
	{
		Hooks.BuildMergeCommand(batch, command);
	}

	public override void AfterMergeCommand(BulkBatch batch, DbCommand command)
	{
		Hooks.AssignMergeParameterValues(batch, command);
	}

	public override void FinishMergeCommand(BulkBatch batch, DbCommand command)
	{
		// Merge results are read as old/new pairs when rows affected are required.
		bool applyIdentityValues = batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete;
		if (batch.Operation.RequiresRowsAffected || applyIdentityValues)
		{
			DataSet dataResult = FillDataSet(command, batch.Operation);
			if (batch.Operation.RequiresRowsAffected)
			{
				AddAuditEntries(batch.Operation, dataResult, "MERGE");
			}
			if (applyIdentityValues)
			{
				ApplyIdentityValues(batch, dataResult, "MERGE", batch.Operation.RequiresRowsAffected);
			}
		}
		else
		{
			ExecuteCommand(command, batch.Operation, 0);
		}
	}

	#endregion

	#region Update

	public override void BeforeUpdateCommand(BulkBatch batch, DbCommand command)
	{
		Hooks.BuildUpdateCommand(batch, command);
	}

	public override void AfterUpdateCommand(BulkBatch batch, DbCommand command)
	{
		Hooks.AssignUpdateParameterValues(batch, command);
	}

	public override void FinishUpdateCommand(BulkBatch batch, DbCommand command)
	{
		// Update results follow the same pairing rule as merge.
		bool applyIdentityValues = batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete;
		if (batch.Operation.RequiresRowsAffected || applyIdentityValues)
		{
			DataSet dataResult = FillDataSet(command, batch.Operation);
			if (batch.Operation.RequiresRowsAffected)
			{
				AddAuditEntries(batch.Operation, dataResult, "UPDATE");
			}
			if (applyIdentityValues)
			{
				ApplyIdentityValues(batch, dataResult, "UPDATE", batch.Operation.RequiresRowsAffected);
			}
		}
		else
		{
			ExecuteCommand(command, batch.Operation, 0);
		}
	}

	#endregion
}
