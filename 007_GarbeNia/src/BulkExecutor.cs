/*
 * Runs bulk insert, update, delete, merge and synchronize actions against a database connection in
 * one of two ways. One way loops over slices of a data source and drives overridable Prepare, Bind
 * and Finish hooks on one reused command. The other builds one command per slice and groups those
 * commands into SqlCommandSet batches. Execute is the central loop: it hands off to parallel or
 * sub-batched execution, gets a connection through CreateConnectionHandle, can wrap the work in an
 * internal transaction, and turns database errors into explanatory exceptions. The SaveActions,
 * ExecuteAll and ExecuteBatchedActions entry points instead route each action through its
 * operation's Executor.TargetContext. BulkContext objects are shared mutable state whose
 * CurrentData, CurrentIndex, MaxIndex, OutputTable and BatchSize are rewritten slice by slice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.Data.SqlClient;

/// <summary>
/// Most virtual members do nothing or return null in this class. The public non-virtual methods fix
/// the order in which those hooks are called, so a derived executor only supplies SQL generation
/// and result handling.
/// </summary>
internal class BulkExecutor
{
    internal static bool IsEnabled = true;

    /// <summary>
    /// Execute calls this in two places. The per-slice catch calls it for a failing slice when
    /// NotifyOnFailure is set. The SQL Server error path calls it for every incomplete action and
    /// swallows any exception it throws.
    /// </summary>
    public virtual void OnActionFailed(BulkContext action) { }

    public virtual DbCommand GetCommand(BulkContext action, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand GetCommand(BulkContext action)
    {
        return null;
    }

    public virtual void OnDataTableFilled(DataTable table) { }

    public virtual void OnCustomAction(BulkContext action) { }

    /// <summary>
    /// Same phases as SaveActions, but each CreateTemporaryTable command is sent in a SqlCommandSet
    /// of its own, one round trip per command.
    /// </summary>
    public void SaveActionsSequential(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        SaveActions(connection, transaction, actions, true);
    }

    /// <summary>With sequential set, the temporary tables are created one command at a time.</summary>
    public void SaveActions(DbConnection connection, DbTransaction transaction, List<BulkContext> actions, bool sequential = false)
    {
        // Runs in fixed phases: CreateTemporaryTable commands, then InsertTemporaryTable actions,
        // then a possible Group or Batch hand-off, then BulkCopy actions. actions must be
        // non-empty because actions[0] supplies the timeout and logging settings for the command
        // sets.
        var commands = new List<DbCommand>();
        // Every creation command is built before any is sent. BuildMergeCommand on the action's
        // own TargetContext fills the fresh command in place, and its return value is not used.
        foreach (var action in actions.Where(p => p.Kind == ActionKind.CreateTemporaryTable))
        {
            var command = connection.CreateCommand();
            action.Operation.Executor.TargetContext.BuildMergeCommand(action, command);
            commands.Add(command);
        }

        if (sequential)
        {
            // All commands are built before this line runs. Because each set runs in turn, a
            // failing command stops the later ones, but the earlier ones have already been sent.
            commands.ForEach(command => ExecuteCommands(connection, transaction, actions[0], new List<DbCommand> { command }));
        }
        else
        {
            // All creation commands go out in one set. With no CreateTemporaryTable actions, an
            // empty set is still executed.
            ExecuteCommands(connection, transaction, actions[0], commands);
        }

        var synchronizeActions = new List<BulkContext>();
        // InsertTemporaryTable actions share the caller's connection and transaction, each gets a
        // RetryingConnectionOpener over its operation, and each is executed alone through its
        // TargetContext in list order.
        foreach (var action in actions.Where(p => p.Kind == ActionKind.InsertTemporaryTable))
        {
            action.Transaction = transaction;
            action.Operation.Connection = connection;
            action.ConnectionHandle = new RetryingConnectionOpener(action.Operation);
            synchronizeActions.Add(action);
        }

        synchronizeActions.ForEach(p => p.Operation.Executor.TargetContext.Execute(new List<BulkContext> { p }));

        // TryExecuteParallel only looks at actions[0].Kind, so this returns early only when the
        // first action is a Group. In that case the BulkCopy phase below is not run by this
        // method.
        foreach (var action in actions.Where(p => p.Kind == ActionKind.Group))
        {
            if (action.Operation.Executor.TargetContext.TryExecuteParallel(actions))
            {
                return;
            }
        }

        // Same rule as the Group phase: TryExecuteBatched succeeds only when actions[0] is a Batch
        // action, and then the method returns before BulkCopy.
        foreach (var action in actions.Where(p => p.Kind == ActionKind.Batch))
        {
            if (action.Operation.Executor.TargetContext.TryExecuteBatched(actions))
            {
                return;
            }
        }

        var insertActions = new List<BulkContext>();
        // BulkCopy actions are wired like the temporary-table inserts above. Each one is then
        // executed and its operation finalized right after, so audit entries and handlers fire per
        // action.
        foreach (var action in actions.Where(p => p.Kind == ActionKind.BulkCopy))
        {
            action.Transaction = transaction;
            action.Operation.Connection = connection;
            action.ConnectionHandle = new RetryingConnectionOpener(action.Operation);
            insertActions.Add(action);
        }

        insertActions.ForEach(p =>
        {
            p.Operation.Executor.TargetContext.Execute(new List<BulkContext> { p });
            FinalizeOperation(p.Operation);
        });
    }

    /// <summary>
    /// Builds a command for every DropTemporaryTable action through this instance's
    /// BuildUpdateCommand and keeps whatever command it returns. The commands are sent in one
    /// SqlCommandSet, and actions[0] must exist.
    /// </summary>
    public void ExecuteBatchCommands(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        var commands = new List<DbCommand>();
        foreach (var action in actions.Where(p => p.Kind == ActionKind.DropTemporaryTable))
        {
            var command = connection.CreateCommand();
            command = BuildUpdateCommand(action, command);
            commands.Add(command);
        }

        ExecuteCommands(connection, transaction, actions[0], commands);
    }

    /// <summary>
    /// Splits each Execute or ExecuteFromTemporaryTable action into BatchSize slices and returns
    /// one prepared command per slice. Each tuple holds the command, an optional result callback
    /// and the slice's row count as Item3, which ExecuteAll uses for packing. Example: BatchSize
    /// 100 and 250 rows yield slices 0–99, 100–199 and 200–249 with counts 100, 100 and 50.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>, int>> BuildBatches(DbConnection connection, List<BulkContext> actions)
    {
        var commands = new List<Tuple<DbCommand, Action<DataTable>, int>>();

        foreach (var action in actions.Where(p => p.Kind == ActionKind.Execute || p.Kind == ActionKind.ExecuteFromTemporaryTable))
        {
            var index = 0;
            var startIndex = 0;
            var hasMore = true;

            while (hasMore)
            {
                // CurrentIndex and MaxIndex are overwritten on every slice, so each callback sets
                // its own slice's values again before it runs.
                action.CurrentData = action.DataSource;

                var currentIndex = index;
                // startIndex stays 0 here, so this is min(index + BatchSize, Count) - 1; index 200
                // with BatchSize 100 and 250 rows gives 249.
                var lastIndex = Math.Min(index + action.BatchSize, startIndex + action.CurrentData.Count) - 1;

                action.CurrentIndex = currentIndex;
                action.MaxIndex = lastIndex;

                // Every slice gets a fresh command from the connection, whereas Execute reuses one
                // command across slices.
                var command = connection.CreateCommand();
                Action<DataTable> callback = null;
                var operation = action.Operation;

                if (operation.ActionType == BulkOperationActionType.Insert)
                {
                    // Preparation and binding run on the operation's TargetContext rather than on
                    // this instance, and no Finish hook is called on this path.
                    operation.Executor.TargetContext.PrepareInsertCommand(action, command);
                    operation.Executor.TargetContext.BindInsertParameters(action, command);

                    // A callback is attached only when rows-affected validation is required or the
                    // target has DefaultColumns; otherwise Item2 stays null and the set delivers
                    // no table for this command.
                    if (operation.RequiresRowsAffectedValidation || operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                    {
                        // The callback runs when the set delivers this command's result table and
                        // then finalizes the whole operation. With several slices,
                        // FinalizeOperation therefore runs once per slice.
                        callback = table =>
                        {
                            action.Operation.Executor.TargetContext.OnInsertTableReady(action, table);
                            FinalizeOperation(action.Operation);
                        };
                    }
                }
                else if (operation.ActionType == BulkOperationActionType.Merge)
                {
                    operation.Executor.TargetContext.PrepareMergeCommand(action, command);
                    operation.Executor.TargetContext.BindMergeParameters(action, command);

                    if (operation.RequiresRowsAffectedValidation || operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                    {
                        callback = table =>
                        {
                            action.Operation.Executor.TargetContext.OnMergeTableReady(action, table);
                            FinalizeOperation(action.Operation);
                        };
                    }
                }
                else if (operation.ActionType == BulkOperationActionType.Update)
                {
                    operation.Executor.TargetContext.PrepareUpdateCommand(action, command);
                    operation.Executor.TargetContext.BindUpdateParameters(action, command);

                    if (operation.RequiresRowsAffectedValidation || operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                    {
                        callback = table =>
                        {
                            action.Operation.Executor.TargetContext.OnUpdateTableReady(action, table);

                            // Under IsTransactional, a result table with fewer rows than the slice
                            // holds raises DbBulkOperationConcurrencyException with the data and
                            // slice bounds. For example, slice 100–199 must return at least 100
                            // rows.
                            if (action.Operation.Context.IsTransactional)
                            {
                                var expectedMinRowsAffected = action.MaxIndex - action.CurrentIndex + 1;

                                if (table.Rows.Count < expectedMinRowsAffected)
                                {
                                    throw new DbBulkOperationConcurrencyException(table, action.CurrentData, action.CurrentIndex, action.MaxIndex);
                                }

                                action.OutputTable = null;
                            }

                            FinalizeOperation(action.Operation);
                        };
                    }
                }
                else if (operation.ActionType == BulkOperationActionType.Delete)
                {
                    operation.Executor.TargetContext.PrepareDeleteCommand(action, command);
                    operation.Executor.TargetContext.BindDeleteParameters(action, command);

                    // Delete uses its own condition: its callback is attached for IsTransactional
                    // instead of DefaultColumns, and that flag is what enables the row-count check
                    // inside the callback.
                    if (operation.RequiresRowsAffectedValidation || operation.Context.IsTransactional)
                    {
                        callback = table =>
                        {
                            action.Operation.Executor.TargetContext.OnDeleteTableReady(action, table);

                            if (action.Operation.Context.IsTransactional)
                            {
                                var expectedMinRowsAffected = action.MaxIndex - action.CurrentIndex + 1;

                                if (table.Rows.Count < expectedMinRowsAffected)
                                {
                                    throw new DbBulkOperationConcurrencyException(table, action.CurrentData, action.CurrentIndex, action.MaxIndex);
                                }

                                action.OutputTable = null;
                            }

                            FinalizeOperation(action.Operation);
                        };
                    }
                }

                if (callback != null)
                {
                    // sliceCallback keeps the unwrapped delegate so the wrapper does not call
                    // itself. currentIndex and lastIndex are declared inside the loop, so each
                    // wrapper captures its own slice bounds.
                    var sliceCallback = callback;
                    callback = table =>
                    {
                        action.CurrentIndex = currentIndex;
                        action.MaxIndex = lastIndex;
                        sliceCallback(table);
                    };
                }

                // Item3 is the slice row count, for example 50 for a final 200–249 slice. A
                // command without a callback carries null as Item2.
                commands.Add(new Tuple<DbCommand, Action<DataTable>, int>(command, callback, action.MaxIndex - action.CurrentIndex + 1));

                index += action.BatchSize;
                // The loop produces at least one slice even for an empty source. There, lastIndex
                // becomes -1 and Item3 becomes 0.
                hasMore = index < action.DataSource.Count;
            }
        }

        return commands;
    }

    /// <summary>
    /// Slices that alone reach Context.BatchSize rows are each sent in their own set. The smaller
    /// slices are packed into sets of at most CombineMaxCommand commands whose row counts sum to at
    /// most BatchSize. Both limits come from actions[0], so the list must be non-empty and its
    /// first operation's settings apply to all.
    /// </summary>
    public void ExecuteAll(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        var commands = BuildBatches(connection, actions);
        var maxCommands = actions[0].Operation.CombineMaxCommand;
        var batchSize = actions[0].Operation.Context.BatchSize;

        // A null item never fits. Example with batchSize 200 and maxCommands 10: a batch holding
        // 150 and 5 accepts a 10 (total 165) but not a 90 (total 245).
        bool FitsInBatch(List<Tuple<DbCommand, Action<DataTable>, int>> batch, Tuple<DbCommand, Action<DataTable>, int> item)
        {
            if (item != null && batch.Count < maxCommands)
            {
                return batch.Sum(p => p.Item3) + item.Item3 <= batchSize;
            }

            return false;
        }

        // Slices at or above batchSize skip packing. With batchSize 200, a 200-row slice is sent
        // alone through ExecuteCommandSetBatch, which never forces output.
        foreach (var command in commands.Where(p => p.Item3 >= batchSize))
        {
            ExecuteCommandSetBatch(connection, transaction, actions[0], command);
        }

        // Only commands below batchSize remain. An empty remainder ends the call after those
        // single sends.
        var remaining = commands.Where(p => p.Item3 < batchSize).ToList();

        if (remaining.Count <= 0)
        {
            return;
        }

        var threshold = 0;
        var batches = new List<List<Tuple<DbCommand, Action<DataTable>, int>>>();

        // threshold splits the remaining commands into large and small. batchSize 200 gives 20, 50
        // gives 10 and 10 gives 2. A batchSize of 2 or less leaves 0, so every command counts as
        // large.
        if (batchSize >= 100)
        {
            threshold = batchSize / 10;
        }
        else if (batchSize >= 20)
        {
            threshold = batchSize / 5;
        }
        else if (batchSize > 2)
        {
            threshold = 2;
        }

        var large = new List<Tuple<DbCommand, Action<DataTable>, int>>();
        var small = new List<Tuple<DbCommand, Action<DataTable>, int>>();
        // large is sorted descending and small ascending, so First() yields the biggest large
        // command and the smallest small one.
        large.AddRange(remaining.Where(p => p.Item3 >= threshold).OrderByDescending(p => p.Item3));
        small.AddRange(remaining.Where(p => p.Item3 < threshold).OrderBy(p => p.Item3));

        // Example with batchSize 200, threshold 20 and counts 150, 90, 30, 10 and 5. The first
        // batch takes 150 and 5, stops at 90 (245 > 200), then adds 10 for a total of 165. The
        // second batch takes 90 and 30.
        while (large.Count > 0 || small.Count > 0)
        {
            var batch = new List<Tuple<DbCommand, Action<DataTable>, int>>();

            // Pair the largest commands with the smallest ones
            while (large.Count > 0)
            {
                var largest = large.First();
                // An empty batch always takes the next large command without a fit check; later
                // large commands must pass FitsInBatch.
                if (batch.Count != 0 && !FitsInBatch(batch, largest))
                {
                    break;
                }

                batch.Add(largest);
                large.RemoveAt(0);

                if (small.Count <= 0)
                {
                    continue;
                }

                var smallest = small.First();
                // When the smallest small command no longer fits, pairing stops. The fill loop
                // below then fails on the same command, which closes the batch.
                if (!FitsInBatch(batch, smallest))
                {
                    break;
                }

                batch.Add(smallest);
                small.RemoveAt(0);
            }

            // Fill the batch with the smallest remaining commands
            while (small.Count > 0)
            {
                var next = small.First();
                if (!FitsInBatch(batch, next))
                {
                    break;
                }

                batch.Add(next);
                small.RemoveAt(0);
            }

            batches.Add(batch);
        }

        // forceOutput is true for every batch if any action's operation sets
        // ForceOutputFromUnmodifiedRow. All sets take their timeout and logging from actions[0].
        foreach (var batch in batches)
        {
            ExecuteCommandSetInternal(connection, transaction, actions[0], batch, actions.Any(p => p.Operation.ForceOutputFromUnmodifiedRow));
        }
    }

    /// <summary>
    /// Sends one command with its callback in a set of its own, using the action's timeout,
    /// optional logging and CheckSqlServerBulkOperations.
    /// </summary>
    public void ExecuteCommandSetBatch(DbConnection connection, DbTransaction transaction, BulkContext action, Tuple<DbCommand, Action<DataTable>, int> command)
    {
        var set = new SqlCommandSet
        {
            Connection = connection,
            Transaction = transaction
        };

        set.CommandTimeout = action.Operation.Context.TimeoutSeconds;

        if (action.Operation.IsLoggingEnabled())
        {
            set.LogBulkOperation = action.Operation;
        }

        set.CheckSqlServerBulkOperations = action.Operation;

        set.Add(command.Item1, command.Item2);
        set.Execute(false);
    }

    /// <summary>
    /// Same set setup as ExecuteCommandSetBatch, but for many commands. They are added in list
    /// order, and forceOutput is passed through to Execute.
    /// </summary>
    public void ExecuteCommandSetInternal(DbConnection connection, DbTransaction transaction, BulkContext action, List<Tuple<DbCommand, Action<DataTable>, int>> commands, bool forceOutput)
    {
        var set = new SqlCommandSet
        {
            Connection = connection,
            Transaction = transaction
        };

        set.CommandTimeout = action.Operation.Context.TimeoutSeconds;

        if (action.Operation.IsLoggingEnabled())
        {
            set.LogBulkOperation = action.Operation;
        }

        set.CheckSqlServerBulkOperations = action.Operation;

        foreach (var command in commands)
        {
            set.Add(command.Item1, command.Item2);
        }

        set.Execute(forceOutput);
    }

    /// <summary>
    /// Sends commands without callbacks. When commands is empty, timeout and logging are left
    /// unset, but Execute still runs on the empty set. CheckSqlServerBulkOperations is not assigned
    /// here, unlike the two set methods above.
    /// </summary>
    public void ExecuteCommands(DbConnection connection, DbTransaction transaction, BulkContext action, List<DbCommand> commands)
    {
        var set = new SqlCommandSet
        {
            Connection = connection,
            Transaction = transaction
        };

        if (commands.Count > 0)
        {
            set.CommandTimeout = action.Operation.Context.TimeoutSeconds;

            if (action.Operation.IsLoggingEnabled())
            {
                set.LogBulkOperation = action.Operation;
            }
        }

        foreach (var command in commands)
        {
            set.Add(command);
        }

        set.Execute(false);
    }

    /// <summary>
    /// With IsAuditEnabled set, the audit bag is copied into AuditEntries2. It replaces the list unless
    /// KeepAuditEntries is set and a list already exists, in which case it is appended. The
    /// Executed handler runs before the PostExecute handler.
    /// </summary>
    public void FinalizeOperation(BulkOperation operation)
    {
        if (operation.IsAuditEnabled && (!operation.KeepAuditEntries || operation.AuditEntries2 == null))
        {
            // ToList copies the bag's current contents into a new list, so entries added to
            // AuditBag later do not reach AuditEntries2 until the next finalize.
            operation.AuditEntries2 = operation.AuditBag.ToList();
        }
        else if (operation.IsAuditEnabled && operation.AuditEntries2 != null && operation.KeepAuditEntries)
        {
            operation.AuditEntries2.AddRange(operation.AuditBag.ToList());
        }

        // Both handlers run synchronously, and an exception from either propagates to the caller
        // of FinalizeOperation, such as a set callback.
        if (operation.BulkOperationExecuted != null)
        {
            operation.BulkOperationExecuted(operation);
        }

        if (operation.PostExecuteHandler != null)
        {
            operation.PostExecuteHandler(operation);
        }
    }

    /// <summary>
    /// Reads the parameters of an Entity Framework query through reflection: query.InternalQuery,
    /// then its ObjectQuery, whose Parameters collection is enumerated. An empty list is returned
    /// whenever one of those members is not found, for example for a query type without
    /// InternalQuery.
    /// </summary>
    public List<Tuple<string, Type, object>> GetQueryParameters(IQueryable query)
    {
        var parameters = new List<Tuple<string, Type, object>>();
        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        var internalQueryProperty = query.GetType().GetProperty("InternalQuery", flags);
        if (internalQueryProperty == null)
        {
            return parameters;
        }

        var internalQuery = internalQueryProperty.GetValue(query, null);
        var objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", flags);
        if (objectQueryProperty == null)
        {
            return parameters;
        }

        var objectQuery = objectQueryProperty.GetValue(internalQuery, null);
        var toTraceStringMethod = objectQuery.GetType().GetMethod("ToTraceString", flags, null, new Type[0], null);
        var parametersProperty = objectQuery.GetType().GetProperty("Parameters", flags);

        if (toTraceStringMethod == null || parametersProperty == null)
        {
            return parameters;
        }

        // The trace string is discarded. Only the call's effect on objectQuery is wanted, and it
        // happens before Parameters is read.
        toTraceStringMethod.Invoke(objectQuery, new object[0]);

        // Each ObjectParameter contributes its name, type and value as one tuple, in collection
        // order.
        foreach (var parameter in (ObjectParameterCollection)parametersProperty.GetValue(objectQuery, null))
        {
            var name = parameter.Name;
            var type = parameter.ParameterType;
            var value = parameter.Value;

            // Enum parameters are reported with their underlying type, for example typeof(int) for
            // an int-based enum, while the value is left as the enum value.
            if (parameter.ParameterType.IsEnum)
            {
                type = parameter.ParameterType.GetEnumUnderlyingType();
            }

            parameters.Add(new Tuple<string, Type, object>(name, type, value));
        }

        return parameters;
    }

    /// <summary>
    /// Per-kind hooks called by Execute are OnInsertAction for BulkCopy, OnMergeAction for
    /// CreateTemporaryTable, OnSynchronizeAction for InsertTemporaryTable, OnUpdateAction for
    /// DropTemporaryTable and OnCustomAction for ValidateDuplicateKey. All of them do nothing in
    /// this class.
    /// </summary>
    public virtual void OnInsertAction(BulkContext action) { }

    /// <summary>
    /// For each slice, Execute calls PrepareDeleteCommand only when the command must be rebuilt,
    /// then BindDeleteParameters and FinishDeleteCommand every time. The insert, update and merge
    /// hooks follow the same order.
    /// </summary>
    public virtual void PrepareDeleteCommand(BulkContext action, DbCommand command) { }

    public virtual void BindDeleteParameters(BulkContext action, DbCommand command) { }

    public virtual void FinishDeleteCommand(BulkContext action, DbCommand command) { }

    /// <summary>
    /// Called only from the set callbacks built in BuildBatches and BuildTuples, on the operation's
    /// TargetContext, with the table returned for that slice.
    /// </summary>
    public virtual void OnDeleteTableReady(BulkContext action, DataTable table) { }

    /// <summary>
    /// Execute calls this instead of the slice loop for Execute-kind actions whose type is
    /// DeleteFromQuery. OnUpdateFromQueryAction is the UpdateFromQuery counterpart.
    /// </summary>
    public virtual void OnDeleteFromQueryAction(BulkContext action) { }

    /// <summary>
    /// Called from Execute's outer catch for errors other than SQL Server errors, only for actions
    /// that have temporary tables or RequiresCleanup. Its own exceptions are not caught.
    /// </summary>
    public virtual void OnActionAborted(BulkContext action) { }

    public virtual void PrepareInsertCommand(BulkContext action, DbCommand command) { }

    public virtual void BindInsertParameters(BulkContext action, DbCommand command) { }

    public virtual void FinishInsertCommand(BulkContext action, DbCommand command) { }

    public virtual void OnInsertTableReady(BulkContext action, DataTable table) { }

    public virtual void PrepareMergeCommand(BulkContext action, DbCommand command) { }

    public virtual void BindMergeParameters(BulkContext action, DbCommand command) { }

    public virtual void FinishMergeCommand(BulkContext action, DbCommand command) { }

    public virtual void OnMergeTableReady(BulkContext action, DataTable table) { }

    /// <summary>
    /// Batch hooks for one action run in this order: OnBatchStarting once before the loop, then
    /// OnBatchPrepared before each slice and OnBatchIterationCompleted only after a slice succeeds,
    /// then OnBatchEnded when the loop finishes without an escaping exception. OnActionStarting and
    /// OnSynchronizeCompleted bracket Synchronize actions.
    /// </summary>
    public virtual void OnBatchEnded(BulkContext action) { }

    public virtual void OnBatchIterationCompleted(BulkContext action) { }

    public virtual void OnBatchStarting(BulkContext action) { }

    public virtual void OnBatchPrepared(BulkContext action) { }

    public virtual void OnActionStarting(BulkContext action) { }

    public virtual void OnSynchronizeCompleted(BulkContext action) { }

    /// <summary>
    /// SaveActions and BuildCommandTuples call this on TargetContext to fill a CreateTemporaryTable
    /// command. They ignore the return value and keep their own command object.
    /// </summary>
    public virtual DbCommand BuildMergeCommand(BulkContext action, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand BuildMergeCommand(BulkContext action)
    {
        return null;
    }

    public virtual void OnMergeAction(BulkContext action) { }

    /// <summary>
    /// Unlike BuildMergeCommand, callers send the returned command in place of the one passed in,
    /// so an override must return the command to send.
    /// </summary>
    public virtual DbCommand BuildUpdateCommand(BulkContext action, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand BuildUpdateCommand(BulkContext action)
    {
        return null;
    }

    public virtual void OnUpdateAction(BulkContext action) { }

    public virtual void OnSynchronizeAction(BulkContext action) { }

    public virtual void PrepareUpdateCommand(BulkContext action, DbCommand command) { }

    public virtual void BindUpdateParameters(BulkContext action, DbCommand command) { }

    public virtual void FinishUpdateCommand(BulkContext action, DbCommand command) { }

    public virtual void OnUpdateTableReady(BulkContext action, DataTable table) { }

    public virtual void OnUpdateFromQueryAction(BulkContext action) { }

    /// <summary>
    /// Blocks the calling thread for operation.DelayIntervalValue. Execute calls it only before
    /// slices after the first, and only when the value is positive.
    /// </summary>
    public void Delay(BulkContext action, BulkOperation operation)
    {
        Thread.Sleep(operation.DelayIntervalValue);
    }

    /// <summary>
    /// Decides by actions[0] alone. When it is a Group, every action's child Actions list runs
    /// through Execute concurrently, the call blocks until all finish, and failures surface as an
    /// AggregateException from Parallel.ForEach. Each Execute call creates its own connection
    /// handle.
    /// </summary>
    public bool TryExecuteParallel(List<BulkContext> actions)
    {
        if (actions[0].Kind == ActionKind.Group)
        {
            Parallel.ForEach(actions, action => Execute(action.Actions));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Feeds the data source to the child actions in Take(BatchSize) pieces. Each piece becomes
    /// every child's DataSource, and the children run through Execute before the next piece is
    /// taken.
    /// </summary>
    public bool TryExecuteBatched(List<BulkContext> actions)
    {
        var action = actions[0];

        if (action.Kind != ActionKind.Batch)
        {
            return false;
        }

        // Count -1 marks a source of unknown length. Pieces are taken until Take returns null or a
        // piece's Position2 falls below BatchSize - 1; with BatchSize 100, a piece whose Position2
        // is 98 ends the loop.
        if (action.DataSource.Count == -1)
        {
            BulkDataWriter batch;

            do
            {
                batch = action.DataSource.Take(action.BatchSize);

                if (batch != null)
                {
                    action.Actions.ForEach(p => p.DataSource = batch);
                    Execute(action.Actions);
                }
            } while (batch != null && batch.Position2 >= action.BatchSize - 1);
        }
        else if (action.DataSource.Count > action.BatchSize)
        {
            // With a known Count above BatchSize, the loop ends only once Take has moved the
            // source's Position2 to Count - 1 or beyond, for example 249 for 250 rows.
            while (action.DataSource.Position2 < action.DataSource.Count - 1)
            {
                var batch = action.DataSource.Take(action.BatchSize);
                action.Actions.ForEach(p => p.DataSource = batch);
                Execute(action.Actions);
            }
        }
        else
        {
            // A source no larger than BatchSize, including an empty one, is taken exactly once.
            var batch = action.DataSource.Take(action.BatchSize);
            action.Actions.ForEach(p => p.DataSource = batch);
            Execute(action.Actions);
        }

        return true;
    }

    public Dictionary<string, object> GetAttributes(BulkOperation operation)
    {
        return null;
    }

    /// <summary>
    /// Flattens an initializer such as new T { A = 5, B = x.C + 1, D = new U { E = DateTime.Now } }
    /// into values keyed by member path. Constants store their value, expressions that mention a
    /// parameter of targetType store the Expression itself, and all others are compiled and
    /// evaluated once. Nested initializers recurse with the member name plus an underscore as
    /// prefix, giving keys such as D_E.
    /// </summary>
    public void AddMemberInitValues(Dictionary<string, object> values, Type targetType, MemberInitExpression memberInit, string prefix = "")
    {
        foreach (var binding in memberInit.Bindings)
        {
            var memberName = binding.Member.Name;
            var assignment = binding as MemberAssignment;

            if (assignment == null)
            {
                // Only plain assignments are accepted. List bindings and member-member bindings
                // such as B = { ... } end here with an exception.
                throw new Exception("Invalid Cast. The update expression MemberBinding must be of type MemberAssignment.");
            }

            if (assignment.Expression.NodeType == ExpressionType.MemberInit)
            {
                AddMemberInitValues(values, assignment.Expression.Type, (MemberInitExpression)assignment.Expression, prefix + memberName + "_");
            }
            else
            {
                var expression = assignment.Expression;
                var containsParameter = false;

                // The visitor flags only parameters whose type equals targetType. In a nested
                // initializer, targetType is the nested member's type.
                ExpressionVisitorHelper.Visit<ParameterExpression>(expression, p =>
                {
                    if (p.Type == targetType)
                    {
                        containsParameter = true;
                    }

                    return p;
                });

                if (!containsParameter)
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
                        // Parameter-free expressions such as DateTime.Now or a captured local are
                        // evaluated here, so the stored value is fixed when this method runs.
                        value = Expression.Lambda(expression).Compile().DynamicInvoke();
                    }

                    // Dictionary.Add throws if a key repeats, for example a member named A_B next
                    // to a nested A { B = ... }.
                    values.Add(prefix + memberName, value);
                }
                else
                {
                    values.Add(prefix + memberName, expression);
                }
            }
        }
    }

    /// <summary>
    /// Processes the actions in order on one connection handle. Execute and
    /// ExecuteFromTemporaryTable actions of type Insert, Update, Delete, Merge or Synchronize run
    /// the slice loop, and the other kinds are passed to their hooks. actions[0] decides the
    /// parallel and batched hand-offs, the connection and the internal transaction, and supplies
    /// the settings used in error messages.
    /// </summary>
    public void Execute(List<BulkContext> actions)
    {
        var action = actions[0];
        // Cached across all actions of this call, so the feature check runs at most once.
        bool? canUseSingleAction = null;

        if (TryExecuteParallel(actions))
        {
            return;
        }

        if (TryExecuteBatched(actions))
        {
            return;
        }

        // The handle is disposed when Execute leaves, after any commit or rollback below.
        using (var connectionHandle = CreateConnectionHandle(action))
        {
            // Setup internal transaction by operation or by thread
            var transaction = action.Operation.Transaction;
            // hasInternalTransaction tracks whether this method owns an open transaction it must
            // commit or roll back. It is reset after each commit or rollback.
            var hasInternalTransaction = false;

            // ByOperation and ByThread both start one transaction for the whole call, replacing
            // the operation's own Transaction. ByBatch starts one per slice inside the loop
            // instead.
            if (action.Operation.InternalTransaction == InternalTransactionType.ByOperation || action.Operation.InternalTransaction == InternalTransactionType.ByThread)
            {
                transaction = TransactionFactory.BeginTransaction(connectionHandle.Connection, action.Operation.TransactionIsolationLevel);
                hasInternalTransaction = true;
            }

            try
            {
                foreach (var current in actions)
                {
                    var cancellationToken = current.Operation.CancellationToken;
                    // Cancellation is checked before each action and again before each slice, so a
                    // cancelled token stops work only at those boundaries.
                    cancellationToken.ThrowIfCancellationRequested();

                    current.ConnectionHandle = connectionHandle;
                    current.Transaction = transaction;

                    // DeleteFromQuery and UpdateFromQuery are kept out of the slice loop and
                    // handled by their hooks further down.
                    var actionType = current.Operation.ActionType;

                    if ((current.Kind == ActionKind.Execute || current.Kind == ActionKind.ExecuteFromTemporaryTable) &&
                        actionType != BulkOperationActionType.DeleteFromQuery &&
                        actionType != BulkOperationActionType.UpdateFromQuery)
                    {
                        if (actionType == BulkOperationActionType.Synchronize)
                        {
                            OnActionStarting(current);

                            // Native synchronize on the listed SQL Server provider types skips the
                            // slice loop. The continue also skips setting IsCompleted for this
                            // action.
                            if (current.Operation.IsNativeSynchronize &&
                                (current.Operation.Provider == ProviderType.SqlServer ||
                                 current.Operation.Provider == ProviderType.GlimpseSqlServer ||
                                 current.Operation.Provider == ProviderType.HibernatingRhinosAppenderSqlServer ||
                                 current.Operation.Provider == ProviderType.MiniProfilerSqlServer))
                            {
                                continue;
                            }
                        }

                        // Slice state for this action. index is the first row of the slice,
                        // startIndex is the first row of the current reader table, and totalCount
                        // is the row count for temporary-table sources. retryUntilIndex and
                        // originalBatchSize drive the single-row retry.
                        var index = 0;
                        var startIndex = 0;
                        var totalCount = 0;
                        DataRowCursor readerBatch = null;
                        var hasMore = true;
                        var isRetryingSingle = false;
                        var retryUntilIndex = 0;
                        var originalBatchSize = 0;

                        // One command object is reused for every slice of this action and disposed
                        // when the action finishes.
                        using (var command = connectionHandle.Connection.CreateCommand())
                        {
                            command.CommandTimeout = current.Operation.Context.TimeoutSeconds;
                            // The command starts on the action's transaction; ByBatch replaces it
                            // for each slice.
                            command.Transaction = current.Transaction;

                            OnBatchStarting(current);

                            if (current.Kind == ActionKind.ExecuteFromTemporaryTable)
                            {
                                // A source with a positive Count uses that count; otherwise the
                                // count is Position2 + 1, so Position2 249 gives 250 rows.
                                totalCount = current.DataSource.Count > 0 ? current.DataSource.Count : current.DataSource.Position2 + 1;
                            }

                            while (hasMore)
                            {
                                try
                                {
                                    cancellationToken = current.Operation.CancellationToken;
                                    cancellationToken.ThrowIfCancellationRequested();

                                    // Each ByBatch slice gets a fresh transaction on the same
                                    // connection, committed after the slice succeeds and rolled
                                    // back on failure.
                                    if (current.Operation.InternalTransaction == InternalTransactionType.ByBatch)
                                    {
                                        transaction = TransactionFactory.BeginTransaction(connectionHandle.Connection, current.Operation.TransactionIsolationLevel);
                                        command.Transaction = transaction;
                                        hasInternalTransaction = true;
                                    }

                                    // Sources with Count -1 are read as tables of up to BatchSize
                                    // rows, and startIndex moves to index so row positions stay
                                    // global. An empty read is the only way out for these sources,
                                    // because hasMore stays true while readerBatch is set.
                                    if (current.Kind == ActionKind.Execute && current.DataSource.Count == -1)
                                    {
                                        startIndex = index;
                                        readerBatch = ((DataReaderCursor)current.DataSource).ReadTable(current.BatchSize);

                                        if (readerBatch.Count == 0)
                                        {
                                            // With ByBatch, the transaction begun above for this
                                            // empty read stays open, and hasInternalTransaction
                                            // remains true for the commit after the action loop.
                                            break;
                                        }
                                    }

                                    // The delay applies only between slices, never before the
                                    // first one.
                                    if (index != 0 && current.Operation.DelayIntervalValue > 0)
                                    {
                                        Delay(current, current.Operation);
                                    }

                                    // CurrentData is the reader table for streamed sources and the
                                    // whole source otherwise, with CurrentIndex and MaxIndex
                                    // selecting the slice.
                                    current.CurrentData = readerBatch ?? current.DataSource;

                                    var currentIndex = index;
                                    // Example with BatchSize 100 at index 200: a full source gives
                                    // 299, a reader table holding 40 rows (startIndex 200) gives
                                    // 239, and a temporary-table source of 250 rows gives 249.
                                    var lastIndex = current.Kind == ActionKind.Execute
                                        ? Math.Min(index + current.BatchSize, startIndex + current.CurrentData.Count) - 1
                                        : Math.Min(index + current.BatchSize, totalCount) - 1;

                                    current.CurrentIndex = currentIndex;
                                    current.MaxIndex = lastIndex;

                                    // lastIndex != 0 lets a slice holding only row 0 through,
                                    // while any other slice requires the feature check to pass.
                                    if (current.Operation.IsSingleAction && lastIndex != 0)
                                    {
                                        if (!canUseSingleAction.HasValue)
                                        {
                                            // The check fails for community builds or when
                                            // BulkFeatureFlags does not enable the provider with
                                            // these options.
                                            canUseSingleAction = !BulkOperationManager.IsCommunity && BulkFeatureFlags.IsProviderEnabled(current.Operation.Provider, current.Operation.IgnoreMappingErrors, current.Operation._isDapperPlus, current.Operation._isLinqToSql, false);
                                        }

                                        if (!canUseSingleAction.Value)
                                        {
                                            throw new Exception("Oops! Single[Action] is limited to one row. If you wish to use it with more than one row with the `IncludeGraph` option, an Entity Framework Extensions license is required: (https://bulk-library.example/)");
                                        }
                                    }

                                    // IsReadOnlyMode without IsReadOnly makes the slice throw. The
                                    // batch catch below handles it like any other failure.
                                    if (current.Operation.IsReadOnlyMode && !current.Operation.IsReadOnly)
                                    {
                                        throw new Exception("Oops! The 'IsReadOnly' option is currently incompatible with another option." + ExceptionMessage.ContactUsForMoreInformation() + ".");
                                    }

                                    // retryUntilIndex remembers the last row of the slice about to
                                    // run, so a later single-row retry knows where the failed
                                    // slice ended. It does not move while a retry is in progress.
                                    if (current.Operation.ErrorMode == ErrorModeType.RetrySingleAndContinue && !isRetryingSingle)
                                    {
                                        retryUntilIndex = lastIndex;
                                    }

                                    OnBatchPrepared(current);

                                    bool isBatchIncomplete;
                                    // Full later slices reuse the command text and parameters
                                    // built earlier and only rebind values. The first slice, a
                                    // short slice or AlwaysRebuildCommand forces a rebuild. With
                                    // BatchSize 100 and 250 rows, slices 0–99 and 200–249 rebuild
                                    // but 100–199 does not.
                                    if (index != 0 && !current.Operation.AlwaysRebuildCommand)
                                    {
                                        isBatchIncomplete = !(lastIndex - currentIndex + 1 == current.BatchSize);
                                    }
                                    else
                                    {
                                        isBatchIncomplete = true;
                                    }

                                    // Single-row retries also rebuild: a one-row slice with
                                    // BatchSize 1 counts as complete, yet it differs from the
                                    // command prepared for the full batch.
                                    var rebuildCommand = isBatchIncomplete | isRetryingSingle;

                                    if (rebuildCommand)
                                    {
                                        // Clearing the text and parameters lets the Prepare hook
                                        // start from an empty command.
                                        command.CommandText = "";
                                        if (command.Parameters != null)
                                        {
                                            command.Parameters.Clear();
                                        }
                                    }

                                    if (actionType == BulkOperationActionType.Insert)
                                    {
                                        if (rebuildCommand) { PrepareInsertCommand(current, command); }
                                        BindInsertParameters(current, command);
                                        FinishInsertCommand(current, command);
                                    }
                                    else if (actionType == BulkOperationActionType.Update)
                                    {
                                        if (rebuildCommand) { PrepareUpdateCommand(current, command); }
                                        BindUpdateParameters(current, command);
                                        FinishUpdateCommand(current, command);

                                        // An OutputTable present after Finish must hold at least
                                        // as many rows as the slice, for example 100 for rows
                                        // 100–199. It is then cleared so the next slice does not
                                        // check stale rows.
                                        if (current.Operation.Context.IsTransactional)
                                        {
                                            var expectedMinRowsAffected = current.MaxIndex - current.CurrentIndex + 1;

                                            if (current.OutputTable != null && current.OutputTable.Rows.Count < expectedMinRowsAffected)
                                            {
                                                throw new DbBulkOperationConcurrencyException(current.OutputTable, current.CurrentData, current.CurrentIndex, current.MaxIndex);
                                            }

                                            current.OutputTable = null;
                                        }
                                    }
                                    else if (actionType == BulkOperationActionType.Delete)
                                    {
                                        if (rebuildCommand) { PrepareDeleteCommand(current, command); }
                                        BindDeleteParameters(current, command);
                                        FinishDeleteCommand(current, command);

                                        if (current.Operation.Context.IsTransactional)
                                        {
                                            var expectedMinRowsAffected = current.MaxIndex - current.CurrentIndex + 1;

                                            if (current.OutputTable != null && current.OutputTable.Rows.Count < expectedMinRowsAffected)
                                            {
                                                throw new DbBulkOperationConcurrencyException(current.OutputTable, current.CurrentData, current.CurrentIndex, current.MaxIndex);
                                            }

                                            current.OutputTable = null;
                                        }
                                    }
                                    else if (actionType == BulkOperationActionType.Merge || current.Operation.ActionType == BulkOperationActionType.Synchronize)
                                    {
                                        // Merge and Synchronize share this branch and the same
                                        // row-count check as Update and Delete.
                                        if (rebuildCommand) { PrepareMergeCommand(current, command); }
                                        BindMergeParameters(current, command);
                                        FinishMergeCommand(current, command);

                                        if (current.Operation.Context.IsTransactional)
                                        {
                                            var expectedMinRowsAffected = current.MaxIndex - current.CurrentIndex + 1;

                                            if (current.OutputTable != null && current.OutputTable.Rows.Count < expectedMinRowsAffected)
                                            {
                                                throw new DbBulkOperationConcurrencyException(current.OutputTable, current.CurrentData, current.CurrentIndex, current.MaxIndex);
                                            }

                                            current.OutputTable = null;
                                        }
                                    }
                                    else
                                    {
                                        // Any other action type fails the slice, and the batch
                                        // catch below handles it like any other failure.
                                        throw new Exception("Unsupported Action");
                                    }

                                    // Reached only after the slice's statements and checks
                                    // succeed, so a failed slice never reports completion here.
                                    OnBatchIterationCompleted(current);

                                    index += current.BatchSize;

                                    // The slice's own transaction is committed before hasMore is
                                    // computed, so a later failure cannot undo it.
                                    if (current.Operation.InternalTransaction == InternalTransactionType.ByBatch)
                                    {
                                        command.Transaction.Commit();
                                        hasInternalTransaction = false;
                                    }

                                    if (current.Kind == ActionKind.Execute)
                                    {
                                        hasMore = index < current.DataSource.Count || readerBatch != null;
                                    }
                                    else
                                    {
                                        hasMore = index < totalCount;
                                    }

                                    // Once index passes the last row of the failed slice, the
                                    // normal BatchSize resumes. Retrying rows 200–299 one by one
                                    // restores BatchSize at index 300.
                                    if (isRetryingSingle && index > retryUntilIndex)
                                    {
                                        current.BatchSize = originalBatchSize;
                                        isRetryingSingle = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // ThrowException rethrows to the outer handler, and any other
                                    // mode keeps the loop going after this slice.
                                    if (current.Operation.ErrorMode == ErrorModeType.ThrowException)
                                    {
                                        throw;
                                    }

                                    if (current.NotifyOnFailure)
                                    {
                                        OnActionFailed(current);
                                    }

                                    // On the first failure of a non-reader slice in
                                    // RetrySingleAndContinue, the slice's transaction is rolled
                                    // back, index stays unchanged and the same rows run again with
                                    // BatchSize 1. Reader-backed slices are not retried this way
                                    // and are skipped instead.
                                    if (readerBatch == null && current.Operation.ErrorMode == ErrorModeType.RetrySingleAndContinue && !isRetryingSingle)
                                    {
                                        if (current.Operation.InternalTransaction == InternalTransactionType.ByBatch)
                                        {
                                            command.Transaction.Rollback();
                                            hasInternalTransaction = false;
                                        }

                                        // Retry the failed batch one row at a time
                                        isRetryingSingle = true;
                                        originalBatchSize = current.BatchSize;
                                        current.BatchSize = 1;
                                        continue;
                                    }

                                    // A failure during the retry records the single failing row as
                                    // an error when the source is an AccessorIterator. index still
                                    // points at that row here.
                                    if (isRetryingSingle && readerBatch == null)
                                    {
                                        if (current.Operation.Errors == null)
                                        {
                                            current.Operation.Errors = new List<BulkOperationError>();
                                        }

                                        if (current.DataSource is AccessorIterator)
                                        {
                                            current.Operation.Errors.Add(new BulkOperationError { Exception = ex, Record = current.DataSource.GetItemAt(index) });
                                        }
                                    }

                                    // Skipping the failed slice moves index on by the current
                                    // BatchSize. That is 1 while retrying, so only the failing row
                                    // is lost.
                                    index += current.BatchSize;

                                    if (current.Operation.InternalTransaction == InternalTransactionType.ByBatch)
                                    {
                                        command.Transaction.Rollback();
                                        hasInternalTransaction = false;
                                    }

                                    if (current.Kind == ActionKind.Execute)
                                    {
                                        hasMore = index < current.DataSource.Count || readerBatch != null;
                                    }
                                    else
                                    {
                                        hasMore = index < totalCount;
                                    }

                                    if (isRetryingSingle && index > retryUntilIndex)
                                    {
                                        current.BatchSize = originalBatchSize;
                                        isRetryingSingle = false;
                                    }
                                }
                            }

                            OnBatchEnded(current);
                        }

                        // Completion is reported only after the slice loop has run. A native
                        // synchronize skipped earlier never reaches this call.
                        if (actionType == BulkOperationActionType.Synchronize)
                        {
                            OnSynchronizeCompleted(current);
                        }
                    }
                    else if (current.Kind == ActionKind.Execute && actionType == BulkOperationActionType.DeleteFromQuery)
                    {
                        OnDeleteFromQueryAction(current);
                    }
                    else if (current.Kind == ActionKind.Execute && actionType == BulkOperationActionType.UpdateFromQuery)
                    {
                        OnUpdateFromQueryAction(current);
                    }
                    else if (current.Kind == ActionKind.BulkCopy)
                    {
                        OnInsertAction(current);
                    }
                    else if (current.Kind == ActionKind.CreateTemporaryTable)
                    {
                        OnMergeAction(current);
                    }
                    else if (current.Kind == ActionKind.InsertTemporaryTable)
                    {
                        OnSynchronizeAction(current);
                    }
                    else if (current.Kind == ActionKind.DropTemporaryTable)
                    {
                        OnUpdateAction(current);
                    }
                    else if (current.Kind == ActionKind.ValidateDuplicateKey)
                    {
                        OnCustomAction(current);
                    }

                    // The SQL Server error path notifies only actions not marked completed, so
                    // this flag limits who gets OnActionFailed.
                    current.IsCompleted = true;
                }

                // Commits any internal transaction still open: the ByOperation or ByThread one, or
                // a ByBatch one left from an empty reader read. The Connection check skips a
                // transaction whose Connection is already null.
                if (hasInternalTransaction && transaction.Connection != null)
                {
                    transaction.Commit();
                    hasInternalTransaction = false;
                }
            }
            catch (Exception error)
            {
                // Both casts are taken up front because the provider checks after the SQL Server
                // path still need them.
                var notSupportedException = error as NotSupportedException;
                var dbException = error as DbException;

                // SQL Server errors take a separate path. It rolls back, translates a few error
                // numbers into explanatory exceptions with the original as inner exception, and
                // otherwise notifies incomplete actions, logs and rethrows the original.
                if (dbException != null && CoreExtensions.IsSqlException(dbException))
                {
                    if (hasInternalTransaction && transaction.Connection != null)
                    {
                        try
                        {
                            // Rollback failures are swallowed so that the original error is the
                            // one reported.
                            transaction.Rollback();
                        }
                        catch
                        {
                        }
                    }

                    var errorNumber = CoreExtensions.GetSqlErrorNumber(dbException);

                    // Error -2 is reported with the current timeout, and the advice depends on
                    // IgnoreMappingErrors and the action type. Errors translated in this block
                    // skip the notification and logging further down.
                    if (errorNumber == -2)
                    {
                        var timeout = actions[0].Operation.Context.TimeoutSeconds;
                        if (actions[0].Operation.IgnoreMappingErrors)
                        {
                            if (actions[0].Operation.ActionType == BulkOperationActionType.DeleteFromQuery)
                            {
                                throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.DeleteFromQuery(operation => operation.BatchTimeout = timeoutValue);", timeout), error);
                            }

                            if (actions[0].Operation.ActionType == BulkOperationActionType.UpdateFromQuery)
                            {
                                throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.UpdateFromQuery(expression, operation => operation.BatchTimeout = timeoutValue);", timeout), error);
                            }

                            throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = timeoutValue);", timeout), error);
                        }

                        throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: bulkOperation.BatchTimeout = timeoutValue;", timeout), error);
                    }

                    if (errorNumber == 8672)
                    {
                        // The message lists the target table and the CollationName of each
                        // ConvertedColumns entry, quoted and comma-separated, for example 'Id',
                        // 'Code'.
                        var tableName = "'" + action.Operation.Context.TargetName + "'";
                        var columnNames = string.Join(", ", action.Operation.Context.ConvertedColumns.Select(p => "'" + p.CollationName + "'"));

                        if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(columnNames))
                        {
                            throw new Exception(string.Format("An error occured because the primary key ({0}) specified is not unique for the table {1}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", columnNames, tableName), error);
                        }

                        if (!string.IsNullOrEmpty(tableName))
                        {
                            throw new Exception(string.Format("An error occured because the primary key specified is not unique for the table {0}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", tableName), error);
                        }

                        throw new Exception("An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", error);
                    }

                    if (errorNumber == 4186)
                    {
                        throw new Exception("An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;", error);
                    }

                    // Translated only when InsertIfNotExists is set; otherwise this error number
                    // falls through to notification, logging and rethrow.
                    if (action.Operation.InsertIfNotExists && errorNumber == 2627)
                    {
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", error);
                    }

                    // Every action with NotifyOnFailure set that is not marked completed is
                    // notified, and errors from the hook are swallowed.
                    foreach (var item in actions)
                    {
                        if (item.NotifyOnFailure && !item.IsCompleted)
                        {
                            try
                            {
                                OnActionFailed(item);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // For SQL Server errors, logging happens after notification and only when
                    // logging is enabled.
                    if (action.Operation.IsLoggingEnabled())
                    {
                        action.Operation.LogError(error);
                    }

                    throw;
                }

                // For errors other than SQL Server errors, the cleanup hook runs for actions with
                // temporary tables or RequiresCleanup, then the rollback and logging run, and only
                // then the provider-specific translation.
                foreach (var item in actions)
                {
                    if (item.TemporaryTables.Value.Count <= 0 && !item.RequiresCleanup)
                    {
                        continue;
                    }

                    OnActionAborted(item);
                }

                if (hasInternalTransaction && transaction.Connection != null)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }

                if (action.Operation.IsLoggingEnabled())
                {
                    action.Operation.LogError(error);
                }

                // MySQL errors are translated only for an InsertIfNotExists duplicate key or for a
                // BulkCopy action failing with the local-loading error number. Any other MySQL
                // error is rethrown unchanged.
                if (dbException != null && CoreExtensions.IsMySqlException(dbException))
                {
                    if (action.Operation.InsertIfNotExists && CoreExtensions.GetMySqlErrorNumber(dbException) == 1062)
                    {
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", error);
                    }

                    if (action.Kind != ActionKind.BulkCopy || CoreExtensions.GetMySqlErrorNumber(dbException) != 3948)
                    {
                        throw;
                    }

                    throw new Exception("Oops! Loading local data is disabled. To use MySqlBulkCopy, you must enable this feature on the MySQL server (for example, add local_infile=ON to your MySQL my.ini file and restart the server). See the inner exception for details.", error);
                }

                if (dbException != null && CoreExtensions.IsPostgresException(dbException))
                {
                    // Unique constraint error in PostgreSql.
                    if (!action.Operation.InsertIfNotExists || CoreExtensions.GetPostgresErrorCode(dbException) != 23505)
                    {
                        throw;
                    }

                    throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", error);
                }

                // A NotSupportedException whose message mentions AllowLoadLocalInfile is rewrapped
                // with advice about the connection string. Message is checked for null before
                // Contains.
                if (notSupportedException != null && notSupportedException.Message != null && notSupportedException.Message.Contains("AllowLoadLocalInfile"))
                {
                    throw new Exception("Oops! The cache table information is currently cached to work with MySqlBulkCopy, but local file loading is not enabled in the current connection string. Set 'AllowLoadLocalInfile=true' to enable it.", error);
                }

                // Every other exception is rethrown with its original stack.
                throw;
            }
        }
    }

    /// <summary>
    /// Execute uses the returned handle's Connection for the internal transaction and every
    /// command, assigns the handle to each action's ConnectionHandle, and disposes it at the end.
    /// </summary>
    public virtual ConnectionHolder CreateConnectionHandle(BulkContext action)
    {
        return null;
    }

    /// <summary>
    /// Sends two SqlCommandSets on the caller's connection and transaction. The first holds one
    /// command per slice of every Execute action, with result callbacks and
    /// CheckSqlServerBulkOperations. The second holds the CreateTemporaryTable commands, without
    /// callbacks. With no actions, both sets keep their default settings and execute empty.
    /// </summary>
    public void ExecuteBatchedActions(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        var tuples = BuildTuples(connection, actions);
        var set = new SqlCommandSet
        {
            Connection = connection,
            Transaction = transaction
        };

        if (actions.Count > 0)
        {
            set.CommandTimeout = actions[0].Operation.Context.TimeoutSeconds;

            if (actions[0].Operation.IsLoggingEnabled())
            {
                set.LogBulkOperation = actions[0].Operation;
            }

            set.CheckSqlServerBulkOperations = actions[0].Operation;
        }

        foreach (var tuple in tuples)
        {
            set.Add(tuple.Item1, tuple.Item2);
        }

        set.Execute(false);

        // The temporary-table commands are built only after the first set has executed, so
        // BuildMergeCommand sees the action state left by those callbacks.
        var commandTuples = BuildCommandTuples(connection, actions);
        var commandSet = new SqlCommandSet
        {
            Connection = connection,
            Transaction = transaction
        };

        if (actions.Count > 0)
        {
            commandSet.CommandTimeout = actions[0].Operation.Context.TimeoutSeconds;

            if (actions[0].Operation.IsLoggingEnabled())
            {
                commandSet.LogBulkOperation = actions[0].Operation;
            }
        }

        foreach (var tuple in commandTuples)
        {
            commandSet.Add(tuple.Item1, tuple.Item2);
        }

        commandSet.Execute(false);
    }

    /// <summary>
    /// Hands the list to ProcessActions, which runs the executable action kinds one at a time.
    /// </summary>
    public void ExecuteSequential(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        ProcessActions(connection, transaction, actions);
    }

    /// <summary>
    /// Same work as ExecuteBatchCommands but accepts an empty list, leaving timeout and logging
    /// unset when there are no actions.
    /// </summary>
    public void ExecuteCommandsNoBatch(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        var commands = BuildCommandList(actions, connection);
        var set = new SqlCommandSet
        {
            Connection = connection,
            Transaction = transaction
        };

        if (actions.Count > 0)
        {
            set.CommandTimeout = actions[0].Operation.Context.TimeoutSeconds;

            if (actions[0].Operation.IsLoggingEnabled())
            {
                set.LogBulkOperation = actions[0].Operation;
            }
        }

        foreach (var command in commands)
        {
            set.Add(command);
        }

        set.Execute(false);
    }

    /// <summary>
    /// Pairs each CreateTemporaryTable command, filled in place by BuildMergeCommand on the
    /// action's TargetContext, with a null callback so it fits the same set shape as
    /// callback-bearing commands.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> BuildCommandTuples(DbConnection connection, List<BulkContext> actions)
    {
        var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

        foreach (var action in actions)
        {
            if (action.Kind != ActionKind.CreateTemporaryTable)
            {
                continue;
            }

            var command = connection.CreateCommand();
            action.Operation.Executor.TargetContext.BuildMergeCommand(action, command);
            commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, null));
        }

        return commands;
    }

    /// <summary>
    /// Slices Execute actions the same way as BuildBatches, but leaves out
    /// ExecuteFromTemporaryTable and returns no row counts. The callbacks are not wrapped to
    /// restore slice bounds, so when they run they read whatever CurrentIndex and MaxIndex the
    /// action holds at that time; after this method, those are its last slice's bounds.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> BuildTuples(DbConnection connection, List<BulkContext> actions)
    {
        var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

        foreach (var action in actions)
        {
            if (action.Kind != ActionKind.Execute)
            {
                continue;
            }

            var index = 0;
            var startIndex = 0;
            var hasMore = true;

            while (hasMore)
            {
                action.CurrentData = action.DataSource;

                var currentIndex = index;
                var lastIndex = Math.Min(index + action.BatchSize, startIndex + action.CurrentData.Count) - 1;

                action.CurrentIndex = currentIndex;
                action.MaxIndex = lastIndex;

                var command = connection.CreateCommand();
                Action<DataTable> callback = null;
                var operation = action.Operation;

                if (operation.ActionType == BulkOperationActionType.Insert)
                {
                    operation.Executor.TargetContext.PrepareInsertCommand(action, command);
                    operation.Executor.TargetContext.BindInsertParameters(action, command);

                    if (operation.RequiresRowsAffectedValidation || operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                    {
                        callback = table =>
                        {
                            action.Operation.Executor.TargetContext.OnInsertTableReady(action, table);
                            FinalizeOperation(action.Operation);
                        };
                    }
                }
                else if (operation.ActionType == BulkOperationActionType.Merge)
                {
                    operation.Executor.TargetContext.PrepareMergeCommand(action, command);
                    operation.Executor.TargetContext.BindMergeParameters(action, command);

                    if (operation.RequiresRowsAffectedValidation || operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                    {
                        callback = table =>
                        {
                            action.Operation.Executor.TargetContext.OnMergeTableReady(action, table);
                            FinalizeOperation(action.Operation);
                        };
                    }
                }
                else if (operation.ActionType == BulkOperationActionType.Update)
                {
                    operation.Executor.TargetContext.PrepareUpdateCommand(action, command);
                    operation.Executor.TargetContext.BindUpdateParameters(action, command);

                    if (operation.RequiresRowsAffectedValidation || operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                    {
                        callback = table =>
                        {
                            action.Operation.Executor.TargetContext.OnUpdateTableReady(action, table);

                            if (action.Operation.Context.IsTransactional)
                            {
                                var expectedMinRowsAffected = action.MaxIndex - action.CurrentIndex + 1;

                                if (table.Rows.Count < expectedMinRowsAffected)
                                {
                                    throw new DbBulkOperationConcurrencyException(table, action.CurrentData, action.CurrentIndex, action.MaxIndex);
                                }

                                action.OutputTable = null;
                            }

                            FinalizeOperation(action.Operation);
                        };
                    }
                }
                else if (operation.ActionType == BulkOperationActionType.Delete)
                {
                    operation.Executor.TargetContext.PrepareDeleteCommand(action, command);
                    operation.Executor.TargetContext.BindDeleteParameters(action, command);

                    if (operation.RequiresRowsAffectedValidation || operation.Context.IsTransactional)
                    {
                        callback = table =>
                        {
                            action.Operation.Executor.TargetContext.OnDeleteTableReady(action, table);

                            if (action.Operation.Context.IsTransactional)
                            {
                                var expectedMinRowsAffected = action.MaxIndex - action.CurrentIndex + 1;

                                if (table.Rows.Count < expectedMinRowsAffected)
                                {
                                    throw new DbBulkOperationConcurrencyException(table, action.CurrentData, action.CurrentIndex, action.MaxIndex);
                                }

                                action.OutputTable = null;
                            }

                            FinalizeOperation(action.Operation);
                        };
                    }
                }

                commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, callback));

                index += action.BatchSize;
                hasMore = index < action.DataSource.Count;
            }
        }

        return commands;
    }

    /// <summary>
    /// Single pass over actions. Group or Batch entries hand the whole list to their TargetContext,
    /// which succeeds only when actions[0] has that kind. InsertTemporaryTable, BulkCopy and
    /// ExecuteFromTemporaryTable entries are wired to the caller's connection and transaction and
    /// queued in list order.
    /// </summary>
    public void ProcessActions(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        var pendingActions = new List<BulkContext>();

        foreach (var action in actions)
        {
            if (action.Kind == ActionKind.Group)
            {
                if (action.Operation.Executor.TargetContext.TryExecuteParallel(actions))
                {
                    return;
                }
            }

            if (action.Kind == ActionKind.Batch)
            {
                if (action.Operation.Executor.TargetContext.TryExecuteBatched(actions))
                {
                    return;
                }
            }

            if (action.Kind == ActionKind.InsertTemporaryTable)
            {
                action.Transaction = transaction;
                action.Operation.Connection = connection;
                action.ConnectionHandle = new RetryingConnectionOpener(action.Operation);
                pendingActions.Add(action);
            }

            if (action.Kind == ActionKind.BulkCopy)
            {
                action.Transaction = transaction;
                action.Operation.Connection = connection;
                action.ConnectionHandle = new RetryingConnectionOpener(action.Operation);
                pendingActions.Add(action);
            }

            if (action.Kind == ActionKind.ExecuteFromTemporaryTable)
            {
                action.Transaction = transaction;
                action.Operation.Connection = connection;
                action.ConnectionHandle = new RetryingConnectionOpener(action.Operation);
                pendingActions.Add(action);
            }
        }

        if (pendingActions.Count > 0)
        {
            // Each queued action runs alone through its TargetContext. Only BulkCopy and
            // ExecuteFromTemporaryTable operations are finalized afterwards; InsertTemporaryTable
            // ones are not.
            pendingActions.ForEach(p =>
            {
                p.Operation.Executor.TargetContext.Execute(new List<BulkContext> { p });

                if (p.Kind == ActionKind.BulkCopy || p.Kind == ActionKind.ExecuteFromTemporaryTable)
                {
                    FinalizeOperation(p.Operation);
                }
            });
        }
    }

    /// <summary>
    /// Builds DropTemporaryTable commands the same way as ExecuteBatchCommands, keeping whatever
    /// command BuildUpdateCommand returns.
    /// </summary>
    public List<DbCommand> BuildCommandList(List<BulkContext> actions, DbConnection connection)
    {
        var commands = new List<DbCommand>();

        foreach (var action in actions)
        {
            if (action.Kind != ActionKind.DropTemporaryTable)
            {
                continue;
            }

            var command = connection.CreateCommand();
            command = BuildUpdateCommand(action, command);
            commands.Add(command);
        }

        return commands;
    }
}
