/*
 * Runs each phase of a bulk operation against the database: creating and clearing a temporary
 * table, bulk copying source rows into it or straight into the target, and running the built
 * insert, update, merge, delete or synchronize commands. SQL text and parameters come from the
 * shared sqlBuilder field. Commands either run as non-queries or are filled into a DataTable whose
 * rows feed audit entries, affected-row counts and values written back to the source. Temporary
 * table names enter NameCache when created and leave it when cleared, so OnActionAborted can drop
 * leftovers. Transient database errors go to SqlBulkProvider.InvokeWithRetry, which passes the
 * retry count back in as executeUntilLoopIteration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

/// <summary>
/// Executes bulk operations through the provider's bulk copy object and temporary tables.
/// </summary>
internal class BulkCopyProvider : BulkExecutor
{
	/// <summary>
	/// One builder instance is shared by every command this executor prepares and supplies the SQL
	/// text and parameters for each phase.
	/// </summary>
	private readonly BulkSqlBuilder2 sqlBuilder = new BulkSqlBuilder2();

	/// <summary>
	/// Turns identity insert off for the target table on a new connection from
	/// CreateConnectionHandle, enlisted in context.Transaction. An exception from the statement
	/// itself is logged when logging is on and is not rethrown. The result count is only logged.
	/// </summary>
	public override void OnActionFailed(BulkContext context)
	{
		using (ConnectionHolder holder = CreateConnectionHandle(context))
		{
			using (DbCommand command = holder.Connection.CreateCommand())
			{
				command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
				command.Transaction = context.Transaction;

				if (context.Operation.IsLoggingEnabled())
				{
					context.Operation.LogCommandExecuting(command);
				}

				try
				{
					command.CommandText = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;".Replace("@(Model.DestinationTableName)", context.Operation.Context.TargetName);
					int result = command.ExecuteNonQuery();

					if (context.Operation.IsLoggingEnabled())
					{
						context.Operation.LogCommandExecuted(command, result.ToString());
					}
				}
				catch (Exception ex)
				{
					if (context.Operation.IsLoggingEnabled())
					{
						context.Operation.LogError(ex);
					}
				}
			}
		}
	}

	/// <summary>
	/// Sets the context transaction and timeout on the given command, then has sqlBuilder append
	/// the count/group-by text whose single result row OnDataTableFilled checks.
	/// </summary>
	public override DbCommand GetCommand(BulkContext context, DbCommand command)
	{
		command.Transaction = context.Transaction;
		command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
		sqlBuilder.AppendCountGroupByCommand(context, command);

		return command;
	}

	/// <summary>
	/// Creates the command on the context's open connection. Transaction and timeout are set here
	/// and again by the overload it delegates to.
	/// </summary>
	public override DbCommand GetCommand(BulkContext context)
	{
		DbCommand command = context.ConnectionHandle.Connection.CreateCommand();
		command.Transaction = context.Transaction;
		command.CommandTimeout = context.Operation.Context.TimeoutSeconds;

		return GetCommand(context, command);
	}

	/// <summary>
	/// Reads only the first row and expects columns countGroupBy and count. If they differ, for
	/// example count 10 and countGroupBy 9, some key occurs more than once and an exception stops
	/// the operation. An empty table makes Rows[0] throw.
	/// </summary>
	public override void OnDataTableFilled(DataTable dataTable)
	{
		DataRow row = dataTable.Rows[0];

		if (Convert.ToInt32(row["countGroupBy"]) != Convert.ToInt32(row["count"]))
		{
			throw new Exception("Oops! The options `ValidateNoDuplicateKey` is enabled, and some duplicate rows with the same key were found.");
		}
	}

	/// <summary>
	/// Runs the duplicate-key check: builds the count query, fills it into a table starting at
	/// iteration zero, and validates it. The exception from OnDataTableFilled propagates to the
	/// caller.
	/// </summary>
	public override void OnCustomAction(BulkContext context)
	{
		using (DbCommand command = GetCommand(context))
		{
			DataTable dataTable = FetchDataTable(command, context.Operation, 0);
			OnDataTableFilled(dataTable);
		}
	}

	public void BeforeBulkOperation(BulkOperation operation)
	{
	}

	/// <summary>
	/// Blocks the calling thread for DelayIntervalValue between batches. The context argument is
	/// not read.
	/// </summary>
	public void DelayBetweenBatches(BulkContext context, BulkOperation operation)
	{
		Thread.Sleep(operation.DelayIntervalValue);
	}

	/// <summary>
	/// Builds the audit entries from the rows returned by the output clause.
	/// </summary>
	public void BuildAuditEntries(BulkOperation operation, DataTable dataTable)
	{
		// Each output row counts once as affected, then once more under the kind named in its
		// $action column. Inserts record only new values over InputColumns. Updates and soft
		// deletes pair old and new values over OutputColumns, and deletes record only old values.
		// For example, rows INSERT, UPDATE, UPDATE add 3 affected, 1 inserted and 2 updated.
		foreach (DataRow row in dataTable.Rows)
		{
			AuditEntry entry = null;
			operation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);

			if (row["$action"].ToString() == "INSERT")
			{
				operation.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, 1);
				entry = new AuditEntry { TableName = operation.Context.TargetName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

				foreach (ColumnMappingState column in operation.Context.InputColumns)
				{
					// Output columns are named after the column plus a suffix marking the inserted
					// or the deleted side.
					object insertedValue = row[column.CollationName + "_zzzinserted"];
					entry.Values.Add(new AuditEntryItem { ColumnName = column.CollationName, NewValue = insertedValue });
				}
			}
			else if (row["$action"].ToString() == "UPDATE")
			{
				operation.AddAffectedRows(BulkOperation.AffectedRowKind.Updated, 1);
				entry = new AuditEntry { TableName = operation.Context.TargetName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

				foreach (ColumnMappingState column in operation.Context.OutputColumns)
				{
					object deletedValue = row[column.CollationName + "_zzzdeleted"];
					object insertedValue = row[column.CollationName + "_zzzinserted"];
					entry.Values.Add(new AuditEntryItem { ColumnName = column.CollationName, OldValue = deletedValue, NewValue = insertedValue });
				}
			}
			else if (row["$action"].ToString() == "DELETE")
			{
				operation.AddAffectedRows(BulkOperation.AffectedRowKind.Deleted, 1);
				entry = new AuditEntry { TableName = operation.Context.TargetName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

				foreach (ColumnMappingState column in operation.Context.OutputColumns)
				{
					object deletedValue = row[column.CollationName + "_zzzdeleted"];
					entry.Values.Add(new AuditEntryItem { ColumnName = column.CollationName, OldValue = deletedValue });
				}
			}
			else if (row["$action"].ToString() == "SOFTDELETE")
			{
				operation.AddAffectedRows(BulkOperation.AffectedRowKind.SoftDeleted, 1);
				entry = new AuditEntry { TableName = operation.Context.TargetName, Date = DateTime.Now, Action = AuditActionType.SoftDelete, Values = new List<AuditEntryItem>() };

				foreach (ColumnMappingState column in operation.Context.OutputColumns)
				{
					object deletedValue = row[column.CollationName + "_zzzdeleted"];
					object insertedValue = row[column.CollationName + "_zzzinserted"];
					entry.Values.Add(new AuditEntryItem { ColumnName = column.CollationName, OldValue = deletedValue, NewValue = insertedValue });
				}
			}

			// Affected-row counts are added whether or not auditing is on. Only adding the entry
			// to AuditBag depends on IsAuditEnabled.
			if (operation.IsAuditEnabled)
			{
				operation.AuditBag.Add(entry);
			}
		}
	}

	/// <summary>
	/// Each call returns a new RetryingConnectionOpener for the operation. Callers dispose it, as
	/// OnActionFailed and OnActionAborted do with using blocks.
	/// </summary>
	public override ConnectionHolder CreateConnectionHandle(BulkContext context)
	{
		return new RetryingConnectionOpener(context.Operation);
	}

	#region BulkCopy

	/// <summary>
	/// Bulk copies into the destination using the context's current connection and transaction.
	/// </summary>
	public virtual void BulkCopy(BulkContext context)
	{
		BulkCopyCore(context, context.ConnectionHandle.Connection, context.Transaction);
	}

	/// <summary>
	/// Copies the rows directly into the destination table.
	/// </summary>
	public void BulkCopyCore(BulkContext context, DbConnection connection, DbTransaction transaction)
	{
		BulkOperation operation = context.Operation;

		// A null connection falls back to the one held by the context.
		if (connection == null)
		{
			connection = context.ConnectionHandle.Connection;
		}

		// An explicit SqlBulkCopyOptions value wins. Otherwise one of four fixed option values is
		// chosen from the two flags IsCheckConstraintOnInsertDisabled and InsertKeepIdentity.
		int options = operation.SqlBulkCopyOptions.HasValue
			? operation.SqlBulkCopyOptions.Value
			: operation.IsCheckConstraintOnInsertDisabled
				? (operation.InsertKeepIdentity ? 17 : 16)
				: (operation.InsertKeepIdentity ? 19 : 18);

		// IsIdentityInsertEnabled is set only when identity values are kept and the target schema
		// has an identity column. Otherwise the flag is left unchanged.
		if (operation.InsertKeepIdentity)
		{
			if (operation.Context.SchemaTable.IdentityColumn != null)
			{
				context.IsIdentityInsertEnabled = true;
			}
		}

		// The bulk copy object is dynamic, so its members below are bound at run time and a wrong
		// member name fails only when that line executes.
		dynamic bulkCopy = ProviderBulkCopyHelper.CreateSqlBulkCopy(operation, connection, options, transaction);

		using (IDisposable disposable = bulkCopy)
		{
			bulkCopy.BatchSize = operation.Context.BatchSize;
			bulkCopy.BulkCopyTimeout = operation.Context.TimeoutSeconds;
			bulkCopy.DestinationTableName = operation.Context.TargetName;

			// Keeping identity maps ExpressionColumns, otherwise SkippedColumns. Each column's
			// position in this list becomes the reader ordinal mapped to its schema column name,
			// so the list order must match the order used to build the reader below.
			List<ColumnMappingState> columns = context.Operation.InsertKeepIdentity ? operation.Context.ExpressionColumns : operation.Context.SkippedColumns;

			for (int i = 0; i < columns.Count; i++)
			{
				ColumnMappingState column = columns[i];
				bulkCopy.ColumnMappings.Add(i, column.SchemaColumn.Name);
			}

			// NotifyAfter is set to the batch size only when a delay between batches is
			// configured.
			if (operation.DelayIntervalValue > 0)
			{
				bulkCopy.NotifyAfter = operation.Context.BatchSize;
			}

			if (operation.IsLoggingEnabled())
			{
				operation.Log_AddLogExecutingBulkCopy(bulkCopy);
			}

			// When MarkGeographyColumns reports geography columns, the reader overload taking that
			// flag is used. Both overloads read the columns' Reference values in list order.
			bool hasGeography = SqlBulkProvider.MarkGeographyColumns(operation, columns);
			IDataReader dataReader = null;

			if (hasGeography)
			{
				dataReader = context.DataSource.ToDataReader(columns.Select(x => x.Reference), hasGeography, context.Operation.CancellationToken);
			}
			else
			{
				dataReader = context.DataSource.ToDataReader(columns.Select(x => x.Reference), context.Operation.CancellationToken);
			}

			// WriteToServer reads the rows from the reader into the destination before completion
			// is logged.
			bulkCopy.WriteToServer(dataReader);

			if (operation.IsLoggingEnabled())
			{
				operation.Log_AddLogExecutedBulkCopy(bulkCopy);
			}
		}
	}

	#endregion

	#region Execute

	/// <summary>
	/// Overridable entry point for filling a command into a table. FetchDataTableCore's retry
	/// callback calls back through this method, so an override also applies to retries.
	/// </summary>
	public virtual DataTable FetchDataTable(DbCommand command, BulkOperation operation, int executeUntilLoopIteration = 0)
	{
		return FetchDataTableCore(command, operation, executeUntilLoopIteration);
	}

	/// <summary>
	/// Fills every result set into a DataSet through an adapter, then merges them into one table.
	/// On a transient DbException with RetryCount above zero, the retry helper receives the current
	/// iteration and the exception and re-invokes FetchDataTable. Any other DbException is logged
	/// and rethrown unchanged, and other exception types are not caught here.
	/// </summary>
	public DataTable FetchDataTableCore(DbCommand command, BulkOperation operation, int executeUntilLoopIteration = 0)
	{
		DataTable dataTable;

		try
		{
			DataSet dataSet = new DataSet();

			if (operation.IsLoggingEnabled())
			{
				operation.LogCommandExecuting(command);
			}

			// The adapter is disposed after Fill, and the filled DataSet stays usable.
			using (DbDataAdapter dataAdapter = DataAdapterFactory.CreateMicrosoftSqlAdapterFromCommand(operation, command))
			{
				dataAdapter.Fill(dataSet);
			}

			dataTable = MergeResultTables(dataSet, command, operation, executeUntilLoopIteration);
		}
		catch (DbException ex)
		{
			if (DbExceptionExtensions.IsTransientDbError(ex) && operation.RetryCount > 0)
			{
				return SqlBulkProvider.InvokeWithRetry<DataTable>(operation, executeUntilLoopIteration, ex, retryCount => FetchDataTable(command, operation, retryCount));
			}

			if (operation.IsLoggingEnabled())
			{
				operation.LogError(ex);
			}

			throw;
		}

		return dataTable;
	}

	/// <summary>
	/// Merges the result sets returned by the command into the table holding the row indexes.
	/// </summary>
	public DataTable MergeResultTables(DataSet dataSet, DbCommand command, BulkOperation operation, int executeUntilLoopIteration = 0)
	{
		// Starts from the first result set. With exactly two sets, a configured context and an
		// update, merge or synchronize action, second-set rows are joined onto first-set rows with
		// the same ZZZ_Index. Missing columns are added first, then every second-set column is
		// copied. Unmatched second-set rows are imported as new rows. Example: first-set indexes
		// 1,1,2 and second-set indexes 1,3 update both index-1 rows and append the index-3 row.
		DataTable dataTable = dataSet.Tables[0];

		if (dataSet.Tables.Count == 2)
		{
			if (operation.Context.IsConfigured)
			{
				if (operation.ActionType == BulkOperationActionType.Update || operation.ActionType == BulkOperationActionType.Merge || operation.ActionType == BulkOperationActionType.Synchronize)
				{
					// merge the 2 tables
					var firstDataTable = dataSet.Tables[0];
					foreach (DataColumn column in dataSet.Tables[1].Columns)
					{
						if (!firstDataTable.Columns.Contains(column.ColumnName))
						{
							firstDataTable.Columns.Add(column.ColumnName, column.DataType);
						}
					}

					// Groups first-set rows by ZZZ_Index, since one source index can have several
					// output rows, and each of them gets the same second-set values.
					var dic = new Dictionary<int, List<DataRow>>();
					foreach (DataRow row in firstDataTable.Rows)
					{
						int zzzIndex = Convert.ToInt32(row["ZZZ_Index"]);
						if (!dic.ContainsKey(zzzIndex))
						{
							dic.Add(zzzIndex, new List<DataRow>());
						}
						dic[zzzIndex].Add(row);
					}

					foreach (DataRow row in dataSet.Tables[1].Rows)
					{
						int zzzIndex = Convert.ToInt32(row["ZZZ_Index"]);
						if (!dic.ContainsKey(zzzIndex))
						{
							dataTable.ImportRow(row);
							continue;
						}

						foreach (DataRow outputRow in dic[zzzIndex])
						{
							foreach (DataColumn column in dataSet.Tables[1].Columns)
							{
								outputRow[column.ColumnName] = row[column];
							}
						}
					}

					// Removing the second set keeps the later blocks from seeing two tables again.
					dataSet.Tables.RemoveAt(1);
				}
			}
		}

		// For a merge that still holds two sets, with no TypedColumns and either validation or
		// default columns in play, the second set's rows are appended below the first instead of
		// being joined by index.
		if (dataSet.Tables.Count == 2 && operation.ActionType == BulkOperationActionType.Merge)
		{
			if (operation.Context.TypedColumns.Count == 0 && (operation.RequiresRowsAffectedValidation || operation.Context.DefaultColumns.Count > 0))
			{
				foreach (DataColumn column in dataSet.Tables[1].Columns)
				{
					if (!dataTable.Columns.Contains(column.ColumnName))
					{
						dataTable.Columns.Add(column.ColumnName, column.DataType);
					}
				}

				foreach (DataRow row in dataSet.Tables[1].Rows)
				{
					dataTable.ImportRow(row);
				}
				dataSet.Tables.RemoveAt(1);
			}
		}

		// If several sets remain, the first one with a ZZZ_Index column is returned. When none has
		// that column, the first set is kept.
		if (dataSet.Tables.Count > 1)
		{
			foreach (DataTable table in dataSet.Tables)
			{
				if (table.Columns.Contains("ZZZ_Index"))
				{
					dataTable = table;
					break;
				}
			}
		}

		if (operation.IsLoggingEnabled())
		{
			operation.LogCommandExecuted(command, dataTable.Rows.Count.ToString() + " rows");
		}

		return dataTable;
	}

	/// <summary>
	/// Overridable entry point for non-queries. Retries come back through it with the retry count
	/// as the new iteration.
	/// </summary>
	public virtual int ExecuteNonQueryWithRetry(DbCommand command, BulkOperation operation, int executeUntilLoopIteration = 0)
	{
		return ExecuteNonQueryCore(command, operation, executeUntilLoopIteration);
	}

	/// <summary>
	/// Returns the count reported by ExecuteNonQuery. A transient DbException with RetryCount above
	/// zero goes to InvokeWithRetry, whose result is returned. Any other DbException is logged and
	/// rethrown.
	/// </summary>
	public int ExecuteNonQueryCore(DbCommand command, BulkOperation operation, int executeUntilLoopIteration = 0)
	{
		int result;

		try
		{
			if (operation.IsLoggingEnabled())
			{
				operation.LogCommandExecuting(command);
			}

			int affectedRows = command.ExecuteNonQuery();

			if (operation.IsLoggingEnabled())
			{
				operation.LogCommandExecuted(command, affectedRows.ToString());
			}

			result = affectedRows;
		}
		catch (DbException ex)
		{
			if (DbExceptionExtensions.IsTransientDbError(ex) && operation.RetryCount > 0)
			{
				return SqlBulkProvider.InvokeWithRetry<int>(operation, executeUntilLoopIteration, ex, retryCount => ExecuteNonQueryWithRetry(command, operation, retryCount));
			}

			if (operation.IsLoggingEnabled())
			{
				operation.LogError(ex);
			}

			throw;
		}

		return result;
	}

	#endregion

	#region BulkInsert

	/// <summary>
	/// Fills the temporary table from the source on the context's connection and transaction,
	/// starting at iteration zero. The bool result is discarded.
	/// </summary>
	public virtual void BulkInsert(BulkContext context)
	{
		BulkInsertCore(context, context.ConnectionHandle.Connection, context.Transaction, 0);
	}

	/// <summary>
	/// Copies the rows into the temporary table.
	/// </summary>
	public bool BulkInsertCore(BulkContext context, DbConnection connection, DbTransaction transaction, int executeUntilLoopIteration = 0)
	{
		BulkOperation operation = context.Operation;

		// Delete copies AliasedColumns, or ReorderedColumns when there are none. Every other
		// action copies AddedColumns. Columns map by position to their ColumnName in the temporary
		// table.
		List<ColumnMappingState> columns = operation.ActionType == BulkOperationActionType.Delete
			? (operation.Context.AliasedColumns.Count > 0 ? operation.Context.AliasedColumns : operation.Context.ReorderedColumns)
			: operation.Context.AddedColumns;

		if (connection == null)
		{
			connection = context.ConnectionHandle.Connection;
		}

		try
		{
			// On a retry (iteration above zero), the temporary table is truncated first, so rows
			// copied by the failed attempt are not present twice.
			if (executeUntilLoopIteration > 0)
			{
				using (DbCommand command = connection.CreateCommand())
				{
					command.Connection = connection;
					command.Transaction = transaction;
					command.CommandText = "TRUNCATE TABLE " + context.TemporaryTableName;
					ExecuteNonQueryWithRetry(command, operation, executeUntilLoopIteration);
				}
			}

			// A nonzero option value is passed only when UseTemporaryTableLock is set and the
			// temporary table is not in memory. In every other case the option value is zero.
			dynamic bulkCopy = ProviderBulkCopyHelper.CreateSqlBulkCopy(operation, connection, operation.UseTemporaryTableLock && !operation.TemporaryTableIsMemory ? 4 : 0, transaction);

			using (IDisposable disposable = bulkCopy)
			{
				bulkCopy.BatchSize = operation.Context.BatchSize;
				bulkCopy.BulkCopyTimeout = operation.Context.TimeoutSeconds;
				bulkCopy.DestinationTableName = context.TemporaryTableName;

				for (int i = 0; i < columns.Count; i++)
				{
					ColumnMappingState column = columns[i];
					bulkCopy.ColumnMappings.Add(i, column.ColumnName);
				}

				if (operation.IsLoggingEnabled())
				{
					operation.Log_AddLogExecutingBulkCopy(bulkCopy);
				}

				bool hasGeography = SqlBulkProvider.MarkGeographyColumns(operation, columns);
				IDataReader dataReader = null;

				if (hasGeography)
				{
					dataReader = context.DataSource.ToDataReader(columns.Select(x => x.Reference), hasGeography, context.Operation.CancellationToken);
				}
				else
				{
					dataReader = context.DataSource.ToDataReader(columns.Select(x => x.Reference), context.Operation.CancellationToken);
				}

				bulkCopy.WriteToServer(dataReader);

				if (operation.IsLoggingEnabled())
				{
					operation.Log_AddLogExecutedBulkCopy(bulkCopy);
				}
			}
		}
		catch (DbException ex)
		{
			if (DbExceptionExtensions.IsTransientDbError(ex) && operation.RetryCount > 0)
			{
				// The retry callback re-enters BulkInsertCore with the same connection and
				// transaction and the new iteration, so the retry truncates before copying again.
				return SqlBulkProvider.InvokeWithRetry<bool>(operation, executeUntilLoopIteration, ex, retryCount => BulkInsertCore(context, connection, transaction, retryCount));
			}

			if (operation.IsLoggingEnabled())
			{
				operation.LogError(ex);
			}

			throw;
		}

		// Reaching this line means the copy completed. Failures either went through the retry path
		// or were rethrown.
		return true;
	}

	/// <summary>
	/// Sets the values generated by the database back on the source rows.
	/// </summary>
	internal void SetOutputValues(BulkContext context, DataTable dataTable)
	{
		// Each output row's ZZZ_Index names the source row to update. Every default column's
		// _zzzinserted value is written back through DataSource.SetValue. For example, a row with
		// index 5 and one default column sets that column on source row 5.
		BulkOperation operation = context.Operation;

		foreach (DataRow row in dataTable.Rows)
		{
			int index = Convert.ToInt32(row["ZZZ_Index"]);

			foreach (ColumnMappingState column in operation.Context.DefaultColumns)
			{
				object insertedValue = row[column.CollationName + "_zzzinserted"];
				context.DataSource.SetValue(index, column.Reference, insertedValue);
			}
		}
	}

	/// <summary>
	/// Inserts go straight into the destination through BulkCopy rather than through the temporary
	/// table.
	/// </summary>
	public override void OnInsertAction(BulkContext context)
	{
		BulkCopy(context);
	}

	#endregion

	#region BulkDelete

	/// <summary>
	/// Delete command text comes from the builder's BuildBulkMergeCommand, and its parameters come
	/// from ApplyParameters.
	/// </summary>
	public override void PrepareDeleteCommand(BulkContext context, DbCommand command)
	{
		sqlBuilder.BuildBulkMergeCommand(context, command);
	}

	public override void BindDeleteParameters(BulkContext context, DbCommand command)
	{
		sqlBuilder.ApplyParameters(context, command);
	}

	/// <summary>
	/// The table is kept as OutputTable only in a transactional context. Audit entries need
	/// RequiresRowsAffectedValidation. Generated values are written back only for non-delete
	/// actions that have default columns.
	/// </summary>
	public override void OnDeleteTableReady(BulkContext context, DataTable dataTable)
	{
		if (context.Operation.Context.IsTransactional)
		{
			context.OutputTable = dataTable;
		}

		if (context.Operation.RequiresRowsAffectedValidation)
		{
			BuildAuditEntries(context.Operation, dataTable);
		}

		if (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
		{
			SetOutputValues(context, dataTable);
		}
	}

	/// <summary>
	/// A result table is fetched only when validation or a transactional context needs the output
	/// rows. Otherwise the command runs as a non-query and its count is dropped.
	/// </summary>
	public override void FinishDeleteCommand(BulkContext context, DbCommand command)
	{
		if (context.Operation.RequiresRowsAffectedValidation || context.Operation.Context.IsTransactional)
		{
			DataTable dataTable = FetchDataTable(command, context.Operation, 0);
			OnDeleteTableReady(context, dataTable);
		}
		else
		{
			ExecuteNonQueryWithRetry(command, context.Operation, 0);
		}
	}

	#endregion

	/// <summary>
	/// Drops every temporary table still named in NameCache, using a new connection. It iterates a
	/// list copy of the cache entries, and a DROP that throws is ignored so the remaining names are
	/// still attempted. Names are not removed from the cache here.
	/// </summary>
	public override void OnActionAborted(BulkContext context)
	{
		using (ConnectionHolder holder = CreateConnectionHandle(context))
		{
			using (DbCommand command = holder.Connection.CreateCommand())
			{
				command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
				command.Transaction = context.Transaction;

				foreach (KeyValuePair<string, string> item in context.Operation.Context.NameCache.ToList())
				{
					try
					{
						command.CommandText = "DROP TABLE " + item.Key;
						command.ExecuteNonQuery();
					}
					catch (Exception)
					{
					}
				}
			}
		}
	}

	#region BulkInsert (command)

	/// <summary>
	/// Insert text and parameters come from BuildInsertCommand and ApplyParametersForInsert.
	/// </summary>
	public override void PrepareInsertCommand(BulkContext context, DbCommand command)
	{
		sqlBuilder.BuildInsertCommand(context, command);
	}

	public override void BindInsertParameters(BulkContext context, DbCommand command)
	{
		sqlBuilder.ApplyParametersForInsert(context, command);
	}

	/// <summary>
	/// Unlike the delete, merge and update handlers, this one never stores OutputTable.
	/// </summary>
	public override void OnInsertTableReady(BulkContext context, DataTable dataTable)
	{
		if (context.Operation.RequiresRowsAffectedValidation)
		{
			BuildAuditEntries(context.Operation, dataTable);
		}

		if (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
		{
			SetOutputValues(context, dataTable);
		}
	}

	/// <summary>
	/// Output is fetched when validation is required or default column values must be written back.
	/// The ActionType check mirrors the one in OnInsertTableReady.
	/// </summary>
	public override void FinishInsertCommand(BulkContext context, DbCommand command)
	{
		if (context.Operation.RequiresRowsAffectedValidation || (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete))
		{
			DataTable dataTable = FetchDataTable(command, context.Operation, 0);
			OnInsertTableReady(context, dataTable);
		}
		else
		{
			ExecuteNonQueryWithRetry(command, context.Operation, 0);
		}
	}

	#endregion

	#region BulkMerge

	/// <summary>
	/// Merge text comes from BuildMergeCommand, and its parameters come from
	/// ApplyParametersForUpdate.
	/// </summary>
	public override void PrepareMergeCommand(BulkContext context, DbCommand command)
	{
		sqlBuilder.BuildMergeCommand(context, command);
	}

	public override void BindMergeParameters(BulkContext context, DbCommand command)
	{
		sqlBuilder.ApplyParametersForUpdate(context, command);
	}

	public override void OnMergeTableReady(BulkContext context, DataTable dataTable)
	{
		if (context.Operation.Context.IsTransactional)
		{
			context.OutputTable = dataTable;
		}

		if (context.Operation.RequiresRowsAffectedValidation)
		{
			BuildAuditEntries(context.Operation, dataTable);
		}

		if (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
		{
			SetOutputValues(context, dataTable);
		}
	}

	/// <summary>
	/// Uses the same fetch condition as the insert path. A transactional context alone does not
	/// trigger a fetch here, unlike the delete path.
	/// </summary>
	public override void FinishMergeCommand(BulkContext context, DbCommand command)
	{
		if (context.Operation.RequiresRowsAffectedValidation || (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete))
		{
			DataTable dataTable = FetchDataTable(command, context.Operation, 0);
			OnMergeTableReady(context, dataTable);
		}
		else
		{
			ExecuteNonQueryWithRetry(command, context.Operation, 0);
		}
	}

	#endregion

	#region BulkSynchronize

	/// <summary>
	/// With validation on and a configured context, the builder's delete text runs once first, and
	/// its output becomes audit entries. The synchronize command then repeats, each pass either
	/// fetching output (validation on, context not configured) or running a non-query, and
	/// continues while a pass touches rows. With a soft delete formula the loop runs once. Example:
	/// passes affecting 500, 200, then 0 rows run three times.
	/// </summary>
	public override void OnActionStarting(BulkContext context)
	{
		if (context.Operation.RequiresRowsAffectedValidation)
		{
			if (context.Operation.Context.IsConfigured)
			{
				using (DbCommand command = context.ConnectionHandle.Connection.CreateCommand())
				{
					command.Transaction = context.Operation.Transaction;
					command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
					sqlBuilder.AppendDeleteCommand(context, command);
					sqlBuilder.BindBatchRangeParameters(context, command);

					DataTable dataTable = FetchDataTable(command, context.Operation, 0);

					if (context.Operation.RequiresRowsAffectedValidation)
					{
						BuildAuditEntries(context.Operation, dataTable);
					}
				}
			}
		}

		using (DbCommand command = context.ConnectionHandle.Connection.CreateCommand())
		{
			command.Transaction = context.Operation.Transaction;
			command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
			sqlBuilder.AppendSynchronizeCommand(context, command);
			sqlBuilder.BindBatchRangeParameters(context, command);

			// Any non-empty SynchronizeSoftDeleteFormula marks the operation as a soft delete.
			bool isSoftDelete = !string.IsNullOrEmpty(context.Operation.SynchronizeSoftDeleteFormula);
			bool hasMoreRows;

			do
			{
				if (context.Operation.RequiresRowsAffectedValidation && !context.Operation.Context.IsConfigured)
				{
					DataTable dataTable = FetchDataTable(command, context.Operation, 0);

					if (context.Operation.RequiresRowsAffectedValidation)
					{
						BuildAuditEntries(context.Operation, dataTable);
					}

					// Unless the operation soft deletes, the command runs again while the output
					// holds any row. A soft delete always stops after one pass.
					hasMoreRows = dataTable.Rows.Count > 0 && !isSoftDelete;
				}
				else
				{
					hasMoreRows = ExecuteNonQueryWithRetry(command, context.Operation, 0) > 0 && !isSoftDelete;
				}
			}
			while (hasMoreRows);
		}
	}

	#endregion

	#region Temporary table

	/// <summary>
	/// Sets transaction and timeout, then appends the builder's temporary-table creation text.
	/// </summary>
	public override DbCommand BuildMergeCommand(BulkContext context, DbCommand command)
	{
		command.Transaction = context.Transaction;
		command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
		sqlBuilder.AppendCreateTemporaryTable(context, command);

		return command;
	}

	public override DbCommand BuildMergeCommand(BulkContext context)
	{
		DbCommand command = context.ConnectionHandle.Connection.CreateCommand();
		command.Transaction = context.Transaction;
		command.CommandTimeout = context.Operation.Context.TimeoutSeconds;

		return BuildMergeCommand(context, command);
	}

	/// <summary>
	/// Creates the temporary table, and its name is cached only after the command succeeds. A
	/// failing command throws before the name is recorded.
	/// </summary>
	public override void OnMergeAction(BulkContext context)
	{
		using (DbCommand command = BuildMergeCommand(context))
		{
			ExecuteNonQueryWithRetry(command, context.Operation, 0);
			// The temporary table name is recorded so that OnActionAborted can remove it
			// later.
			context.Operation.Context.NameCache.TryAdd(context.TemporaryTableName, context.TemporaryTableName);
		}
	}

	/// <summary>
	/// Sets transaction and timeout, then appends the builder's text for clearing the temporary
	/// table.
	/// </summary>
	public override DbCommand BuildUpdateCommand(BulkContext context, DbCommand command)
	{
		command.Transaction = context.Transaction;
		command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
		sqlBuilder.AppendClearTemporaryTable(context, command);

		return command;
	}

	public override DbCommand BuildUpdateCommand(BulkContext context)
	{
		DbCommand command = context.ConnectionHandle.Connection.CreateCommand();
		command.Transaction = context.Transaction;
		command.CommandTimeout = context.Operation.Context.TimeoutSeconds;

		return BuildUpdateCommand(context, command);
	}

	public override void OnUpdateAction(BulkContext context)
	{
		using (DbCommand command = BuildUpdateCommand(context))
		{
			ExecuteNonQueryWithRetry(command, context.Operation, 0);
			string removedName;
			// The name is removed from the cache after the clear command runs, so
			// OnActionAborted no longer tries to drop it.
			context.Operation.Context.NameCache.TryRemove(context.TemporaryTableName, out removedName);
		}
	}

	/// <summary>
	/// Synchronize loads source rows into the temporary table through BulkInsert rather than
	/// straight into the destination.
	/// </summary>
	public override void OnSynchronizeAction(BulkContext context)
	{
		BulkInsert(context);
	}

	#endregion

	#region BulkUpdate

	/// <summary>
	/// Update text comes from BuildCommandText, and its parameters come from
	/// ApplyParametersForMerge.
	/// </summary>
	public override void PrepareUpdateCommand(BulkContext context, DbCommand command)
	{
		sqlBuilder.BuildCommandText(context, command);
	}

	public override void BindUpdateParameters(BulkContext context, DbCommand command)
	{
		sqlBuilder.ApplyParametersForMerge(context, command);
	}

	/// <summary>
	/// Same handling as OnDeleteTableReady and OnMergeTableReady: OutputTable when transactional,
	/// audit when validating, write-back for default columns.
	/// </summary>
	public override void OnUpdateTableReady(BulkContext context, DataTable dataTable)
	{
		if (context.Operation.Context.IsTransactional)
		{
			context.OutputTable = dataTable;
		}

		if (context.Operation.RequiresRowsAffectedValidation)
		{
			BuildAuditEntries(context.Operation, dataTable);
		}

		if (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
		{
			SetOutputValues(context, dataTable);
		}
	}

	/// <summary>
	/// Uses the same fetch condition as the insert and merge paths. A transactional context alone
	/// still runs a non-query.
	/// </summary>
	public override void FinishUpdateCommand(BulkContext context, DbCommand command)
	{
		if (context.Operation.RequiresRowsAffectedValidation || (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete))
		{
			DataTable dataTable = FetchDataTable(command, context.Operation, 0);
			OnUpdateTableReady(context, dataTable);
		}
		else
		{
			ExecuteNonQueryWithRetry(command, context.Operation, 0);
		}
	}

	#endregion
}
