/*
 * Runs the MySQL side of bulk insert, update, delete, merge and synchronize steps. The Before and
 * On hooks hand the command to StatementBuilder, and the After hooks either just execute it or,
 * when audit validation or output mappings are needed, fill a DataSet from it. That DataSet goes
 * to CreateAuditEntries, which pairs staging and result rows by ZZZ_Index and counts each action,
 * and to MergeResults, which writes "_zzzinserted" values back to source items through
 * context.Iterator. Synchronize needs OnItemStarting first, to load destination keys into
 * context.ScratchState and create key tables in context.Result and context.CustomState;
 * OnSynchronized then diffs them and runs a nested bulk delete or soft-delete update.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

internal class MySqlBulkOperationProvider2 : BulkOperationProcessor
{
	/// <summary>
	/// Shared SQL builder; each Before and On hook of this class only passes its context and
	/// command to it.
	/// </summary>
	internal BulkSqlBuilder StatementBuilder = new BulkSqlBuilder();

	/// <summary>
	/// Pairs a row from the first result table (Source) with its matching row from the second
	/// (Target); Target stays null when nothing matched or when Source itself came from the second
	/// table.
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
			this.Source = source;
		}

		public RowPair(T0 source, T1 target)
		{
			this.Source = source;
			this.Target = target;
		}
	}

	/// <summary>
	/// Opens a separate connection scope only to release locks, and disposes it as soon as
	/// ReleaseLocks returns.
	/// </summary>
	public override void OnItemFinished(BulkOperationContext context)
	{
		using (DisposableConnection connection = CreateConnectionScope(context))
		{
			ReleaseLocks(context, connection);
		}
	}

	/// <summary>
	/// Picks one of two unlock paths from IsOutputEnabled: the named lock keyed by TempTableName is
	/// released, with the result stored in a session variable so the statement returns no rows, or
	/// else UNLOCK TABLES is sent.
	/// </summary>
	public void ReleaseLocks(BulkOperationContext context, DisposableConnection connection)
	{
		using (DbCommand command = connection.Connection.CreateCommand())
		{
			command.CommandTimeout = context.BulkOperation.Context.BatchTimeout;
			command.Transaction = context.ActiveTransaction;

			if (context.IsOutputEnabled.Value)
			{
				try
				{
					command.CommandText = "SELECT RELEASE_LOCK('@(Model.ZZZNameLock)') into @ZZZ_notPrint2;".Replace("@(Model.ZZZNameLock)", context.TempTableName);
					command.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					// A failure is rethrown, wrapped with the statement text, only while the
					// connection is not closed; on a closed connection it is dropped.
					if (connection.Connection.State != ConnectionState.Closed)
						throw new Exception("Oops! The following statement " + command.CommandText + " failed. One or more tables may still be locked, and the connection remains open.", ex);
				}

				// Returning here keeps the UNLOCK TABLES path from also running after the named
				// lock is released.
				return;
			}

			// Any error from UNLOCK TABLES is ignored, so lock release never fails the item.
			try
			{
				command.CommandText = "UNLOCK TABLES;";
				command.ExecuteNonQuery();
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>
	/// Tables[0] holds staging rows with old values ("_zzzdeleted"), and the optional Tables[1]
	/// holds result rows with new values ("_zzzinserted"). Several staging rows may share a
	/// ZZZ_Index, and each gets its own pair pointing at the same result row. Example: staging
	/// indexes 3, 3, 5 and result rows 3 and 7 (INSERT) give pairs (3→r3), (3→r3), (5→null) and
	/// (r7→null).
	/// </summary>
	public void CreateAuditEntries(BulkOperation operation, DataSet dataSet)
	{
		DataTable stagingTable = dataSet.Tables[0];
		DataTable resultCapturingTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

		List<RowPair<DataRow, DataRow>> dataRowList = new List<RowPair<DataRow, DataRow>>();
		Dictionary<int, List<RowPair<DataRow, DataRow>>> dicoRow = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

		foreach (DataRow row in stagingTable.Rows)
		{
			int rowIndex = Convert.ToInt32(row["ZZZ_Index"]);
			// The first row seen for an index starts its list and later rows append to it; every
			// staging row still gets a pair in dataRowList, in table order.
			if (dicoRow.ContainsKey(rowIndex) == false)
			{
				var alreadyDeclared = new RowPair<DataRow, DataRow>(row);
				dataRowList.Add(alreadyDeclared);
				dicoRow.Add(rowIndex, new List<RowPair<DataRow, DataRow>>() { alreadyDeclared });
			}
			else
			{
				var dic = dicoRow[rowIndex];
				var alreadyDeclared = new RowPair<DataRow, DataRow>(row);
				dataRowList.Add(alreadyDeclared);
				dic.Add(alreadyDeclared);
			}
		}

		if (resultCapturingTable != null)
		{
			foreach (DataRow row in resultCapturingTable.Rows)
			{
				int rowIndex = Convert.ToInt32(row["ZZZ_Index"]);
				if (dicoRow.ContainsKey(rowIndex))
				{
					foreach (var alreadyDeclared in dicoRow[rowIndex])
					{
						alreadyDeclared.Target = row;
					}
				}
				else
				{
					// Result rows without a staging counterpart become their own Source, except
					// UPDATE rows, which are skipped.
					if (row["$action"].ToString() != "UPDATE")
					{
						var alreadyDeclared = new RowPair<DataRow, DataRow>(row);
						dataRowList.Add(alreadyDeclared);
						dicoRow.Add(rowIndex, new List<RowPair<DataRow, DataRow>>() { alreadyDeclared });
					}
				}
			}
		}

		// Each pair counts once toward Total and then once under its $action; a row with any other
		// action leaves auditEntry null and adds no values.
		foreach (var dataRow in dataRowList)
		{
			var row = dataRow.Source;
			var rowDestination = dataRow.Target;

			AuditEntry auditEntry = null;

			// Counts are added for every row, even when UseAudit is false and the entry is not
			// stored.
			operation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);

			if (row["$action"].ToString() == "INSERT")
			{
				operation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);
				auditEntry = new AuditEntry()
				{
					TableName = operation.Context.DestinationTableName,
					Date = DateTime.Now,
					Action = AuditActionType.Insert,
					Values = new List<AuditEntryItem>()
				};

				// Inserts record only new values, read from the Source row's "_zzzinserted"
				// columns for each InsertColumns mapping.
				foreach (ColumnMapping2 column in operation.Context.InsertColumns)
				{
					object value = row[column.DestinationName + "_zzzinserted"];
					auditEntry.Values.Add(new AuditEntryItem()
					{
						ColumnName = column.DestinationName,
						NewValue = value
					});
				}
			}
			else if (row["$action"].ToString() == "UPDATE")
			{
				// OnSynchronized sets this flag on its nested update, so those UPDATE rows are
				// counted as SoftDeleted rather than Updated.
				if (operation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
				{
					operation.AddRowsAffected(BulkOperation.OperationKind.SoftDeleted, 1);
					auditEntry = new AuditEntry()
					{
						TableName = operation.Context.DestinationTableName,
						Date = DateTime.Now,
						Action = AuditActionType.SoftDelete,
						Values = new List<AuditEntryItem>()
					};
				}
				else
				{
					operation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);
					auditEntry = new AuditEntry()
					{
						TableName = operation.Context.DestinationTableName,
						Date = DateTime.Now,
						Action = AuditActionType.Update,
						Values = new List<AuditEntryItem>()
					};
				}

				// Old values come from Source and new values from Target; the null Target check
				// sits inside the loop, so it only throws when AuditColumns is not empty.
				foreach (ColumnMapping2 column in operation.Context.AuditColumns)
				{
					object valueOld = row[column.DestinationName + "_zzzdeleted"];
					if (rowDestination == null)
						throw new Exception("Oops! a null DataRow has been found in the method 'CreateAuditEntry.CreateAuditEntry'.");
					object valueNew = rowDestination[column.DestinationName + "_zzzinserted"];
					auditEntry.Values.Add(new AuditEntryItem()
					{
						ColumnName = column.DestinationName,
						OldValue = valueOld,
						NewValue = valueNew
					});
				}
			}
			else if (row["$action"].ToString() == "DELETE")
			{
				operation.AddRowsAffected(BulkOperation.OperationKind.Deleted, 1);
				auditEntry = new AuditEntry()
				{
					TableName = operation.Context.DestinationTableName,
					Date = DateTime.Now,
					Action = AuditActionType.Delete,
					Values = new List<AuditEntryItem>()
				};

				// Deletes record only old values, taken from the Source row.
				foreach (ColumnMapping2 column in operation.Context.AuditColumns)
				{
					object valueOld = row[column.DestinationName + "_zzzdeleted"];
					auditEntry.Values.Add(new AuditEntryItem()
					{
						ColumnName = column.DestinationName,
						OldValue = valueOld
					});
				}
			}

			// Entries are built in every case but kept in AuditBag only when UseAudit is set.
			if (operation.UseAudit)
				operation.AuditBag.Add(auditEntry);
		}
	}

	/// <summary>
	/// The caller owns the returned scope and must dispose it, as OnItemFinished does with its
	/// using block.
	/// </summary>
	public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
	{
		return new CheckedConnectionInitializer(context.BulkOperation);
	}

	/// <summary>
	/// DbDataAdapter.Fill adds one DataTable per result set, so a multi-statement command yields
	/// several tables in statement order; callers index them from the end. Logging happens before
	/// and after only when IsStopwatchRequired.
	/// </summary>
	public virtual DataSet FillDataSet(DbCommand command, BulkOperation operation)
	{
		DataSet dataSet = new DataSet();

		if (operation.IsStopwatchRequired())
			operation.LogExecutingCommand(command);

		using (DbDataAdapter adapter = DataAdapterFactory.CreateMySqlAdapter())
		{
			adapter.SelectCommand = command;
			adapter.Fill(dataSet);
		}

		if (operation.IsStopwatchRequired())
			operation.LogExecutedCommand(command, dataSet.Tables.Count.ToString() + " tables");

		return dataSet;
	}

	/// <summary>
	/// Same logging pattern as FillDataSet, but fills a single table and logs its row count.
	/// </summary>
	public virtual DataTable FillDataTable(DbCommand command, BulkOperation operation)
	{
		DataTable dataTable = new DataTable();

		if (operation.IsStopwatchRequired())
			operation.LogExecutingCommand(command);

		using (DbDataAdapter adapter = DataAdapterFactory.CreateMySqlAdapter())
		{
			adapter.SelectCommand = command;
			adapter.Fill(dataTable);
		}

		if (operation.IsStopwatchRequired())
			operation.LogExecutedCommand(command, dataTable.Rows.Count.ToString() + " rows");

		return dataTable;
	}

	/// <summary>
	/// Returns ExecuteNonQuery's count, which OnDeleteFromQuery uses to decide whether to run
	/// again.
	/// </summary>
	public virtual int ExecuteCommand(DbCommand command, BulkOperation operation)
	{
		if (operation.IsStopwatchRequired())
			operation.LogExecutingCommand(command);

		int rowsAffected = command.ExecuteNonQuery();

		if (operation.IsStopwatchRequired())
			operation.LogExecutedCommand(command, rowsAffected.ToString());

		return rowsAffected;
	}

	/// <summary>
	/// The result table is the second table when there are exactly two, else the first; callers
	/// rename the last table to operation.Action, so only merges take the Merge branch.
	/// </summary>
	internal void MergeResults(BulkOperationContext context, DataSet dataSet)
	{
		DataTable resultTable = dataSet.Tables.Count == 2 ? dataSet.Tables[1] : dataSet.Tables[0];

		if (resultTable.TableName == BulkOperationActionType.Merge.ToString())
		{
			//We create a brand new DataTable
			var dt = new DataTable();
			// With a concurrency column, StagingTable is replaced by a new table holding the
			// ZZZ_Index of every Tables[0] row, plus each INSERT row added below.
			if (context.BulkOperation.Context.HasConcurrencyColumn)
			{
				dt.Columns.Add(new DataColumn("ZZZ_Index"));
				context.StagingTable = dt;
				foreach (DataRow row in dataSet.Tables[0].Rows)
				{
					int rowIndex = Convert.ToInt32(row["ZZZ_Index"]);
					var newRow = dt.NewRow();
					newRow["ZZZ_Index"] = rowIndex;
					dt.Rows.Add(newRow);
				}
			}

			//And we will fill it with Row Index
			var rowIndexHashSet = new HashSet<int>();
			// Candidate item indexes run from RowCount to BatchOffset inclusive; UPDATE rows
			// remove their own index, and the leftovers are taken as the inserted items. Example:
			// RowCount 10 and BatchOffset 13 give {10,11,12,13}; updates at 11 and 13 leave 10 and
			// 12.
			for (int rowIndex = context.RowCount; rowIndex <= context.BatchOffset; rowIndex++)
				rowIndexHashSet.Add(rowIndex);

			var rowIndexList = new List<DataRow>();
			foreach (DataRow row in resultTable.Rows)
			{
				if (row["$action"].ToString() == "INSERT")
				{
					rowIndexList.Add(row);

					if (context.BulkOperation.Context.HasConcurrencyColumn)
					{
						int rowIndex = Convert.ToInt32(row["ZZZ_Index"]);
						var newRow = dt.NewRow();
						newRow["ZZZ_Index"] = rowIndex;
						dt.Rows.Add(newRow);
					}
				}
				else if (row["$action"].ToString() == "UPDATE")
				{
					BulkOperation operation = context.BulkOperation;
					int rowIndex = Convert.ToInt32(row["ZZZ_Index"]);
					rowIndexHashSet.Remove(rowIndex);

					// ✅ Update the object itself
					foreach (ColumnMapping2 column in operation.Context.OutputMappings)
					{
						object value = row[column.DestinationName + "_zzzinserted"];
						context.Iterator.SetValue(rowIndex, column.Accessor, value);
					}
				}
			}

			// Sorted ascending so INSERT rows are matched to leftover indexes in result order; in
			// the example above the first INSERT row writes to item 10 and the second to item 12.
			List<int> missing = rowIndexHashSet.ToList().OrderBy(t => t).ToList();
			if (missing.Count > 0)
			{
				for (int rowIndex = 0; rowIndex < rowIndexList.Count; rowIndex++)
				{
					var row = rowIndexList[rowIndex];
					int index = missing[rowIndex];

					// ✅ Update the object itself
					foreach (ColumnMapping2 column in context.BulkOperation.Context.OutputMappings)
					{
						object value = row[column.DestinationName + "_zzzinserted"];
						context.Iterator.SetValue(index, column.Accessor, value);
					}
				}

				return;
			}
		}
		else
		{
			// Outside merges, with a concurrency column, StagingTable is the result table, or
			// Tables[0] when an Update returned two tables.
			if (context.BulkOperation.Context.HasConcurrencyColumn)
			{
				context.StagingTable = resultTable;
				if (dataSet.Tables.Count == 2 && context.BulkOperation.Action == BulkOperationActionType.Update)
				{
					context.StagingTable = dataSet.Tables[0];
				}
			}

			for (int rowIndex = 0; rowIndex < resultTable.Rows.Count; rowIndex++)
			{
				var row = resultTable.Rows[rowIndex];

				if (row["$action"].ToString() == "INSERT")
				{
					BulkOperation operation = context.BulkOperation;
					// INSERT rows map by position: item RowCount plus the row's position in the
					// result table, with earlier UPDATE rows included in that position. Example:
					// RowCount 20 and position 2 give item 22.
					int index = context.RowCount + rowIndex;

					// ✅ Update the object itself
					foreach (ColumnMapping2 column in operation.Context.OutputMappings)
					{
						object value = row[column.DestinationName + "_zzzinserted"];
						context.Iterator.SetValue(index, column.Accessor, value);
					}
				}
				else if (row["$action"].ToString() == "UPDATE")
				{
					BulkOperation operation = context.BulkOperation;
					// UPDATE rows carry their own item index in ZZZ_Index, so position does not
					// matter for them.
					int index = Convert.ToInt32(row["ZZZ_Index"]);

					// ✅ Update the object itself
					foreach (ColumnMapping2 column in operation.Context.OutputMappings)
					{
						object value = row[column.DestinationName + "_zzzinserted"];
						context.Iterator.SetValue(index, column.Accessor, value);
					}
				}
			}
		}
	}

	public override void BeforeDelete(BulkOperationContext context, DbCommand command)
	{
		StatementBuilder.AppendDeleteCommand(context, command);
	}

	public override void OnDelete(BulkOperationContext context, DbCommand command)
	{
		StatementBuilder.AppendDeleteFromQueryCommand(context, command);
	}

	/// <summary>
	/// For a Delete action, output is only read back when a concurrency column exists; with neither
	/// audit nor output, the command is simply executed.
	/// </summary>
	public override void AfterDelete(BulkOperationContext context, DbCommand command)
	{
		BulkOperation operation = context.BulkOperation;
		bool hasOutput = operation.Context.OutputMappings.Count > 0 && (operation.Action != BulkOperationActionType.Delete || operation.Context.HasConcurrencyColumn);

		if (operation.IsValidationRequired | hasOutput)
		{
			DataSet dataSet = FillDataSet(command, operation);

			if (operation.IsValidationRequired)
				CreateAuditEntries(operation, dataSet);

			if (hasOutput)
			{
				// Naming the last table after the action tells MergeResults whether to use its
				// Merge branch.
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = operation.Action.ToString();
				MergeResults(context, dataSet);
			}

			// FillDataSet has already run the command, so returning here keeps it from running a
			// second time.
			return;
		}

		ExecuteCommand(command, operation);
	}

	/// <summary>
	/// Builds DELETE ... INNER JOIN over a SELECT of primary keys produced from the operation's
	/// queryable, then repeats it until a pass affects zero rows. Example: passes deleting 500, 200
	/// and 0 rows mean three executions and RowsAffected 700.
	/// </summary>
	public override void OnDeleteFromQuery(BulkOperationContext context)
	{
		BulkOperation operation = context.BulkOperation;

		string sqlCommandText = "DELETE  DestinationTable\r\n"
			+ "FROM @(Model.DestinationTableName) AS DestinationTable\r\n"
			+ "INNER JOIN (\r\n"
			+ "@(Model.StagingTable)\r\n"
			+ ") AS StagingTable\r\n"
			+ "ON @(Model.PrimaryKeyStagingJoin)\r\n"
			+ ";";

		if (operation.PostgreSql)
		{
			throw new Exception("Currently not supported for MySQL. Use http://entityframework-plus.net/ instead.");
		}

		ExecutionResult columnMapping = StatementBuilder.CreateColumnMapping(context);
		IQueryable query = operation.GetQueryable(columnMapping);

		// Accessor names serve both as projected members and as join columns; keys Id and Code
		// give "new (Id,Code)" and "StagingTable.Id = DestinationTable.Id AND StagingTable.Code =
		// DestinationTable.Code".
		var list = operation.Context.PrimaryKeyMappings.Select(t => t.Accessor.ToString()).ToList();
		string primaryKeys = String.Join(",", list);
		query = DynamicQueryable.Select(query, "new (" + primaryKeys + ")", new object[0]);

		string primaryKeyStagingJoin = String.Join(" AND ", list.Select(i => "StagingTable." + i + " = " + "DestinationTable." + i));

		using (var command = columnMapping.GetCommand(query))
		{
			// The generated query text becomes the subquery aliased StagingTable.
			command.CommandText = sqlCommandText
				.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
				.Replace("@(Model.StagingTable)", command.CommandText)
				.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin);

			// Bracket quoting becomes backticks, with "[`" and "`]" handled first so names that
			// already use backticks are not doubled: "[Id]" and "[`Id`]" both end as "`Id`".
			command.CommandText = command.CommandText.Replace("[`", "`").Replace("[", "`").Replace("`]", "`").Replace("]", "`");

			command.Transaction = context.ActiveTransaction;
			command.CommandTimeout = context.BulkOperation.Context.BatchTimeout;

			int rowsAffected = 0;
			bool retry = true;

			while (retry)
			{
				// Cancellation is checked before every pass, so a long repeat loop can be stopped
				// between executions.
				CancellationToken cancellationToken = context.BulkOperation.CancellationToken;
				cancellationToken.ThrowIfCancellationRequested();

				int rows = ExecuteCommand(command, operation);
				rowsAffected += rows;
				retry = rows > 0;

				// The callback fires after each pass, including the final one that affects zero
				// rows.
				if (context.BulkOperation.DeleteFromQueryExecuted != null)
					context.BulkOperation.DeleteFromQueryExecuted(context.BulkOperation);
			}

			// RowsAffected is set to the total of all passes rather than added to.
			context.BulkOperation.RowsAffected = rowsAffected;
		}
	}

	public override void BeforeInsert(BulkOperationContext context, DbCommand command)
	{
		StatementBuilder.AppendInsertCommand(context, command);
	}

	public override void OnInsert(BulkOperationContext context, DbCommand command)
	{
		StatementBuilder.AppendUpdateFromQueryCommand(context, command);
	}

	/// <summary>
	/// Same pattern as AfterDelete, except that output is read for every action other than Delete,
	/// whether or not a concurrency column exists.
	/// </summary>
	public override void AfterInsert(BulkOperationContext context, DbCommand command)
	{
		BulkOperation operation = context.BulkOperation;

		if (operation.IsValidationRequired || (operation.Context.OutputMappings.Count > 0 && operation.Action != BulkOperationActionType.Delete))
		{
			DataSet dataSet = FillDataSet(command, operation);

			if (operation.IsValidationRequired)
				CreateAuditEntries(operation, dataSet);

			if (operation.Context.OutputMappings.Count > 0 && operation.Action != BulkOperationActionType.Delete)
			{
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = operation.Action.ToString();
				MergeResults(context, dataSet);
			}
		}
		else
		{
			ExecuteCommand(command, operation);
		}
	}

	public override void BeforeMerge(BulkOperationContext context, DbCommand command)
	{
		StatementBuilder.AppendMergeCommand(context, command);
	}

	public override void OnMerge(BulkOperationContext context, DbCommand command)
	{
		StatementBuilder.AppendSaveChangesCommand(context, command);
	}

	public override void AfterMerge(BulkOperationContext context, DbCommand command)
	{
		BulkOperation operation = context.BulkOperation;

		// For Synchronize, a BatchOffset of -1 or less means this batch has nothing to merge, so
		// nothing is executed.
		if (operation.Action == BulkOperationActionType.Synchronize && context.BatchOffset <= -1)
			return;

		if (operation.IsValidationRequired || (operation.Context.OutputMappings.Count > 0 && operation.Action != BulkOperationActionType.Delete))
		{
			DataSet dataSet = FillDataSet(command, operation);
			bool hasOutput = operation.Context.OutputMappings.Count > 0;
			bool needResult = operation.IsValidationRequired || operation.Context.HasConcurrencyColumn;
			bool mergeTables = false;

			// When results are needed and there is no identity column, or identity insert is on,
			// the last two tables are taken as the existing rows and the result rows. TOCHECK rows
			// are resolved by whether their ZZZ_Index exists: existing indexes 1 and 4 turn
			// TOCHECK rows 1 and 2 into UPDATE and INSERT.
			if ((needResult || (hasOutput && operation.IgnoreOnMergeUpdate))
				&& (operation.Context.Table.IdentityColumn == null || (context.IsIdentityInsert.HasValue && context.IsIdentityInsert.Value)))
			{
				mergeTables = false;
				DataTable existingTable = dataSet.Tables[dataSet.Tables.Count - 2];
				DataTable resultTable = dataSet.Tables[dataSet.Tables.Count - 1];

				var existingIndexes = new HashSet<int>();
				foreach (DataRow row in existingTable.Rows)
				{
					existingIndexes.Add(Convert.ToInt32(row["ZZZ_Index"]));
				}

				foreach (DataRow row in resultTable.Rows)
				{
					if (row["$action"].ToString().Equals("TOCHECK", StringComparison.OrdinalIgnoreCase))
					{
						int rowIndex = Convert.ToInt32(row["ZZZ_Index"]);
						if (existingIndexes.Contains(rowIndex))
							row["$action"] = "UPDATE";
						else
							row["$action"] = "INSERT";
					}
				}

				// UPDATE rows are collected before removal, because removing rows inside the
				// indexed loop would shift later rows and skip some. Removing them hides updates
				// from both audit and write-back.
				if (operation.IgnoreOnMergeUpdate)
				{
					var updatedRows = new List<DataRow>();
					for (int rowIndex = 0; rowIndex < resultTable.Rows.Count; rowIndex++)
					{
						DataRow row = resultTable.Rows[rowIndex];
						if (row["$action"].ToString() == "UPDATE")
							updatedRows.Add(row);
					}

					foreach (DataRow row in updatedRows)
					{
						resultTable.Rows.Remove(row);
					}
				}
			}
			else
			{
				// The rows the insert step returns (the last table) are folded into the rows the
				// update step returned (the table before it), so audit and write-back see the
				// whole batch in one table. A single table leaves nothing to fold into.
				mergeTables = (needResult || hasOutput) && dataSet.Tables.Count > 1;
			}

			if (mergeTables)
			{
				DataTable firstTable = dataSet.Tables[dataSet.Tables.Count - 2];
				DataTable lastTable = dataSet.Tables[dataSet.Tables.Count - 1];
				// The last table is removed first, so after the import the former second-to-last
				// table is the one MergeResults renames and reads.
				dataSet.Tables.Remove(lastTable);

				foreach (DataRow row in lastTable.Rows)
				{
					// ImportRow copies values for columns whose names match the target table's
					// columns.
					firstTable.ImportRow(row);
				}
			}

			if (operation.IsValidationRequired)
				CreateAuditEntries(operation, dataSet);

			if (operation.Context.OutputMappings.Count > 0 && operation.Action != BulkOperationActionType.Delete)
			{
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = operation.Action.ToString();
				MergeResults(context, dataSet);
			}
		}
		else
		{
			ExecuteCommand(command, operation);
		}
	}

	/// <summary>
	/// Prepares for OnSynchronized: Result gets an empty table with the escaped primary key column
	/// names, CustomState a table of prefixed subset columns when subset mappings exist, and
	/// ScratchState the distinct destination keys, with subset columns aliased under SubsetPrefix.
	/// </summary>
	public override void OnItemStarting(BulkOperationContext context)
	{
		BulkOperation operation = context.BulkOperation;
		bool hasAdditionalColumns = operation.Context.SynchronizeDeleteKeySubsetMappings.Count > 0;

		DataTable primaryKeyTable = new DataTable();
		context.Result = primaryKeyTable;

		foreach (ColumnMapping2 column in operation.Context.PrimaryKeyMappings)
		{
			primaryKeyTable.Columns.Add(column.DestinationEscapedName);
		}

		if (hasAdditionalColumns)
		{
			DataTable additionalTable = new DataTable();
			foreach (ColumnMapping2 column in operation.Context.SynchronizeDeleteKeySubsetMappings)
			{
				additionalTable.Columns.Add(SubsetBulkOperation.SubsetPrefix + column.DestinationName);
			}

			context.CustomState = additionalTable;
		}

		string sqlCommandText = @"SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) AS DestinationTable @(Model.DestinationTableFilterFormula)";

		string primaryKeys = String.Join(", ", operation.Context.PrimaryKeyMappings.Select(t => t.DestinationEscapedName));
		primaryKeys = primaryKeys + (hasAdditionalColumns
			? ", " + String.Join(", ", operation.Context.SynchronizeDeleteKeySubsetMappings.Select(t => t.DestinationEscapedName + " AS " + SubsetBulkOperation.SubsetPrefix + t.DestinationName))
			: "");

		// A non-empty filter formula is inserted as is after WHERE; an empty one leaves the SELECT
		// unfiltered.
		string filterFormula = String.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula)
			? ""
			: "WHERE " + operation.SynchronizeDeleteDestinationTableFilterFormula;

		sqlCommandText = sqlCommandText
			.Replace("@(Model.PrimaryKeys)", primaryKeys)
			.Replace("@(Model.DestinationTable)", operation.Context.DestinationTableName)
			.Replace("@(Model.DestinationTableFilterFormula)", filterFormula);

		DbCommand command = context.ConnectionScope.Connection.CreateCommand();
		command.CommandTimeout = operation.Context.BatchTimeout;
		command.Transaction = context.ActiveTransaction;
		command.CommandText = sqlCommandText;

		DataTable destinationTable = FillDataTable(command, operation);
		context.ScratchState = destinationTable;
	}

	/// <summary>
	/// Finds destination rows whose primary key is absent from the source. Keys are string-joined
	/// with ";zzz;", and DBNull becomes "": Id 5 with a null Code gives "5;zzz;". Rows whose values
	/// are all empty are left out.
	/// </summary>
	public override void OnSynchronized(BulkOperationContext context)
	{
		BulkOperation operation = context.BulkOperation;
		DataTable sourceTable = (DataTable)context.Result;
		DataTable destinationTable = (DataTable)context.ScratchState;
		DataTable additionalTable = null;
		bool hasAdditionalColumns = operation.Context.SynchronizeDeleteKeySubsetMappings.Count > 0;

		if (hasAdditionalColumns)
			additionalTable = (DataTable)context.CustomState;

		var rowsToRemove = new Dictionary<string, DataRow>();

		if (destinationTable.Rows.Count > 0)
		{
			foreach (DataRow row in destinationTable.Rows)
			{
				var keyValues = new List<string>();

				foreach (DataColumn column in destinationTable.Columns)
				{
					// Subset columns are skipped so the destination key holds the same primary key
					// columns, in the same order, as the source table.
					if (hasAdditionalColumns
						&& operation.Context.SynchronizeDeleteKeySubsetMappings.Select(t => SubsetBulkOperation.SubsetPrefix + t.DestinationName).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
						continue;

					keyValues.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
				}

				if (!String.IsNullOrEmpty(String.Join("", keyValues)))
				{
					string key = String.Join(";zzz;", keyValues);
					rowsToRemove.Add(key, row);
				}
			}

			foreach (DataRow row in sourceTable.Rows)
			{
				var keyValues = new List<string>();

				foreach (DataColumn column in sourceTable.Columns)
				{
					keyValues.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
				}

				if (!String.IsNullOrEmpty(String.Join("", keyValues)))
				{
					string key = String.Join(";zzz;", keyValues);
					// Each source key removes its matching destination row, leaving only rows
					// missing from the source.
					rowsToRemove.Remove(key);
				}
			}
		}

		List<DataRow> dataRows = rowsToRemove.Select(x => x.Value).ToList();

		// Destination rows are grouped by their subset values, and groups whose subset key never
		// appears in CustomState are taken off the delete list. Example: source subsets {A} with
		// destination groups A and B keep every row of group B.
		if (hasAdditionalColumns)
		{
			var destinationGroups = new Dictionary<string, List<DataRow>>();
			var additionalKeys = new HashSet<string>();

			if (destinationTable.Rows.Count > 0)
			{
				foreach (DataRow row in destinationTable.Rows)
				{
					var keyValues = new List<string>();

					foreach (DataColumn column in destinationTable.Columns)
					{
						if (operation.Context.SynchronizeDeleteKeySubsetMappings.Select(t => SubsetBulkOperation.SubsetPrefix + t.DestinationName).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
							keyValues.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
					}

					List<DataRow> dataRowList = null;
					string key = String.Join(";zzz;", keyValues);
					if (destinationGroups.TryGetValue(key, out dataRowList))
					{
						dataRowList.Add(row);
					}
					else
					{
						destinationGroups.Add(key, new List<DataRow>() { row });
					}
				}
			}

			if (additionalTable.Rows.Count > 0)
			{
				foreach (DataRow row in additionalTable.Rows)
				{
					var keyValues = new List<string>();

					foreach (DataColumn column in additionalTable.Columns)
					{
						keyValues.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
					}

					string key = String.Join(";zzz;", keyValues);
					if (!additionalKeys.Contains(key))
						additionalKeys.Add(key);
				}
			}

			foreach (var group in destinationGroups)
			{
				if (!additionalKeys.Contains(group.Key))
				{
					foreach (DataRow row in group.Value)
					{
						dataRows.Remove(row);
					}
				}
			}
		}

		// A soft-delete formula turns the delete into a nested bulk update flagged
		// IsBulkUpdateFromSynchronizeSoftDelete. It runs on the same connection and transaction
		// and shares the parent's audit entries, result info, log dump and log.
		if (!String.IsNullOrEmpty(operation.SynchronizeSoftDeleteFormula))
		{
			BulkOperation bulkUpdate = new BulkOperation();
			bulkUpdate.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true;
			bulkUpdate.SynchronizeSoftDeleteFormula = operation.SynchronizeSoftDeleteFormula;
			bulkUpdate.DataSource = dataRows;
			bulkUpdate.Connection = context.ConnectionScope.Connection;
			bulkUpdate.Transaction = context.ActiveTransaction;
			bulkUpdate.BatchSize = operation.BatchSize;
			bulkUpdate.DestinationTableName = operation.Context.DestinationTableName;

			if (operation.UseAudit)
			{
				bulkUpdate.UseAudit = true;
				bulkUpdate.AuditEntries = operation.AuditEntries;
			}

			if (operation.UseRowsAffected)
			{
				bulkUpdate.UseRowsAffected = true;
				bulkUpdate.ResultInfo = operation.ResultInfo;
			}

			if (operation.UseLogDump)
			{
				bulkUpdate.UseLogDump = true;
				bulkUpdate.LogDump = operation.LogDump;
			}

			if (operation.Log != null)
			{
				bulkUpdate.Log = operation.Log;
			}

			// Only the destination's primary key columns are mapped; the aliased subset columns
			// are skipped.
			foreach (DataColumn dataColumn in destinationTable.Columns)
			{
				if (hasAdditionalColumns
					&& operation.Context.SynchronizeDeleteKeySubsetMappings.Select(t => SubsetBulkOperation.SubsetPrefix + t.DestinationName).Contains(dataColumn.ColumnName, StringComparer.OrdinalIgnoreCase))
					continue;

				bulkUpdate.ColumnMappings.Add(dataColumn.ColumnName, true);
			}

			// Returning here prevents the hard delete below after a soft delete.
			bulkUpdate.BulkUpdate();
			return;
		}

		// Without a soft-delete formula, the remaining rows are hard-deleted through a nested bulk
		// delete with the same shared settings.
		BulkOperation bulkDelete = new BulkOperation();
		bulkDelete.DataSource = dataRows;
		bulkDelete.Connection = context.ConnectionScope.Connection;
		bulkDelete.Transaction = context.ActiveTransaction;
		bulkDelete.BatchSize = operation.BatchSize;
		bulkDelete.DestinationTableName = operation.Context.DestinationTableName;

		if (operation.UseAudit)
		{
			bulkDelete.UseAudit = true;
			bulkDelete.AuditEntries = operation.AuditEntries;
		}

		if (operation.UseRowsAffected)
		{
			bulkDelete.UseRowsAffected = true;
			bulkDelete.ResultInfo = operation.ResultInfo;
		}

		if (operation.UseLogDump)
		{
			bulkDelete.UseLogDump = true;
			bulkDelete.LogDump = operation.LogDump;
		}

		if (operation.Log != null)
		{
			bulkDelete.Log = operation.Log;
		}

		foreach (DataColumn dataColumn in destinationTable.Columns)
		{
			if (hasAdditionalColumns
				&& operation.Context.SynchronizeDeleteKeySubsetMappings.Select(t => SubsetBulkOperation.SubsetPrefix + t.DestinationName).Contains(dataColumn.ColumnName, StringComparer.OrdinalIgnoreCase))
				continue;

			bulkDelete.ColumnMappings.Add(dataColumn.ColumnName, true);
		}

		bulkDelete.BulkDelete();
	}

	public override void BeforeUpdate(BulkOperationContext context, DbCommand command)
	{
		StatementBuilder.AppendUpdateCommand(context, command);
	}

	public override void OnUpdate(BulkOperationContext context, DbCommand command)
	{
		StatementBuilder.AppendSynchronizeCommand(context, command);
	}

	/// <summary>
	/// Same pattern as AfterInsert: read back results for audit or write-back, or else just execute
	/// the command.
	/// </summary>
	public override void AfterUpdate(BulkOperationContext context, DbCommand command)
	{
		BulkOperation operation = context.BulkOperation;

		if (operation.IsValidationRequired || (operation.Context.OutputMappings.Count > 0 && operation.Action != BulkOperationActionType.Delete))
		{
			DataSet dataSet = FillDataSet(command, operation);

			if (operation.IsValidationRequired)
				CreateAuditEntries(operation, dataSet);

			if (operation.Context.OutputMappings.Count > 0 && operation.Action != BulkOperationActionType.Delete)
			{
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = operation.Action.ToString();
				MergeResults(context, dataSet);
			}
		}
		else
		{
			ExecuteCommand(command, operation);
		}
	}
}
