/*
 * Runs batched database write actions (insert, update, merge, delete, synchronize) and chooses a
 * path for each action from its BatchOptions value. Execute is the core loop: it first tries
 * parallel or chunked routing, then gets a context from CreateContext and opens a transaction per
 * operation, per thread or per batch. It then walks each action's row range through the
 * overridable Before/After/Finish hooks, retrying one row at a time when the error mode asks for
 * it, and turns provider errors into clearer exceptions. The other entry points build DbCommands
 * through action.Operation.Compiler.Context and hand them to SqlCommandSet, packing small row
 * ranges into shared sets. NotifyOperationCallbacks copies audit entries and fires the completion
 * delegates once an action's results are loaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Objects;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.Data.SqlClient;

/// <summary>
/// On this class every virtual hook does nothing and every builder or factory returns null, so real
/// work needs a subclass. Calls made through action.Operation.Compiler.Context go to whatever
/// object that property holds, which need not be this instance.
/// </summary>
internal class BulkOperationExecutor
{
	/// <summary>
	/// Static, so one value is shared by every executor in the process.
	/// </summary>
	internal static bool IsEnabled = true;

	/// <summary>
	/// Execute calls this for actions on an external connection: once for each failed batch in the
	/// non-throwing error modes, and during SQL Server error cleanup for actions whose
	/// IsTemporaryTableUsed is still false.
	/// </summary>
	public virtual void OnRowError(BulkBatch action)
	{
	}

	/// <summary>
	/// Returns null here; a subclass supplies the command.
	/// </summary>
	public virtual DbCommand BuildCommand(BulkBatch action, DbCommand command)
	{
		return null;
	}

	/// <summary>
	/// Returns null here; a subclass supplies the command.
	/// </summary>
	public virtual DbCommand BuildCommand(BulkBatch action)
	{
		return null;
	}

	/// <summary>
	/// Empty on this class.
	/// </summary>
	public virtual void OnDataTableCreated(DataTable table)
	{
	}

	/// <summary>
	/// Execute calls this for actions configured as BatchOptions.Custom.
	/// </summary>
	public virtual void ProcessKindFive(BulkBatch action)
	{
	}

	/// <summary>
	/// Runs a mixed list in a fixed order. First every Update action's command goes into one set.
	/// Next each Single action runs on its own, then the Parallel and Chunked routes are tried, and
	/// last each None action runs and has its callbacks notified. The list must not be empty,
	/// because actions[0] is read even when no action is Update.
	/// </summary>
	public void ExecuteOperations(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		DbCommand dbCommand;
		var commandSets = new List<DbCommand>();

		// BuildUpdateCommand fills the command it is given; its return value is not used here.
		foreach (var action in actions.Where(x => x.Configuration == BatchOptions.Update))
		{
			dbCommand = connection.CreateCommand();
			action.Operation.Compiler.Context.BuildUpdateCommand(action, dbCommand);
			commandSets.Add(dbCommand);
		}

		// actions[0] supplies the timeout and logging for the whole set. With no Update actions
		// the set is empty, but ExecuteCommandSet still calls Execute(false) on it.
		ExecuteCommandSet(connection, transaction, actions[0], commandSets);

		var singleActions = new List<BulkBatch>();

		foreach (var action in actions.Where(x => x.Configuration == BatchOptions.Single))
		{
			// Single actions are bound to the caller's connection and transaction before they run,
			// so their work joins the caller's transaction.
			action.Transaction = transaction;
			action.Operation.Connection = connection;
			action.Adapter = new RetryingConnectionSetup(action.Operation);
			singleActions.Add(action);
		}

		// Each Single action gets its own Execute call, run one after another. An exception from
		// one stops the rest, and no completion callbacks are fired on this path.
		singleActions.ForEach(x => x.Operation.Compiler.Context.Execute(new List<BulkBatch> { x }));

		foreach (var action in actions.Where(x => x.Configuration == BatchOptions.Parallel))
		{
			// TryRunInParallel checks only actions[0], so the result depends on the first action
			// and not on the matched one. A true result also skips the Chunked and None stages
			// below.
			if (action.Operation.Compiler.Context.TryRunInParallel(actions))
			{
				return;
			}
		}

		foreach (var action in actions.Where(x => x.Configuration == BatchOptions.Chunked))
		{
			// As with Parallel, only actions[0] decides. A true result means the whole list was
			// run chunk by chunk and the None stage is skipped.
			if (action.Operation.Compiler.Context.TryExecuteInBatches(actions))
			{
				return;
			}
		}

		var directActions = new List<BulkBatch>();

		foreach (var action in actions.Where(x => x.Configuration == BatchOptions.None))
		{
			action.Transaction = transaction;
			action.Operation.Connection = connection;
			action.Adapter = new RetryingConnectionSetup(action.Operation);
			directActions.Add(action);
		}

		// ProcessAction runs each None action alone and then fires its audit and completion
		// callbacks.
		directActions.ForEach(ProcessAction);
	}

	/// <summary>
	/// Collects one delete command per Delete action and runs them all in one set on the caller's
	/// transaction; actions[0] must exist.
	/// </summary>
	public void ExecuteBatchCommands(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		DbCommand dbCommand;
		var commandSets = new List<DbCommand>();

		foreach (var action in actions.Where(x => x.Configuration == BatchOptions.Delete))
		{
			dbCommand = connection.CreateCommand();
			// The command returned by BuildDeleteCommand, not the one just created, is what goes
			// into the set; this class's version returns null, so a subclass must supply it.
			dbCommand = BuildDeleteCommand(action, dbCommand);
			commandSets.Add(dbCommand);
		}

		ExecuteCommandSet(connection, transaction, actions[0], commandSets);
	}

	/// <summary>
	/// For each Batch or FullBatch action, splits Mappings into ranges of BatchSize rows and builds
	/// one command per range through the Before and After hooks on Compiler.Context. Each entry
	/// holds the command, an optional callback for the returned table, and the range's row count.
	/// Example: 2500 rows with BatchSize 1000 give the ranges 0-999, 1000-1999 and 2000-2499, with
	/// counts 1000, 1000 and 500.
	/// </summary>
	public List<Tuple<DbCommand, Action<DataTable>, int>> BuildBatchEntries(DbConnection connection, List<BulkBatch> actions)
	{
		var commandSets = new List<Tuple<DbCommand, Action<DataTable>, int>>();

		foreach (var action in actions.Where(x => x.Configuration == BatchOptions.Batch || x.Configuration == BatchOptions.FullBatch))
		{
			int i = 0;

			// The do/while runs at least once, so an empty Mappings still yields one entry:
			// endIndex is min(BatchSize, 0) - 1 = -1, and its count is -1 - 0 + 1 = 0.
			do
			{
				action.ColumnMappings = action.Mappings;
				var startIndex = i;
				var endIndex = Math.Min(i + action.BatchSize, action.ColumnMappings.Count) - 1;
				// EndIndex receives the first index of the range and StartIndex the last. Every
				// row count here is StartIndex - EndIndex + 1, and the exception constructors take
				// them in that order.
				action.EndIndex = startIndex;
				action.StartIndex = endIndex;

				DbCommand dbCommand = connection.CreateCommand();
				Action<DataTable> callback = null;

				if (action.Operation.ActionType == BulkOperationActionType.Insert)
				{
					// The hooks run now, while the indexes describe this range, so the command
					// text is fixed for it. The callbacks capture the action itself and read
					// StartIndex and EndIndex when they run, not when they are built.
					action.Operation.Compiler.Context.BeforeInsertCommand(action, dbCommand);
					action.Operation.Compiler.Context.AfterInsertCommand(action, dbCommand);

					// && binds tighter than ||, and the action type here is Insert, so a callback
					// is attached when RequiresRowsAffected is set or the context has at least one
					// filter.
					if (action.Operation.RequiresRowsAffected || action.Operation.Context.Filters.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
					{
						// The callback is handed to SqlCommandSet with the command, and on each
						// call it loads the returned table and then fires the operation's audit
						// and completion callbacks.
						callback = table =>
						{
							action.Operation.Compiler.Context.OnInsertTableLoaded(action, table);
							NotifyOperationCallbacks(action.Operation);
						};
					}
				}
				else if (action.Operation.ActionType == BulkOperationActionType.Merge)
				{
					action.Operation.Compiler.Context.BeforeMergeCommand(action, dbCommand);
					action.Operation.Compiler.Context.AfterMergeCommand(action, dbCommand);

					if (action.Operation.RequiresRowsAffected || action.Operation.Context.Filters.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
					{
						callback = table =>
						{
							action.Operation.Compiler.Context.OnMergeTableLoaded(action, table);
							NotifyOperationCallbacks(action.Operation);
						};
					}
				}
				else if (action.Operation.ActionType == BulkOperationActionType.Update)
				{
					action.Operation.Compiler.Context.BeforeUpdateCommand(action, dbCommand);
					action.Operation.Compiler.Context.AfterUpdateCommand(action, dbCommand);

					if (action.Operation.RequiresRowsAffected || action.Operation.Context.Filters.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
					{
						callback = table =>
						{
							action.Operation.Compiler.Context.OnUpdateTableLoaded(action, table);

							// When the table is resolved, fewer returned rows than the range size
							// means some rows were not updated. Example: range 1000-1999 expects
							// 1000 rows, so 998 throws DbBulkOperationConcurrencyException. On
							// success action.Table is cleared.
							if (action.Operation.Context.IsTableResolved)
							{
								var expectedUpdated = action.StartIndex - action.EndIndex + 1;
								if (table.Rows.Count < expectedUpdated)
								{
									throw new DbBulkOperationConcurrencyException(table, action.ColumnMappings, action.EndIndex, action.StartIndex);
								}
								action.Table = null;
							}

							NotifyOperationCallbacks(action.Operation);
						};
					}
				}
				else if (action.Operation.ActionType == BulkOperationActionType.Delete)
				{
					action.Operation.Compiler.Context.BeforeDeleteCommand(action, dbCommand);
					action.Operation.Compiler.Context.AfterDeleteCommand(action, dbCommand);

					// Deletes use a different trigger from the other types: a callback is attached
					// for RequiresRowsAffected or a resolved table, and filters play no part.
					if (action.Operation.RequiresRowsAffected || action.Operation.Context.IsTableResolved)
					{
						callback = table =>
						{
							action.Operation.Compiler.Context.PrepareDeleteTable(action, table);

							if (action.Operation.Context.IsTableResolved)
							{
								var expectedDeleted = action.StartIndex - action.EndIndex + 1;
								if (table.Rows.Count < expectedDeleted)
								{
									throw new DbBulkOperationConcurrencyException(table, action.ColumnMappings, action.EndIndex, action.StartIndex);
								}
								action.Table = null;
							}

							NotifyOperationCallbacks(action.Operation);
						};
					}
				}

				// Item3, the range's row count, is what ExecuteBatchEntries uses to pack entries
				// into groups.
				commandSets.Add(new Tuple<DbCommand, Action<DataTable>, int>(dbCommand, callback, action.StartIndex - action.EndIndex + 1));
				i += action.BatchSize;
			} while (i < action.Mappings.Count);
		}

		return commandSets;
	}

	/// <summary>
	/// Runs the entries from BuildBatchEntries with as few command sets as the limits allow.
	/// Entries at or above Context.BatchSize each run alone. The rest are split into large and
	/// small by a threshold, and each group takes the largest remaining large entry, then a small
	/// one, then more large ones while they fit, and then tops up with small entries. Example:
	/// BatchSize 1000, three commands per group, counts 600, 300, 50 and 20 (threshold 100) give
	/// the groups [600, 20, 300] and [50].
	/// </summary>
	public void ExecuteBatchEntries(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		List<Tuple<DbCommand, Action<DataTable>, int>> commandSets = BuildBatchEntries(connection, actions);

		// Both limits come from actions[0]. Group capacity is measured against Context.BatchSize,
		// while entry sizes come from each action's own BatchSize.
		var maxBatchCount = actions[0].Operation.TemporaryTableBatchByTable;
		var maxBatchSize = actions[0].Operation.Context.BatchSize;

		// A group can take an entry only while it holds fewer than TemporaryTableBatchByTable commands and its total rows
		// stay within BatchSize. Example: with BatchSize 1000, entries of 600 and 300 fit
		// together, but a further 200 does not.
		Func<List<Tuple<DbCommand, Action<DataTable>, int>>, Tuple<DbCommand, Action<DataTable>, int>, bool> canAddToBatch = (list, item) =>
			item != null && list.Count < maxBatchCount && list.Sum(x => x.Item3) + item.Item3 <= maxBatchSize;

		// Oversized entries each get their own SqlCommandSet and run before any grouped entry.
		foreach (var tuple in commandSets.Where(x => x.Item3 >= maxBatchSize))
		{
			AddBatchToCommandSet(connection, transaction, actions[0], tuple);
		}

		var items = commandSets.Where(x => x.Item3 < maxBatchSize).ToList();

		if (items.Count <= 0)
		{
			return;
		}

		// Threshold between large and small entries: a tenth of BatchSize from 100 up, a fifth
		// from 20 to 99, 2 from 3 to 19, and 0 below that, where every entry counts as large.
		// Examples: 1000 gives 100, 50 gives 10, 10 gives 2.
		var minimumBatchSize = 0;
		var listList = new List<List<Tuple<DbCommand, Action<DataTable>, int>>>();

		if (maxBatchSize >= 100)
		{
			minimumBatchSize = maxBatchSize / 10;
		}
		else if (maxBatchSize >= 20)
		{
			minimumBatchSize = maxBatchSize / 5;
		}
		else if (maxBatchSize > 2)
		{
			minimumBatchSize = 2;
		}

		var largeItems = new List<Tuple<DbCommand, Action<DataTable>, int>>();
		var smallItems = new List<Tuple<DbCommand, Action<DataTable>, int>>();
		// Large entries come largest first and small ones smallest first, so each group starts
		// with its biggest piece and fills gaps with the tiniest.
		largeItems.AddRange(items.Where(x => x.Item3 >= minimumBatchSize).OrderByDescending(x => x.Item3));
		smallItems.AddRange(items.Where(x => x.Item3 < minimumBatchSize).OrderBy(x => x.Item3));

		while (largeItems.Count > 0 || smallItems.Count > 0)
		{
			var list = new List<Tuple<DbCommand, Action<DataTable>, int>>();

			while (largeItems.Count > 0)
			{
				var first = largeItems.First();

				// The first entry of a group is taken without the size test, so each pass that
				// still has large entries makes progress.
				if (list.Count != 0 && !canAddToBatch(list, first))
				{
					break;
				}

				list.Add(first);
				largeItems.RemoveAt(0);

				// With no small entries left, the loop goes on adding large entries until one no
				// longer fits.
				if (smallItems.Count <= 0)
				{
					continue;
				}

				var smallest = smallItems.First();

				// If even the smallest small entry does not fit, the group closes here, even when
				// another large entry might still fit.
				if (!canAddToBatch(list, smallest))
				{
					break;
				}

				list.Add(smallest);
				smallItems.RemoveAt(0);
			}

			// When no large entries remain, the first small entry goes into an empty group.
			// canAddToBatch accepts it whenever TemporaryTableBatchByTable is positive, since an entry under BatchSize
			// always fits.
			while (smallItems.Count > 0)
			{
				// The head of smallItems is always the smallest, so once it fails no later small
				// entry can fit this group.
				var smallest = smallItems.First();

				if (!canAddToBatch(list, smallest))
				{
					break;
				}

				list.Add(smallest);
				smallItems.RemoveAt(0);
			}

			// Each pass adds exactly one group, and groups run in the order they were formed.
			listList.Add(list);
		}

		foreach (var collection in listList)
		{
			// Each group is sent as one set. Output is forced for unmodified rows when any action
			// in the list asks for it, not only the group's own action.
			ExecuteTupleCommandSet(connection, transaction, actions[0], collection, actions.Any(x => x.Operation.ForceOutputFromUnmodifiedRow));
		}
	}

	/// <summary>
	/// Runs a single entry in its own SqlCommandSet, with the timeout, the optional timing log and
	/// the bulk-operation check all taken from action.Operation. Output is never forced for
	/// unmodified rows here.
	/// </summary>
	public void AddBatchToCommandSet(DbConnection connection, DbTransaction transaction, BulkBatch action, Tuple<DbCommand, Action<DataTable>, int> tuple)
	{
		var commandSet = new SqlCommandSet
		{
			Connection = connection,
			Transaction = transaction
		};

		commandSet.CommandTimeout = action.Operation.Context.Timeout;

		if (action.Operation.IsSqlTimingEnabled())
		{
			commandSet.LogBulkOperation = action.Operation;
		}

		commandSet.CheckSqlServerBulkOperations = action.Operation;

		commandSet.Add(tuple.Item1, tuple.Item2);
		commandSet.Execute(false);
	}

	/// <summary>
	/// Same setup as AddBatchToCommandSet, but adds every entry with its callback and passes
	/// forceOutputFromUnmodifiedRow through to Execute.
	/// </summary>
	public void ExecuteTupleCommandSet(DbConnection connection, DbTransaction transaction, BulkBatch action, List<Tuple<DbCommand, Action<DataTable>, int>> commandSets, bool forceOutputFromUnmodifiedRow)
	{
		var commandSet = new SqlCommandSet
		{
			Connection = connection,
			Transaction = transaction
		};

		commandSet.CommandTimeout = action.Operation.Context.Timeout;

		if (action.Operation.IsSqlTimingEnabled())
		{
			commandSet.LogBulkOperation = action.Operation;
		}

		commandSet.CheckSqlServerBulkOperations = action.Operation;

		foreach (var tuple in commandSets)
		{
			commandSet.Add(tuple.Item1, tuple.Item2);
		}

		commandSet.Execute(forceOutputFromUnmodifiedRow);
	}

	/// <summary>
	/// Runs plain commands without callbacks. Timeout and logging are set only when the list is
	/// non-empty, CheckSqlServerBulkOperations is never set, and Execute(false) runs even for an
	/// empty list.
	/// </summary>
	public void ExecuteCommandSet(DbConnection connection, DbTransaction transaction, BulkBatch action, List<DbCommand> commandSets)
	{
		var commandSet = new SqlCommandSet
		{
			Connection = connection,
			Transaction = transaction
		};

		if (commandSets.Count > 0)
		{
			commandSet.CommandTimeout = action.Operation.Context.Timeout;

			if (action.Operation.IsSqlTimingEnabled())
			{
				commandSet.LogBulkOperation = action.Operation;
			}
		}

		foreach (var command in commandSets)
		{
			commandSet.Add(command);
		}

		commandSet.Execute(false);
	}

	/// <summary>
	/// Called after an action's results are loaded, either from the per-range callbacks or after
	/// Execute on the None, FullBatch and ProcessAction paths.
	/// </summary>
	public void NotifyOperationCallbacks(BulkOperation operation)
	{
		// While audit is on, the bag is copied into AuditEntryList. Append mode adds to an
		// existing list; otherwise the list is replaced.
		if (operation.AuditEnabled && (!operation.AuditAppendMode || operation.AuditEntryList == null))
		{
			// ToList makes a new list, so items added to the bag later do not appear in
			// AuditEntryList.
			operation.AuditEntryList = operation.AuditBag.ToList();
		}
		else if (operation.AuditEnabled && operation.AuditEntryList != null && operation.AuditAppendMode)
		{
			operation.AuditEntryList.AddRange(operation.AuditBag.ToList());
		}

		// BulkOperationExecutedSetting runs before Completed, and each is skipped when null.
		if (operation.BulkOperationExecutedSetting != null)
		{
			operation.BulkOperationExecutedSetting(operation);
		}

		if (operation.Completed != null)
		{
			operation.Completed(operation);
		}
	}

	/// <summary>
	/// Reads the parameters of a query through a chain of non-public members: InternalQuery, then
	/// ObjectQuery, then Parameters. When one of these members is not found, it returns the list
	/// gathered so far, which is empty. A member that is found but holds null makes the next
	/// GetType call throw NullReferenceException.
	/// </summary>
	public List<Tuple<string, Type, object>> ReadQueryParameters(IQueryable query)
	{
		var parameters = new List<Tuple<string, Type, object>>();

		var internalQueryProperty = query.GetType().GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
		if (internalQueryProperty == null) return parameters;

		var internalQuery = internalQueryProperty.GetValue(query, null);

		var objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
		if (objectQueryProperty == null) return parameters;

		var objectQuery = objectQueryProperty.GetValue(internalQuery, null);

		var parametersProperty = objectQuery.GetType().GetProperty("Parameters", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

		var toTraceStringMethodInfo = objectQuery.GetType().GetMethod("ToTraceString", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, new Type[0], null);

		if (toTraceStringMethodInfo == null || parametersProperty == null) return parameters;

		// Refresh ObjectQuery<> parameters
		toTraceStringMethodInfo.Invoke(objectQuery, new object[0]);

		// The cast throws InvalidCastException if Parameters holds anything other than an
		// ObjectParameterCollection.
		var objectParameters = (ObjectParameterCollection) parametersProperty.GetValue(objectQuery, null);

		foreach (var objectParameter in objectParameters)
		{
			var name = objectParameter.Name;
			Type type = objectParameter.ParameterType;
			var value = objectParameter.Value;

			// Enum parameters are reported with their underlying type, for example int for an
			// int-backed enum, while the value is passed on as it was read.
			if (objectParameter.ParameterType.IsEnum)
			{
				type = objectParameter.ParameterType.GetEnumUnderlyingType();
			}

			parameters.Add(new Tuple<string, Type, object>(name, type, value));
		}

		return parameters;
	}

	/// <summary>
	/// Same reflection walk as the IQueryable overload, starting from operation.ExtraState. The
	/// cast throws if ExtraState is not an IQueryable, and a null ExtraState fails at GetType.
	/// </summary>
	public List<Tuple<string, Type, object>> ReadQueryParameters(BulkOperation operation)
	{
		var parameters = new List<Tuple<string, Type, object>>();

		var query = (IQueryable) operation.ExtraState;

		var internalQueryProperty = query.GetType().GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
		if (internalQueryProperty == null) return parameters;

		var internalQuery = internalQueryProperty.GetValue(query, null);

		var objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
		if (objectQueryProperty == null) return parameters;

		var objectQuery = objectQueryProperty.GetValue(internalQuery, null);

		var parametersProperty = objectQuery.GetType().GetProperty("Parameters", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

		var toTraceStringMethodInfo = objectQuery.GetType().GetMethod("ToTraceString", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, new Type[0], null);

		if (toTraceStringMethodInfo == null || parametersProperty == null) return parameters;

		// Refresh ObjectQuery<> parameters
		toTraceStringMethodInfo.Invoke(objectQuery, new object[0]);

		var objectParameters = (ObjectParameterCollection) parametersProperty.GetValue(objectQuery, null);

		foreach (var objectParameter in objectParameters)
		{
			var name = objectParameter.Name;
			Type type = objectParameter.ParameterType;
			var value = objectParameter.Value;

			if (objectParameter.ParameterType.IsEnum)
			{
				type = objectParameter.ParameterType.GetEnumUnderlyingType();
			}

			parameters.Add(new Tuple<string, Type, object>(name, type, value));
		}

		return parameters;
	}

	/// <summary>
	/// Execute calls this for actions configured as BatchOptions.None.
	/// </summary>
	public virtual void ProcessKindZero(BulkBatch action)
	{
	}

	/// <summary>
	/// In Execute, the Before hook runs only when the command is rebuilt, while After and Finish
	/// run for every batch. BuildBatchEntries calls only Before and After.
	/// </summary>
	public virtual void BeforeDeleteCommand(BulkBatch action, DbCommand command)
	{
	}

	public virtual void AfterDeleteCommand(BulkBatch action, DbCommand command)
	{
	}

	public virtual void FinishDeleteCommand(BulkBatch action, DbCommand command)
	{
	}

	/// <summary>
	/// Called from the delete callbacks built in BuildBatchEntries and BuildUpdateTuples, before
	/// the row-count check.
	/// </summary>
	public virtual void PrepareDeleteTable(BulkBatch action, DataTable table)
	{
	}

	/// <summary>
	/// Execute calls this for Batch actions whose type is DeleteFromQuery, in place of the batch
	/// loop.
	/// </summary>
	public virtual void ProcessDeleteFromQuery(BulkBatch action)
	{
	}

	/// <summary>
	/// Execute calls this while handling an exception that is not a SQL Server error, for actions
	/// with column names or a synchronized state.
	/// </summary>
	public virtual void FinalizeOperation(BulkBatch action)
	{
	}

	public virtual void BeforeInsertCommand(BulkBatch action, DbCommand command)
	{
	}

	public virtual void AfterInsertCommand(BulkBatch action, DbCommand command)
	{
	}

	public virtual void FinishInsertCommand(BulkBatch action, DbCommand command)
	{
	}

	/// <summary>
	/// Called from the insert callbacks with the table returned for the range.
	/// </summary>
	public virtual void OnInsertTableLoaded(BulkBatch action, DataTable table)
	{
	}

	public virtual void BeforeMergeCommand(BulkBatch action, DbCommand command)
	{
	}

	public virtual void AfterMergeCommand(BulkBatch action, DbCommand command)
	{
	}

	public virtual void FinishMergeCommand(BulkBatch action, DbCommand command)
	{
	}

	/// <summary>
	/// Called from the merge callbacks with the table returned for the range.
	/// </summary>
	public virtual void OnMergeTableLoaded(BulkBatch action, DataTable table)
	{
	}

	/// <summary>
	/// Runs once after the batch loop finishes normally; it is skipped when an exception leaves the
	/// loop.
	/// </summary>
	public virtual void CompleteBatch(BulkBatch action)
	{
	}

	/// <summary>
	/// Runs after each successful batch, before the index moves on and before a per-batch commit.
	/// </summary>
	public virtual void FinalizeBatch(BulkBatch action)
	{
	}

	/// <summary>
	/// Runs once per action, after the reusable command is created and before the first batch.
	/// </summary>
	public virtual void PrepareBatch(BulkBatch action)
	{
	}

	/// <summary>
	/// Runs at the start of every batch, after the row range is set and before any command hook.
	/// </summary>
	public virtual void PrepareBatchParameters(BulkBatch action)
	{
	}

	/// <summary>
	/// Runs before the batch loop for Synchronize actions, even those skipped by
	/// SynchronizeOnlyDeleteSetting.
	/// </summary>
	public virtual void PrepareSynchronizeOperation(BulkBatch action)
	{
	}

	/// <summary>
	/// Runs after the batch loop for Synchronize actions.
	/// </summary>
	public virtual void ProcessSynchronizeOperation(BulkBatch action)
	{
	}

	/// <summary>
	/// ExecuteOperations and BuildTupleCommands call this through Compiler.Context and ignore its
	/// return value, so an override has to fill the command it receives.
	/// </summary>
	public virtual DbCommand BuildUpdateCommand(BulkBatch action, DbCommand command)
	{
		return null;
	}

	public virtual DbCommand BuildUpdateCommand(BulkBatch action)
	{
		return null;
	}

	/// <summary>
	/// Execute calls this for actions configured as BatchOptions.Update.
	/// </summary>
	public virtual void ProcessKindFour(BulkBatch action)
	{
	}

	/// <summary>
	/// ExecuteBatchCommands and BuildCommandList add the returned command to their set; the base
	/// version returns null.
	/// </summary>
	public virtual DbCommand BuildDeleteCommand(BulkBatch action, DbCommand command)
	{
		return null;
	}

	public virtual DbCommand BuildDeleteCommand(BulkBatch action)
	{
		return null;
	}

	/// <summary>
	/// Execute calls this for actions configured as BatchOptions.Delete.
	/// </summary>
	public virtual void ProcessKindSix(BulkBatch action)
	{
	}

	/// <summary>
	/// Execute calls this for actions configured as BatchOptions.Single.
	/// </summary>
	public virtual void ProcessKindSeven(BulkBatch action)
	{
	}

	public virtual void BeforeUpdateCommand(BulkBatch action, DbCommand command)
	{
	}

	public virtual void AfterUpdateCommand(BulkBatch action, DbCommand command)
	{
	}

	public virtual void FinishUpdateCommand(BulkBatch action, DbCommand command)
	{
	}

	/// <summary>
	/// Called from the update callbacks before the row-count check.
	/// </summary>
	public virtual void OnUpdateTableLoaded(BulkBatch action, DataTable table)
	{
	}

	/// <summary>
	/// Execute calls this for Batch actions whose type is UpdateFromQuery, in place of the batch
	/// loop.
	/// </summary>
	public virtual void ProcessUpdateFromQuery(BulkBatch action)
	{
	}

	/// <summary>
	/// Despite the name, Execute calls this between every pair of batches whenever
	/// BatchDelayIntervalValue is positive, retries or not, and it blocks the current thread.
	/// </summary>
	public void SleepBeforeRetry(BulkBatch action, BulkOperation operation)
	{
		Thread.Sleep(operation.BatchDelayIntervalValue);
	}

	/// <summary>
	/// Only actions[0] decides. When it is Parallel, every action's ChildBatches run through
	/// Execute on pool threads, and the call blocks until all finish. Parallel.ForEach gathers
	/// failures into an AggregateException.
	/// </summary>
	public bool TryRunInParallel(List<BulkBatch> actions)
	{
		if (actions[0].Configuration == BatchOptions.Parallel)
		{
			System.Threading.Tasks.Parallel.ForEach(actions, ProcessAllParallelActions);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Only actions[0] decides. For Chunked it pulls rows from Mappings in BatchSize pieces, gives
	/// each piece to every child batch and runs them through Execute, then returns true even if
	/// nothing was read.
	/// </summary>
	public bool TryExecuteInBatches(List<BulkBatch> actions)
	{
		var action = actions[0];

		if (action.Configuration != BatchOptions.Chunked)
		{
			return false;
		}

		// A Count of -1 means the row total is unknown. Batches are taken until none is left or one
		// comes back with fewer rows than BatchSize, based on Position.
		if (action.Mappings.Count == -1)
		{
			DataSource2 list;

			do
			{
				// A null from TakeBatch means the source is used up, and nothing runs for it.
				list = action.Mappings.TakeBatch(action.BatchSize);

				if (list != null)
				{
					// All child batches share the same piece of rows and run together in one
					// Execute call.
					action.ChildBatches.ForEach(x => x.Mappings = list);
					Execute(action.ChildBatches);
				}
			} while (list != null && list.Position >= action.BatchSize - 1);
		}
		else if (action.Mappings.Count > action.BatchSize)
		{
			// Position moves forward with each TakeBatch, so the loop ends once the last index has been
			// consumed.
			while (action.Mappings.Position < action.Mappings.Count - 1)
			{
				var list = action.Mappings.TakeBatch(action.BatchSize);
				action.ChildBatches.ForEach(x => x.Mappings = list);
				Execute(action.ChildBatches);
			}
		}
		else
		{
			// When Count is at most BatchSize, one TakeBatch and one Execute cover every row, even
			// when Count is zero.
			var list = action.Mappings.TakeBatch(action.BatchSize);
			action.ChildBatches.ForEach(x => x.Mappings = list);
			Execute(action.ChildBatches);
		}

		return true;
	}

	/// <summary>
	/// Turns an update expression such as x =&gt; new Order { Status = 2 } into a column-to-value
	/// map. It throws when the body is not a MemberInitExpression or when nothing is assigned.
	/// </summary>
	public Dictionary<string, object> BuildUpdateDictionary(BulkOperation operation)
	{
		var dictionary = new Dictionary<string, object>();
		var bodyExpression = operation.ResultExpression;
		Type type = operation.EntityType;

		var memeberInitExpression = bodyExpression as MemberInitExpression;
		if (memeberInitExpression == null)
		{
			throw new Exception("Invalid Cast. The update expression must be of type MemberInitExpression.");
		}

		AddUpdateColumns(dictionary, type, memeberInitExpression, "");

		if (dictionary.Count == 0)
		{
			throw new Exception("Invalid update expression. Atleast one column must be updated");
		}

		return dictionary;
	}

	/// <summary>
	/// Flattens nested initializers into keys joined with "_". Example: Address = new Address {
	/// City = "Paris" } gives the key "Address_City". Dictionary.Add throws when two keys collide,
	/// for example a member named Address_City next to that nested one.
	/// </summary>
	public void AddUpdateColumns(Dictionary<string, object> dictionary, Type type, MemberInitExpression memeberInitExpression, string prexix = "")
	{
		foreach (var memberBinding in memeberInitExpression.Bindings)
		{
			var memberAssignment = memberBinding as MemberAssignment;
			if (memberAssignment == null)
			{
				throw new Exception("Invalid Cast. The update expression MemberBinding must be of type MemberAssignment.");
			}
			var name = memberBinding.Member.Name;

			// A nested object initializer recurses with the nested member's type, so the parameter
			// check below then compares against that type and not the entity type.
			if (memberAssignment.Expression.NodeType == ExpressionType.MemberInit)
			{
				AddUpdateColumns(dictionary, memberAssignment.Expression.Type, (MemberInitExpression)memberAssignment.Expression, $"{prexix + name}_");
			}
			else
			{
				Expression expression = memberAssignment.Expression;

				var willUseParameter = false;

				// Replace serves only as a visitor here: every parameter comes back unchanged and
				// the result is discarded, and all it does is set the flag.
				ExpressionExtensions.Replace<ParameterExpression>(expression, p =>
				{
					if (p.Type == type)
					{
						willUseParameter = true;
					}

					return p;
				});

				if (willUseParameter)
				{
					// Values that read the entity parameter are kept as expressions, for example
					// Total = x.Total + 1, so each row's own value can be used.
					dictionary.Add(prexix + name, expression);
				}
				else
				{
					object value;
					if (expression.NodeType == ExpressionType.Constant)
					{
						var expressionConstant = expression as ConstantExpression;
						if (expression as ConstantExpression == null)
						{
							throw new Exception("Invalid Cast. The MemberAssignment expression is must be of type ConstantExpression.");
						}

						value = expressionConstant.Value;
					}
					else
					{
						// Any other expression is compiled and evaluated once, so a captured local
						// or a method call is fixed to its value at this moment.
						value = Expression.Lambda(expression).Compile().DynamicInvoke();
					}

					dictionary.Add(prexix + name, value);
				}
			}
		}
	}

	/// <summary>
	/// Core loop. After the parallel and chunked routes are ruled out, it runs every action on one
	/// context and splits Batch and FullBatch actions into ranges of BatchSize rows. Each range
	/// goes through the hooks for its action type, and other configurations go to their single
	/// Process hook. Error mode, transaction mode and provider decide how failures are retried,
	/// rolled back and reported.
	/// </summary>
	public void Execute(List<BulkBatch> actions)
	{
		var firstAction = actions[0];
		// Computed at most once per call and then reused for every action and batch.
		bool? canHandleSingle = null;

		// Both routes return before any context or transaction is created.
		if (TryRunInParallel(actions)) return;
		if (TryExecuteInBatches(actions)) return;

		// This class returns null, so a subclass must supply a context. The finally block disposes
		// it only when it is not null.
		OwnedConnection connection = CreateContext(firstAction);
		try
		{
			DbTransaction currentTransaction = firstAction.Operation.Transaction;
			var isCurrentTransactionTemporary = false;
			// ByOperation and ByThread open one transaction for all actions. In the other modes
			// the operation's own Transaction is used as it is, possibly null.
			if (firstAction.Operation.TransactionMode == InternalTransactionType.ByOperation || firstAction.Operation.TransactionMode == InternalTransactionType.ByThread)
			{
				currentTransaction = TransactionFactory.BeginTransaction(connection.Connection, firstAction.Operation.IsolationLevel);
				isCurrentTransactionTemporary = true;
			}

			try
			{
				foreach (BulkBatch action in actions)
				{
					// Cancellation is checked before each action and again before each batch.
					action.Operation.OperationCancellation.ThrowIfCancellationRequested();

					action.Adapter = connection;
					action.Transaction = currentTransaction;

					var actionType = action.Operation.ActionType;

					// From-query actions never enter the batch loop; below they reach their hooks
					// only when configured as Batch.
					if ((action.Configuration == BatchOptions.Batch || action.Configuration == BatchOptions.FullBatch) && actionType != BulkOperationActionType.DeleteFromQuery && actionType != BulkOperationActionType.UpdateFromQuery)
					{
						if (actionType == BulkOperationActionType.Synchronize)
						{
							PrepareSynchronizeOperation(action);

							// For the SQL Server provider variants, a delete-only synchronize
							// skips the loop and ProcessSynchronizeOperation, and the continue
							// also skips setting IsTemporaryTableUsed.
							if (action.Operation.SynchronizeOnlyDeleteSetting && (action.Operation.Provider == ProviderType.SqlServer || action.Operation.Provider == ProviderType.GlimpseSqlServer || action.Operation.Provider == ProviderType.HibernatingRhinosAppenderSqlServer || action.Operation.Provider == ProviderType.MiniProfilerSqlServer))
							{
								continue;
							}
						}

						// i is the first row index of the current batch. readerStartIndex marks
						// where the streamed reader's rows begin, and retryEndIndex and
						// originalBatchSize hold the state for row-by-row retries.
						int i = 0;
						int readerStartIndex = 0;
						int rowCount = 0;
						DataRowListReader batchReader = null;
						bool continueLoop = true;
						bool isRetrying = false;
						int retryEndIndex = 0;
						int originalBatchSize = 0;

						// One command is reused for every batch of this action and disposed when
						// the action is done.
						using (System.Data.Common.DbCommand dbCommand = connection.Connection.CreateCommand())
						{
							dbCommand.CommandTimeout = action.Operation.Context.Timeout;
							dbCommand.Transaction = action.Transaction;

							PrepareBatch(action);

							if (action.Configuration == BatchOptions.FullBatch)
							{
								// When Count is not positive, the row count comes from Position, which
								// is treated as the last index, hence the +1.
								rowCount = action.Mappings.Count > 0 ? action.Mappings.Count : action.Mappings.Position + 1;
							}

							while (continueLoop)
							{
								try
								{
									action.Operation.OperationCancellation.ThrowIfCancellationRequested();

									// ByBatch opens a new transaction for each batch, commits it
									// on success and rolls it back on failure.
									if (action.Operation.TransactionMode == InternalTransactionType.ByBatch)
									{
										currentTransaction = TransactionFactory.BeginTransaction(connection.Connection, action.Operation.IsolationLevel);
										dbCommand.Transaction = currentTransaction;
										isCurrentTransactionTemporary = true;
									}

									// A streamed source (Count -1) is read BatchSize rows at a
									// time. An empty read leaves the while loop through break,
									// which is the only way streaming ends.
									if (action.Configuration == BatchOptions.Batch && action.Mappings.Count == -1)
									{
										readerStartIndex = i;
										batchReader = ((DataReaderWrapper)(object)action.Mappings).ReadBatch(action.BatchSize);

										if (batchReader.Count == 0)
										{
											break;
										}
									}

									// No delay before the first batch.
									if (i != 0 && action.Operation.BatchDelayIntervalValue > 0)
									{
										SleepBeforeRetry(action, action.Operation);
									}

									action.ColumnMappings = batchReader ?? action.Mappings;
									var startIndex = i;
									// Batch limits the range by the rows actually read. Example: i
									// = 1000 and a 400-row read give min(2000, 1400) - 1 = 1399.
									// FullBatch limits it by rowCount, so 2500 rows at i = 2000
									// give 2499.
									var endIndex = action.Configuration == BatchOptions.Batch ? Math.Min(i + action.BatchSize, readerStartIndex + action.ColumnMappings.Count) - 1 : Math.Min(i + action.BatchSize, rowCount) - 1;
									action.EndIndex = startIndex;
									action.StartIndex = endIndex;

									// A batch whose last index is 0, a single first row, skips the
									// check; any larger batch on SQL Server needs
									// LicenseValidator.IsValid to have passed, and the result is
									// cached in canHandleSingle.
									if (action.Operation.IsSqlServer && endIndex != 0)
									{
										if (!canHandleSingle.HasValue)
										{
											canHandleSingle = !BulkOperationManager.IsCommunity && LicenseValidator.IsValid(action.Operation.Provider2, action.Operation.SuppressErrors, action.Operation._isDapperPlus, action.Operation._isLinqToSql, false);
										}

										if (!canHandleSingle.Value)
										{
											throw new Exception("Oops! Single[Action] is limited to one row. If you wish to use it with more than one row with the `IncludeGraph` option, an Entity Framework Extensions license is required: (https://bulk-license.example/)");
										}
									}

									// Thrown inside the batch try, so in the non-throwing error
									// modes it is handled like any failed batch.
									if (action.Operation.IsOrdered && !action.Operation.IsReadOnly)
									{
										throw new Exception("Oops! The 'IsReadOnly' option is currently incompatible with another option." + GarbeNia.ExceptionMessage.ContactUsForMoreInformation() + ".");
									}

									// Outside retry mode, this records the end of the current
									// range, so after a failure retryEndIndex marks how far the
									// row-by-row retry must go.
									if (action.Operation.ErrorMode == ErrorModeType.RetrySingleAndContinue && isRetrying == false)
									{
										retryEndIndex = endIndex;
									}

									PrepareBatchParameters(action);

									// The cached command text is reused only when the batch is
									// full-sized and unchanged. The first batch, a retry,
									// CommandParameterAddRowIndexSetting, or a shorter final batch (for example 350
									// rows with BatchSize 1000) clears it so the Before* hook
									// rebuilds it.
									var rebuildCommand = isRetrying || i == 0 || action.Operation.CommandParameterAddRowIndexSetting || endIndex - startIndex + 1 != action.BatchSize;

									if (rebuildCommand)
									{
										// Clearing the text and parameters makes the Before hook
										// below start from an empty command.
										dbCommand.CommandText = "";
										dbCommand.Parameters?.Clear();
									}

									if (actionType == BulkOperationActionType.Insert)
									{
										if (rebuildCommand)
										{
											BeforeInsertCommand(action, dbCommand);
										}

										AfterInsertCommand(action, dbCommand);
										FinishInsertCommand(action, dbCommand);
									}
									else if (actionType == BulkOperationActionType.Update)
									{
										if (rebuildCommand)
										{
											BeforeUpdateCommand(action, dbCommand);
										}

										AfterUpdateCommand(action, dbCommand);
										FinishUpdateCommand(action, dbCommand);

										// The hooks may leave a result table in action.Table. When
										// the table is resolved, fewer rows than the range size
										// throws a concurrency exception, and no table skips the
										// check. The table is then cleared so the next batch
										// starts without one.
										if (action.Operation.Context.IsTableResolved)
										{
											var expectedUpdated = action.StartIndex - action.EndIndex + 1;
											if (action.Table != null && action.Table.Rows.Count < expectedUpdated)
											{
												throw new DbBulkOperationConcurrencyException(action.Table, action.ColumnMappings, action.EndIndex, action.StartIndex);
											}
											action.Table = null;
										}
									}
									else if (actionType == BulkOperationActionType.Delete)
									{
										if (rebuildCommand)
										{
											BeforeDeleteCommand(action, dbCommand);
										}

										AfterDeleteCommand(action, dbCommand);
										FinishDeleteCommand(action, dbCommand);

										if (action.Operation.Context.IsTableResolved)
										{
											var expectedDeleted = action.StartIndex - action.EndIndex + 1;
											if (action.Table != null && action.Table.Rows.Count < expectedDeleted)
											{
												throw new DbBulkOperationConcurrencyException(action.Table, action.ColumnMappings, action.EndIndex, action.StartIndex);
											}
											action.Table = null;
										}
									}
									else if (actionType == BulkOperationActionType.Merge || action.Operation.ActionType == BulkOperationActionType.Synchronize)
									{
										if (rebuildCommand)
										{
											BeforeMergeCommand(action, dbCommand);
										}

										AfterMergeCommand(action, dbCommand);
										FinishMergeCommand(action, dbCommand);

										if (action.Operation.Context.IsTableResolved)
										{
											var expectedMerged = action.StartIndex - action.EndIndex + 1;
											if (action.Table != null && action.Table.Rows.Count < expectedMerged)
											{
												throw new DbBulkOperationConcurrencyException(action.Table, action.ColumnMappings, action.EndIndex, action.StartIndex);
											}
											action.Table = null;
										}
									}
									else
									{
										// Thrown inside the try, so outside ThrowException mode
										// the batch is skipped like any other failure.
										throw new Exception("Unsupported Action");
									}

									FinalizeBatch(action);

									// While retrying, BatchSize is 1, so this moves on one row.
									i = i + action.BatchSize;

									if (action.Operation.TransactionMode == InternalTransactionType.ByBatch)
									{
										// The per-batch transaction is committed only after
										// FinalizeBatch, so a failing hook rolls back the whole
										// batch.
										dbCommand.Transaction.Commit();
										isCurrentTransactionTemporary = false;
									}

									if (action.Configuration == BatchOptions.Batch)
									{
										// A streamed source keeps looping while batchReader is
										// set, since i < -1 is never true, and it stops at the
										// empty read.
										continueLoop = i < action.Mappings.Count || batchReader != null;
									}
									else
									{
										continueLoop = i < rowCount;
									}

									// Retry mode ends once i passes the failed range. Example:
									// BatchSize 100 and a failure on 200-299 give one-row batches
									// 200 through 299, and then BatchSize returns to 100 at i =
									// 300.
									if (isRetrying && i > retryEndIndex)
									{
										action.BatchSize = originalBatchSize;
										isRetrying = false;
									}
								}
								catch (Exception exception)
								{
									// ThrowException passes the error to the outer catch, while
									// the other modes record it and keep going.
									if (action.Operation.ErrorMode == ErrorModeType.ThrowException)
									{
										throw;
									}

									if (action.IsExternalConnection)
									{
										OnRowError(action);
									}

									// On the first failure in RetrySingleAndContinue, i is not
									// advanced, so the failed range is replayed one row at a time.
									// Streamed rows have already been read, so they cannot be
									// replayed.
									if (batchReader == null && action.Operation.ErrorMode == ErrorModeType.RetrySingleAndContinue && isRetrying == false)
									{
										isRetrying = true;
										originalBatchSize = action.BatchSize;
										action.BatchSize = 1;
										if (action.Operation.TransactionMode == InternalTransactionType.ByBatch)
										{
											dbCommand.Transaction.Rollback();
											isCurrentTransactionTemporary = false;
										}
										continue;
									}

									// While retrying, the failing row's record is kept with its
									// exception, but only when Mappings is an AccessorIterator.
									if (isRetrying && batchReader == null)
									{
										if (action.Operation.Errors == null)
										{
											action.Operation.Errors = new List<BulkOperationError>();
										}

										if (action.Mappings is AccessorIterator)
										{
											action.Operation.Errors.Add(new BulkOperationError { Exception = exception, Record = action.Mappings.GetItemAt(i) });
										}
									}

									// Outside a retry switch the failed batch is skipped, and the
									// loop goes on with the next range.
									i = i + action.BatchSize;

									if (action.Operation.TransactionMode == InternalTransactionType.ByBatch)
									{
										dbCommand.Transaction.Rollback();
										isCurrentTransactionTemporary = false;
									}

									if (action.Configuration == BatchOptions.Batch)
									{
										continueLoop = i < action.Mappings.Count || batchReader != null;
									}
									else
									{
										continueLoop = i < rowCount;
									}

									if (isRetrying && i > retryEndIndex)
									{
										action.BatchSize = originalBatchSize;
										isRetrying = false;
									}
								}
							}

							// Not reached when an exception leaves the loop.
							CompleteBatch(action);
						}

						if (actionType == BulkOperationActionType.Synchronize)
						{
							ProcessSynchronizeOperation(action);
						}
					}
					else if (action.Configuration == BatchOptions.Batch && actionType == BulkOperationActionType.DeleteFromQuery)
					{
						ProcessDeleteFromQuery(action);
					}
					else if (action.Configuration == BatchOptions.Batch && actionType == BulkOperationActionType.UpdateFromQuery)
					{
						ProcessUpdateFromQuery(action);
					}
					else if (action.Configuration == BatchOptions.None)
					{
						ProcessKindZero(action);
					}
					else if (action.Configuration == BatchOptions.Update)
					{
						ProcessKindFour(action);
					}
					else if (action.Configuration == BatchOptions.Single)
					{
						ProcessKindSeven(action);
					}
					else if (action.Configuration == BatchOptions.Delete)
					{
						ProcessKindSix(action);
					}
					else if (action.Configuration == BatchOptions.Custom)
					{
						ProcessKindFive(action);
					}

					// Marks the action as handled; the SQL Server error cleanup uses this to
					// decide which actions still need OnRowError.
					action.IsTemporaryTableUsed = true;
				}

				// The shared transaction is committed only after every action succeeds. In ByBatch
				// mode the flag is already false after the last commit.
				if (isCurrentTransactionTemporary)
				{
					if (currentTransaction != null && currentTransaction.Connection != null)
					{
						currentTransaction.Commit();
						isCurrentTransactionTemporary = false;
					}
				}
			}
			catch (Exception exception)
			{
				// SQL Server errors are handled first and always rethrown from that branch. Every
				// other exception goes through FinalizeOperation, rollback, logging and the MySQL,
				// PostgreSQL and NotSupportedException checks.
				var npe = exception as NotSupportedException;

				var exp = exception as DbException;

				if (exp != null && CoreExtensions.IsSqlException(exp))
				{
					if (isCurrentTransactionTemporary)
					{
						if (currentTransaction.Connection != null)
						{
							try
							{
								// Rollback errors are swallowed so the original exception is the
								// one that surfaces.
								currentTransaction.Rollback();
							}
							catch { }
						}
					}

					var sqlErrorNumber = CoreExtensions.GetSqlErrorNumber(exp);
					// The messages treat -2 as a timeout. The wording depends on SuppressErrors
					// and the action type, and the original exception stays as the inner one.
					if (sqlErrorNumber == -2)
					{
						var timeout = actions[0].Operation.Context.Timeout;

						if (actions[0].Operation.SuppressErrors)
						{
							if (actions[0].Operation.ActionType == BulkOperationActionType.DeleteFromQuery)
							{
								throw new Exception($"A timeout error occured (Current Timeout = {timeout}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.DeleteFromQuery(operation => operation.BatchTimeout = timeoutValue);", exception);
							}
							if (actions[0].Operation.ActionType == BulkOperationActionType.UpdateFromQuery)
							{
								throw new Exception($"A timeout error occured (Current Timeout = {timeout}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.UpdateFromQuery(expression, operation => operation.BatchTimeout = timeoutValue);", exception);
							}

							throw new Exception($"A timeout error occured (Current Timeout = {timeout}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = timeoutValue);", exception);
						}

						throw new Exception($"A timeout error occured (Current Timeout = {timeout}). Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: bulkOperation.BatchTimeout = timeoutValue;", exception);
					}

					// Duplicate key
					if (sqlErrorNumber == 8672)
					{
						// The table name is wrapped in quotes, and the columns come from each
						// warning's DefaultExpression, for example 'Id', 'Code'.
						var table = "'" + firstAction.Operation.Context.MappedName + "'";
						var columns = string.Join(", ", firstAction.Operation.Context.Warnings.Select(x => "'" + x.DefaultExpression + "'"));

						if (!string.IsNullOrEmpty(table) && !string.IsNullOrEmpty(columns))
						{
							throw new Exception($"An error occured because the primary key ({columns}) specified is not unique for the table {table}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", exception);
						}
						if (!string.IsNullOrEmpty(table))
						{
							throw new Exception($"An error occured because the primary key specified is not unique for the table {table}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", exception);
						}

						throw new Exception("An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", exception);
					}

					// OUTPUT clause cannot view a column with a Function
					if (sqlErrorNumber == 4186)
					{
						throw new Exception("An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;", exception);
					}

					// Duplicate keys when using InsertIfNotExists
					if (firstAction.Operation.InsertIfNotExists && sqlErrorNumber == 2627)
					{
						throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", exception);
					}

					// Gives unfinished external-connection actions their OnRowError call,
					// swallowing any error it raises.
					foreach (var action in actions)
					{
						if (action.IsExternalConnection)
						{
							// To guarantee OnRowError is called on error
							if (!action.IsTemporaryTableUsed)
							{
								try
								{
									OnRowError(action);
								}
								catch { }
							}
						}
					}

					if (firstAction.Operation.IsSqlTimingEnabled())
					{
						firstAction.Operation.LogException(exception);
					}

					// throw; keeps the original stack trace.
					throw;
				}

				foreach (var action in actions)
				{
					// Reading LazyColumnNames.Value forces the lazy list to be built.
					if (action.LazyColumnNames.Value.Count <= 0 && !action.IsSynchronized)
					{
						continue;
					}

					FinalizeOperation(action);
				}

				if (isCurrentTransactionTemporary)
				{
					if (currentTransaction.Connection != null)
					{
						try
						{
							currentTransaction.Rollback();
						}
						catch { }
					}
				}

				if (firstAction.Operation.IsSqlTimingEnabled())
				{
					firstAction.Operation.LogException(exception);
				}

				// MySql
				if (exp != null && CoreExtensions.IsMySqlException(exp))
				{
					if (firstAction.Operation.InsertIfNotExists && CoreExtensions.GetMySqlErrorNumber(exp) == 1062)
					{
						throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", exception);
					}

					if (firstAction.Configuration == BatchOptions.None && CoreExtensions.GetMySqlErrorNumber(exp) == 3948)
					{
						throw new Exception("Oops! Loading local data is disabled. To use MySqlBulkCopy, you must enable this feature on the MySQL server (for example, add local_infile=ON to your MySQL my.ini file and restart the server). See the inner exception for details.", exception);
					}

					throw;
				}

				// Npgsql
				if (exp != null && CoreExtensions.IsPostgresException(exp))
				{
					// For PostgreSQL only the duplicate-key case under InsertIfNotExists gets its
					// own message.
					if (firstAction.Operation.InsertIfNotExists && CoreExtensions.GetPostgresErrorCode(exp) == 23505)
					{
						throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", exception);
					}

					throw;
				}

				if (npe != null)
				{
					if (npe.Message != null)
					{
						// Points to the connection-string setting when the message names
						// AllowLoadLocalInfile.
						if (npe.Message.Contains("AllowLoadLocalInfile"))
						{
							throw new Exception("Oops! The cache table information is currently cached to work with MySqlBulkCopy, but local file loading is not enabled in the current connection string. Set 'AllowLoadLocalInfile=true' to enable it.", exception);
						}
					}
				}

				throw;
			}
		}
		finally
		{
			// Runs on success and on failure, so the owned connection is always released.
			if (connection != null)
			{
				((IDisposable)connection).Dispose();
			}
		}
	}

	/// <summary>
	/// Execute uses the result's Connection and disposes it afterwards; this class returns null.
	/// </summary>
	public virtual OwnedConnection CreateContext(BulkBatch bulkOperation)
	{
		return null;
	}

	/// <summary>
	/// Runs in two phases on the caller's transaction. First every Batch action's per-range
	/// commands with callbacks go in one set, then every Update action's command goes in a second
	/// set. Both sets run even when empty, and only the first gets CheckSqlServerBulkOperations.
	/// </summary>
	public void ExecuteBulkCommands(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		List<Tuple<DbCommand, Action<DataTable>>> commandSets = BuildUpdateTuples(connection, actions);

		var commandSet = new SqlCommandSet
		{
			Connection = connection,
			Transaction = transaction
		};

		if (actions.Count > 0)
		{
			commandSet.CommandTimeout = actions[0].Operation.Context.Timeout;

			if (actions[0].Operation.IsSqlTimingEnabled())
			{
				commandSet.LogBulkOperation = actions[0].Operation;
			}

			commandSet.CheckSqlServerBulkOperations = actions[0].Operation;
		}

		foreach (var tuple in commandSets)
		{
			commandSet.Add(tuple.Item1, tuple.Item2);
		}

		commandSet.Execute(false);

		var updateCommandSets = BuildTupleCommands(connection, actions);
		var updateCommandSet = new SqlCommandSet
		{
			Connection = connection,
			Transaction = transaction
		};

		if (actions.Count > 0)
		{
			updateCommandSet.CommandTimeout = actions[0].Operation.Context.Timeout;

			if (actions[0].Operation.IsSqlTimingEnabled())
			{
				updateCommandSet.LogBulkOperation = actions[0].Operation;
			}
		}

		foreach (var tuple in updateCommandSets)
		{
			updateCommandSet.Add(tuple.Item1, tuple.Item2);
		}

		updateCommandSet.Execute(false);
	}

	/// <summary>
	/// Delegates to RouteOperations.
	/// </summary>
	public void ExecuteOperationsDirect(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		RouteOperations(connection, transaction, actions);
	}

	/// <summary>
	/// Collects one delete command per Delete action and runs them all in one set with the timeout
	/// and logging from actions[0].
	/// </summary>
	public void ExecuteCommandList(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		List<DbCommand> commandSets = BuildCommandList(actions, connection);

		var commandSet = new SqlCommandSet
		{
			Connection = connection,
			Transaction = transaction
		};

		if (actions.Count > 0)
		{
			commandSet.CommandTimeout = actions[0].Operation.Context.Timeout;

			if (actions[0].Operation.IsSqlTimingEnabled())
			{
				commandSet.LogBulkOperation = actions[0].Operation;
			}
		}

		foreach (var command in commandSets)
		{
			commandSet.Add(command);
		}

		commandSet.Execute(false);
	}

	/// <summary>
	/// Builds one Update command per Update-configured action, with no callback; BuildUpdateCommand
	/// has to fill the command it is given.
	/// </summary>
	public List<Tuple<DbCommand, Action<DataTable>>> BuildTupleCommands(DbConnection connection, List<BulkBatch> actions)
	{
		DbCommand dbCommand = null;

		var commandSets = new List<Tuple<DbCommand, Action<DataTable>>>();

		foreach (var action in actions)
		{
			if (action.Configuration != BatchOptions.Update)
			{
				continue;
			}

			dbCommand = connection.CreateCommand();
			action.Operation.Compiler.Context.BuildUpdateCommand(action, dbCommand);
			commandSets.Add(new Tuple<DbCommand, Action<DataTable>>(dbCommand, null));
		}

		return commandSets;
	}

	/// <summary>
	/// Splits ranges the same way as BuildBatchEntries, but only for Batch actions, not FullBatch,
	/// and without the row count.
	/// </summary>
	public List<Tuple<DbCommand, Action<DataTable>>> BuildUpdateTuples(DbConnection connection, List<BulkBatch> actions)
	{
		var commandSets = new List<Tuple<DbCommand, Action<DataTable>>>();

		foreach (var action in actions)
		{
			if (action.Configuration != BatchOptions.Batch)
			{
				continue;
			}

			int i = 0;

			do
			{
				action.ColumnMappings = action.Mappings;
				var startIndex = i;
				var endIndex = Math.Min(i + action.BatchSize, action.ColumnMappings.Count) - 1;
				action.EndIndex = startIndex;
				action.StartIndex = endIndex;

				DbCommand dbCommand = connection.CreateCommand();
				Action<DataTable> callback = null;

				if (action.Operation.ActionType == BulkOperationActionType.Insert)
				{
					action.Operation.Compiler.Context.BeforeInsertCommand(action, dbCommand);
					action.Operation.Compiler.Context.AfterInsertCommand(action, dbCommand);

					if (action.Operation.RequiresRowsAffected || action.Operation.Context.Filters.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
					{
						callback = table =>
						{
							action.Operation.Compiler.Context.OnInsertTableLoaded(action, table);
							NotifyOperationCallbacks(action.Operation);
						};
					}
				}
				else if (action.Operation.ActionType == BulkOperationActionType.Merge)
				{
					action.Operation.Compiler.Context.BeforeMergeCommand(action, dbCommand);
					action.Operation.Compiler.Context.AfterMergeCommand(action, dbCommand);

					if (action.Operation.RequiresRowsAffected || action.Operation.Context.Filters.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
					{
						callback = table =>
						{
							action.Operation.Compiler.Context.OnMergeTableLoaded(action, table);
							NotifyOperationCallbacks(action.Operation);
						};
					}
				}
				else if (action.Operation.ActionType == BulkOperationActionType.Update)
				{
					action.Operation.Compiler.Context.BeforeUpdateCommand(action, dbCommand);
					action.Operation.Compiler.Context.AfterUpdateCommand(action, dbCommand);

					if (action.Operation.RequiresRowsAffected || action.Operation.Context.Filters.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
					{
						callback = table =>
						{
							action.Operation.Compiler.Context.OnUpdateTableLoaded(action, table);

							if (action.Operation.Context.IsTableResolved)
							{
								var expectedUpdated = action.StartIndex - action.EndIndex + 1;
								if (table.Rows.Count < expectedUpdated)
								{
									throw new DbBulkOperationConcurrencyException(table, action.ColumnMappings, action.EndIndex, action.StartIndex);
								}
								action.Table = null;
							}

							NotifyOperationCallbacks(action.Operation);
						};
					}
				}
				else if (action.Operation.ActionType == BulkOperationActionType.Delete)
				{
					action.Operation.Compiler.Context.BeforeDeleteCommand(action, dbCommand);
					action.Operation.Compiler.Context.AfterDeleteCommand(action, dbCommand);

					if (action.Operation.RequiresRowsAffected || action.Operation.Context.IsTableResolved)
					{
						callback = table =>
						{
							action.Operation.Compiler.Context.PrepareDeleteTable(action, table);

							if (action.Operation.Context.IsTableResolved)
							{
								var expectedDeleted = action.StartIndex - action.EndIndex + 1;
								if (table.Rows.Count < expectedDeleted)
								{
									throw new DbBulkOperationConcurrencyException(table, action.ColumnMappings, action.EndIndex, action.StartIndex);
								}
								action.Table = null;
							}

							NotifyOperationCallbacks(action.Operation);
						};
					}
				}

				commandSets.Add(new Tuple<DbCommand, Action<DataTable>>(dbCommand, callback));
				i += action.BatchSize;
			} while (i < action.Mappings.Count);
		}

		return commandSets;
	}

	/// <summary>
	/// Routes actions in one pass. A Parallel or Chunked action whose handler returns true ends the
	/// call at once, before the collected list is run. Single, None and FullBatch actions are bound
	/// to the caller's connection and transaction and run after the pass.
	/// </summary>
	public void RouteOperations(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		var insertOrUpdateAndDeleteActionList = new List<BulkBatch>();

		foreach (var action in actions)
		{
			if (action.Configuration == BatchOptions.Parallel)
			{
				if (action.Operation.Compiler.Context.TryRunInParallel(actions))
				{
					return;
				}
			}

			if (action.Configuration == BatchOptions.Chunked)
			{
				if (action.Operation.Compiler.Context.TryExecuteInBatches(actions))
				{
					return;
				}
			}

			if (action.Configuration == BatchOptions.Single)
			{
				action.Transaction = transaction;
				action.Operation.Connection = connection;
				action.Adapter = new RetryingConnectionSetup(action.Operation);
				insertOrUpdateAndDeleteActionList.Add(action);
			}

			if (action.Configuration == BatchOptions.None)
			{
				action.Transaction = transaction;
				action.Operation.Connection = connection;
				action.Adapter = new RetryingConnectionSetup(action.Operation);
				insertOrUpdateAndDeleteActionList.Add(action);
			}

			if (action.Configuration == BatchOptions.FullBatch)
			{
				action.Transaction = transaction;
				action.Operation.Connection = connection;
				action.Adapter = new RetryingConnectionSetup(action.Operation);
				insertOrUpdateAndDeleteActionList.Add(action);
			}
		}

		if (insertOrUpdateAndDeleteActionList.Count > 0)
		{
			// Each collected action runs alone; only None and FullBatch actions then fire their
			// callbacks.
			insertOrUpdateAndDeleteActionList.ForEach(x =>
			{
				x.Operation.Compiler.Context.Execute(new List<BulkBatch> { x });

				if (x.Configuration == BatchOptions.None || x.Configuration == BatchOptions.FullBatch)
				{
					NotifyOperationCallbacks(x.Operation);
				}
			});
		}
	}

	/// <summary>
	/// Same as the loop in ExecuteBatchCommands; the returned list may hold null when
	/// BuildDeleteCommand is not overridden.
	/// </summary>
	public List<DbCommand> BuildCommandList(List<BulkBatch> actions, DbConnection connection)
	{
		DbCommand dbCommand = null;

		var commandSets = new List<DbCommand>();

		foreach (var action in actions)
		{
			if (action.Configuration != BatchOptions.Delete)
			{
				continue;
			}

			dbCommand = connection.CreateCommand();
			dbCommand = BuildDeleteCommand(action, dbCommand);
			commandSets.Add(dbCommand);
		}

		return commandSets;
	}

	/// <summary>
	/// Runs one action through Compiler.Context and then fires its callbacks.
	/// </summary>
	private void ProcessAction(BulkBatch action)
	{
		action.Operation.Compiler.Context.Execute(new List<BulkBatch> { action });
		this.NotifyOperationCallbacks(action.Operation);
	}

	/// <summary>
	/// Body for Parallel.ForEach in TryRunInParallel, so each call runs on a pool thread and makes
	/// its own Execute call.
	/// </summary>
	private void ProcessAllParallelActions(BulkBatch action)
	{
		Execute(action.ChildBatches);
	}
}
