/*
 * Runs the database side of a bulk operation for one batch. The base executor calls the overridden
 * hooks, and each hook either writes rows with the bulk copy writer or has the shared Statements
 * generator put SQL into a command, which then runs through ExecuteNonQueryTracked or
 * FillTableWithRetry. Helpers that reuse a caller's command save its CommandText, let a builder
 * replace it, run it and restore it; the sequence-table helpers build on a clone instead. Output
 * tables read before and after a statement carry DRALAVEL_INDEX and DRALAVEL_action columns, which
 * feed audit entries, row counters and the write-back of generated values into batch.Mappings.
 * Names of tables created during a batch are collected in batch.LazyColumnNames and handled once
 * more in FinalizeOperation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Apart from the Statements generator this provider keeps no fields, so everything a batch needs
/// travels in the BulkBatch passed to each hook.
/// </summary>
internal class BulkOperationProvider : BulkOperationExecutor
{
	/// <summary>
	/// Opens a separate owned connection for the batch's operation; FinalizeOperation disposes it
	/// once its cleanup commands are done.
	/// </summary>
	public override OwnedConnection CreateContext(BulkBatch batch)
	{
		return new EntityConnectionSetup(batch.Operation);
	}

	/// <summary>
	/// Makes a fresh command on the same connection with the same transaction and timeout but no
	/// text or parameters. Builders can then rewrite it while the caller's command keeps its own
	/// text and parameters.
	/// </summary>
	public DbCommand CloneCommand(DbCommand command)
	{
		System.Data.Common.DbCommand clone = command.Connection.CreateCommand();
		clone.Transaction = command.Transaction;
		clone.CommandTimeout = command.CommandTimeout;
		return clone;
	}

	/// <summary>
	/// Plain insert entry point, using the adapter's connection and the batch transaction.
	/// </summary>
	public virtual void BulkInsertRows(BulkBatch batch)
	{
		BulkInsertRows(batch, batch.Adapter.Connection, batch.Transaction);
	}

	/// <summary>
	/// Writes batch.Mappings straight into the mapped destination table through the bulk copy
	/// writer, with the context's child tables as the column list. A null connection falls back to
	/// the adapter's connection.
	/// </summary>
	public virtual void BulkInsertRows(BulkBatch batch, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction)
	{
		GarbeNia.BulkOperation operation = batch.Operation;
		if (connection == null)
		{
			connection = batch.Adapter.Connection;
		}
		BulkCopyCompiler.WriteOracleBulkCopy(connection, operation.Context.MappedName, operation.Context.ChildTables.ToArray(), batch.Mappings, batch);
	}

	/// <summary>
	/// Runs a query into a new DataTable, logging before and after when SQL timing is on; the
	/// after-log records the row count, for example "12 rows".
	/// </summary>
	public virtual System.Data.DataTable FillTableWithRetry(System.Data.Common.DbCommand command, GarbeNia.BulkOperation operation, int retryCount = 0)
	{
		try
		{
			System.Data.DataTable table = new System.Data.DataTable();
			if (operation.IsSqlTimingEnabled())
			{
				operation.LogExecutingCommand(command);
			}
			using (System.Data.Common.DbDataAdapter adapter = DataAdapterFactory.CreateOracleAdapter())
			{
				adapter.SelectCommand = command;
				adapter.Fill(table);
			}
			if (operation.IsSqlTimingEnabled())
			{
				operation.LogExecutedCommand(command, table.Rows.Count + " rows");
			}
			return table;
		}
		catch (System.Data.Common.DbException exception)
		{
			// Transient errors are retried only when the operation allows retries. InvokeWithRetry
			// gets the current attempt number and a callback that re-enters this method with the
			// next one, so logging and retry checks run again on each attempt. Any other error is
			// logged as failed and rethrown with its stack intact.
			if (DbExceptionExtensions.IsTransientError(exception) && operation.RetryCount > 0)
			{
				return SqlServerBulkProvider2.InvokeWithRetry<DataTable>(operation, retryCount, exception, retry => FillTableWithRetry(command, operation, retry));
			}
			if (operation.IsSqlTimingEnabled())
			{
				operation.LogFailedCommand(exception);
			}
			throw;
		}
	}

	/// <summary>
	/// Runs a statement with the same before and after logging as FillTableWithRetry and returns
	/// the affected row count. Callers act on that count; the delete loop, for example, stops once
	/// it reaches zero.
	/// </summary>
	public virtual int ExecuteNonQueryTracked(System.Data.Common.DbCommand command, GarbeNia.BulkOperation operation, int retryCount = 0)
	{
		if (operation.IsSqlTimingEnabled())
		{
			operation.LogExecutingCommand(command);
		}
		int rowsAffected = command.ExecuteNonQuery();
		if (operation.IsSqlTimingEnabled())
		{
			operation.LogExecutedCommand(command, rowsAffected.ToString());
		}
		return rowsAffected;
	}

	/// <summary>
	/// Staging write that uses the adapter's connection, the batch transaction and a zero retry
	/// count.
	/// </summary>
	public virtual void BulkWriteChangedRows(BulkBatch batch)
	{
		BulkWriteChangedRows(batch, batch.Adapter.Connection, batch.Transaction, 0);
	}

	/// <summary>
	/// Fills the batch's staging table (batch.TableName) from batch.Mappings. Deletes write only
	/// the Fallbacks columns and other actions write the Overrides columns; the method returns true
	/// whenever the write does not throw.
	/// </summary>
	public virtual bool BulkWriteChangedRows(BulkBatch batch, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, int retryCount = 0)
	{
		GarbeNia.BulkOperation operation = batch.Operation;
		List<BulkColumnInfo> columns = operation.ActionType == GarbeNia.BulkOperationActionType.Delete ? operation.Context.Fallbacks : operation.Context.Overrides;
		if (connection == null)
		{
			connection = batch.Adapter.Connection;
		}
		BulkCopyCompiler.WriteOracleBulkCopy(connection, batch.TableName, columns.ToArray(), batch.Mappings, batch);
		return true;
	}

	/// <summary>
	/// Copies database-generated values back into the batch's entities. For each output row and
	/// each Filters column it reads "&lt;DefaultExpression&gt;_zzzinserted" and stores it through
	/// that column's Converter. For example, column ID, DRALAVEL_INDEX 3 and ID_zzzinserted 42 lead
	/// to SetValue(3, converter, 42).
	/// </summary>
	internal void ApplyGeneratedValues(BulkBatch batch, System.Data.DataTable table)
	{
		GarbeNia.BulkOperation operation = batch.Operation;
		foreach (System.Data.DataRow row in table.Rows)
		{
			// DRALAVEL_INDEX is the row's position in the batch mappings. Generated values are written
			// back to that entity, so the output must keep this column.
			int index = System.Convert.ToInt32(row["DRALAVEL_INDEX"]);
			foreach (BulkColumnInfo column in operation.Context.Filters)
			{
				object value = row[column.DefaultExpression + "_zzzinserted"];
				batch.Mappings.SetValue(index, column.Converter, value);
			}
		}
	}

	/// <summary>
	/// Shared SQL builder. Each Build method writes its statement into the command passed to it,
	/// replacing whatever text the command had.
	/// </summary>
	internal BulkSqlGenerator Statements = new BulkSqlGenerator();

	/// <summary>
	/// Reads the output built by BuildDeleteOutputCommand, then restores the original text so the
	/// caller can run its own statement right after. FinishDeleteCommand relies on this order:
	/// output first, statement second.
	/// </summary>
	public System.Data.DataTable QueryTablePreservingText(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		string commandText = command.CommandText;
		Statements.BuildDeleteOutputCommand(batch, command);
		System.Data.DataTable table = FillTableWithRetry(command, batch.Operation, 0);
		command.CommandText = commandText;
		return table;
	}

	/// <summary>
	/// Runs the statement from BuildDropTemporaryTableCommand for the given name on the caller's
	/// command. The text is not restored, so the command keeps the last statement it ran.
	/// </summary>
	public void ExecuteCreateNamedObject(BulkBatch batch, System.Data.Common.DbCommand command, string name)
	{
		Statements.BuildDropTemporaryTableCommand(batch, command, name);
		ExecuteNonQueryTracked(command, batch.Operation, 0);
	}

	/// <summary>
	/// Runs the statement from BuildTruncateTemporaryTableCommand for the given name.
	/// FinalizeOperation calls this before ExecuteCreateNamedObject for each recorded name.
	/// </summary>
	public void ExecuteDropNamedObject(BulkBatch batch, System.Data.Common.DbCommand command, string name)
	{
		Statements.BuildTruncateTemporaryTableCommand(batch, command, name);
		ExecuteNonQueryTracked(command, batch.Operation, 0);
	}

	/// <summary>
	/// Creates the per-batch sequence index table on a clone and records SequenceIndexTableName in
	/// LazyColumnNames, so FinalizeOperation handles that name again at the end of the operation.
	/// The statement runs directly, without the tracked logging.
	/// </summary>
	public void CreateGlobalSequenceIndexTable(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		command = CloneCommand(command);
		Statements.BuildCreateIdentityTableCommand(batch, command);
		command.ExecuteNonQuery();
		batch.LazyColumnNames.Value.Add(batch.SequenceIndexTableName);
	}

	/// <summary>
	/// Reads the rows from BuildSelectInsertedIdentityCommand after the insert has run. It works on
	/// a clone, so the caller's insert text stays as it was.
	/// </summary>
	public System.Data.DataTable ReadPreparedTable(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		command = CloneCommand(command);
		Statements.BuildSelectInsertedIdentityCommand(batch, command);
		return FillTableWithRetry(command, batch.Operation, 0);
	}

	/// <summary>
	/// Variant chosen when UseOracleGlobalSequenceIndexTable is set: runs the statement from
	/// BuildTruncateIdentityTableCommand on a clone.
	/// </summary>
	public void ExecuteSequenceIndexUpdate(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		command = CloneCommand(command);
		Statements.BuildTruncateIdentityTableCommand(batch, command);
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Variant for a per-batch index table: runs the statement from BuildDropIdentityTableCommand
	/// on a clone.
	/// </summary>
	public void ExecuteSequenceRowUpdate(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		command = CloneCommand(command);
		Statements.BuildDropIdentityTableCommand(batch, command);
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Runs the insert from BuildInsertNotExistsCommand and puts the original text back.
	/// FinishMergeCommand calls it right after the merge statement in its path without sequence
	/// output.
	/// </summary>
	public void RunAndRestoreText(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		string commandText = command.CommandText;
		Statements.BuildInsertNotExistsCommand(batch, command);
		ExecuteNonQueryTracked(command, batch.Operation, 0);
		command.CommandText = commandText;
	}

	/// <summary>
	/// Same save, run and restore pattern with BuildInsertAllNotExistsCommand. It is used in the
	/// sequence path of FinishMergeCommand, before the merge output is read.
	/// </summary>
	public void ExecuteWithTextSwap(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		string commandText = command.CommandText;
		Statements.BuildInsertAllNotExistsCommand(batch, command);
		ExecuteNonQueryTracked(command, batch.Operation, 0);
		command.CommandText = commandText;
	}

	/// <summary>
	/// Reads the output from BuildSelectMergeOutputCommand and restores the text; its rows become
	/// the target table in ProcessResultTables.
	/// </summary>
	public System.Data.DataTable QueryTableRestoringText(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		string commandText = command.CommandText;
		Statements.BuildSelectMergeOutputCommand(batch, command);
		System.Data.DataTable table = FillTableWithRetry(command, batch.Operation, 0);
		command.CommandText = commandText;
		return table;
	}

	/// <summary>
	/// Runs the statement from BuildTruncateOutputTableCommand, then restores the text so
	/// ProcessKindSix can run the drop statement the command held before.
	/// </summary>
	public void ExecuteDropStaging(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		string commandText = command.CommandText;
		Statements.BuildTruncateOutputTableCommand(batch, command);
		ExecuteNonQueryTracked(command, batch.Operation, 0);
		command.CommandText = commandText;
	}

	/// <summary>
	/// Reads new values through BuildUpdateSelectInsertedCommand after the update has run, then
	/// restores the text.
	/// </summary>
	public System.Data.DataTable QueryTargetTable(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		string commandText = command.CommandText;
		Statements.BuildUpdateSelectInsertedCommand(batch, command);
		System.Data.DataTable table = FillTableWithRetry(command, batch.Operation, 0);
		command.CommandText = commandText;
		return table;
	}

	/// <summary>
	/// Reads old values through BuildUpdateSelectDeletedCommand. FinishUpdateCommand and
	/// FinishMergeCommand call it before their statement runs, so it sees the rows as they were.
	/// </summary>
	public System.Data.DataTable QuerySourceTable(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		string commandText = command.CommandText;
		Statements.BuildUpdateSelectDeletedCommand(batch, command);
		System.Data.DataTable table = FillTableWithRetry(command, batch.Operation, 0);
		command.CommandText = commandText;
		return table;
	}

	public void OnBulkOperationStart(GarbeNia.BulkOperation operation)
	{
	}

	/// <summary>
	/// Blocks the calling thread for BatchDelayIntervalValue milliseconds. ProcessDeleteFromQuery
	/// skips it before the first pass and whenever the value is not positive.
	/// </summary>
	public void ApplyBatchDelay(BulkBatch batch, GarbeNia.BulkOperation operation)
	{
		System.Threading.Thread.Sleep(operation.BatchDelayIntervalValue);
	}

	/// <summary>
	/// Turns one output table into row counters and audit entries. Each row adds one to Total and
	/// one to the counter of its DRALAVEL_action. INSERT entries carry the new Identities values;
	/// UPDATE entries carry old and new PrimaryKeys values from the _zzzdeleted and _zzzinserted
	/// columns; DELETE entries carry the old PrimaryKeys values. The counters move for every row,
	/// but entries reach AuditBag only when auditing is on.
	/// </summary>
	public void BuildAuditEntries(GarbeNia.BulkOperation operation, System.Data.DataTable table)
	{
		foreach (System.Data.DataRow row in table.Rows)
		{
			GarbeNia.AuditEntry entry = null;
			operation.AddRowsAffected(GarbeNia.BulkOperation.RowOperationKind.Total, 1);
			// The action text is compared exactly, so a row whose action matches none of the three
			// only adds to Total.
			if (row["DRALAVEL_action"].ToString() == "INSERT")
			{
				operation.AddRowsAffected(GarbeNia.BulkOperation.RowOperationKind.Inserted, 1);
				entry = new GarbeNia.AuditEntry()
				{
					TableName = operation.Context.MappedName,
					Date = System.DateTime.Now,
					Action = GarbeNia.AuditActionType.Insert,
					Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()
				};
				foreach (BulkColumnInfo column in operation.Context.Identities)
				{
					object newValue = row[column.DefaultExpression + "_zzzinserted"];
					entry.Values.Add(new GarbeNia.AuditEntryItem()
					{
						ColumnName = column.DefaultExpression,
						NewValue = newValue
					});
				}
			}
			else if (row["DRALAVEL_action"].ToString() == "UPDATE")
			{
				operation.AddRowsAffected(GarbeNia.BulkOperation.RowOperationKind.Updated, 1);
				entry = new GarbeNia.AuditEntry()
				{
					TableName = operation.Context.MappedName,
					Date = System.DateTime.Now,
					Action = GarbeNia.AuditActionType.Update,
					Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()
				};
				foreach (BulkColumnInfo column in operation.Context.PrimaryKeys)
				{
					object oldValue = row[column.DefaultExpression + "_zzzdeleted"];
					object newValue = row[column.DefaultExpression + "_zzzinserted"];
					entry.Values.Add(new GarbeNia.AuditEntryItem()
					{
						ColumnName = column.DefaultExpression,
						OldValue = oldValue,
						NewValue = newValue
					});
				}
			}
			else if (row["DRALAVEL_action"].ToString() == "DELETE")
			{
				operation.AddRowsAffected(GarbeNia.BulkOperation.RowOperationKind.Deleted, 1);
				entry = new GarbeNia.AuditEntry()
				{
					TableName = operation.Context.MappedName,
					Date = System.DateTime.Now,
					Action = GarbeNia.AuditActionType.Delete,
					Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()
				};
				foreach (BulkColumnInfo column in operation.Context.PrimaryKeys)
				{
					object oldValue = row[column.DefaultExpression + "_zzzdeleted"];
					entry.Values.Add(new GarbeNia.AuditEntryItem()
					{
						ColumnName = column.DefaultExpression,
						OldValue = oldValue
					});
				}
			}
			if (operation.AuditEnabled)
			{
				operation.AuditBag.Add(entry);
			}
		}
	}

	/// <summary>
	/// Pairs a row read before a statement (Source) with the row read after it (Target). The fields
	/// are public so the pairing loop can set Target after the pair has been created.
	/// </summary>
	public class RowPair<T0, T1>
	{
		public T0 Source;
		public T1 Target;
		public RowPair()
		{
		}

		public RowPair(T0 source)
		{
			Source = source;
		}

		public RowPair(T0 source, T1 target)
		{
			Source = source;
			Target = target;
		}
	}

	/// <summary>
	/// Builds counters and audit entries from two tables. Tables[0] holds the rows read before the
	/// statement and, when present, Tables[1] holds the rows read after it. Rows are paired by
	/// DRALAVEL_INDEX, and each pair is handled like a row in BuildAuditEntries, with the action
	/// taken from the source row. Only INSERT and UPDATE create entries here; UPDATE takes old
	/// values from the source row and new values from the target row.
	/// </summary>
	public void BuildAuditEntriesFromDataSet(GarbeNia.BulkOperation operation, System.Data.DataSet dataSet)
	{
		System.Data.DataTable sourceTable = dataSet.Tables[0];
		System.Data.DataTable targetTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;
		System.Collections.Generic.List<BulkOperationProvider.RowPair<System.Data.DataRow, System.Data.DataRow>> pairs = new System.Collections.Generic.List<BulkOperationProvider.RowPair<System.Data.DataRow, System.Data.DataRow>>();
		System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<BulkOperationProvider.RowPair<System.Data.DataRow, System.Data.DataRow>>> pairsByIndex = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<BulkOperationProvider.RowPair<System.Data.DataRow, System.Data.DataRow>>>();
		// Rows are grouped by DRALAVEL_INDEX so every source row with the same index receives the
		// matching target row. For example, source rows with index 5 and 5 both get the one target
		// row with index 5.
		foreach (System.Data.DataRow row in sourceTable.Rows)
		{
			int index = System.Convert.ToInt32(row["DRALAVEL_INDEX"]);
			if (pairsByIndex.ContainsKey(index) == false)
			{
				var pair = new BulkOperationProvider.RowPair<System.Data.DataRow, System.Data.DataRow>(row);
				pairsByIndex.Add(index, new System.Collections.Generic.List<RowPair<System.Data.DataRow, System.Data.DataRow>>()
				{
					pair
				});
				// pairs keeps source order, so entries follow the source table, and target-only
				// rows are appended after them.
				pairs.Add(pair);
			}
			else
			{
				System.Collections.Generic.List<BulkOperationProvider.RowPair<System.Data.DataRow, System.Data.DataRow>> indexPairs = pairsByIndex[index];
				var pair = new BulkOperationProvider.RowPair<System.Data.DataRow, System.Data.DataRow>(row);
				pairs.Add(pair);
				indexPairs.Add(pair);
			}
		}
		if (targetTable != null)
		{
			// A target row attaches to every pair with its index. A target row whose index has no
			// source row becomes its own pair with Source and Target both set to it, so its action
			// is read from the target row. For example, index 9 found only in the target table
			// yields one pair (row9, row9).
			foreach (System.Data.DataRow row in targetTable.Rows)
			{
				int index = System.Convert.ToInt32(row["DRALAVEL_INDEX"]);
				if (pairsByIndex.ContainsKey(index))
				{
					// When several target rows share an index, the last one read overwrites Target
					// for those pairs.
					foreach (var pair in pairsByIndex[index])
					{
						pair.Target = row;
					}
					continue;
				}
				pairs.Add(new BulkOperationProvider.RowPair<System.Data.DataRow, System.Data.DataRow>(row, row));
			}
		}
		foreach (BulkOperationProvider.RowPair<System.Data.DataRow, System.Data.DataRow> pair in pairs)
		{
			System.Data.DataRow sourceRow = pair.Source;
			System.Data.DataRow targetRow = pair.Target;
			GarbeNia.AuditEntry entry = null;
			// Counted once per pair, so a source row and its matched target row count as one.
			operation.AddRowsAffected(GarbeNia.BulkOperation.RowOperationKind.Total, 1);
			if (sourceRow["DRALAVEL_action"].ToString() == "INSERT")
			{
				operation.AddRowsAffected(GarbeNia.BulkOperation.RowOperationKind.Inserted, 1);
				entry = new GarbeNia.AuditEntry()
				{
					TableName = operation.Context.MappedName,
					Date = System.DateTime.Now,
					Action = GarbeNia.AuditActionType.Insert,
					Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()
				};
				foreach (BulkColumnInfo column in operation.Context.Identities)
				{
					object newValue = sourceRow[column.DefaultExpression + "_zzzinserted"];
					entry.Values.Add(new GarbeNia.AuditEntryItem()
					{
						ColumnName = column.DefaultExpression,
						NewValue = newValue
					});
				}
			}
			else if (sourceRow["DRALAVEL_action"].ToString() == "UPDATE")
			{
				operation.AddRowsAffected(GarbeNia.BulkOperation.RowOperationKind.Updated, 1);
				entry = new GarbeNia.AuditEntry()
				{
					TableName = operation.Context.MappedName,
					Date = System.DateTime.Now,
					Action = GarbeNia.AuditActionType.Update,
					Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()
				};
				foreach (BulkColumnInfo column in operation.Context.PrimaryKeys)
				{
					object oldValue = sourceRow[column.DefaultExpression + "_zzzdeleted"];
					// The new value comes from the paired target row; for a target-only pair that
					// is the same row as the source.
					object newValue = targetRow[column.DefaultExpression + "_zzzinserted"];
					entry.Values.Add(new GarbeNia.AuditEntryItem()
					{
						ColumnName = column.DefaultExpression,
						OldValue = oldValue,
						NewValue = newValue
					});
				}
			}
			if (operation.AuditEnabled)
			{
				operation.AuditBag.Add(entry);
			}
		}
	}

	/// <summary>
	/// Kind zero is handled as a direct bulk copy into the destination table.
	/// </summary>
	public override void ProcessKindZero(BulkBatch batch)
	{
		BulkInsertRows(batch);
	}

	/// <summary>
	/// Puts the delete statement into the command; AfterDeleteCommand then hands the same command
	/// to the generator's ExecuteDeleteCommand.
	/// </summary>
	public override void BeforeDeleteCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		Statements.BuildDeleteCommand(batch, command);
	}

	public override void AfterDeleteCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		Statements.ExecuteDeleteCommand(batch, command);
	}

	/// <summary>
	/// Handles the output read before a delete-family statement. It stores the output as
	/// batch.Table when the context asks for it and builds audit data when rows affected are
	/// required. It writes generated values back for every action except Delete.
	/// </summary>
	public override void PrepareDeleteTable(BulkBatch batch, System.Data.DataTable table)
	{
		if (batch.Operation.Context.IsTableResolved)
		{
			batch.Table = table;
		}
		if (batch.Operation.RequiresRowsAffected)
		{
			BuildAuditEntries(batch.Operation, table);
		}
		if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete)
		{
			ApplyGeneratedValues(batch, table);
		}
	}

	/// <summary>
	/// Output is needed when counters are required or the table is resolved. In that case the rows
	/// are read first, then the statement runs with its original text, then the output is
	/// processed; otherwise only the statement runs.
	/// </summary>
	public override void FinishDeleteCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		if (batch.Operation.RequiresRowsAffected || batch.Operation.Context.IsTableResolved)
		{
			System.Data.DataTable table = QueryTablePreservingText(batch, command);
			ExecuteNonQueryTracked(command, batch.Operation, 0);
			PrepareDeleteTable(batch, table);
			return;
		}
		ExecuteNonQueryTracked(command, batch.Operation, 0);
	}

	/// <summary>
	/// Deletes destination rows matched by a LINQ query by putting the query's SQL into a MERGE ...
	/// WHEN MATCHED THEN DELETE template. A cached query runs as-is on a SQL Server command, and
	/// its key columns are found by probing its result. Otherwise the query is built over the
	/// mapping source and projected onto the context's Warnings columns. The same statement then
	/// runs in passes of at most BatchSize rows until a pass affects none.
	/// </summary>
	public override void ProcessDeleteFromQuery(BulkBatch batch)
	{
		GarbeNia.BulkOperation operation = batch.Operation;
		System.Data.Common.DbCommand command;
		// Placeholders are replaced by plain string substitution; both branches replace
		// RowNumberCondition with an empty string.
		string template = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    DELETE\r\n;";
		if (batch.Operation.IsCached)
		{
			System.Data.Common.DbConnection connection = batch.Adapter.Connection;
			DbTransaction transaction = batch.Operation.Transaction;
			// When the connection is a profiler wrapper around an SqlConnection, the inner
			// connection is used and the transaction is unwrapped to match. The unwrapped
			// transaction is stored on the batch because the command's transaction is set again
			// from batch.Transaction before execution.
			if (connection.GetType().FullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && CoreExtensions.IsOfTypeName(ConnectionUnwrapper.UnwrapHibernatingRhinos(connection).GetType(), "SqlConnection"))
			{
				connection = ConnectionUnwrapper.UnwrapHibernatingRhinos(connection);
				if (transaction != null)
				{
					transaction = TransactionWrapper.UnwrapProfiledTransaction(transaction);
					batch.Transaction = transaction;
				}
			}
			command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandTimeout = batch.Operation.Context.Timeout;
			// The cached path depends on SQL Server command text, so any other command type stops
			// the operation with an exception before any SQL is executed.
			if (CoreExtensions.IsOfTypeName(command.GetType(), "SqlCommand") == false)
			{
				throw new System.Exception("Only work for SQL Server, please contact us for support more provider");
			}
			// The cached query's parameters are copied onto the command so the probe and the final
			// MERGE can both use them; CollectionHelpers.ToDbType maps their types to DbType.
			foreach (System.Tuple<string, System.Type, object> queryParameter in ReadQueryParameters(batch.Operation))
			{
				DbParameter parameter = command.CreateParameter();
				parameter.ParameterName = queryParameter.Item1;
				parameter.DbType = CollectionHelpers.ToDbType(queryParameter.Item2);
				parameter.Value = queryParameter.Item3;
				command.Parameters.Add(parameter);
			}
			var keyColumns = new System.Collections.Generic.List<string>();
			System.Linq.IQueryable query = (System.Linq.IQueryable)batch.Operation.CachedValue;
			// Runs the query limited to one row only to learn its column names, which become the
			// join keys; a column named C1 is dropped first. For columns Id and Code the join
			// reads "StagingTable.Id = DestinationTable.Id AND StagingTable.Code =
			// DestinationTable.Code".
			var probeQuery = DynamicQueryHelper.Take(query, 1);
			command.CommandText = probeQuery.ToString();
			System.Data.DataTable probeTable = FillTableWithRetry(command, batch.Operation, 0);
			if (probeTable.Columns.Contains("C1"))
			{
				probeTable.Columns.Remove("C1");
			}
			foreach (System.Data.DataColumn column in probeTable.Columns)
			{
				keyColumns.Add(column.ColumnName);
			}
			// Each pass sees at most BatchSize matching rows, which is what lets the loop below
			// delete in chunks.
			query = DynamicQueryHelper.Take(query, batch.BatchSize);
			string keyJoin = string.Join(" AND ", keyColumns.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));
			command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.MappedName).Replace("@(Model.StagingTable)", query.ToString()).Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin).Replace("@(Model.RowNumberCondition)", "");
		}
		else
		{
			BulkDataContext source = Statements.BuildMappingSource(batch);
			System.Linq.IQueryable query = operation.BuildSourceQuery(source);
			// Key columns are the Converter names of the Warnings columns, projected with a
			// dynamic select such as "new (Id,Code)", so the staging subquery yields only the
			// columns the join uses.
			var keyColumns = operation.Context.Warnings.Select(x => x.Converter.ToString()).ToList();
			string selectList = string.Join(",", keyColumns);
			query = DynamicQueryHelper.Select(query, "new (" + selectList + ")", new object[0]);
			query = DynamicQueryHelper.Take(query, batch.BatchSize);
			string keyJoin = string.Join(" AND ", keyColumns.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));
			// source.GetCommand supplies the SELECT text and its parameters. Only the text is
			// wrapped in the template, so the parameters stay on the command.
			command = source.GetCommand(query);
			command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.MappedName).Replace("@(Model.StagingTable)", command.CommandText).Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin).Replace("@(Model.RowNumberCondition)", "");
		}
		// Disposes the command after the loop. Transaction and timeout are set again from the
		// batch here, covering both branches.
		using (DbCommand deleteCommand = command)
		{
			command.Transaction = batch.Transaction;
			command.CommandTimeout = batch.Operation.Context.Timeout;
			bool hasDeletedRows = true;
			bool isFirstBatch = true;
			// Passes repeat while the last one reported affected rows. For example, 2,500 matching
			// rows with BatchSize 1,000 give passes of 1,000, 1,000, 500 and 0: four executions,
			// with the delay applied before the second, third and fourth.
			do
			{
				if (!isFirstBatch && batch.Operation.BatchDelayIntervalValue > 0)
				{
					ApplyBatchDelay(batch, batch.Operation);
				}
				hasDeletedRows = ExecuteNonQueryTracked(command, operation, 0) > 0;
				isFirstBatch = false;
			}
			while (hasDeletedRows);
		}
	}

	/// <summary>
	/// On a fresh owned connection, runs for every name in LazyColumnNames the truncate statement
	/// and then the drop statement built for it. An exception for one name is caught and ignored,
	/// so the remaining names are still handled; if the truncate throws, the drop for that name is
	/// skipped.
	/// </summary>
	public override void FinalizeOperation(BulkBatch batch)
	{
		using (OwnedConnection context = CreateContext(batch))
		{
			using (System.Data.Common.DbCommand command = context.Connection.CreateCommand())
			{
				command.CommandTimeout = batch.Operation.Context.Timeout;
				command.Transaction = batch.Transaction;
				foreach (string name in batch.LazyColumnNames.Value)
				{
					try
					{
						ExecuteDropNamedObject(batch, command, name);
						ExecuteCreateNamedObject(batch, command, name);
					}
					catch (System.Exception)
					{
					}
				}
			}
		}
	}

	/// <summary>
	/// Puts the insert statement into the command; AfterInsertCommand passes it to the generator's
	/// ExecuteInsertCommand.
	/// </summary>
	public override void BeforeInsertCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		Statements.BuildInsertCommand(batch, command);
	}

	public override void AfterInsertCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		Statements.ExecuteInsertCommand(batch, command);
	}

	/// <summary>
	/// Same handling as PrepareDeleteTable for an insert's output, except that batch.Table is not
	/// set.
	/// </summary>
	public override void OnInsertTableLoaded(BulkBatch batch, System.Data.DataTable table)
	{
		if (batch.Operation.RequiresRowsAffected)
		{
			BuildAuditEntries(batch.Operation, table);
		}
		if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete)
		{
			ApplyGeneratedValues(batch, table);
		}
	}

	/// <summary>
	/// Chooses one of three paths. With a sequence name and output needed (counters or Filters
	/// columns), the insert runs, the index table is read back and then truncated when shared or
	/// dropped when per-batch. With output needed but no sequence, the insert runs and an empty
	/// table is processed, which adds no counters or values. Without output, only the insert runs.
	/// </summary>
	public override void FinishInsertCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		System.Data.DataTable outputTable = default(System.Data.DataTable);
		bool needsOutput = batch.Operation.RequiresRowsAffected || batch.Operation.Context.Filters.Count > 0;
		if (string.IsNullOrEmpty(batch.Operation.Context.TargetTable.SequenceName) == false && needsOutput)
		{
			// A per-batch index table is created here only when the global one is not used, and it
			// is created before the insert statement runs.
			if (!batch.Operation.UseOracleGlobalSequenceIndexTable)
			{
				CreateGlobalSequenceIndexTable(batch, command);
			}
			ExecuteNonQueryTracked(command, batch.Operation, 0);
			System.Data.DataTable insertedTable = ReadPreparedTable(batch, command);
			if (batch.Operation.UseOracleGlobalSequenceIndexTable)
			{
				ExecuteSequenceIndexUpdate(batch, command);
			}
			else
			{
				ExecuteSequenceRowUpdate(batch, command);
			}
			OnInsertTableLoaded(batch, insertedTable);
		}
		else if (needsOutput)
		{
			ExecuteNonQueryTracked(command, batch.Operation, 0);
			outputTable = new System.Data.DataTable();
			OnInsertTableLoaded(batch, outputTable);
		}
		else
		{
			ExecuteNonQueryTracked(command, batch.Operation, 0);
		}
	}

	/// <summary>
	/// Puts the merge statement into the command; AfterMergeCommand passes it to the generator's
	/// ExecuteUpdateCommand.
	/// </summary>
	public override void BeforeMergeCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		Statements.BuildUpdateInsertCommand(batch, command);
	}

	public override void AfterMergeCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		Statements.ExecuteUpdateCommand(batch, command);
	}

	/// <summary>
	/// Processes the before and after tables of a merge. The after table may become batch.Table,
	/// and both tables go into a DataSet for pairing in BuildAuditEntriesFromDataSet. Generated
	/// values are written back from the after table whenever Filters has columns.
	/// </summary>
	public void ProcessResultTables(BulkBatch batch, System.Data.DataTable sourceTable, System.Data.DataTable targetTable)
	{
		if (batch.Operation.Context.IsTableResolved)
		{
			batch.Table = targetTable;
		}
		if (batch.Operation.RequiresRowsAffected)
		{
			System.Data.DataSet dataSet = new System.Data.DataSet();
			dataSet.Tables.Add(sourceTable);
			dataSet.Tables.Add(targetTable);
			BuildAuditEntriesFromDataSet(batch.Operation, dataSet);
		}
		if (batch.Operation.Context.Filters.Count > 0)
		{
			ApplyGeneratedValues(batch, targetTable);
		}
	}

	/// <summary>
	/// In the sequence path, old values are read first when counters are needed. Then the merge
	/// runs, followed by the insert from BuildInsertAllNotExistsCommand; after that the merge
	/// output is read and the index table is truncated or dropped. Without counters an empty source
	/// table is passed on, and ProcessResultTables then uses only the after table.
	/// </summary>
	public override void FinishMergeCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		System.Data.DataTable targetTable = default(System.Data.DataTable);
		bool needsOutput = batch.Operation.RequiresRowsAffected || batch.Operation.Context.Filters.Count > 0;
		if (string.IsNullOrEmpty(batch.Operation.Context.TargetTable.SequenceName) == false && needsOutput)
		{
			if (!batch.Operation.UseOracleGlobalSequenceIndexTable)
			{
				CreateGlobalSequenceIndexTable(batch, command);
			}
			System.Data.DataTable sourceTable = new System.Data.DataTable();
			if (batch.Operation.RequiresRowsAffected)
			{
				sourceTable = QuerySourceTable(batch, command);
			}
			ExecuteNonQueryTracked(command, batch.Operation, 0);
			ExecuteWithTextSwap(batch, command);
			targetTable = QueryTableRestoringText(batch, command);
			if (batch.Operation.UseOracleGlobalSequenceIndexTable)
			{
				ExecuteSequenceIndexUpdate(batch, command);
			}
			else
			{
				ExecuteSequenceRowUpdate(batch, command);
			}
			ProcessResultTables(batch, sourceTable, targetTable);
		}
		else
		{
			// With or without output, the follow-up insert runs after the merge.
			ExecuteNonQueryTracked(command, batch.Operation, 0);
			RunAndRestoreText(batch, command);
		}
	}

	public override void CompleteBatch(BulkBatch batch)
	{
	}

	public override void FinalizeBatch(BulkBatch batch)
	{
	}

	public override void PrepareBatch(BulkBatch batch)
	{
	}

	public override void PrepareBatchParameters(BulkBatch batch)
	{
	}

	/// <summary>
	/// Synchronize is not offered by this provider; every call throws.
	/// </summary>
	public override void ProcessSynchronizeOperation(BulkBatch batch)
	{
		throw new System.Exception("BulkSynchronize is not yet supported for Oracle.");
	}

	/// <summary>
	/// Points the caller's command at the batch transaction and timeout and fills it from
	/// BuildCreateTemporaryTableCommand; ProcessKindFour runs it.
	/// </summary>
	public override System.Data.Common.DbCommand BuildUpdateCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		command.Transaction = batch.Transaction;
		command.CommandTimeout = batch.Operation.Context.Timeout;
		Statements.BuildCreateTemporaryTableCommand(batch, command);
		return command;
	}

	/// <summary>
	/// Creates the command on the adapter's connection; the overload it calls sets the same
	/// transaction and timeout again.
	/// </summary>
	public override System.Data.Common.DbCommand BuildUpdateCommand(BulkBatch batch)
	{
		System.Data.Common.DbCommand command = batch.Adapter.Connection.CreateCommand();
		command.CommandTimeout = batch.Operation.Context.Timeout;
		command.Transaction = batch.Transaction;
		return BuildUpdateCommand(batch, command);
	}

	/// <summary>
	/// Creates the staging table and records batch.TableName, so FinalizeOperation handles it if
	/// ProcessKindSix never removes it.
	/// </summary>
	public override void ProcessKindFour(BulkBatch batch)
	{
		using (System.Data.Common.DbCommand command = BuildUpdateCommand(batch))
		{
			ExecuteNonQueryTracked(command, batch.Operation, 0);
			batch.LazyColumnNames.Value.Add(batch.TableName);
		}
	}

	/// <summary>
	/// Sets transaction and timeout, then fills the command from BuildDropOutputTableCommand.
	/// </summary>
	public override System.Data.Common.DbCommand BuildDeleteCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		command.Transaction = batch.Transaction;
		command.CommandTimeout = batch.Operation.Context.Timeout;
		Statements.BuildDropOutputTableCommand(batch, command);
		return command;
	}

	public override System.Data.Common.DbCommand BuildDeleteCommand(BulkBatch batch)
	{
		System.Data.Common.DbCommand command = batch.Adapter.Connection.CreateCommand();
		command.CommandTimeout = batch.Operation.Context.Timeout;
		command.Transaction = batch.Transaction;
		return BuildDeleteCommand(batch, command);
	}

	/// <summary>
	/// Truncates, then drops, the staging table on the same command. It removes batch.TableName
	/// from LazyColumnNames only after both statements succeed, so FinalizeOperation does not
	/// handle the name again.
	/// </summary>
	public override void ProcessKindSix(BulkBatch batch)
	{
		using (System.Data.Common.DbCommand command = BuildDeleteCommand(batch))
		{
			ExecuteDropStaging(batch, command);
			ExecuteNonQueryTracked(command, batch.Operation, 0);
			batch.LazyColumnNames.Value.Remove(batch.TableName);
		}
	}

	/// <summary>
	/// Kind seven writes the changed rows into the staging table.
	/// </summary>
	public override void ProcessKindSeven(BulkBatch batch)
	{
		BulkWriteChangedRows(batch);
	}

	/// <summary>
	/// Puts the update output statement into the command; AfterUpdateCommand passes it to the
	/// generator's ExecuteSynchronizeCommand.
	/// </summary>
	public override void BeforeUpdateCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		Statements.BuildUpdateOutputCommand(batch, command);
	}

	public override void AfterUpdateCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		Statements.ExecuteSynchronizeCommand(batch, command);
	}

	/// <summary>
	/// Same as ProcessResultTables, except that generated values are not written back for Delete
	/// actions.
	/// </summary>
	public void ProcessSourceAndTargetTables(BulkBatch batch, System.Data.DataTable sourceTable, System.Data.DataTable targetTable)
	{
		if (batch.Operation.Context.IsTableResolved)
		{
			batch.Table = targetTable;
		}
		if (batch.Operation.RequiresRowsAffected)
		{
			System.Data.DataSet dataSet = new System.Data.DataSet();
			dataSet.Tables.Add(sourceTable);
			dataSet.Tables.Add(targetTable);
			BuildAuditEntriesFromDataSet(batch.Operation, dataSet);
		}
		if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete)
		{
			ApplyGeneratedValues(batch, targetTable);
		}
	}

	/// <summary>
	/// When counters or Filters output are needed, this reads old values (only for counters), runs
	/// the update, reads new values and processes both tables; otherwise only the update runs.
	/// </summary>
	public override void FinishUpdateCommand(BulkBatch batch, System.Data.Common.DbCommand command)
	{
		System.Data.DataTable targetTable = default(System.Data.DataTable);
		if (batch.Operation.RequiresRowsAffected || batch.Operation.Context.Filters.Count > 0)
		{
			System.Data.DataTable sourceTable = new System.Data.DataTable();
			if (batch.Operation.RequiresRowsAffected)
			{
				sourceTable = QuerySourceTable(batch, command);
			}
			// Old values are read before the update and new values after it. Audit entries pair
			// the two through DRALAVEL_INDEX.
			ExecuteNonQueryTracked(command, batch.Operation, 0);
			targetTable = QueryTargetTable(batch, command);
			ProcessSourceAndTargetTables(batch, sourceTable, targetTable);
		}
		else
		{
			ExecuteNonQueryTracked(command, batch.Operation, 0);
		}
	}

	public override void ProcessUpdateFromQuery(BulkBatch batch)
	{
		GarbeNia.BulkOperation operation = batch.Operation;
		System.Data.Common.DbCommand command;
		string template = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n;";
		if (batch.Operation.IsCached)
		{
			System.Data.Common.DbConnection connection = batch.Adapter.Connection;
			DbTransaction transaction = batch.Operation.Transaction;
			if (connection.GetType().FullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && CoreExtensions.IsOfTypeName(ConnectionUnwrapper.UnwrapHibernatingRhinos(connection).GetType(), "SqlConnection"))
			{
				connection = ConnectionUnwrapper.UnwrapHibernatingRhinos(connection);
				if (transaction != null)
				{
					transaction = TransactionWrapper.UnwrapProfiledTransaction(transaction);
					batch.Transaction = transaction;
				}
			}
			command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandTimeout = batch.Operation.Context.Timeout;
			if (CoreExtensions.IsOfTypeName(command.GetType(), "SqlCommand") == false)
			{
				throw new System.Exception("Only work for SQL Server, please contact us for support more provider");
			}
			foreach (System.Tuple<string, System.Type, object> queryParameter in ReadQueryParameters(batch.Operation))
			{
				DbParameter parameter = command.CreateParameter();
				parameter.ParameterName = queryParameter.Item1;
				parameter.DbType = CollectionHelpers.ToDbType(queryParameter.Item2);
				parameter.Value = queryParameter.Item3;
				command.Parameters.Add(parameter);
			}
			// parameterCommand serves only as a factory for the constant parameters; they are
			// added to the MERGE command at the end.
			var query = (System.Linq.IQueryable)batch.Operation.CachedValue;
			System.Collections.Generic.Dictionary<string, object> updateValues = BuildUpdateDictionary(operation);
			System.Collections.Generic.List<BulkColumnInfo> columns = operation.Context.Overrides;
			var parameterCommand = connection.CreateCommand();
			parameterCommand.Transaction = transaction;
			parameterCommand.CommandTimeout = batch.Operation.Context.Timeout;
			System.Collections.Generic.Dictionary<string, object> assignments = new System.Collections.Generic.Dictionary<string, object>();
			System.Collections.Generic.List<System.Data.Common.DbParameter> parameters = new System.Collections.Generic.List<System.Data.Common.DbParameter>();
			int parameterIndex = 0;
			// Each dictionary key must match the Converter name of an Overrides column, or the
			// update stops with an exception. Entries are stored under the column's
			// DefaultExpression, so two keys that resolve to the same column make Dictionary.Add
			// throw.
			foreach (System.Collections.Generic.KeyValuePair<string, object> assignment in updateValues)
			{
				BulkColumnInfo column = columns.Find(x => x.Converter.ToString() == assignment.Key);
				if (column == null)
				{
					throw new System.Exception("The destination column could not be found:" + assignment.Key);
				}
				if (assignment.Value is System.Linq.Expressions.Expression)
				{
					// The visitor returns each parameter unchanged. It only records the parameter
					// whose type is the entity type, which then becomes the lambda parameter for
					// the Select.
					System.Linq.Expressions.ParameterExpression entityParameter = null;
					ExpressionExtensions.Replace<System.Linq.Expressions.ParameterExpression>((System.Linq.Expressions.Expression)assignment.Value, x =>
					{
						if (x.Type == operation.EntityType)
						{
							entityParameter = x;
						}
						return x;
					});
					System.Type[] selectTypes = new System.Type[]
					{
						operation.EntityType,
						((System.Linq.Expressions.Expression)assignment.Value).Type
					};
					System.Linq.Expressions.LambdaExpression selector = System.Linq.Expressions.Expression.Lambda((System.Linq.Expressions.Expression)assignment.Value, new System.Linq.Expressions.ParameterExpression[]
					{
						entityParameter
					});
					// Builds Queryable.Select(ExtraState, selector) as an expression tree,
					// compiles and invokes it to get an IQueryable, and takes that query's SQL
					// text through ToString.
					string querySql = ((System.Linq.IQueryable)System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.Call(typeof(System.Linq.Queryable), "Select", selectTypes, new System.Linq.Expressions.Expression[]
					{
						System.Linq.Expressions.Expression.Constant(operation.ExtraState),
						selector
					})).Compile().DynamicInvoke(new object[0])).ToString();
					string valueSql;
					// The select list is cut out between the first six characters, which skip
					// SELECT, and the alias line or the first FROM. For example, "SELECT
					// [Extent1].[Price] * 2 AS [C1] FROM ..." gives " [Extent1].[Price] * 2 AS
					// [C1] ", which becomes " DestinationTable.[Price] * 2 " after the two
					// replacements below.
					if (querySql.IndexOf("AS [value]" + System.Environment.NewLine + "FROM", System.StringComparison.OrdinalIgnoreCase) != -1)
					{
						valueSql = querySql.Substring(6, querySql.IndexOf("AS [value]" + System.Environment.NewLine + "FROM", System.StringComparison.OrdinalIgnoreCase) - 6);
					}
					else
					{
						valueSql = querySql.Substring(6, querySql.IndexOf("FROM", System.StringComparison.OrdinalIgnoreCase) - 6);
					}
					valueSql = valueSql.Replace("AS [C1]", "");
					valueSql = valueSql.Replace("[Extent1]", "DestinationTable");
					assignments.Add(column.DefaultExpression, valueSql);
				}
				else
				{
					// The counter is shared by every assignment in this statement, so names run
					// @zzzupdate_1, @zzzupdate_2 and so on; a null value is sent as DBNull.
					parameterIndex++;
					DbParameter valueParameter = parameterCommand.CreateParameter();
					valueParameter.ParameterName = "@zzzupdate_" + parameterIndex.ToString();
					valueParameter.Value = assignment.Value ?? System.DBNull.Value;
					parameters.Add(valueParameter);
					assignments.Add(column.DefaultExpression, valueParameter.ParameterName);
				}
			}
			// For example, STATUS mapped to @zzzupdate_1 and PRICE mapped to
			// DestinationTable.[Price] * 2 give "STATUS = @zzzupdate_1, PRICE =
			// DestinationTable.[Price] * 2".
			string setClause = string.Join(", ", assignments.Select(x => string.Format("{0} = {1}", x.Key, x.Value)));
			System.Collections.Generic.List<string> keyColumns = new System.Collections.Generic.List<string>();
			// As in the delete path, a one-row probe supplies the join columns, without C1.
			var probeQuery = DynamicQueryHelper.Take(query, 1);
			command.CommandText = probeQuery.ToString();
			System.Data.DataTable probeTable = FillTableWithRetry(command, batch.Operation, 0);
			if (probeTable.Columns.Contains("C1"))
			{
				probeTable.Columns.Remove("C1");
			}
			foreach (System.Data.DataColumn probeColumn in probeTable.Columns)
			{
				keyColumns.Add(probeColumn.ColumnName);
			}
			string keyJoin = string.Join(" AND ", keyColumns.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));
			command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.MappedName).Replace("@(Model.StagingTable)", query.ToString()).Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin).Replace("@(Model.RowNumberCondition)", "").Replace("@(Model.UpdateSetStagingNames)", setClause);
			// The cached query's own parameters were added earlier; the constant parameters are
			// appended here.
			command.Parameters.AddRange(parameters.ToArray());
		}
		else
		{
			BulkDataContext source = Statements.BuildMappingSource(batch);
			System.Linq.IQueryable query = operation.BuildSourceQuery(source);
			// Non-cached path: the SET clause is built the same way, but
			// operation.BuildSelectCommand over the mapping source turns expressions into SQL, and
			// their parameters are carried over.
			System.Data.Common.DbCommand parameterCommand = batch.Adapter.Connection.CreateCommand();
			parameterCommand.CommandTimeout = batch.Operation.Context.Timeout;
			parameterCommand.Transaction = batch.Operation.Transaction;
			var updateValues = BuildUpdateDictionary(operation);
			var columns = operation.Context.Overrides;
			var keyColumns = operation.Context.Warnings.Select(x => x.Converter.ToString()).ToList();
			string selectList = string.Join(",", keyColumns);
			query = DynamicQueryHelper.Select(query, "new (" + selectList + ")", new object[0]);
			string keyJoin = string.Join(" AND ", keyColumns.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));
			var assignments = new System.Collections.Generic.Dictionary<string, object>();
			var parameters = new System.Collections.Generic.List<System.Data.Common.DbParameter>();
			int parameterIndex = 0;
			foreach (System.Collections.Generic.KeyValuePair<string, object> assignment in updateValues)
			{
				BulkColumnInfo column = columns.Find(x => x.Converter.ToString() == assignment.Key);
				if (column == null)
				{
					throw new System.Exception("The destination column could not be found:" + assignment.Key);
				}
				if (assignment.Value is System.Linq.Expressions.Expression)
				{
					System.Linq.Expressions.ParameterExpression entityParameter = null;
					ExpressionExtensions.Replace<System.Linq.Expressions.ParameterExpression>((System.Linq.Expressions.Expression)assignment.Value, x =>
					{
						if (x.Type == operation.EntityType)
						{
							entityParameter = x;
						}
						return x;
					});
					System.Type[] selectTypes = new System.Type[]
					{
						operation.EntityType,
						((System.Linq.Expressions.Expression)assignment.Value).Type
					};
					System.Linq.Expressions.LambdaExpression selector = System.Linq.Expressions.Expression.Lambda((System.Linq.Expressions.Expression)assignment.Value, new System.Linq.Expressions.ParameterExpression[]
					{
						entityParameter
					});
					// The generated select may carry its own parameters. They are renamed and
					// moved below so they cannot clash with the constant parameters or with those
					// of other expressions.
					System.Data.Common.DbCommand selectCommand = operation.BuildSelectCommand(source, selectTypes, selector);
					string querySql = selectCommand.CommandText;
					if (querySql.IndexOf("AS [value]" + System.Environment.NewLine + "FROM", System.StringComparison.OrdinalIgnoreCase) != -1)
					{
						querySql = querySql.Substring(6, querySql.IndexOf("AS [value]" + System.Environment.NewLine + "FROM", System.StringComparison.OrdinalIgnoreCase) - 6);
					}
					else
					{
						querySql = querySql.Substring(6, querySql.IndexOf("FROM", System.StringComparison.OrdinalIgnoreCase) - 6);
					}
					string valueSql = querySql;
					// A parameter is moved only when its name appears followed by a space in the
					// cut-out text.
					foreach (System.Data.Common.DbParameter selectParameter in selectCommand.Parameters)
					{
						if (valueSql.Contains(selectParameter.ParameterName + " "))
						{
							parameterIndex++;
							string parameterName = "@zzzupdate_" + parameterIndex.ToString();
							// The trailing space is part of the match and is put back. "@p0 + 1"
							// becomes "@zzzupdate_3 + 1".
							valueSql = valueSql.Replace(selectParameter.ParameterName + " ", parameterName + " ");
							selectParameter.ParameterName = parameterName;
							parameters.Add(selectParameter);
						}
					}
					// Clears the select command's collection after its parameters have moved, so
					// they are held only by the list that goes onto the MERGE command.
					selectCommand.Parameters.Clear();
					// The source alias [t0] is replaced so the expression reads the destination
					// row. For example, "[t0].[Qty] + @zzzupdate_2 " becomes
					// "DestinationTable.[Qty] + @zzzupdate_2 ".
					valueSql = valueSql.Replace("[t0]", "DestinationTable");
					assignments.Add(column.DefaultExpression, valueSql);
				}
				else
				{
					parameterIndex++;
					DbParameter valueParameter = parameterCommand.CreateParameter();
					valueParameter.ParameterName = "@zzzupdate_" + parameterIndex.ToString();
					valueParameter.Value = assignment.Value ?? System.DBNull.Value;
					parameters.Add(valueParameter);
					assignments.Add(column.DefaultExpression, valueParameter.ParameterName);
				}
			}
			string setClause = string.Join(", ", assignments.Select(x => string.Format("{0} = {1}", x.Key, x.Value)));
			// The staging SELECT comes from the projected query. Its parameters stay on the
			// command, and the SET parameters are added beside them.
			command = source.GetCommand(query);
			command.Parameters.AddRange(parameters.ToArray());
			command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.MappedName).Replace("@(Model.StagingTable)", command.CommandText).Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin).Replace("@(Model.RowNumberCondition)", "").Replace("@(Model.UpdateSetStagingNames)", setClause);
		}
		// Runs the MERGE once with the batch transaction and timeout, then disposes the command.
		using (DbCommand updateCommand = command)
		{
			command.Transaction = batch.Transaction;
			command.CommandTimeout = batch.Operation.Context.Timeout;
			ExecuteNonQueryTracked(command, operation, 0);
		}
	}
}
