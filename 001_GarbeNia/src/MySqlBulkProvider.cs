/*
 * Runs the SQL for bulk insert, update, delete, merge and synchronize operations against MySQL,
 * using the MySqlDataAdapter and the MySQL lock statements. SQL text is appended through
 * BulkSqlGenerator by the Apply…Command and Apply…Options overrides, and the Apply…Result
 * overrides execute it. When output or auditing is needed, a result method reads every result set
 * into a DataSet. Those rows carry ZZZ_Index, $action and columns suffixed _zzzinserted or
 * _zzzdeleted. CreateAuditEntries turns them into audit entries and affected-row counts, and
 * SyncTempTable writes output values back through batch.Mappings. For synchronize, OnPrepare
 * caches destination keys on the batch, and OnSynchronizeCompleted later compares them and runs a
 * nested bulk delete or soft-delete update.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class MySqlBulkProvider : BulkExecutor4
{
	/// <summary>
	/// Builds the SQL text only. Every Apply…Command and Apply…Options override below forwards to
	/// one of its Append… methods, and none of them executes anything.
	/// </summary>
	internal BulkSqlGenerator SqlHelper = new BulkSqlGenerator();

	/// <summary>
	/// Opens its own connection context just to release locks, and disposes it when done, so it
	/// does not depend on a holder from the caller.
	/// </summary>
	public override void RestorePendingColumns(BulkBatch batch)
	{
		using (var connectionHolder = CreateConnectionContext(batch))
		{
			ReleaseTableLocks(batch, connectionHolder);
		}
	}

	/// <summary>
	/// Uses the batch timeout and active transaction so the release runs in the same session and
	/// transaction that took the locks.
	/// </summary>
	public void ReleaseTableLocks(BulkBatch batch, ConnectionHolder connectionHolder)
	{
		using (var command = connectionHolder.Connection.CreateCommand())
		{
			command.CommandTimeout = batch.Operation.Context.BatchTimeout;
			command.Transaction = batch.ActiveTransaction;

			// With forced output, only the named lock keyed by batch.TemporaryTableName is
			// released and UNLOCK TABLES is skipped. Without it, only UNLOCK TABLES runs. Reading
			// .Value requires ForceOutput to hold a value.
			if (batch.ForceOutput.Value)
			{
				try
				{
					command.CommandText = "SELECT RELEASE_LOCK('@(Model.ZZZNameLock)') into @ZZZ_notPrint2;".Replace("@(Model.ZZZNameLock)", batch.TemporaryTableName);
					command.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					// A failure on a closed connection is swallowed, because the closed session no
					// longer holds anything. A failure on an open one is rethrown with the SQL
					// text, because locks may still be held.
					if (connectionHolder.Connection.State != ConnectionState.Closed)
					{
						throw new Exception("Oops! The following statement " + command.CommandText + " failed. One or more tables may still be locked, and the connection remains open.", ex);
					}
				}

				return;
			}

			// Errors from UNLOCK TABLES are ignored, so releasing table locks never raises.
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
	/// Tables[0] holds the main action rows and the optional Tables[1] holds output rows. The two
	/// are joined on ZZZ_Index into RowPair objects, with Item1 as the action row and Item2 as the
	/// output row. Each pair then counts as one Total plus Inserted, Updated, SoftDeleted or
	/// Deleted, based on Item1's $action. Counts are always recorded, but entries go to AuditBag
	/// only when UseAudit is set.
	/// </summary>
	public void CreateAuditEntries(BulkOperation bulk, DataSet dataAudit)
	{
		var dt = dataAudit.Tables[0];
		var dtOutput = dataAudit.Tables.Count > 1 ? dataAudit.Tables[1] : null;

		// get all audit rows
		var dataList = new List<RowPair<DataRow, DataRow>>();

		// generate pair insert/update
		var dicData = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();
		// Every row gets its own pair, even when an index repeats. dicData lists all pairs per
		// index so that one output row can complete each of them.
		foreach (DataRow drInsert in dt.Rows)
		{
			var rowIndex = Convert.ToInt32(drInsert["ZZZ_Index"]);

			if (!dicData.ContainsKey(rowIndex))
			{
				// first time
				var tuple = new RowPair<DataRow, DataRow>(drInsert);

				dataList.Add(tuple);
				dicData.Add(rowIndex, new List<RowPair<DataRow, DataRow>> { tuple });
			}
			else
			{
				// second time
				var tupleList = dicData[rowIndex];
				var tuple = new RowPair<DataRow, DataRow>(drInsert);
				dataList.Add(tuple);
				tupleList.Add(tuple);
			}
		}

		// generate output insert/update
		if (dtOutput != null)
		{
			foreach (DataRow drInsert in dtOutput.Rows)
			{
				var rowIndex = Convert.ToInt32(drInsert["ZZZ_Index"]);

				// A matching output row becomes Item2 of every pair with that index, and a later
				// output row with the same index overwrites an earlier one. For example, an UPDATE
				// at index 3 in Tables[0] paired with output index 3 takes its old values from the
				// first row and its new values from the second.
				if (dicData.ContainsKey(rowIndex))
				{
					// update
					foreach (var el in dicData[rowIndex])
						el.Item2 = drInsert;
				}
				else if (drInsert["$action"].ToString() != "UPDATE")
				{
					// insert
					var tuple = new RowPair<DataRow, DataRow>(drInsert);

					dataList.Add(tuple);

					dicData.Add(rowIndex, new List<RowPair<DataRow, DataRow>> { tuple });
				}
			}
		}

		// dataList keeps the order in which pairs were created: Tables[0] rows first, then
		// output-only rows that are not UPDATE.
		foreach (var data in dataList)
		{
			var drInsert = data.Item1;
			var drUpdate = data.Item2;
			AuditEntry auditEntry = null;

			// add to audit
			{
				// Total is incremented before $action is checked, so a row with any other action
				// still counts toward Total and nothing else.
				bulk.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);
				if (drInsert["$action"].ToString() == "INSERT")
				{
					bulk.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, 1);

					auditEntry = new AuditEntry
					{
						TableName = bulk.Context.TableName,
						RawTableName = bulk.GetRawTableName(),
						Date = DateTime.Now,
						Action = AuditActionType.Insert,
						Values = new List<AuditEntryItem>()
					};
					foreach (var pk in bulk.Context.PrimaryKeyColumns)
					{
						var value = drInsert[pk.Name + "_zzzinserted"];
						auditEntry.Values.Add(new AuditEntryItem
						{
							ColumnName = pk.Name,
							NewValue = value
						});
					}
				}
				else if (drInsert["$action"].ToString() == "UPDATE")
				{
					// The flag is set only by the nested update that OnSynchronizeCompleted starts
					// for soft deletes, so such updates are counted as SoftDeleted instead of
					// Updated.
					if (bulk.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
					{
						bulk.RecordRowsAffected(BulkOperation.AffectedKind.SoftDeleted, 1);
						auditEntry = new AuditEntry
						{
							TableName = bulk.Context.TableName,
							RawTableName = bulk.GetRawTableName(),
							Date = DateTime.Now,
							Action = AuditActionType.SoftDelete,
							Values = new List<AuditEntryItem>()
						};
					}
					else
					{
						bulk.RecordRowsAffected(BulkOperation.AffectedKind.Updated, 1);
						auditEntry = new AuditEntry
						{
							TableName = bulk.Context.TableName,
							RawTableName = bulk.GetRawTableName(),
							Date = DateTime.Now,
							Action = AuditActionType.Update,
							Values = new List<AuditEntryItem>()
						};
					}

					foreach (var pk in bulk.Context.OutputDeletedColumns)
					{
						var oldValue = drInsert[pk.Name + "_zzzdeleted"];

						// The check sits inside the column loop, so an UPDATE with no Item2 throws
						// only when OutputDeletedColumns is not empty.
						if (drUpdate == null)
							throw new Exception("Oops! a null DataRow has been found in the method 'CreateAuditEntry.CreateAuditEntry'.");

						var newValue = drUpdate[pk.Name + "_zzzinserted"];

						auditEntry.Values.Add(new AuditEntryItem
						{
							ColumnName = pk.Name,
							OldValue = oldValue,
							NewValue = newValue
						});
					}
				}
				else if (drInsert["$action"].ToString() == "DELETE")
				{
					bulk.RecordRowsAffected(BulkOperation.AffectedKind.Deleted, 1);
					auditEntry = new AuditEntry
					{
						TableName = bulk.Context.TableName,
						RawTableName = bulk.GetRawTableName(),
						Date = DateTime.Now,
						Action = AuditActionType.Delete,
						Values = new List<AuditEntryItem>()
					};
					foreach (var pk in bulk.Context.OutputDeletedColumns)
					{
						var oldValue = drInsert[pk.Name + "_zzzdeleted"];

						auditEntry.Values.Add(new AuditEntryItem
						{
							ColumnName = pk.Name,
							OldValue = oldValue
						});
					}
				}
			}

			// Counters above are recorded even when auditing is off. Only the entry itself depends
			// on UseAudit.
			if (bulk.UseAudit)
			{
				bulk.AuditBag.Add(auditEntry);
			}
		}
	}

	public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
	{
		return new ConnectionInitializer03(batch.Operation);
	}

	/// <summary>
	/// Every result set of the command is loaded into one DataSet. When logging is on, completion
	/// is logged as the table count, e.g. "2 tables".
	/// </summary>
	public virtual DataSet ExecuteDataSet(DbCommand command, BulkOperation bulk)
	{
		var ds = new DataSet();

		if (bulk.IsLoggingRequired())
		{
			bulk.LogCommandExecuting(command);
		}
		using (var reader = command.ExecuteReader())
		{
			MySqlDataAdapter.Fill(reader, ds);
		}
		if (bulk.IsLoggingRequired())
		{
			bulk.LogCommandCompleted(command, ds.Tables.Count + " tables");
		}

		return ds;
	}

	/// <summary>
	/// Same as ExecuteDataSet, but for a single table, and completion is logged as the row count,
	/// e.g. "15 rows".
	/// </summary>
	public virtual DataTable ExecuteDataTable(DbCommand command, BulkOperation bulk)
	{
		var dataTable = new DataTable();

		if (bulk.IsLoggingRequired())
		{
			bulk.LogCommandExecuting(command);
		}
		using (var reader = command.ExecuteReader())
		{
			MySqlDataAdapter.Fill(reader, dataTable);
		}
		if (bulk.IsLoggingRequired())
		{
			bulk.LogCommandCompleted(command, dataTable.Rows.Count + " rows");
		}

		return dataTable;
	}

	/// <summary>
	/// Returns ExecuteNonQuery's affected-row count and logs that number when logging is on.
	/// </summary>
	public virtual int ExecuteCommand(DbCommand command, BulkOperation bulk)
	{
		if (bulk.IsLoggingRequired())
		{
			bulk.LogCommandExecuting(command);
		}
		var result = command.ExecuteNonQuery();
		if (bulk.IsLoggingRequired())
		{
			bulk.LogCommandCompleted(command, result.ToString());
		}

		return result;
	}

	/// <summary>
	/// Writes database output values back to source rows through batch.Mappings.SetValue(rowIndex,
	/// col.Binding, value). The branch depends on the last table's name, which callers set to the
	/// action type, so only "Merge" takes the first path.
	/// </summary>
	internal void SyncTempTable(BulkBatch batch, DataSet copyData)
	{
		// With exactly two tables, the second holds the action rows. Otherwise the first one does.
		var dataTableMerge = copyData.Tables.Count == 2 ? copyData.Tables[1] : copyData.Tables[0];

		// BulkMerge
		if (dataTableMerge.TableName == BulkOperationActionType.Merge.ToString())
		{
			// Set DataTable Source for output
			var dt = new DataTable();
			// For virtual identity, BatchTable becomes a table that holds only ZZZ_Index: one row
			// per Tables[0] row, plus one per INSERT row added below.
			if (batch.Operation.Context.IsVirtualIdentity)
			{
				dt.Columns.Add(new DataColumn("ZZZ_Index"));
				batch.BatchTable = dt;

				foreach (DataRow dr in copyData.Tables[0].Rows)
				{
					var rowIndex = Convert.ToInt32(dr["ZZZ_Index"]);
					var drTarget = dt.NewRow();

					drTarget["ZZZ_Index"] = rowIndex;

					dt.Rows.Add(drTarget);
				}
			}

			// Candidate row indexes run from RowCount to BatchNumber inclusive. For example,
			// RowCount 10 and BatchNumber 14 give {10, 11, 12, 13, 14}.
			var set = new HashSet<int>();
			for (var i = batch.RowCount; i <= batch.BatchNumber; i++)
			{
				set.Add(i);
			}

			var insertedRows = new List<DataRow>();
			foreach (DataRow dr in dataTableMerge.Rows)
			{
				if (dr["$action"].ToString() == "INSERT")
				{
					insertedRows.Add(dr);

					if (!batch.Operation.Context.IsVirtualIdentity)
						continue;

					var rowIndex = Convert.ToInt32(dr["ZZZ_Index"]);
					var drTarget = dt.NewRow();

					drTarget["ZZZ_Index"] = rowIndex;

					dt.Rows.Add(drTarget);
				}
				else if (dr["$action"].ToString() == "UPDATE")
				{
					var bulk = batch.Operation;

					var rowIndex = Convert.ToInt32(dr["ZZZ_Index"]);
					// An UPDATE row names its own source index, so that index is no longer free
					// for inserted rows.
					set.Remove(rowIndex);

					foreach (var col in bulk.Context.OutputColumns)
					{
						var value = dr[col.Name + "_zzzinserted"];
						batch.Mappings.SetValue(rowIndex, col.Binding, value);
					}
				}
			}

			// INSERT missing items

			var listRows = set.ToList();
			// HashSet order is not defined, so the free indexes are sorted. Inserts then fill them
			// by position: with updates at 11 and 13, the free list is [10, 12, 14], and the first
			// three INSERT rows map to 10, 12 and 14.
			var listRows2 = listRows.OrderBy(x => x).ToList();

			if (listRows2.Count > 0)
			{
				// INSERT
				for (var index = 0; index < insertedRows.Count; index++)
				{
					var drSource = insertedRows[index];
					var rowIndex = listRows2[index];
					var bulk = batch.Operation;

					foreach (var col in bulk.Context.OutputColumns)
					{
						var value = drSource[col.Name + "_zzzinserted"];
						batch.Mappings.SetValue(rowIndex, col.Binding, value);
					}
				}
			}
		}
		else
		{
			// For virtual identity, BatchTable becomes the action table, except for an Update with
			// two tables, where the first table is used.
			if (batch.Operation.Context.IsVirtualIdentity)
			{
				batch.BatchTable = dataTableMerge;
				if (copyData.Tables.Count == 2 && batch.Operation.ActionType == BulkOperationActionType.Update)
					batch.BatchTable = copyData.Tables[0];
			}

			for (var index = 0; index < dataTableMerge.Rows.Count; index++)
			{
				var drSource = dataTableMerge.Rows[index];
				if (drSource["$action"].ToString() == "INSERT")
				{
					var bulk = batch.Operation;
					// An INSERT row's target is RowCount plus its position in the whole table,
					// counting UPDATE rows as well. For example, RowCount 100 and position 2 give
					// index 102.
					var rowIndex = batch.RowCount + index;

					foreach (var col in bulk.Context.OutputColumns)
					{
						var value = drSource[col.Name + "_zzzinserted"];
						batch.Mappings.SetValue(rowIndex, col.Binding, value);
					}
				}
				else if (drSource["$action"].ToString() == "UPDATE")
				{
					var bulk = batch.Operation;
					var rowIndex = Convert.ToInt32(drSource["ZZZ_Index"]);

					foreach (var col in bulk.Context.OutputColumns)
					{
						var value = drSource[col.Name + "_zzzinserted"];
						batch.Mappings.SetValue(rowIndex, col.Binding, value);
					}
				}
			}
		}
	}

	public override void ApplyDeleteCommand(BulkBatch batch, DbCommand command)
	{
		SqlHelper.AppendDeleteCommand(batch, command);
	}

	public override void ApplyDeleteOptions(BulkBatch batch, DbCommand command)
	{
		SqlHelper.AppendSynchronizeCommand(batch, command);
	}

	/// <summary>
	/// The command is read as data only when output or audit is wanted, and otherwise it is run as
	/// a non-query. Unlike the other result methods, a Delete still gets output here when virtual
	/// identity is on.
	/// </summary>
	public override void ApplyDeleteResult(BulkBatch batch, DbCommand command)
	{
		var bulk = batch.Operation;
		var hasOutput = bulk.Context.AllColumns.Count > 0 && (bulk.ActionType != BulkOperationActionType.Delete || bulk.Context.IsVirtualIdentity);

		if (bulk.ForceOutput | hasOutput)
		{
			var dataSet = ExecuteDataSet(command, bulk);

			if (bulk.ForceOutput)
			{
				CreateAuditEntries(bulk, dataSet);
			}

			if (hasOutput)
			{
				// Naming the last table after the action selects the branch inside SyncTempTable,
				// which tests for "Merge".
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = bulk.ActionType.ToString();
				SyncTempTable(batch, dataSet);
			}
		}
		else
		{
			ExecuteCommand(command, bulk);
		}
	}

	public override void ApplyInsertCommand(BulkBatch batch, DbCommand command)
	{
		SqlHelper.AppendInsertCommand(batch, command);
	}

	public override void ApplyInsertOptions(BulkBatch batch, DbCommand command)
	{
		SqlHelper.AppendSynchronizeDeleteCommand(batch, command);
	}

	/// <summary>
	/// Same flow as ApplyUpdateResult. &amp;&amp; binds tighter than ||, so forced output alone is
	/// enough to read results.
	/// </summary>
	public override void ApplySynchronizeCommand(BulkBatch batch, DbCommand command)
	{
		var bulk = batch.Operation;

		if (bulk.ForceOutput || bulk.Context.AllColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
		{
			var dataSet = ExecuteDataSet(command, bulk);

			if (bulk.ForceOutput)
			{
				CreateAuditEntries(bulk, dataSet);
			}

			if (bulk.Context.AllColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
			{
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = bulk.ActionType.ToString();
				SyncTempTable(batch, dataSet);
			}
		}
		else
		{
			ExecuteCommand(command, bulk);
		}
	}

	public override void ApplyMergeCommand(BulkBatch batch, DbCommand command)
	{
		SqlHelper.AppendMergeCommand(batch, command);
	}

	public override void ApplyMergeOptions(BulkBatch batch, DbCommand command)
	{
		SqlHelper.AppendSynchronizeMergeCommand(batch, command);
	}

	/// <summary>
	/// Reconciles the merge result sets before auditing and syncing. Rows are either resolved
	/// against the existing-rows table or the last two tables are combined.
	/// </summary>
	public override void ApplyMergeResult(BulkBatch batch, DbCommand command)
	{
		var bulk = batch.Operation;

		// For a synchronize batch with a BatchNumber of -1 or lower, the command is not executed
		// at all.
		if (bulk.ActionType == BulkOperationActionType.Synchronize && batch.BatchNumber <= -1)
		{
			return;
		}

		if (bulk.ForceOutput || bulk.Context.AllColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
		{
			var dataSet = ExecuteDataSet(command, bulk);
			var hasOutput = bulk.Context.AllColumns.Count > 0;
			var needIdentity = bulk.ForceOutput || bulk.Context.IsVirtualIdentity;

			// When the table has an identity column, this path also needs batch.HasIdentity to be
			// true. Otherwise the tables are combined instead.
			var identityReady = bulk.Context.InformationSchemaTable.IdentityColumn == null || batch.HasIdentity == true;
			var mergeTables = false;

			// This path needs at least two tables: the second-to-last lists indexes that already
			// existed, and the last holds the output rows.
			if ((needIdentity || hasOutput && bulk.IgnoreOnMergeUpdate) && identityReady)
			{
				var dataTableExisting = dataSet.Tables[dataSet.Tables.Count - 2];
				var dataTableOutput = dataSet.Tables[dataSet.Tables.Count - 1];

				var existingIndexes = new HashSet<int>();
				foreach (DataRow dr in dataTableExisting.Rows)
				{
					existingIndexes.Add(Convert.ToInt32(dr["ZZZ_Index"]));
				}

				// A TOCHECK row becomes UPDATE if its ZZZ_Index is in the existing set, and INSERT
				// otherwise. The match on "TOCHECK" ignores case.
				foreach (DataRow dr in dataTableOutput.Rows)
				{
					if (dr["$action"].ToString().Equals("TOCHECK", StringComparison.OrdinalIgnoreCase))
					{
						var rowIndex = Convert.ToInt32(dr["ZZZ_Index"]);
						dr["$action"] = existingIndexes.Contains(rowIndex) ? "UPDATE" : "INSERT";
					}
				}

				// UPDATE rows are collected first and removed afterwards, because removing them
				// inside the index loop would shift rows and skip some.
				if (bulk.IgnoreOnMergeUpdate)
				{
					var updatedRows = new List<DataRow>();
					for (var index = 0; index < dataTableOutput.Rows.Count; index++)
					{
						var dr = dataTableOutput.Rows[index];
						if (dr["$action"].ToString() == "UPDATE")
						{
							updatedRows.Add(dr);
						}
					}

					foreach (var dr in updatedRows)
					{
						dataTableOutput.Rows.Remove(dr);
					}
				}
			}
			else
			{
				// The last two tables (the updated rows, then the inserted ones) are combined.
				mergeTables = needIdentity || hasOutput;

				if (mergeTables && dataSet.Tables.Count == 1)
				{
					mergeTables = false;
				}
			}

			// The last table is detached before its rows are imported, so the combined table
			// becomes the last one and the table count drops by one for CreateAuditEntries and
			// SyncTempTable.
			if (mergeTables)
			{
				var dataTableTarget = dataSet.Tables[dataSet.Tables.Count - 2];
				var dataTableLast = dataSet.Tables[dataSet.Tables.Count - 1];
				dataSet.Tables.Remove(dataTableLast);

				foreach (DataRow dr in dataTableLast.Rows)
				{
					dataTableTarget.ImportRow(dr);
				}
			}

			if (bulk.ForceOutput)
			{
				CreateAuditEntries(bulk, dataSet);
			}

			if (bulk.Context.AllColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
			{
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = bulk.ActionType.ToString();
				SyncTempTable(batch, dataSet);
			}
		}
		else
		{
			ExecuteCommand(command, bulk);
		}
	}

	/// <summary>
	/// Must run before OnSynchronizeCompleted on the same batch, which reads CachedKey, Marker and
	/// CachedValue back. CachedKey starts as an empty table with one column per primary key. Marker
	/// gets one column per subset column.
	/// </summary>
	public override void OnPrepare(BulkBatch batch)
	{
		var bulk = batch.Operation;
		var hasColumnsAny = bulk.Context.SubsetColumns.Count > 0;

		var dataTableTemp = new DataTable();
		batch.CachedKey = dataTableTemp;
		foreach (var col in bulk.Context.PrimaryKeyColumns)
		{
			dataTableTemp.Columns.Add(col.Name);
		}

		if (hasColumnsAny)
		{
			var dataTableAny = new DataTable();
			foreach (var col in bulk.Context.SubsetColumns)
			{
				dataTableAny.Columns.Add(BulkOperationBase.SubsetPrefix + col.EscapedName);
			}
			batch.Marker = dataTableAny;
		}

		// Produces, for primary key Id and subset column Region, "SELECT DISTINCT Id, Region AS "
		// + SubsetPrefix + "Region FROM <table> AS DestinationTable", plus a WHERE clause when a
		// filter formula is set.
		var text = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) AS DestinationTable @(Model.DestinationTableFilterFormula)";

		var primaryKeysList = string.Join(", ", bulk.Context.PrimaryKeyColumns.Select(x => x.Name));
		primaryKeysList += hasColumnsAny ? ", " + string.Join(", ", bulk.Context.SubsetColumns.Select(x => x.Name + " AS " + BulkOperationBase.SubsetPrefix + x.EscapedName)) : "";

		var whereClause = string.IsNullOrEmpty(bulk.SynchronizeDeleteDestinationTableFilterFormula) ? "" : "WHERE " + bulk.SynchronizeDeleteDestinationTableFilterFormula;

		text = text.Replace("@(Model.PrimaryKeys)", primaryKeysList).Replace("@(Model.DestinationTable)", bulk.Context.TableName).Replace("@(Model.DestinationTableFilterFormula)", whereClause);

		var command = batch.Context.Connection.CreateCommand();
		command.CommandTimeout = bulk.Context.BatchTimeout;
		command.Transaction = batch.ActiveTransaction;
		command.CommandText = text;
		var dataTableDestination = ExecuteDataTable(command, bulk);

		// Caches the destination's keys, and any subset values, as of this point for the later
		// comparison.
		batch.CachedValue = dataTableDestination;
	}

	/// <summary>
	/// Finds destination rows whose primary key is absent from CachedKey, narrows them by subset
	/// values, and then soft-deletes or deletes them with a nested bulk operation on the same
	/// connection and transaction.
	/// </summary>
	public override void OnSynchronizeCompleted(BulkBatch batch)
	{
		var bulk = batch.Operation;
		var dataTableTemp = (DataTable)batch.CachedKey;
		var dataTableDestination = (DataTable)batch.CachedValue;

		DataTable dataTableAny = null;
		var hasColumnsAny = bulk.Context.SubsetColumns.Count > 0;
		if (hasColumnsAny)
		{
			dataTableAny = (DataTable)batch.Marker;
		}

		// Keys are primary-key values, with DBNull read as "", joined by ";zzz;". A composite key
		// (5, "A") becomes "5;zzz;A". Subset columns are left out of the key.
		var dataTableDestinationNoConflict = new Dictionary<string, DataRow>();

		if (dataTableDestination.Rows.Count > 0)
		{
			foreach (DataRow dr in dataTableDestination.Rows)
			{
				var columns = new List<string>();

				foreach (DataColumn col in dataTableDestination.Columns)
				{
					if (hasColumnsAny && bulk.Context.SubsetColumns.Select(x => BulkOperationBase.SubsetPrefix + x.EscapedName).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
						continue;

					columns.Add(dr[col] != DBNull.Value ? dr[col].ToString() : "");
				}

				// Rows whose key parts are all empty are never added, so they are never deleted.
				if (!string.IsNullOrEmpty(string.Join("", columns)))
				{
					var id = string.Join(";zzz;", columns);
					dataTableDestinationNoConflict.Add(id, dr);
				}
			}

			// Removing each key that also appears in CachedKey leaves only the destination rows
			// missing from it. With destination keys 1, 2 and 3 and cached keys 1 and 3, only row
			// 2 remains.
			foreach (DataRow dr in dataTableTemp.Rows)
			{
				var columns = new List<string>();

				foreach (DataColumn col in dataTableTemp.Columns)
				{
					columns.Add(dr[col] != DBNull.Value ? dr[col].ToString() : "");
				}

				if (!string.IsNullOrEmpty(string.Join("", columns)))
				{
					var id = string.Join(";zzz;", columns);
					dataTableDestinationNoConflict.Remove(id);
				}
			}
		}

		var listToDelete = dataTableDestinationNoConflict.Select(x => x.Value).ToList();

		// With subset columns, a candidate stays deletable only if its subset values match some
		// row in Marker. If Marker holds only Region "East", rows with "West" are dropped from the
		// delete list.
		if (hasColumnsAny)
		{
			// Groups destination rows by their subset values, joined the same way as the primary
			// keys.
			var mapNoConflict = new Dictionary<string, List<DataRow>>();
			var conflictIds = new HashSet<string>();

			if (dataTableDestination.Rows.Count > 0)
			{
				foreach (DataRow drDestination in dataTableDestination.Rows)
				{
					var columns = new List<string>();

					foreach (DataColumn col in dataTableDestination.Columns)
					{
						if (bulk.Context.SubsetColumns.Select(x => BulkOperationBase.SubsetPrefix + x.EscapedName).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
						{
							columns.Add(drDestination[col] != DBNull.Value ? drDestination[col].ToString() : "");
						}
					}

					List<DataRow> value = null;
					var key = string.Join(";zzz;", columns);

					if (mapNoConflict.TryGetValue(key, out value))
					{
						value.Add(drDestination);
					}
					else
					{
						mapNoConflict.Add(key, new List<DataRow> { drDestination });
					}
				}
			}

			if (dataTableAny.Rows.Count > 0)
			{
				foreach (DataRow drAny in dataTableAny.Rows)
				{
					var columns = new List<string>();

					foreach (DataColumn col in dataTableAny.Columns)
					{
						columns.Add(drAny[col] != DBNull.Value ? drAny[col].ToString() : "");
					}

					var id = string.Join(";zzz;", columns);

					if (conflictIds.Contains(id) == false)
						conflictIds.Add(id);
				}
			}

			foreach (var pair in mapNoConflict)
			{
				if (!conflictIds.Contains(pair.Key))
				{
					foreach (var drDestination in pair.Value)
					{
						listToDelete.Remove(drDestination);
					}
				}
			}
		}

		// A soft-delete formula turns the removal into a bulk update carrying that formula, and
		// the method returns without deleting.
		if (!string.IsNullOrEmpty(bulk.SynchronizeSoftDeleteFormula))
		{
			var bulkUpdate = new BulkOperation();

			// CreateAuditEntries reads this flag to count the nested update's rows as SoftDeleted.
			bulkUpdate.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true;
			bulkUpdate.SynchronizeSoftDeleteFormula = bulk.SynchronizeSoftDeleteFormula;
			bulkUpdate.DataSource = listToDelete;
			bulkUpdate.Connection = batch.Context.Connection;
			bulkUpdate.Transaction = batch.ActiveTransaction;
			bulkUpdate.BatchSize = bulk.BatchSize;
			bulkUpdate.DestinationTableName = bulk.Context.TableName;

			if (bulk.UseAudit)
			{
				bulkUpdate.UseAudit = true;
				bulkUpdate.AuditEntries = bulk.AuditEntries;
			}

			if (bulk.UseRowsAffected)
			{
				bulkUpdate.UseRowsAffected = true;
				bulkUpdate.ResultInfo = bulk.ResultInfo;
			}

			if (bulk.UseLogDump)
			{
				bulkUpdate.UseLogDump = true;
				bulkUpdate.LogDump = bulk.LogDump;
			}

			if (bulk.Log != null)
			{
				bulkUpdate.Log = bulk.Log;
			}

			// Only key columns are mapped, since the subset aliases are not columns of the target
			// table.
			foreach (DataColumn col in dataTableDestination.Columns)
			{
				if (hasColumnsAny && bulk.Context.SubsetColumns.Select(x => BulkOperationBase.SubsetPrefix + x.EscapedName).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
					continue;
				bulkUpdate.ColumnMappings.Add(col.ColumnName, true);
			}

			bulkUpdate.BulkUpdate();
			return;
		}

		// Same setup as the soft-delete branch: the outer operation's audit entries, result info,
		// log dump and log are passed on when enabled.
		var bulkDelete = new BulkOperation();

		bulkDelete.DataSource = listToDelete;
		bulkDelete.Connection = batch.Context.Connection;
		bulkDelete.Transaction = batch.ActiveTransaction;
		bulkDelete.BatchSize = bulk.BatchSize;
		bulkDelete.DestinationTableName = bulk.Context.TableName;

		if (bulk.UseAudit)
		{
			bulkDelete.UseAudit = true;
			bulkDelete.AuditEntries = bulk.AuditEntries;
		}

		if (bulk.UseRowsAffected)
		{
			bulkDelete.UseRowsAffected = true;
			bulkDelete.ResultInfo = bulk.ResultInfo;
		}

		if (bulk.UseLogDump)
		{
			bulkDelete.UseLogDump = true;
			bulkDelete.LogDump = bulk.LogDump;
		}

		if (bulk.Log != null)
		{
			bulkDelete.Log = bulk.Log;
		}

		foreach (DataColumn col in dataTableDestination.Columns)
		{
			if (hasColumnsAny && bulk.Context.SubsetColumns.Select(x => BulkOperationBase.SubsetPrefix + x.EscapedName).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
				continue;
			bulkDelete.ColumnMappings.Add(col.ColumnName, true);
		}

		bulkDelete.BulkDelete();
	}

	public override void ApplyUpdateCommand(BulkBatch batch, DbCommand command)
	{
		SqlHelper.AppendUpdateCommand(batch, command);
	}

	public override void ApplyUpdateOptions(BulkBatch batch, DbCommand command)
	{
		SqlHelper.AppendSynchronizeInsertCommand(batch, command);
	}

	/// <summary>
	/// Reads the command's results only when output or audit is needed. Otherwise it runs the
	/// command as a non-query.
	/// </summary>
	public override void ApplyUpdateResult(BulkBatch batch, DbCommand command)
	{
		var bulk = batch.Operation;

		if (bulk.ForceOutput || bulk.Context.AllColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
		{
			var dataSet = ExecuteDataSet(command, bulk);

			if (bulk.ForceOutput)
			{
				CreateAuditEntries(bulk, dataSet);
			}

			if (bulk.Context.AllColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
			{
				dataSet.Tables[dataSet.Tables.Count - 1].TableName = bulk.ActionType.ToString();
				SyncTempTable(batch, dataSet);
			}
		}
		else
		{
			ExecuteCommand(command, bulk);
		}
	}

	/// <summary>
	/// Mutable pair used by CreateAuditEntries. Item2 keeps its default until an output row is
	/// matched to it.
	/// </summary>
	public class RowPair<T0, T1>
	{
		public T0 Item1;
		public T1 Item2;

		public RowPair()
		{
		}

		public RowPair(T0 item1)
		{
			Item1 = item1;
		}

		public RowPair(T0 item1, T1 item2)
		{
			Item1 = item1;
			Item2 = item2;
		}
	}
}
