/*
 * Drives the execution of bulk database batches. Virtual hooks, which do nothing here, write SQL
 * text and read results. The driver methods split rows into batches, pick a hook by the batch's
 * `Options` kind and action type, and send commands through `SqlCommandSet`. `Execute` is the main
 * path. It handles parallel and chunked groups, owns transactions for some modes, runs row batches
 * through the Apply hooks, retries failed batches row by row, and turns provider errors into
 * explanatory exceptions. The other public methods batch temporary-table creation, copy, drop and
 * direct commands on a connection and transaction that the caller provides.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.Data.SqlClient;

/// <summary>
/// Works as a base executor: a derived executor overrides the hooks. Calls made through
/// `action.Operation.Mapper.BatchExecutor` reach whichever executor the operation's mapper holds,
/// which need not be this instance.
/// </summary>
internal class BulkExecutor4
{
	internal static bool IsEnabled = true;

	public BulkExecutor4()
	{
	}

	/// <summary>
	/// The virtual members from here to `CreateConnectionContext` are extension points. In this
	/// class each one does nothing or returns null, so the driver methods only get SQL text,
	/// callbacks, commands or a connection context when an override supplies them. `Execute` calls
	/// this hook when a batch fails while `IsRunning` is set, and again from its outer catch for
	/// running, uncompleted actions.
	/// </summary>
	public virtual void OnOperationFailed(BulkBatch batch)
	{
	}

	public virtual DbCommand ResolveCommand(BulkBatch batch, DbCommand command)
	{
		return null;
	}

	public virtual DbCommand ResolveCommand(BulkBatch batch)
	{
		return null;
	}

	public virtual void OnTableLoaded(DataTable table)
	{
	}

	public virtual void OnSynchronized(BulkBatch batch)
	{
	}

	public virtual void OnInsertStarted(BulkBatch batch)
	{
	}

	/// <summary>
	/// Each action type has a group of hooks. `Execute` calls the `Apply...Command` hooks only when
	/// it decides to rebuild the command text. It calls the `Apply...Options` and `Apply...Result`
	/// hooks on every batch, whether or not the text was rebuilt.
	/// </summary>
	public virtual void ApplyDeleteCommand(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void ApplyDeleteOptions(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void ApplyDeleteResult(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void OnDeleteTableLoaded(BulkBatch batch, DataTable table)
	{
	}

	public virtual void OnDeleteFromQuery(BulkBatch batch)
	{
	}

	public virtual void RestorePendingColumns(BulkBatch batch)
	{
	}

	public virtual void ApplyInsertCommand(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void ApplyInsertOptions(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void ApplySynchronizeCommand(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void OnInsertTableLoaded(BulkBatch batch, DataTable table)
	{
	}

	public virtual void ApplyMergeCommand(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void ApplyMergeOptions(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void ApplyMergeResult(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void OnMergeTableLoaded(BulkBatch batch, DataTable table)
	{
	}

	public virtual void OnBatchEnded(BulkBatch batch)
	{
	}

	public virtual void OnBatchCompleted(BulkBatch batch)
	{
	}

	public virtual void OnBeforeCommand(BulkBatch batch)
	{
	}

	public virtual void OnBeforeBatch(BulkBatch batch)
	{
	}

	public virtual void OnPrepare(BulkBatch batch)
	{
	}

	public virtual void OnSynchronizeCompleted(BulkBatch batch)
	{
	}

	/// <summary>
	/// `ExecuteSequential` and `BuildOutputCommands` ignore this return value and keep the command
	/// they passed in, so an override has to fill that command in place.
	/// </summary>
	public virtual DbCommand PrepareOutputCommand(BulkBatch batch, DbCommand command)
	{
		return null;
	}

	public virtual DbCommand PrepareOutputCommand(BulkBatch batch)
	{
		return null;
	}

	public virtual void OnRawInsert(BulkBatch batch)
	{
	}

	/// <summary>
	/// `ExecuteDirect` and `BuildCommandList` add the command this returns, not the one they
	/// created and passed in.
	/// </summary>
	public virtual DbCommand PrepareRawCommand(BulkBatch batch, DbCommand command)
	{
		return null;
	}

	public virtual DbCommand PrepareRawCommand(BulkBatch batch)
	{
		return null;
	}

	public virtual void OnRowsMerged(BulkBatch batch)
	{
	}

	public virtual void OnRowsUpdated(BulkBatch batch)
	{
	}

	public virtual void ApplyUpdateCommand(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void ApplyUpdateOptions(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void ApplyUpdateResult(BulkBatch batch, DbCommand command)
	{
	}

	public virtual void OnUpdateTableLoaded(BulkBatch batch, DataTable table)
	{
	}

	public virtual void OnUpdateFromQuery(BulkBatch batch)
	{
	}

	/// <summary>
	/// `Execute` disposes the returned holder with `using` and reads its `Connection` to create
	/// commands and begin transactions.
	/// </summary>
	public virtual ConnectionHolder CreateConnectionContext(BulkBatch batch)
	{
		return null;
	}

	/// <summary>
	/// Runs the phases of a bulk operation in a fixed order on the caller's connection and
	/// transaction: temporary tables are created first, then copied into, then group or chunk
	/// actions can take over, and bulk copies run last. `actions` must not be empty, because
	/// `actions[0]` supplies the timeout and logging settings.
	/// </summary>
	public void ExecuteSequential(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		DbCommand command = null;
		List<DbCommand> commands = new List<DbCommand>();

		// All temporary-table creation commands go in one command set and run before anything
		// else, so later phases can depend on those tables existing.
		foreach (var action in actions.Where(x => x.Options == ColumnKind.CreateTemporaryTable))
		{
			command = connection.CreateCommand();
			action.Operation.Mapper.BatchExecutor.PrepareOutputCommand(action, command);
			commands.Add(command);
		}

		ExecuteCommands(connection, transaction, actions[0], commands);

		var mergeActions = new List<BulkBatch>();

		foreach (var action in actions.Where(x => x.Options == ColumnKind.CopyToTemporaryTable))
		{
			// Binds the action to the caller's connection and transaction, so its own `Execute`
			// runs inside them instead of opening a transaction of its own.
			action.ActiveTransaction = transaction;
			action.Operation.Connection = connection;
			action.Context = new RetryingConnectionInitializer(action.Operation);

			mergeActions.Add(action);
		}

		mergeActions.ForEach(x => x.Operation.Mapper.BatchExecutor.Execute(new List<BulkBatch> { x }));

		// `TryExecuteParallel` only looks at `actions[0]`. It returns true, and this method stops,
		// only when the first action is a group. In that case every action's child batches have
		// run and the bulk-copy phase below is skipped.
		foreach (var action in actions.Where(x => x.Options == ColumnKind.Group))
		{
			if (action.Operation.Mapper.BatchExecutor.TryExecuteParallel(actions))
			{
				return;
			}
		}

		// The same applies to chunked actions: a true result means the whole list was handled by
		// `TryExecuteBatched`.
		foreach (var action in actions.Where(x => x.Options == ColumnKind.Chunk))
		{
			if (action.Operation.Mapper.BatchExecutor.TryExecuteBatched(actions))
			{
				return;
			}
		}

		var bulkCopyActions = new List<BulkBatch>();

		foreach (var action in actions.Where(x => x.Options == ColumnKind.BulkCopy))
		{
			action.ActiveTransaction = transaction;
			action.Operation.Connection = connection;
			action.Context = new RetryingConnectionInitializer(action.Operation);

			bulkCopyActions.Add(action);
		}

		// Each bulk copy runs alone. Its audit and completion callbacks fire right after it,
		// before the next copy starts.
		bulkCopyActions.ForEach(x =>
		{
			x.Operation.Mapper.BatchExecutor.Execute(new List<BulkBatch> { x });
			RaiseCompletionEvents(x.Operation);
		});
	}

	/// <summary>
	/// Runs every drop-temporary-table command in one command set on the caller's connection and
	/// transaction.
	/// </summary>
	public void ExecuteDirect(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		DbCommand command = null;
		List<DbCommand> commands = new List<DbCommand>();

		foreach (var action in actions.Where(x => x.Options == ColumnKind.DropTemporaryTable))
		{
			command = connection.CreateCommand();
			command = PrepareRawCommand(action, command);
			commands.Add(command);
		}

		ExecuteCommands(connection, transaction, actions[0], commands);
	}

	/// <summary>
	/// Builds one command per batch of rows for direct and from-temporary-table actions, without
	/// running anything. For example, with `BatchSize` 1000 and 2500 rows, it builds ranges 0–999,
	/// 1000–1999 and 2000–2499, and the tuples carry row counts 1000, 1000 and 500.
	/// </summary>
	public List<Tuple<DbCommand, Action<DataTable>, int>> BuildBatchCommands(DbConnection connection, List<BulkBatch> actions)
	{
		List<Tuple<DbCommand, Action<DataTable>, int>> commands = new List<Tuple<DbCommand, Action<DataTable>, int>>();

		foreach (var action in actions.Where(x => x.Options == ColumnKind.Direct || x.Options == ColumnKind.FromTemporaryTable))
		{
			int executedRows = 0;
			bool hasMoreRows = true;

			while (hasMoreRows)
			{
				// `Destination` is reset to the full mapping each time, because the hooks read the
				// rows for the current range from it.
				action.Destination = action.Mappings;

				int startRow = executedRows;
				// The last index is clamped to the row count, so the final batch can be shorter
				// than `BatchSize`.
				int lastRow = Math.Min(executedRows + action.BatchSize, action.Destination.Count) - 1;

				// The hooks called by `PrepareBatchCommand` read the range from these two fields:
				// `RowCount` holds the first row index and `BatchNumber` holds the last.
				action.RowCount = startRow;
				action.BatchNumber = lastRow;

				var command = connection.CreateCommand();
				Action<DataTable> callback = PrepareBatchCommand(action, command);

				// The callbacks run after every command is built, so each one sets its own row
				// range again.
				if (callback != null)
				{
					var batchCallback = callback;
					callback = dt =>
					{
						action.RowCount = startRow;
						action.BatchNumber = lastRow;
						batchCallback(dt);
					};
				}

				// `Item3` is the number of rows in this batch. `ExecuteBatches` adds these up to
				// keep each command set under its row limit.
				commands.Add(new Tuple<DbCommand, Action<DataTable>, int>(command, callback, action.BatchNumber - action.RowCount + 1));

				executedRows += action.BatchSize;
				hasMoreRows = executedRows < action.Mappings.Count;
			}
		}

		return commands;
	}

	/// <summary>
	/// Builds all batch commands, packs them greedily into command sets limited by command count
	/// and total rows, and runs the sets in order. Output is forced for every set if any action
	/// asks for it.
	/// </summary>
	public void ExecuteBatches(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		List<Tuple<DbCommand, Action<DataTable>, int>> bulkOperations = BuildBatchCommands(connection, actions);

		BatchLimits limits;
		limits.MaxCount = actions[0].Operation.MaxCommandsPerSet;
		limits.MaxRows = actions[0].Operation.Context.MaxRowsPerSet;

		List<List<Tuple<DbCommand, Action<DataTable>, int>>> groups = new List<List<Tuple<DbCommand, Action<DataTable>, int>>>();
		List<Tuple<DbCommand, Action<DataTable>, int>> groupsCopy = bulkOperations.ToList();

		// Packing example: with `MaxCount` 2, `MaxRows` 1500 and batches of 1000, 1000 and 500
		// rows, the first set holds [1000], because adding the next 1000 would reach 2000. The
		// second set holds [1000, 500], exactly 1500 rows.
		while (groupsCopy.Count > 0)
		{
			var newGroup = new List<Tuple<DbCommand, Action<DataTable>, int>>();

			while (groupsCopy.Count > 0)
			{
				var first = groupsCopy.First();

				// The first item of a new set skips the limit check. Every set therefore gets at
				// least one command and the loop always makes progress, even when one batch alone
				// exceeds `MaxRows`.
				if (newGroup.Count != 0)
				{
					if (!CanAddToGroup(newGroup, first, ref limits))
					{
						break;
					}
				}

				newGroup.Add(first);
				groupsCopy.RemoveAt(0);
			}

			groups.Add(newGroup);
		}

		foreach (var group in groups)
		{
			ExecuteTupleSet(connection, transaction, actions[0], group, actions.Any(x => x.Operation.ForceOutputFromUnmodifiedRow));
		}
	}

	/// <summary>
	/// Runs a single command, with its optional result-table callback, in a command set of its own.
	/// It uses the same timeout, logging and checks as the grouped path.
	/// </summary>
	public void ExecuteCommandSet(DbConnection connection, DbTransaction transaction, BulkBatch action, Tuple<DbCommand, Action<DataTable>, int> item)
	{
		var sqlCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };
		sqlCommandSet.CommandTimeout = action.Operation.Context.BatchTimeout;

		if (action.Operation.IsLoggingRequired())
		{
			sqlCommandSet.LogBulkOperation = action.Operation;
		}

		sqlCommandSet.CheckSqlServerBulkOperations = action.Operation;

		sqlCommandSet.Add(item.Item1, item.Item2);
		sqlCommandSet.Execute(false);
	}

	/// <summary>
	/// Adds every command with its callback to one set and runs them together. `forceOutput` is
	/// passed to `Execute` unchanged.
	/// </summary>
	public void ExecuteTupleSet(DbConnection connection, DbTransaction transaction, BulkBatch action, List<Tuple<DbCommand, Action<DataTable>, int>> items, bool forceOutput)
	{
		var sqlCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };
		sqlCommandSet.CommandTimeout = action.Operation.Context.BatchTimeout;

		if (action.Operation.IsLoggingRequired())
		{
			sqlCommandSet.LogBulkOperation = action.Operation;
		}

		sqlCommandSet.CheckSqlServerBulkOperations = action.Operation;

		foreach (var item in items)
		{
			sqlCommandSet.Add(item.Item1, item.Item2);
		}

		sqlCommandSet.Execute(forceOutput);
	}

	/// <summary>
	/// Runs plain commands, with no callbacks, in one set. The timeout and logging are set only
	/// when there are commands, but `Execute` is still called when the list is empty.
	/// </summary>
	public void ExecuteCommands(DbConnection connection, DbTransaction transaction, BulkBatch action, List<DbCommand> commands)
	{
		var sqlCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };

		if (commands.Count > 0)
		{
			sqlCommandSet.CommandTimeout = action.Operation.Context.BatchTimeout;

			if (action.Operation.IsLoggingRequired())
			{
				sqlCommandSet.LogBulkOperation = action.Operation;
			}
		}

		foreach (var query in commands)
		{
			sqlCommandSet.Add(query);
		}

		sqlCommandSet.Execute(false);
	}

	/// <summary>
	/// Publishes the results of a finished operation. Audit entries are copied from the bag first,
	/// then the executed event fires, then the completion callback.
	/// </summary>
	public void RaiseCompletionEvents(BulkOperation operation)
	{
		if (operation.UseAudit)
		{
			// The audit list is replaced unless `AuditRetainList` is set and a list already
			// exists. In that case the new entries are appended, so they build up across batches.
			if (!operation.AuditRetainList || operation.AuditEntries == null)
			{
				operation.AuditEntries = operation.AuditBag.ToList();
			}
			else
			{
				operation.AuditEntries.AddRange(operation.AuditBag.ToList());
			}
		}

		if (operation.BulkOperationExecuted != null)
		{
			operation.BulkOperationExecuted(operation);
		}

		if (operation.CompletedCallback != null)
		{
			operation.CompletedCallback(operation);
		}
	}

	/// <summary>
	/// Blocks the calling thread for the operation's delay. `Execute` calls this only before the
	/// second and later batches.
	/// </summary>
	public void WaitBetweenBatches(BulkBatch action, BulkOperation operation)
	{
		Thread.Sleep(operation.BatchDelayInterval);
	}

	/// <summary>
	/// Checks only the first action's kind. For a group, it runs the child batches of every action
	/// in the list concurrently, through recursive `Execute` calls. It returns after all of them
	/// finish.
	/// </summary>
	public bool TryExecuteParallel(List<BulkBatch> actions)
	{
		if (actions[0].Options == ColumnKind.Group)
		{
			// Each parallel branch calls `Execute`, which opens its own connection context through
			// `CreateConnectionContext`.
			Parallel.ForEach(actions, x => Execute(x.ChildBatches));
			return true;
		}

		return false;
	}

	/// <summary>
	/// Feeds the first action's row source to its child batches one slice at a time. It assigns the
	/// slice as the children's `Mappings` and runs them with `Execute`. It returns false only when
	/// the first action is not a chunk.
	/// </summary>
	public bool TryExecuteBatched(List<BulkBatch> actions)
	{
		var action = actions[0];

		if (action.Options != ColumnKind.Chunk)
		{
			return false;
		}

		// A count of -1 means the source length is unknown.
		if (action.Mappings.Count == -1)
		{
			ColumnSource source;

			// Slices are taken until the source's `CurrentIndex` shows that fewer than `BatchSize`
			// rows were read, which marks the end of the data.
			do
			{
				source = action.Mappings.TakeBatch(action.BatchSize);

				if (source != null)
				{
					action.ChildBatches.ForEach(x => x.Mappings = source);
					Execute(action.ChildBatches);
				}
			}
			while (source.CurrentIndex >= action.BatchSize - 1);
		}
		else if (action.Mappings.Count > action.BatchSize)
		{
			// With a known count larger than one batch, slices are taken until `CurrentIndex`
			// reaches the last row. For example, 2500 rows with `BatchSize` 1000 gives three
			// slices.
			while (action.Mappings.CurrentIndex < action.Mappings.Count - 1)
			{
				var source = action.Mappings.TakeBatch(action.BatchSize);
				action.ChildBatches.ForEach(x => x.Mappings = source);
				Execute(action.ChildBatches);
			}
		}
		else
		{
			// A source that fits in one batch is passed on as a single slice.
			var source = action.Mappings.TakeBatch(action.BatchSize);
			action.ChildBatches.ForEach(x => x.Mappings = source);
			Execute(action.ChildBatches);
		}

		return true;
	}

	public Dictionary<string, object> GetOptionValues(BulkOperation operation)
	{
		return null;
	}

	/// <summary>
	/// Flattens a member-initializer expression into column-name keys. Nested initializers add
	/// their member name and an underscore to the prefix. For example, `new Customer { Address =
	/// new Address { City = c } }` yields the key `Address_City`.
	/// </summary>
	public void CollectMemberValues(Dictionary<string, object> values, Type type, MemberInitExpression memberInit, string prefix = "")
	{
		foreach (var binding in memberInit.Bindings)
		{
			string memberName = binding.Member.Name;
			var assignment = binding as MemberAssignment;

			if (assignment == null)
			{
				// Only plain assignments are supported. List and nested member bindings throw
				// here.
				throw new Exception("Invalid Cast. The update expression MemberBinding must be of type MemberAssignment.");
			}

			if (assignment.Expression.NodeType == ExpressionType.MemberInit)
			{
				// For the nested call, `type` becomes the nested initializer's own type, so the
				// parameter check below compares against that type.
				CollectMemberValues(values, assignment.Expression.Type, (MemberInitExpression)assignment.Expression, prefix + memberName + "_");
			}
			else
			{
				var expression = assignment.Expression;
				bool usesParameter = false;

				// `ReplaceNodes` is used only to visit the parameters. Each visited parameter is
				// returned unchanged, and the callback just records whether any has type `type`.
				ExpressionHelper.ReplaceNodes<ParameterExpression>(expression, parameter =>
				{
					if (parameter.Type == type)
					{
						usesParameter = true;
					}

					return parameter;
				});

				// A value that does not depend on the entity parameter can be evaluated now.
				// Constants are read directly, and any other expression is compiled and invoked
				// with no arguments.
				if (!usesParameter)
				{
					object value;

					if (expression.NodeType == ExpressionType.Constant)
					{
						var constantExpression = expression as ConstantExpression;

						if (!(expression is ConstantExpression))
						{
							throw new Exception("Invalid Cast. The MemberAssignment expression is must be of type ConstantExpression.");
						}

						value = constantExpression.Value;
					}
					else
					{
						value = System.Linq.Expressions.Expression.Lambda(expression).Compile().DynamicInvoke();
					}

					// `Dictionary.Add` throws when two members flatten to the same key.
					values.Add(prefix + memberName, value);
				}
				else
				{
					// A value that depends on the entity is kept as an expression, so it can be
					// translated later instead of evaluated here.
					values.Add(prefix + memberName, expression);
				}
			}
		}
	}

	/// <summary>
	/// Main path for a list of batches on one connection context. Groups and chunks are handed off
	/// first. Otherwise each action is either sent to a single hook or run batch by batch through
	/// the Apply hooks, with per-operation or per-batch transactions, row-by-row retry, and mapping
	/// of provider errors.
	/// </summary>
	public void Execute(List<BulkBatch> actions)
	{
		var first = actions[0];
		bool? isLicensed = null;

		if (TryExecuteParallel(actions))
		{
			return;
		}

		if (TryExecuteBatched(actions))
		{
			return;
		}

		// The context is disposed when this method returns or throws, including on the early
		// return after the commit.
		using (var context = CreateConnectionContext(first))
		{
			var transaction = first.Operation.Transaction;
			bool ownsTransaction = false;

			// In operation and thread modes, this method begins the transaction, owns it, and
			// commits it once after every action succeeds. In other modes it uses the operation's
			// transaction and never commits it.
			if (first.Operation.InternalTransactionMode == InternalTransactionType.ByOperation || first.Operation.InternalTransactionMode == InternalTransactionType.ByThread)
			{
				transaction = context.Connection.BeginTransaction();
				ownsTransaction = true;
			}

			try
			{
				foreach (var action in actions)
				{
					// Cancellation is checked before each action, and again before each batch
					// inside the loop.
					var cancellationToken = action.Operation.CancellationToken;
					cancellationToken.ThrowIfCancellationRequested();
					action.Context = context;
					action.ActiveTransaction = transaction;
					var actionType = action.Operation.ActionType;

					// Any kind other than direct or from-temporary-table counts as special. Those
					// two kinds count as special only for the delete-from-query and
					// update-from-query action types.
					bool isSpecialAction = true;

					if (action.Options == ColumnKind.Direct || action.Options == ColumnKind.FromTemporaryTable)
					{
						isSpecialAction = actionType == BulkOperationActionType.DeleteFromQuery || actionType == BulkOperationActionType.UpdateFromQuery;
					}

					if (isSpecialAction)
					{
						if (action.Options == ColumnKind.Direct && actionType == BulkOperationActionType.DeleteFromQuery)
						{
							OnDeleteFromQuery(action);
						}
						else if (action.Options == ColumnKind.Direct && actionType == BulkOperationActionType.UpdateFromQuery)
						{
							OnUpdateFromQuery(action);
						}
						else if (action.Options == ColumnKind.BulkCopy)
						{
							OnInsertStarted(action);
						}
						else if (action.Options == ColumnKind.CreateTemporaryTable)
						{
							OnRawInsert(action);
						}
						else if (action.Options == ColumnKind.CopyToTemporaryTable)
						{
							OnRowsUpdated(action);
						}
						else if (action.Options == ColumnKind.DropTemporaryTable)
						{
							OnRowsMerged(action);
						}
						else if (action.Options == ColumnKind.ValidateDuplicateKey)
						{
							OnSynchronized(action);
						}

						// A special action is marked completed after at most one hook call,
						// without running the batch loop.
						action.IsCompleted = true;
						continue;
					}

					if (actionType == BulkOperationActionType.Synchronize)
					{
						OnPrepare(action);

						// For a prepare-only synchronize on one of the listed SQL Server provider
						// types, only `OnPrepare` runs for this action.
						if (action.Operation.IsPrepareOnly &&
							(action.Operation.Provider == ProviderType.SqlServer ||
							 action.Operation.Provider == ProviderType.GlimpseSqlServer ||
							 action.Operation.Provider == ProviderType.HibernatingRhinosAppenderSqlServer ||
							 action.Operation.Provider == ProviderType.MiniProfilerSqlServer))
						{
							continue;
						}
					}

					// Loop state for one action. `executedRows` is the index of the next row, and
					// `retryUntilRow` marks the last row of a batch being retried one row at a
					// time. `savedBatchSize` holds the batch size to restore once the retry passes
					// that row.
					int executedRows = 0;
					int selectedCount = 0;
					int totalRows = 0;
					DataRowSource readerBatch = null;
					bool hasMoreRows = true;
					bool isRetryingSingle = false;
					int retryUntilRow = 0;
					int savedBatchSize = 0;

					// One command is reused for every batch of this action. Its text is rebuilt
					// only when `rebuildCommand` is true.
					using (var command = context.Connection.CreateCommand())
					{
						command.CommandTimeout = action.Operation.Context.BatchTimeout;
						command.Transaction = action.ActiveTransaction;
						OnBeforeCommand(action);

						if (action.Options == ColumnKind.FromTemporaryTable)
						{
							// For from-temporary-table sources, a count of 0 or less falls back to
							// `CurrentIndex + 1` as the total.
							totalRows = action.Mappings.Count > 0 ? action.Mappings.Count : action.Mappings.CurrentIndex + 1;
						}

						while (hasMoreRows)
						{
							try
							{
								cancellationToken = action.Operation.CancellationToken;
								cancellationToken.ThrowIfCancellationRequested();

								// In batch mode, every batch gets its own transaction. It is
								// committed after the batch succeeds and rolled back when the
								// batch fails.
								if (action.Operation.InternalTransactionMode == InternalTransactionType.ByBatch)
								{
									transaction = context.Connection.BeginTransaction();
									command.Transaction = transaction;
									ownsTransaction = true;
								}

								// A direct source of unknown length is read in chunks.
								// `selectedCount` records how many rows came before this chunk,
								// and an empty chunk ends the loop.
								if (action.Options == ColumnKind.Direct && action.Mappings.Count == -1)
								{
									selectedCount = executedRows;
									readerBatch = ((DataReaderSource)action.Mappings).ReadBatch(action.BatchSize);

									if (readerBatch.Count == 0)
									{
										break;
									}
								}

								if (executedRows != 0 && action.Operation.BatchDelayInterval > 0)
								{
									WaitBetweenBatches(action, action.Operation);
								}

								action.Destination = readerBatch ?? action.Mappings;

								int startRow = executedRows;
								// Direct example: with `BatchSize` 100, 250 rows already read and
								// a chunk of 40, the range is 250–289. Otherwise the last index is
								// clamped to `totalRows`.
								int lastRow = action.Options == ColumnKind.Direct
									? Math.Min(executedRows + action.BatchSize, selectedCount + action.Destination.Count) - 1
									: Math.Min(executedRows + action.BatchSize, totalRows) - 1;

								action.RowCount = startRow;
								action.BatchNumber = lastRow;

								// `lastRow != 0` means the batch covers more than one row. The
								// validation result is computed once per call and cached in
								// `isLicensed`.
								if (action.Operation.IsSingleAction && lastRow != 0)
								{
									if (!isLicensed.HasValue)
									{
										isLicensed = !BulkOperationManager.IsCommunity && LicenseValidator.Validate(action.Operation.Provider, action.Operation.IgnoreErrors, action.Operation._isDapperPlus, action.Operation._isLinqToSql, false);
									}

									if (!isLicensed.Value)
									{
										throw new Exception("Oops! Single[Action] is limited to one row. If you wish to use it with more than one row with the `IncludeGraph` option, an Entity Framework Extensions license is required: (https://bulk-tools.example/)");
									}
								}

								if (action.Operation.RequiresWritableMode && !action.Operation.IsReadOnly)
								{
									throw new Exception("Oops! The 'IsReadOnly' option is currently incompatible with another option." + ExceptionMessage.ContactUsForMoreInformation() + ".");
								}

								// Outside a retry, the end of the current batch is remembered, so
								// that a failure can retry exactly these rows one at a time.
								if (action.Operation.ErrorMode == ErrorModeType.RetrySingleAndContinue && !isRetryingSingle)
								{
									retryUntilRow = lastRow;
								}

								OnBeforeBatch(action);

								// The text is rebuilt for the first batch, when
								// `AlwaysBuildCommand` is set, when the batch size differs from
								// `BatchSize` (a short last batch), and during a single-row retry.
								// Full-size batches in between reuse the previous text.
								bool rebuildCommand = executedRows == 0 || action.Operation.AlwaysBuildCommand || lastRow - startRow + 1 != action.BatchSize;
								rebuildCommand = rebuildCommand | isRetryingSingle;

								if (rebuildCommand)
								{
									command.CommandText = "";

									if (command.Parameters != null)
									{
										command.Parameters.Clear();
									}
								}

								if (actionType == BulkOperationActionType.Insert)
								{
									if (rebuildCommand)
									{
										ApplyInsertCommand(action, command);
									}

									ApplyInsertOptions(action, command);
									ApplySynchronizeCommand(action, command);
								}
								else if (actionType == BulkOperationActionType.Update)
								{
									if (rebuildCommand)
									{
										ApplyUpdateCommand(action, command);
									}

									ApplyUpdateOptions(action, command);
									ApplyUpdateResult(action, command);

									// The concurrency check compares the returned rows with the
									// batch size. For example, the range 200–299 expects 100 rows,
									// and a `BatchTable` with fewer rows throws.
									if (action.Operation.Context.CheckConcurrency)
									{
										int expectedRows = action.BatchNumber - action.RowCount + 1;

										if (action.BatchTable != null && action.BatchTable.Rows.Count < expectedRows)
										{
											throw new DbBulkOperationConcurrencyException(action.BatchTable, action.Destination, action.RowCount, action.BatchNumber);
										}

										action.BatchTable = null;
									}
								}
								else if (actionType == BulkOperationActionType.Delete)
								{
									if (rebuildCommand)
									{
										ApplyDeleteCommand(action, command);
									}

									ApplyDeleteOptions(action, command);
									ApplyDeleteResult(action, command);

									if (action.Operation.Context.CheckConcurrency)
									{
										int expectedRows = action.BatchNumber - action.RowCount + 1;

										if (action.BatchTable != null && action.BatchTable.Rows.Count < expectedRows)
										{
											throw new DbBulkOperationConcurrencyException(action.BatchTable, action.Destination, action.RowCount, action.BatchNumber);
										}

										action.BatchTable = null;
									}
								}
								else if (actionType == BulkOperationActionType.Merge || action.Operation.ActionType == BulkOperationActionType.Synchronize)
								{
									// Both merge and synchronize action types are built through
									// the merge hooks.
									if (rebuildCommand)
									{
										ApplyMergeCommand(action, command);
									}

									ApplyMergeOptions(action, command);
									ApplyMergeResult(action, command);

									if (action.Operation.Context.CheckConcurrency)
									{
										int expectedRows = action.BatchNumber - action.RowCount + 1;

										if (action.BatchTable != null && action.BatchTable.Rows.Count < expectedRows)
										{
											throw new DbBulkOperationConcurrencyException(action.BatchTable, action.Destination, action.RowCount, action.BatchNumber);
										}

										action.BatchTable = null;
									}
								}
								else
								{
									throw new Exception("Unsupported Action");
								}

								OnBatchCompleted(action);
								// Moves to the next range. During a retry `BatchSize` is 1, so
								// this advances one row.
								executedRows += action.BatchSize;

								if (action.Operation.InternalTransactionMode == InternalTransactionType.ByBatch)
								{
									command.Transaction.Commit();
									ownsTransaction = false;
								}

								// A direct source read in chunks stays in the loop while
								// `readerBatch` is set. It ends through the empty-chunk break
								// above.
								if (action.Options == ColumnKind.Direct)
								{
									hasMoreRows = executedRows < action.Mappings.Count || readerBatch != null;
								}
								else
								{
									hasMoreRows = executedRows < totalRows;
								}

								// Retry example: a failed batch covering 200–299 is rerun as rows
								// 200, 201 and so on. After row 299, `executedRows` becomes 300,
								// which is past 299, so the original batch size is restored.
								if (isRetryingSingle && executedRows > retryUntilRow)
								{
									action.BatchSize = savedBatchSize;
									isRetryingSingle = false;
								}
							}
							catch (Exception batchException)
							{
								// In throw mode, the failure goes straight to the outer handler,
								// which rolls back an owned transaction and maps the error.
								if (action.Operation.ErrorMode == ErrorModeType.ThrowException)
								{
									throw;
								}

								if (action.IsRunning)
								{
									OnOperationFailed(action);
								}

								// The first failure of a batch from a source of known length rolls
								// back its batch transaction. It then switches to one-row batches
								// and reruns from the same `executedRows`, because `continue`
								// skips the advance.
								if (readerBatch == null && action.Operation.ErrorMode == ErrorModeType.RetrySingleAndContinue && !isRetryingSingle)
								{
									if (action.Operation.InternalTransactionMode == InternalTransactionType.ByBatch)
									{
										command.Transaction.Rollback();
										ownsTransaction = false;
									}

									isRetryingSingle = true;
									savedBatchSize = action.BatchSize;
									action.BatchSize = 1;
									continue;
								}

								// A row that fails during a retry is recorded with its record when
								// the source is an object source. The row is then skipped and the
								// loop continues.
								if (isRetryingSingle && readerBatch == null)
								{
									if (action.Operation.Errors == null)
									{
										action.Operation.Errors = new List<BulkOperationError>();
									}

									if (action.Mappings is ObjectRecordSource)
									{
										action.Operation.Errors.Add(new BulkOperationError { Exception = batchException, Record = action.Mappings.GetRecord(executedRows) });
									}
								}

								// Outside a retry, a failed batch in a continue mode is skipped as
								// a whole.
								executedRows += action.BatchSize;

								if (action.Operation.InternalTransactionMode == InternalTransactionType.ByBatch)
								{
									command.Transaction.Rollback();
									ownsTransaction = false;
								}

								if (action.Options == ColumnKind.Direct)
								{
									hasMoreRows = executedRows < action.Mappings.Count || readerBatch != null;
								}
								else
								{
									hasMoreRows = executedRows < totalRows;
								}

								if (isRetryingSingle && executedRows > retryUntilRow)
								{
									action.BatchSize = savedBatchSize;
									isRetryingSingle = false;
								}
							}
						}

						OnBatchEnded(action);
					}

					if (actionType == BulkOperationActionType.Synchronize)
					{
						OnSynchronizeCompleted(action);
					}

					action.IsCompleted = true;
				}

				// `transaction.Connection` is null once the transaction has completed, so an owned
				// transaction is committed only while it is still active.
				if (ownsTransaction && transaction.Connection != null)
				{
					transaction.Commit();
					ownsTransaction = false;
				}

				return;
			}
			catch (Exception ex)
			{
				var notSupportedException = ex as NotSupportedException;
				var dbException = ex as DbException;

				// SQL Server errors roll back first, then map known error numbers to exceptions
				// with guidance. All of these keep the original as the inner exception.
				if (dbException != null && CoreExtensions.IsSqlServerException(dbException))
				{
					if (ownsTransaction && transaction.Connection != null)
					{
						try
						{
							transaction.Rollback();
						}
						catch
						{
						}
					}

					int errorNumber = CoreExtensions.GetSqlServerErrorNumber(dbException);

					// The message of this branch identifies -2 as a timeout. The wording of the
					// advice depends on `IgnoreErrors` and the action type.
					if (errorNumber == -2)
					{
						int timeout = actions[0].Operation.Context.BatchTimeout;

						if (actions[0].Operation.IgnoreErrors)
						{
							if (actions[0].Operation.ActionType == BulkOperationActionType.DeleteFromQuery)
							{
								throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.DeleteFromQuery(operation => operation.BatchTimeout = timeoutValue);", timeout), ex);
							}

							if (actions[0].Operation.ActionType == BulkOperationActionType.UpdateFromQuery)
							{
								throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.UpdateFromQuery(expression, operation => operation.BatchTimeout = timeoutValue);", timeout), ex);
							}

							throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.SetCommandTimeout(timeoutValue); or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = timeoutValue);", timeout), ex);
						}

						throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: bulkOperation.BatchTimeout = timeoutValue;", timeout), ex);
					}

					if (errorNumber == 8672)
					{
						// The key columns are listed as quoted names joined by commas, and the
						// table name is quoted as well.
						string tableName = "'" + first.Operation.Context.TableName + "'";
						string keyNames = string.Join(", ", first.Operation.Context.PrimaryKeyColumns.Select(x => "'" + x.Name + "'"));

						if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(keyNames))
						{
							throw new Exception(string.Format("An error occured because the primary key ({0}) specified is not unique for the table {1}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", keyNames, tableName), ex);
						}

						if (!string.IsNullOrEmpty(tableName))
						{
							throw new Exception(string.Format("An error occured because the primary key specified is not unique for the table {0}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", tableName), ex);
						}

						throw new Exception("An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", ex);
					}

					if (errorNumber == 4186)
					{
						throw new Exception("An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;", ex);
					}

					// This duplicate-key number is explained only when `InsertIfNotExists` is set.
					// Otherwise it falls through to the generic handling below.
					if (first.Operation.InsertIfNotExists && errorNumber == 2627)
					{
						throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);
					}

					// Hook failures during cleanup are swallowed, so the original exception is the
					// one rethrown.
					foreach (var action in actions)
					{
						if (action.IsRunning && !action.IsCompleted)
						{
							try
							{
								OnOperationFailed(action);
							}
							catch
							{
							}
						}
					}

					if (first.Operation.IsLoggingRequired())
					{
						first.Operation.LogException(ex);
					}

					throw;
				}

				// For errors from providers other than SQL Server, actions with pending columns,
				// or with `ForceOutput` set, get `RestorePendingColumns` before the rollback.
				foreach (var action in actions)
				{
					if (action.PendingColumns.Value.Count <= 0 && !action.ForceOutput.HasValue)
					{
						continue;
					}

					RestorePendingColumns(action);
				}

				if (ownsTransaction && transaction.Connection != null)
				{
					try
					{
						transaction.Rollback();
					}
					catch
					{
					}
				}

				if (first.Operation.IsLoggingRequired())
				{
					first.Operation.LogException(ex);
				}

				// The MySQL and PostgreSQL codes are mapped only in the cases their messages
				// describe: duplicate keys under `InsertIfNotExists` and local loading for bulk
				// copy. Other codes fall through.
				if (dbException != null && CoreExtensions.IsMySqlException(dbException))
				{
					if (first.Operation.InsertIfNotExists && CoreExtensions.GetMySqlErrorNumber(dbException) == 1062)
					{
						throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);
					}

					if (first.Options == ColumnKind.BulkCopy && CoreExtensions.GetMySqlErrorNumber(dbException) == 3948)
					{
						throw new Exception("Oops! Loading local data is disabled. To use MySqlBulkCopy, you must enable this feature on the MySQL server (for example, add local_infile=ON to your MySQL my.ini file and restart the server). See the inner exception for details.", ex);
					}
				}
				else if (dbException != null && CoreExtensions.IsPostgreSqlException(dbException))
				{
					if (first.Operation.InsertIfNotExists && CoreExtensions.GetPostgreSqlErrorCode(dbException) == 23505)
					{
						throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);
					}
				}
				else if (notSupportedException != null && notSupportedException.Message != null && notSupportedException.Message.Contains("AllowLoadLocalInfile"))
				{
					throw new Exception("Oops! The cache table information is currently cached to work with MySqlBulkCopy, but local file loading is not enabled in the current connection string. Set 'AllowLoadLocalInfile=true' to enable it.", ex);
				}

				// The duplicate-alias check runs for any error that reaches this point.
				if (first.Operation.HasDuplicateAlias)
				{
					throw new Exception("Oops! The staging table contains the same destination column alias name multiple times. " + ExceptionMessage.PleaseReportTheIssue40(), ex);
				}

				// The original exception is rethrown with its stack trace unchanged.
				throw;
			}
		}
	}

	/// <summary>
	/// Runs two command sets in order on the caller's connection. First come all direct batches
	/// with their callbacks, then the temporary-table output commands. The first set also enables
	/// the bulk-operation checks.
	/// </summary>
	public void ExecuteAllCommands(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		List<Tuple<DbCommand, Action<DataTable>>> commands = BuildBatchTuples(connection, actions);

		var sqlCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };

		if (actions.Count > 0)
		{
			sqlCommandSet.CommandTimeout = actions[0].Operation.Context.BatchTimeout;

			if (actions[0].Operation.IsLoggingRequired())
			{
				sqlCommandSet.LogBulkOperation = actions[0].Operation;
			}

			sqlCommandSet.CheckSqlServerBulkOperations = actions[0].Operation;
		}

		foreach (var item in commands)
		{
			sqlCommandSet.Add(item.Item1, item.Item2);
		}

		sqlCommandSet.Execute(false);

		List<Tuple<DbCommand, Action<DataTable>>> commands2 = BuildOutputCommands(connection, actions);

		var sqlCommandSet2 = new SqlCommandSet { Connection = connection, Transaction = transaction };

		if (actions.Count > 0)
		{
			sqlCommandSet2.CommandTimeout = actions[0].Operation.Context.BatchTimeout;

			if (actions[0].Operation.IsLoggingRequired())
			{
				sqlCommandSet2.LogBulkOperation = actions[0].Operation;
			}
		}

		foreach (var item in commands2)
		{
			sqlCommandSet2.Add(item.Item1, item.Item2);
		}

		sqlCommandSet2.Execute(false);
	}

	public void ExecuteDispatch(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		DispatchActions(connection, transaction, actions);
	}

	/// <summary>
	/// Builds the drop-temporary-table commands and runs them in one set, in the same way as
	/// `ExecuteDirect`.
	/// </summary>
	public void ExecuteCommandList(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		List<DbCommand> commands = BuildCommandList(actions, connection);

		var sqlCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };

		if (actions.Count > 0)
		{
			sqlCommandSet.CommandTimeout = actions[0].Operation.Context.BatchTimeout;

			if (actions[0].Operation.IsLoggingRequired())
			{
				sqlCommandSet.LogBulkOperation = actions[0].Operation;
			}
		}

		foreach (var query in commands)
		{
			sqlCommandSet.Add(query);
		}

		sqlCommandSet.Execute(false);
	}

	/// <summary>
	/// Collects one command per temporary-table creation action, with no callback, for the second
	/// set of `ExecuteAllCommands`.
	/// </summary>
	public List<Tuple<DbCommand, Action<DataTable>>> BuildOutputCommands(DbConnection connection, List<BulkBatch> actions)
	{
		DbCommand command = null;
		var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

		foreach (var action in actions)
		{
			if (action.Options != ColumnKind.CreateTemporaryTable)
			{
				continue;
			}

			command = connection.CreateCommand();
			action.Operation.Mapper.BatchExecutor.PrepareOutputCommand(action, command);

			commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, null));
		}

		return commands;
	}

	/// <summary>
	/// Splits direct actions into batch commands in the same way as `BuildBatchCommands`, but
	/// without row counts. Callbacks are stored as `PrepareBatchCommand` returns them, so they read
	/// `RowCount` and `BatchNumber` at the time they run.
	/// </summary>
	public List<Tuple<DbCommand, Action<DataTable>>> BuildBatchTuples(DbConnection connection, List<BulkBatch> actions)
	{
		var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

		foreach (var action in actions)
		{
			if (action.Options != ColumnKind.Direct)
			{
				continue;
			}

			int executedRows = 0;
			bool hasMoreRows = true;

			while (hasMoreRows)
			{
				action.Destination = action.Mappings;

				int startRow = executedRows;
				int lastRow = Math.Min(executedRows + action.BatchSize, action.Destination.Count) - 1;

				action.RowCount = startRow;
				action.BatchNumber = lastRow;

				var command = connection.CreateCommand();
				Action<DataTable> callback = PrepareBatchCommand(action, command);

				commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, callback));

				executedRows += action.BatchSize;
				hasMoreRows = executedRows < action.Mappings.Count;
			}
		}

		return commands;
	}

	/// <summary>
	/// Walks the actions in list order. Group and chunk handling can end the call early. Copy,
	/// bulk-copy and from-temporary-table actions are bound to the caller's connection and
	/// transaction, then each one is executed alone.
	/// </summary>
	public void DispatchActions(DbConnection connection, DbTransaction transaction, List<BulkBatch> actions)
	{
		var bulkOperations = new List<BulkBatch>();

		foreach (var action in actions)
		{
			// Although this runs per action, `TryExecuteParallel` and `TryExecuteBatched` inspect
			// only `actions[0]`.
			if (action.Options == ColumnKind.Group)
			{
				if (action.Operation.Mapper.BatchExecutor.TryExecuteParallel(actions))
				{
					return;
				}
			}

			if (action.Options == ColumnKind.Chunk)
			{
				if (action.Operation.Mapper.BatchExecutor.TryExecuteBatched(actions))
				{
					return;
				}
			}

			if (action.Options == ColumnKind.CopyToTemporaryTable)
			{
				action.ActiveTransaction = transaction;
				action.Operation.Connection = connection;
				action.Context = new RetryingConnectionInitializer(action.Operation);
				bulkOperations.Add(action);
			}

			if (action.Options == ColumnKind.BulkCopy)
			{
				action.ActiveTransaction = transaction;
				action.Operation.Connection = connection;
				action.Context = new RetryingConnectionInitializer(action.Operation);
				bulkOperations.Add(action);
			}

			if (action.Options == ColumnKind.FromTemporaryTable)
			{
				action.ActiveTransaction = transaction;
				action.Operation.Connection = connection;
				action.Context = new RetryingConnectionInitializer(action.Operation);
				bulkOperations.Add(action);
			}
		}

		if (bulkOperations.Count > 0)
		{
			bulkOperations.ForEach(x =>
			{
				x.Operation.Mapper.BatchExecutor.Execute(new List<BulkBatch> { x });

				// Completion events are raised for bulk-copy and from-temporary-table actions, but
				// not for copies into temporary tables.
				if (x.Options == ColumnKind.BulkCopy || x.Options == ColumnKind.FromTemporaryTable)
				{
					RaiseCompletionEvents(x.Operation);
				}
			});
		}
	}

	/// <summary>
	/// Keeps the commands returned by `PrepareRawCommand` for drop-temporary-table actions, in list
	/// order.
	/// </summary>
	public List<DbCommand> BuildCommandList(List<BulkBatch> actions, DbConnection connection)
	{
		DbCommand command = null;
		var commands = new List<DbCommand>();

		foreach (var action in actions)
		{
			if (action.Options != ColumnKind.DropTemporaryTable)
			{
				continue;
			}

			command = connection.CreateCommand();
			command = PrepareRawCommand(action, command);
			commands.Add(command);
		}

		return commands;
	}

	/// <summary>
	/// Fills the command through the mapper's executor for the action type and returns a
	/// result-table callback, or null. A callback exists only when audit or output columns are in
	/// use, or for delete, when audit or the concurrency check is on. Each callback loads the table
	/// through a hook and then raises the completion events.
	/// </summary>
	private Action<DataTable> PrepareBatchCommand(BulkBatch action, DbCommand command)
	{
		Action<DataTable> callback = null;

		if (action.Operation.ActionType == BulkOperationActionType.Insert)
		{
			action.Operation.Mapper.BatchExecutor.ApplyInsertCommand(action, command);
			action.Operation.Mapper.BatchExecutor.ApplyInsertOptions(action, command);

			if (action.Operation.UseAudit ||
				action.Operation.Context.OutputColumns.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
			{
				callback = dt =>
				{
					action.Operation.Mapper.BatchExecutor.OnInsertTableLoaded(action, dt);
					RaiseCompletionEvents(action.Operation);
				};
			}
		}
		else if (action.Operation.ActionType == BulkOperationActionType.Merge)
		{
			action.Operation.Mapper.BatchExecutor.ApplyMergeCommand(action, command);
			action.Operation.Mapper.BatchExecutor.ApplyMergeOptions(action, command);

			if (action.Operation.UseAudit ||
				action.Operation.Context.OutputColumns.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
			{
				callback = dt =>
				{
					action.Operation.Mapper.BatchExecutor.OnMergeTableLoaded(action, dt);
					RaiseCompletionEvents(action.Operation);
				};
			}
		}
		else if (action.Operation.ActionType == BulkOperationActionType.Update)
		{
			action.Operation.Mapper.BatchExecutor.ApplyUpdateCommand(action, command);
			action.Operation.Mapper.BatchExecutor.ApplyUpdateOptions(action, command);

			if (action.Operation.UseAudit ||
				action.Operation.Context.OutputColumns.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
			{
				callback = dt =>
				{
					action.Operation.Mapper.BatchExecutor.OnUpdateTableLoaded(action, dt);

					// The concurrency check here uses the returned table directly. For example,
					// the range 0–99 expects 100 rows, and a table with fewer rows throws before
					// the completion events are raised.
					if (action.Operation.Context.CheckConcurrency)
					{
						int expectedRows = action.BatchNumber - action.RowCount + 1;

						if (dt.Rows.Count < expectedRows)
						{
							throw new DbBulkOperationConcurrencyException(dt, action.Destination, action.RowCount, action.BatchNumber);
						}

						action.BatchTable = null;
					}

					RaiseCompletionEvents(action.Operation);
				};
			}
		}
		else if (action.Operation.ActionType == BulkOperationActionType.Delete)
		{
			action.Operation.Mapper.BatchExecutor.ApplyDeleteCommand(action, command);
			action.Operation.Mapper.BatchExecutor.ApplyDeleteOptions(action, command);

			// Delete also needs the result table when only the concurrency check is enabled,
			// because the check counts the returned rows.
			if (action.Operation.UseAudit || action.Operation.Context.CheckConcurrency)
			{
				callback = dt =>
				{
					action.Operation.Mapper.BatchExecutor.OnDeleteTableLoaded(action, dt);

					if (action.Operation.Context.CheckConcurrency)
					{
						int expectedRows = action.BatchNumber - action.RowCount + 1;

						if (dt.Rows.Count < expectedRows)
						{
							throw new DbBulkOperationConcurrencyException(dt, action.Destination, action.RowCount, action.BatchNumber);
						}

						action.BatchTable = null;
					}

					RaiseCompletionEvents(action.Operation);
				};
			}
		}

		return callback;
	}

	/// <summary>
	/// A command fits only while the set has fewer than `MaxCount` commands and the row total stays
	/// within `MaxRows`. A null item never fits.
	/// </summary>
	private static bool CanAddToGroup(List<Tuple<DbCommand, Action<DataTable>, int>> group, Tuple<DbCommand, Action<DataTable>, int> item, ref BatchLimits limits)
	{
		if (item != null && group.Count < limits.MaxCount)
		{
			// The row total is summed again on every call. With rows [1000, 400] and an item of
			// 100 against a `MaxRows` of 1500, the total is 1500, so the item fits.
			return group.Sum(x => x.Item3) + item.Item3 <= limits.MaxRows;
		}

		return false;
	}

	/// <summary>
	/// Limits read once per `ExecuteBatches` call from the first action: `MaxCount` comes from
	/// `MaxCommandsPerSet` and `MaxRows` comes from `MaxRowsPerSet`.
	/// </summary>
	private struct BatchLimits
	{
		public int MaxCount;
		public int MaxRows;
	}
}
