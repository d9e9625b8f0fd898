using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// Runs the MySQL side of bulk insert, update, delete, merge and synchronize batches. The Before
/// and After hooks hand SQL text building to Helpers. The Finish methods run the finished command:
/// they either just execute it, or read its result sets to count rows, record audit entries and
/// write database-generated values back into batch.Mappings. Synchronize runs in two steps: Prepare
/// reads the destination keys, then Process works out which rows to remove and runs a nested delete
/// or soft-delete update for them.
/// </summary>
internal class MySqlBulkProvider : BulkOperationExecutor
{
	/// <summary>
	/// Appends SQL fragments to the command in every Before and After hook, so one instance of this
	/// builder is shared by all hooks on this provider.
	/// </summary>
	internal SqlStatementBuilder2 Helpers = new SqlStatementBuilder2();

	/// <summary>
	/// Runs UNLOCK TABLES on the batch transaction through a short-lived context from
	/// CreateContext. Any exception from that statement is caught and discarded, so finalizing a
	/// batch does not throw from it.
	/// </summary>
	public override void FinalizeOperation(BulkBatch batch) {
		using (var connection = CreateContext(batch)) {
			using (var command = connection.Connection.CreateCommand()) {
				command.CommandTimeout = batch.Operation.Context.Timeout;
				command.Transaction = batch.Transaction;

				try {
					command.CommandText = "UNLOCK TABLES;";
					command.ExecuteNonQuery();
				}
				catch (Exception) {}
			}
		}
	}

	/// <summary>
	/// Table 0 must hold the statement's rows, each with a $action and a ZZZ_Index column. The
	/// optional table 1 holds rows reported after the statement. Rows from both tables are paired
	/// by ZZZ_Index, then each pair is counted and turned into one audit entry.
	/// </summary>
	public void CreateAuditEntries(BulkOperation bulk, DataSet dataSet) {
		var dataSourceTable = dataSet.Tables[0];
		var auditEntryTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

		// The list keeps result order for the final pass, and the dictionary finds every pair that
		// shares an index. For example, source rows with ZZZ_Index 3, 3 and 5 give two pairs under
		// key 3, one under key 5, and three pairs in the list.
		var zzzListAllDataRow = new List<RowPair<DataRow, DataRow>>();
		var zzzGroupListAllDataRow = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

		// Create a group of all row by ZZZ_Index
		foreach (DataRow row in dataSourceTable.Rows) {
			var i = Convert.ToInt32(row["ZZZ_Index"]);

			if (zzzGroupListAllDataRow.ContainsKey(i)) {
				var zzzRows = zzzGroupListAllDataRow[i];
				var zzzRow = new RowPair<DataRow, DataRow>(row);
				zzzListAllDataRow.Add(zzzRow);
				zzzRows.Add(zzzRow);
			} else {
				var zzzRow = new RowPair<DataRow, DataRow>(row);
				zzzListAllDataRow.Add(zzzRow);
				zzzGroupListAllDataRow.Add(i, new List<RowPair<DataRow, DataRow>> {zzzRow});
			}
		}

		// info data can contains information about row updated 
		if (auditEntryTable != null) {
			foreach (DataRow auditRow in auditEntryTable.Rows) {
				var i = Convert.ToInt32(auditRow["ZZZ_Index"]);

				// A matching audit row becomes the TargetRow of every pair in that group. A later
				// audit row with the same index overwrites the earlier one.
				if (zzzGroupListAllDataRow.ContainsKey(i)) {
					var zzzRows = zzzGroupListAllDataRow[i];

					foreach (var zzzRow in zzzRows) {
						zzzRow.TargetRow = auditRow;
					}
				}
				else {
					// An unmatched non-UPDATE audit row becomes its own pair, with the audit row
					// as SourceRow and no TargetRow. It is also registered under its index, so a
					// second row with that index lands in the branch above and becomes this pair's
					// TargetRow. Unmatched UPDATE rows are dropped.
					if (auditRow["$action"].ToString() != "UPDATE") {
						var zzzRow = new RowPair<DataRow, DataRow>(auditRow);

						zzzListAllDataRow.Add(zzzRow);
						zzzGroupListAllDataRow.Add(i, new List<RowPair<DataRow, DataRow>> { zzzRow });
					}
				}
			}
		}

		// CreateAuditEntry
		foreach (var item in zzzListAllDataRow) {
			var row = item.SourceRow;
			var auditRow = item.TargetRow;
			AuditEntry entry = null;

			bulk.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);

			if (row["$action"].ToString() == "INSERT") {
				bulk.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, 1);
				entry = new AuditEntry
				{
					TableName = bulk.Context.MappedName,
					Date = DateTime.Now,
					Action = AuditActionType.Insert,
					Values = new List<AuditEntryItem>()
				};

				// Insert entries hold only identity columns, each read from the source row's
				// "<name>_zzzinserted" column; for example, identity Id is read from
				// Id_zzzinserted.
				foreach (var column in bulk.Context.Identities) {
					var newValue = row[column.DefaultExpression + "_zzzinserted"];

					entry.Values.Add(new AuditEntryItem
					{
						ColumnName = column.DefaultExpression,
						NewValue = newValue
					});
				}
			}
			else if (row["$action"].ToString() == "UPDATE") {
				// This flag is set on the nested update built by ProcessSynchronizeOperation, so
				// rows it changes are counted and audited as soft deletes rather than updates.
				if (bulk.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
				{
					bulk.AddRowsAffected(BulkOperation.RowOperationKind.SoftDeleted, 1);

					entry = new AuditEntry
					{
						TableName = bulk.Context.MappedName,
						Date = DateTime.Now,
						Action = AuditActionType.SoftDelete,
						Values = new List<AuditEntryItem>()
					};
				}
				else
				{
					bulk.AddRowsAffected(BulkOperation.RowOperationKind.Updated, 1);

					entry = new AuditEntry
					{
						TableName = bulk.Context.MappedName,
						Date = DateTime.Now,
						Action = AuditActionType.Update,
						Values = new List<AuditEntryItem>()
					};
				}

				// Old key values come from the source row's _zzzdeleted columns and new values
				// from the paired row's _zzzinserted columns. An UPDATE with no paired row throws
				// here, but only when there is at least one primary key.
				foreach (var column in bulk.Context.PrimaryKeys) {
					var oldValue = row[column.DefaultExpression + "_zzzdeleted"];

					if (auditRow == null)
						throw new Exception("Oops! a null DataRow has been found in the method 'CreateAuditEntry.CreateAuditEntry'.");

					var newValue = auditRow[column.DefaultExpression + "_zzzinserted"];

					entry.Values.Add(new AuditEntryItem
					{
						ColumnName = column.DefaultExpression,
						OldValue = oldValue,
						NewValue = newValue
					});
				}
			}
			else if (row["$action"].ToString() == "DELETE") {
				bulk.AddRowsAffected(BulkOperation.RowOperationKind.Deleted, 1);
				entry = new AuditEntry
				{
					TableName = bulk.Context.MappedName,
					Date = DateTime.Now,
					Action = AuditActionType.Delete,
					Values = new List<AuditEntryItem>()
				};

				// Delete entries carry only the old primary key values; NewValue is left unset.
				foreach (var column in bulk.Context.PrimaryKeys) {
					var oldValue = row[column.DefaultExpression + "_zzzdeleted"];

					entry.Values.Add(new AuditEntryItem
					{
						ColumnName = column.DefaultExpression,
						OldValue = oldValue
					});
				}
			}

			// Row counts above are recorded whether or not auditing is on; only adding the entry
			// depends on AuditEnabled.
			if (bulk.AuditEnabled) {
				bulk.AuditBag.Add(entry);
			}
		}
	}

	/// <summary>
	/// Creates the connection context.
	/// </summary>
	/// <param name="batch">The batch.</param>
	/// <returns>The connection context</returns>
	public override OwnedConnection CreateContext(BulkBatch batch) {
		// Each call builds a new context for the batch's operation. The caller owns it and must
		// dispose it, as FinalizeOperation does with its using block.
		return new ConfigConnectionSetup(batch.Operation);
	}

	/// <summary>
	/// Creates the database command data set.
	/// </summary>
	/// <param name="dbCommand">The database command.</param>
	/// <param name="bulk">The bulk.</param>
	/// <returns></returns>
	public virtual DataSet CreateDataSet(DbCommand dbCommand, BulkOperation bulk) {
		// Fills one DataTable per result set the command returns. When SQL timing is on, logging
		// wraps the execution and reports the table count; for example, two SELECT results log "2
		// tables". DbDataAdapter.Fill opens a closed connection itself and closes it again
		// afterwards.
		var resultDataSet = new DataSet();

		if (bulk.IsSqlTimingEnabled()) {
			bulk.LogExecutingCommand(dbCommand);
		}

		using (var adapter = DataAdapterFactory.CreateMySqlAdapter()) {
			adapter.SelectCommand = dbCommand;
			adapter.Fill(resultDataSet);
		}

		if (bulk.IsSqlTimingEnabled()) {
			bulk.LogExecutedCommand(dbCommand, resultDataSet.Tables.Count.ToString() + " tables");
		}

		return resultDataSet;
	}

	/// <summary>
	///     Create a DataTable.
	/// </summary>
	/// <returns></returns>
	public virtual DataTable FillDataTable(DbCommand dbCommand, BulkOperation bulk) {
		// Unlike CreateDataSet, filling a single DataTable loads only the first result set. Timing
		// logs report the number of rows loaded.
		var resultDataTable = new DataTable();

		if (bulk.IsSqlTimingEnabled()) {
			bulk.LogExecutingCommand(dbCommand);
		}

		using (var adapter = DataAdapterFactory.CreateMySqlAdapter()) {
			adapter.SelectCommand = dbCommand;
			adapter.Fill(resultDataTable);
		}

		if (bulk.IsSqlTimingEnabled()) {
			bulk.LogExecutedCommand(dbCommand, resultDataTable.Rows.Count.ToString() + " rows");
		}

		return resultDataTable;
	}

	/// <summary>
	///     Executes the command and returns the rows affected.
	/// </summary>
	/// <returns></returns>
	public virtual int ExecuteCommand(DbCommand dbCommand, BulkOperation bulk) {
		if (bulk.IsSqlTimingEnabled()) {
			bulk.LogExecutingCommand(dbCommand);
		}

		// ExecuteNonQuery returns the affected row count, or -1 for statements that report none,
		// and that value is returned unchanged.
		var rowAffected = dbCommand.ExecuteNonQuery();

		if (bulk.IsSqlTimingEnabled()) {
			bulk.LogExecutedCommand(dbCommand, rowAffected.ToString());
		}

		return rowAffected;
	}

	/// <summary>
	/// Writes values the database produced back into batch.Mappings, keyed by source index, for
	/// each Filters column. When the table is resolved, it also points batch.Table at the affected
	/// rows. With exactly two result sets the second is used, otherwise the first.
	/// </summary>
	internal void ApplyMergedValues(BulkBatch batch, DataSet dataSet) {
		var dataTable = dataSet.Tables.Count == 2 ? dataSet.Tables[1] : dataSet.Tables[0];

		// Callers rename the last result table to the operation's ActionType, so this name test
		// picks the merge path.
		if (dataTable.TableName == BulkOperationActionType.Merge.ToString()) {
			// On the merge path the index table first gets every ZZZ_Index from table 0. Indexes
			// of INSERT rows are appended to it later, in the loop below.
			var indexTable = new DataTable();

			if (batch.Operation.Context.IsTableResolved) {
				indexTable.Columns.Add(new DataColumn("ZZZ_Index"));
				batch.Table = indexTable;

				foreach (DataRow row in dataSet.Tables[0].Rows) {
					var index = Convert.ToInt32(row["ZZZ_Index"]);
					var indexRow = indexTable.NewRow();
					indexRow["ZZZ_Index"] = index;
					indexTable.Rows.Add(indexRow);
				}
			}

			// Starts with every index from EndIndex through StartIndex inclusive; UPDATE rows then
			// remove their own index. For example, EndIndex 0 and StartIndex 3 give {0,1,2,3}, and
			// an UPDATE at index 1 leaves {0,2,3}.
			var lastInsertedRowsSorted = new HashSet<int>();
			for (var index = batch.EndIndex; index <= batch.StartIndex; index++) {
				lastInsertedRowsSorted.Add(index);
			}

			var rows = new List<DataRow>();
			foreach (DataRow row in dataTable.Rows) {
				if (row["$action"].ToString() == "INSERT") {
					rows.Add(row);

					if (!batch.Operation.Context.IsTableResolved)
						continue;

					var index = Convert.ToInt32(row["ZZZ_Index"]);
					var indexRow = indexTable.NewRow();
					indexRow["ZZZ_Index"] = index;
					indexTable.Rows.Add(indexRow);
				}
				else if (row["$action"].ToString() == "UPDATE") {
					var bulk = batch.Operation;
					var index = Convert.ToInt32(row["ZZZ_Index"]);
					lastInsertedRowsSorted.Remove(index);

					foreach (var column in bulk.Context.Filters) {
						var value = row[column.DefaultExpression + "_zzzinserted"];
						batch.Mappings.SetValue(index, column.Converter, value);
					}
				}
			}

			// INSERT rows carry no usable index here, so the nth INSERT row in result order is
			// matched with the nth smallest remaining index. With {0,2,3} and two INSERT rows,
			// they map to 0 and 2. There must be at least as many remaining indexes as INSERT
			// rows, or the list indexer throws.
			var lastInsertedRowsSortedListIndex = lastInsertedRowsSorted.ToList().OrderBy(x => x).ToList();

			if (lastInsertedRowsSortedListIndex.Count > 0) {
				for (int arrayIndex = 0; arrayIndex < rows.Count; arrayIndex++) {
					var row = rows[arrayIndex];
					var index = lastInsertedRowsSortedListIndex[arrayIndex];
					foreach (var column in batch.Operation.Context.Filters) {
						var value = row[column.DefaultExpression + "_zzzinserted"];
						batch.Mappings.SetValue(index, column.Converter, value);
					}
				}
			}
		}
		else {
			// Outside merge, the result table itself becomes batch.Table, except that an Update
			// with two result sets uses the first one instead.
			if (batch.Operation.Context.IsTableResolved) {
				batch.Table = dataTable;

				if (dataSet.Tables.Count == 2 && batch.Operation.ActionType == BulkOperationActionType.Update) {
					batch.Table = dataSet.Tables[0];
				}
			}

			// INSERT rows are placed by position: index = EndIndex + rowIndex, and rowIndex also
			// counts UPDATE rows. For example, EndIndex 10 and an INSERT at result row 2 write to
			// index 12. This relies on the result rows arriving in source order.
			for (int rowIndex = 0; rowIndex < dataTable.Rows.Count; rowIndex++) {
				var row = dataTable.Rows[rowIndex];

				if (row["$action"].ToString() == "INSERT") {
					var bulk = batch.Operation;
					var index = batch.EndIndex + rowIndex;
					foreach (var column in bulk.Context.Filters) {
						var value = row[column.DefaultExpression + "_zzzinserted"];
						batch.Mappings.SetValue(index, column.Converter, value);
					}
				}
				else if (row["$action"].ToString() == "UPDATE") {
					var bulk = batch.Operation;
					// UPDATE rows carry their own ZZZ_Index and are written back to exactly that
					// index.
					var index = Convert.ToInt32(row["ZZZ_Index"]);
					foreach (var column in bulk.Context.Filters) {
						var value = row[column.DefaultExpression + "_zzzinserted"];
						batch.Mappings.SetValue(index, column.Converter, value);
					}
				}
			}
		}
	}

	public override void BeforeDeleteCommand(BulkBatch batch, DbCommand dbCommand) {
		Helpers.AppendDeleteCommand(batch, dbCommand);
	}

	public override void AfterDeleteCommand(BulkBatch batch, DbCommand dbCommand) {
		Helpers.AppendSynchronizeCommand(batch, dbCommand);
	}

	/// <summary>
	/// Result sets are read only when rows affected are required or generated values must be copied
	/// back. A Delete operation needs the copy only when its table is resolved; otherwise the
	/// command runs as a plain non-query.
	/// </summary>
	public override void FinishDeleteCommand(BulkBatch batch, DbCommand dbCommand) {
		var containsInsert = batch.Operation.Context.Filters.Count > 0
			&& (batch.Operation.ActionType != BulkOperationActionType.Delete
				|| batch.Operation.Context.IsTableResolved);

		if (batch.Operation.RequiresRowsAffected || containsInsert) {
			// Get data set
			var dataSet = CreateDataSet(dbCommand, batch.Operation);

			if (batch.Operation.RequiresRowsAffected) {
				CreateAuditEntries(batch.Operation, dataSet);
			}

			if (containsInsert) {
				// The last table is renamed to the ActionType so that ApplyMergedValues can
				// recognise a merge by the table's name.
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = batch.Operation.ActionType.ToString();
				ApplyMergedValues(batch, dataSet);
			}
		}
		else {
			ExecuteCommand(dbCommand, batch.Operation);
		}
	}

	/// <summary>
	/// Delete all rows in destination returned by the query.
	/// </summary>
	public override void ProcessDeleteFromQuery(BulkBatch batch) {
		var bulk = batch.Operation;
		// The @(Model...) placeholders are filled later by plain string replacement, not by SQL
		// parameters.
		var sqlQuery = "DELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";

		// Cached operations are rejected before any SQL is built or run.
		if (batch.Operation.IsCached) {
			throw new Exception("Currently not supported for MySQL. Use http://bulk-toolkit.example/ instead.");
		}

		var dataContext = Helpers.CreateMappingSource(batch);
		var query = bulk.BuildSourceQuery(dataContext);

		// Key columns come from Context.Warnings, and the source query is projected down to them.
		// Keys A and B give "new (A,B)" and the join "StagingTable.A = DestinationTable.A AND
		// StagingTable.B = DestinationTable.B".
		var keyNames = bulk.Context.Warnings.Select(x => x.Converter.ToString()).ToList();
		var keySelect = string.Join(",", keyNames);
		query = DynamicQueryHelper.Select(query, "new (" + keySelect + ")", new object[0]);

		var primaryKeyStagingJoin = string.Join(" AND ", keyNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

		var commandContext = dataContext.GetCommand(query);
		commandContext.CommandText = sqlQuery
			.Replace("@(Model.DestinationTableName)", bulk.Context.MappedName)
			.Replace("@(Model.StagingTable)", commandContext.CommandText)
			.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin);
		// Converts bracket quoting to MySQL backticks. The "[`" and "`]" pairs are replaced first,
		// so "[`Name`]" and "[Name]" both end up as "`Name`" rather than gaining doubled
		// backticks.
		commandContext.CommandText = commandContext.CommandText
			.Replace("[`", "`")
			.Replace("[", "`")
			.Replace("`]", "`")
			.Replace("]", "`");

		using (DbCommand dbCommand = commandContext)
		{
			dbCommand.Transaction = batch.Transaction;

			// Process with Command Timeout
			dbCommand.CommandTimeout = batch.Operation.Context.Timeout;

			var executeRead = true;
			int totalRowAffected = 0;

			// Reruns the same DELETE until a pass reports no affected rows. Each pass checks for
			// cancellation before it runs and raises DeleteFromQueryExecuted after it.
			// RowsAffected receives the sum of all passes.
			while (executeRead)
			{
				// Check for abort
				batch.Operation.OperationCancellation.ThrowIfCancellationRequested();

				// Execute query
				int rowAffected = ExecuteCommand(dbCommand, bulk);

				// Increase rows affected
				totalRowAffected += rowAffected;

				// Exit loop when at end
				executeRead = rowAffected > 0;

				// Fire Event
				if (batch.Operation.DeleteFromQueryExecuted != null)
				{
					batch.Operation.DeleteFromQueryExecuted(batch.Operation);
				}
			}

			// Set rows affected
			batch.Operation.RowsAffected = totalRowAffected;
		}
	}

	public override void BeforeInsertCommand(BulkBatch batch, DbCommand dbCommand) {
		Helpers.AppendInsertCommand(batch, dbCommand);
	}

	public override void AfterInsertCommand(BulkBatch batch, DbCommand dbCommand) {
		Helpers.AppendSynchronizeInsertCommand(batch, dbCommand);
	}

	/// <summary>
	/// Follows the same choice as FinishDeleteCommand, except that the copy-back test ignores
	/// IsTableResolved.
	/// </summary>
	public override void FinishInsertCommand(BulkBatch batch, DbCommand dbCommand) {
		if (batch.Operation.RequiresRowsAffected
			|| (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)) {
			var dataSet = CreateDataSet(dbCommand, batch.Operation);

			if (batch.Operation.RequiresRowsAffected) {
				CreateAuditEntries(batch.Operation, dataSet);
			}

			if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete) {
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = batch.Operation.ActionType.ToString();
				ApplyMergedValues(batch, dataSet);
			}
		}
		else {
			ExecuteCommand(dbCommand, batch.Operation);
		}
	}

	public override void BeforeMergeCommand(BulkBatch batch, DbCommand dbCommand) {
		Helpers.AppendMergeCommand(batch, dbCommand);
	}

	public override void AfterMergeCommand(BulkBatch batch, DbCommand dbCommand) {
		Helpers.AppendSynchronizeMergeCommand(batch, dbCommand);
	}

	public override void FinishMergeCommand(BulkBatch batch, DbCommand dbCommand) {
		// A Synchronize batch with StartIndex of -1 or less returns without ever executing the
		// command.
		if (batch.Operation.ActionType == BulkOperationActionType.Synchronize && batch.StartIndex <= -1) {
			return;
		}

		if (batch.Operation.RequiresRowsAffected
			|| (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)) {
			// Get data set
			var dataSet = CreateDataSet(dbCommand, batch.Operation);

			var containsInsert = batch.Operation.Context.Filters.Count > 0;
			var containsSoftDelete = batch.Operation.RequiresRowsAffected || batch.Operation.Context.IsTableResolved;
			// This counts as a transaction if the operation has its own, if an ambient
			// System.Transactions transaction exists, or if IsDeferred2 is set.
			var hasTransaction = batch.Operation.Transaction != null
				|| System.Transactions.Transaction.Current != null
				|| batch.Operation.IsDeferred2;
			// Output is read when the target table defines no OutputColumns, or when the batch
			// explicitly enables output.
			var outputAllowed = batch.Operation.Context.TargetTable.OutputColumns == null
				|| (batch.IsOutputEnabled.HasValue && batch.IsOutputEnabled.Value);
			var moveRows = false;

			// This branch needs at least two result tables: the second-to-last holds updated rows
			// and the last holds inserted ones. A TOCHECK row becomes UPDATE if its index is among
			// the updated rows, else INSERT. For example, with updated index 4 and TOCHECK rows 4
			// and 7, row 4 becomes UPDATE and row 7 becomes INSERT.
			if ((containsSoftDelete || (containsInsert && batch.Operation.EnableStreaming)) && outputAllowed) {
				var updateDataTable = dataSet.Tables[dataSet.Tables.Count - 2];
				var insertDataTable = dataSet.Tables[dataSet.Tables.Count - 1];

				// Update DataTable is the base object
				var primaryKeyInitialValues = new HashSet<int>();
				foreach (DataRow row in updateDataTable.Rows) {
					primaryKeyInitialValues.Add(Convert.ToInt32(row["ZZZ_Index"]));
				}

				foreach (DataRow row in insertDataTable.Rows) {
					if (row["$action"].ToString().Equals("TOCHECK", StringComparison.OrdinalIgnoreCase)) {
						var primaryKey = Convert.ToInt32(row["ZZZ_Index"]);
						row["$action"] = primaryKeyInitialValues.Contains(primaryKey) ? "UPDATE" : "INSERT";
					}
				}

				// When streaming, rows resolved as UPDATE are first collected and then removed
				// from the insert table. Removing them during the indexed loop would shift the
				// rows and skip some.
				if (batch.Operation.EnableStreaming) {
					var rowsToRemove = new List<DataRow>();
					for (var index = 0; index < insertDataTable.Rows.Count; index++) {
						var row = insertDataTable.Rows[index];
						if (row["$action"].ToString() == "UPDATE") {
							rowsToRemove.Add(row);
						}
					}

					foreach (var rowToRemove in rowsToRemove) {
						insertDataTable.Rows.Remove(rowToRemove);
					}
				}
			}
			else {
				// Rows are merged only when no transaction is present. A single result table has
				// nothing to merge, so the flag is cleared in that case.
				moveRows = containsSoftDelete
					? !hasTransaction
					: containsInsert && !hasTransaction;

				if (moveRows && dataSet.Tables.Count == 1) {
					moveRows = false;
				}
			}

			if (moveRows) {
				// Move row to Updatetable
				var updateDataTable = dataSet.Tables[dataSet.Tables.Count - 2];
				var insertDataTable = dataSet.Tables[dataSet.Tables.Count - 1];

				foreach (DataRow row in insertDataTable.Rows) {
					updateDataTable.ImportRow(row);
				}

				dataSet.Tables.Remove(insertDataTable);
			}

			// Audit entries are built only after TOCHECK actions are resolved and the tables are
			// merged, so every row has a final action by then.
			if (batch.Operation.RequiresRowsAffected) {
				CreateAuditEntries(batch.Operation, dataSet);
			}

			if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete) {
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = batch.Operation.ActionType.ToString();
				ApplyMergedValues(batch, dataSet);
			}
		}
		else {
			ExecuteCommand(dbCommand, batch.Operation);
		}
	}

	/// <summary>
	/// Builds an empty Parameters table with one column per Warnings collation and, when Notices
	/// exist, a Sequence table with SubsetPrefix-named columns. It then loads the distinct
	/// destination keys into batch.Translator for ProcessSynchronizeOperation.
	/// </summary>
	public override void PrepareSynchronizeOperation(BulkBatch batch) {
		var bulk = batch.Operation;
		var hasNotices = bulk.Context.Notices.Count > 0;

		var parameterTable = new DataTable();
		batch.Parameters = parameterTable;

		foreach (var column in bulk.Context.Warnings) {
			parameterTable.Columns.Add(column.Collation);
		}

		if (hasNotices) {
			var sequenceTable = new DataTable();

			foreach (var column in bulk.Context.Notices) {
				sequenceTable.Columns.Add(BulkSubsetOperationBase.SubsetPrefix + column.DefaultExpression);
			}

			batch.Sequence = sequenceTable;
		}

		var sqlQuery = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) AS DestinationTable @(Model.DestinationTableFilterFormula)";

		// Key columns are listed first, followed by each Notices column aliased with the prefix.
		// For example, key Id and notice Region give "Id, Region AS " + SubsetPrefix + "Region".
		var primaryKeys = string.Join(", ", bulk.Context.Warnings.Select(x => x.Collation));
		primaryKeys = primaryKeys + (hasNotices
			? ", " + string.Join(", ", bulk.Context.Notices.Select(x => x.Collation + " AS " + BulkSubsetOperationBase.SubsetPrefix + x.DefaultExpression))
			: "");

		// An empty or null filter formula adds no WHERE clause, so every destination row is read.
		var filterFormula = string.IsNullOrEmpty(bulk.SynchronizeDeleteDestinationTableFilterFormula)
			? ""
			: "WHERE " + bulk.SynchronizeDeleteDestinationTableFilterFormula;

		sqlQuery = sqlQuery
			.Replace("@(Model.PrimaryKeys)", primaryKeys)
			.Replace("@(Model.DestinationTable)", bulk.Context.MappedName)
			.Replace("@(Model.DestinationTableFilterFormula)", filterFormula);

		// The command runs on the batch adapter's connection and transaction, so the read sees
		// that transaction's own changes.
		var dbCommand = batch.Adapter.Connection.CreateCommand();
		dbCommand.CommandTimeout = bulk.Context.Timeout;
		dbCommand.Transaction = batch.Transaction;
		dbCommand.CommandText = sqlQuery;

		var destinationTable = FillDataTable(dbCommand, bulk);
		batch.Translator = destinationTable;
	}

	/// <summary>
	/// Finds destination rows whose key is missing from the source rows in Parameters. When Notices
	/// exist, it keeps only those rows whose subset values appear in Sequence. It then removes them
	/// with a nested BulkDelete, or marks them with a nested BulkUpdate when a soft-delete formula
	/// is set.
	/// </summary>
	public override void ProcessSynchronizeOperation(BulkBatch batch) {
		var sourceTable = (DataTable)batch.Parameters;
		var destinationTable = (DataTable)batch.Translator;
		DataTable sequenceTable = null;
		var hasNotices = batch.Operation.Context.Notices.Count > 0;

		if (hasNotices) {
			sequenceTable = (DataTable)batch.Sequence;
		}

		// Keys join the string form of each non-subset column with ";zzz;", with DBNull treated as
		// "". For example, Id 5 and Code "A" give "5;zzz;A". Rows whose values are all empty are
		// skipped.
		var destinationRowsByKey = new Dictionary<string, DataRow>();

		if (destinationTable.Rows.Count > 0) {
			foreach (DataRow row in destinationTable.Rows) {
				var values = new List<string>();

				foreach (DataColumn column in destinationTable.Columns) {
					if (hasNotices
						&& batch.Operation.Context.Notices.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DefaultExpression).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
						continue;

					values.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
				}

				if (!string.IsNullOrEmpty(string.Join("", values))) {
					var key = string.Join(";zzz;", values);
					destinationRowsByKey.Add(key, row);
				}
			}

			// Source keys match destination keys only because both tables list the Warnings
			// columns in the same order. The values must also format to the same text; every match
			// removes that destination row from the candidates.
			foreach (DataRow row in sourceTable.Rows) {
				var values = new List<string>();

				foreach (DataColumn column in sourceTable.Columns) {
					values.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
				}

				if (!string.IsNullOrEmpty(string.Join("", values))) {
					var key = string.Join(";zzz;", values);
					destinationRowsByKey.Remove(key);
				}
			}
		}

		var rowsToDelete = destinationRowsByKey.Select(x => x.Value).ToList();

		// Destination rows are grouped by their subset values. Groups whose subset key is absent
		// from Sequence are taken out of the delete list. For example, if Sequence holds only
		// Region "EU", destination rows in "US" are kept.
		if (hasNotices) {
			var destinationRowsBySubsetKey = new Dictionary<string, List<DataRow>>();
			var subsetKeys = new HashSet<string>();

			if (destinationTable.Rows.Count > 0) {
				foreach (DataRow row in destinationTable.Rows) {
					var values = new List<string>();

					foreach (DataColumn column in destinationTable.Columns) {
						if (batch.Operation.Context.Notices.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DefaultExpression).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase)) {
							values.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
						}
					}

					List<DataRow> subsetRows = null;
					var key = string.Join(";zzz;", values);

					if (destinationRowsBySubsetKey.TryGetValue(key, out subsetRows)) {
						subsetRows.Add(row);
					}
					else {
						destinationRowsBySubsetKey.Add(key, new List<DataRow> { row });
					}
				}
			}

			// sequenceTable is never null here, because hasNotices guarantees that
			// PrepareSynchronizeOperation built it.
			if (sequenceTable.Rows.Count > 0) {
				foreach (DataRow row in sequenceTable.Rows) {
					var values = new List<string>();

					foreach (DataColumn column in sequenceTable.Columns) {
						values.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
					}

					var key = string.Join(";zzz;", values);

					if (!subsetKeys.Contains(key)) {
						subsetKeys.Add(key);
					}
				}
			}

			foreach (var pair in destinationRowsBySubsetKey) {
				if (!subsetKeys.Contains(pair.Key)) {
					foreach (var row in pair.Value) {
						rowsToDelete.Remove(row);
					}
				}
			}
		}

		// The nested update shares this batch's connection, transaction, batch size and result
		// containers, so its counts, audit entries and log go to the parent operation. It runs in
		// place of the hard delete below.
		if (!string.IsNullOrEmpty(batch.Operation.SynchronizeSoftDeleteFormula)) {
			var bulkOperation = new BulkOperation();
			bulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true;
			bulkOperation.SynchronizeSoftDeleteFormula = batch.Operation.SynchronizeSoftDeleteFormula;
			bulkOperation.DataSource = rowsToDelete;
			bulkOperation.Connection = batch.Adapter.Connection;
			bulkOperation.Transaction = batch.Transaction;
			bulkOperation.BatchSize = batch.Operation.BatchSize;
			bulkOperation.DestinationTableName = batch.Operation.Context.MappedName;

			if (batch.Operation.UseAudit) {
				bulkOperation.UseAudit = true;
				bulkOperation.AuditEntries = batch.Operation.AuditEntries;
			}

			if (batch.Operation.UseRowsAffected) {
				bulkOperation.UseRowsAffected = true;
				bulkOperation.ResultInfo = batch.Operation.ResultInfo;
			}

			if (batch.Operation.UseLogDump) {
				bulkOperation.UseLogDump = true;
				bulkOperation.LogDump = batch.Operation.LogDump;
			}

			if (batch.Operation.Log != null) {
				bulkOperation.Log = batch.Operation.Log;
			}

			// Only key columns are mapped; the prefixed subset columns are skipped because they
			// are not columns of the destination table.
			foreach (DataColumn column in destinationTable.Columns) {
				// Skip columns
				if (hasNotices
					&& batch.Operation.Context.Notices.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DefaultExpression).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
					continue;

				bulkOperation.ColumnMappings.Add(column.ColumnName, true);
			}

			bulkOperation.BulkUpdate();
			return;
		}

		// Without a soft-delete formula, the remaining rows are removed by a nested BulkDelete
		// configured the same way.
		var deleteOperation = new BulkOperation();
		deleteOperation.DataSource = rowsToDelete;
		deleteOperation.Connection = batch.Adapter.Connection;
		deleteOperation.Transaction = batch.Transaction;
		deleteOperation.BatchSize = batch.Operation.BatchSize;
		deleteOperation.DestinationTableName = batch.Operation.Context.MappedName;

		if (batch.Operation.UseAudit) {
			deleteOperation.UseAudit = true;
			deleteOperation.AuditEntries = batch.Operation.AuditEntries;
		}

		if (batch.Operation.UseRowsAffected) {
			deleteOperation.UseRowsAffected = true;
			deleteOperation.ResultInfo = batch.Operation.ResultInfo;
		}

		if (batch.Operation.UseLogDump) {
			deleteOperation.UseLogDump = true;
			deleteOperation.LogDump = batch.Operation.LogDump;
		}

		if (batch.Operation.Log != null) {
			deleteOperation.Log = batch.Operation.Log;
		}

		foreach (DataColumn column in destinationTable.Columns) {
			// Skip columns
			if (hasNotices
				&& batch.Operation.Context.Notices.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DefaultExpression).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
				continue;

			deleteOperation.ColumnMappings.Add(column.ColumnName, true);
		}

		deleteOperation.BulkDelete();
	}

	public override void BeforeUpdateCommand(BulkBatch batch, DbCommand dbCommand) {
		Helpers.AppendUpdateCommand(batch, dbCommand);
	}

	public override void AfterUpdateCommand(BulkBatch batch, DbCommand dbCommand) {
		Helpers.AppendBulkRetryCommand(batch, dbCommand);
	}

	/// <summary>
	/// Follows the same read-or-execute choice as FinishInsertCommand.
	/// </summary>
	public override void FinishUpdateCommand(BulkBatch batch, DbCommand dbCommand) {
		if (batch.Operation.RequiresRowsAffected
			|| (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)) {
			var dataSet = CreateDataSet(dbCommand, batch.Operation);

			if (batch.Operation.RequiresRowsAffected) {
				CreateAuditEntries(batch.Operation, dataSet);
			}

			if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete) {
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = batch.Operation.ActionType.ToString();
				ApplyMergedValues(batch, dataSet);
			}
		}
		else {
			ExecuteCommand(dbCommand, batch.Operation);
		}
	}

	/// <summary>
	/// Pairs a statement row with the row reported for the same ZZZ_Index. TargetRow stays at its
	/// default when no such row was found.
	/// </summary>
	public class RowPair<T0, T1>
	{
		public T0 SourceRow;
		public T1 TargetRow;

		public RowPair() {
		}

		public RowPair(T0 sourceRow) {
			SourceRow = sourceRow;
		}

		public RowPair(T0 sourceRow, T1 targetRow) {
			SourceRow = sourceRow;
			TargetRow = targetRow;
		}
	}
}
