/*
 * Runs lists of bulk database actions, each an OperationContext, and sends each one down a path
 * chosen by its Stage and by the operation's ActionType. Execute is the core loop. It cuts a
 * source into slices of BatchSize rows, calls the virtual hooks to prepare and bind one reused
 * command per slice, and manages transactions per operation, thread or batch, the error modes and
 * the mapping of provider error numbers to messages. The other entry points build commands or
 * batch plans and group them into SqlCommandSet runs, and attach callbacks that handle output
 * tables when they arrive. Every action carries StartIndex, EndIndex, BatchRecords and
 * ResultTable, which are overwritten for each slice and read by the hooks and by the result
 * callbacks.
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
/// Class to perform common action used across all bulk operation implementations.
/// </summary>
internal class BulkOperationExecutor2
{
    /// <summary>
    /// Static, so one value is shared by every instance and thread; it starts as true.
    /// </summary>
    internal static bool IsEnabled = true;

    #region Events

    /// <summary>
    /// Every hook in this region does nothing or returns null here. Execute and the plan builders
    /// call them at fixed points, so a subclass that overrides them supplies the SQL and the result
    /// handling.
    /// </summary>
    public virtual void OnRecordError(OperationContext action) { }

    /// <summary>
    /// Returns null here; an override returns the command it built, or the one passed in.
    /// </summary>
    public virtual DbCommand BuildCommand(OperationContext action, DbCommand command) { return null; }

    public virtual DbCommand BuildCommand(OperationContext action) { return null; }

    /// <summary>
    /// Receives a loaded DataTable; it does nothing here.
    /// </summary>
    public virtual void OnTableLoaded(DataTable table) { }

    /// <summary>
    /// Called by Execute's non-batched dispatch for the Identity stage.
    /// </summary>
    public virtual void OnIdentityAction(OperationContext action) { }

    /// <summary>
    /// Called by Execute's non-batched dispatch for the None stage.
    /// </summary>
    public virtual void OnNoneAction(OperationContext action) { }

    /// <summary>
    /// Execute calls PrepareDeleteCommand only when the command is reset. It calls
    /// BindDeleteParameters for every slice and then AfterDeleteCommand, so the prepared SQL must
    /// stay valid while only its parameters are rebound.
    /// </summary>
    public virtual void PrepareDeleteCommand(OperationContext action, DbCommand command) { }

    public virtual void BindDeleteParameters(OperationContext action, DbCommand command) { }

    public virtual void AfterDeleteCommand(OperationContext action, DbCommand command) { }

    /// <summary>
    /// Called by the result callbacks that CreateBatchPlans and BuildPrimaryCommands attach for
    /// Delete, with the output table of one command; CheckConcurrency runs right after it.
    /// </summary>
    public virtual void OnDeleteResult(OperationContext action, DataTable table) { }

    /// <summary>
    /// Called by Execute only for a Streaming action whose ActionType is DeleteFromQuery.
    /// </summary>
    public virtual void OnDeleteFromQueryAction(OperationContext action) { }

    /// <summary>
    /// Called in Execute's non-SQL Server failure path for actions that have tables to drop or a
    /// UseNamedLock value. It runs before the method's own transaction is rolled back.
    /// </summary>
    public virtual void OnActionFailed(OperationContext action) { }

    /// <summary>
    /// Same contract as the delete hooks: Prepare runs only after a command reset, while Bind and
    /// then After run for every slice.
    /// </summary>
    public virtual void PrepareInsertCommand(OperationContext action, DbCommand command) { }

    public virtual void BindInsertParameters(OperationContext action, DbCommand command) { }

    public virtual void AfterInsertCommand(OperationContext action, DbCommand command) { }

    /// <summary>
    /// Receives the output table of one Insert plan; InvokeOperationCallbacks runs right after it.
    /// </summary>
    public virtual void OnInsertResult(OperationContext action, DataTable table) { }

    /// <summary>
    /// Used for both Merge and Synchronize actions in Execute, with the same Prepare-on-reset and
    /// Bind/After-every-slice rule.
    /// </summary>
    public virtual void PrepareMergeCommand(OperationContext action, DbCommand command) { }

    public virtual void BindMergeParameters(OperationContext action, DbCommand command) { }

    public virtual void AfterMergeCommand(OperationContext action, DbCommand command) { }

    public virtual void OnMergeResult(OperationContext action, DataTable table) { }

    /// <summary>
    /// For each batched action Execute calls these in a fixed order: OnBeforeBatch once before the
    /// loop, OnBatchPrepared once the slice indexes are set, OnBatchExecuted after the command
    /// hooks, and OnBatchCompleted once after the loop.
    /// </summary>
    public virtual void OnBatchCompleted(OperationContext action) { }

    public virtual void OnBatchExecuted(OperationContext action) { }

    public virtual void OnBeforeBatch(OperationContext action) { }

    public virtual void OnBatchPrepared(OperationContext action) { }

    public virtual void OnActionStarting(OperationContext action) { }

    /// <summary>
    /// Called by Execute after the batch loop of a Synchronize action. It is skipped when that
    /// action leaves early on the SQL Server synchronize path.
    /// </summary>
    public virtual void OnSynchronizeCompleted(OperationContext action) { }

    /// <summary>
    /// ExecuteActions and BuildSecondaryCommands ignore the return value of this overload and rely
    /// on it filling the passed command in place.
    /// </summary>
    public virtual DbCommand BuildInsertCommand(OperationContext action, DbCommand command) { return null; }

    public virtual DbCommand BuildInsertCommand(OperationContext action) { return null; }

    /// <summary>
    /// Called by Execute's non-batched dispatch for the Insert stage.
    /// </summary>
    public virtual void OnInsertAction(OperationContext action) { }

    /// <summary>
    /// ExecuteBatchedCommands and BuildDeleteCommands keep the return value of this overload in
    /// place of the command they created, so an override must return a command.
    /// </summary>
    public virtual DbCommand BuildMergeCommand(OperationContext action, DbCommand command) { return null; }

    public virtual DbCommand BuildMergeCommand(OperationContext action) { return null; }

    public virtual void OnMergeAction(OperationContext action) { }

    /// <summary>
    /// Called by Execute's non-batched dispatch for the Copy stage.
    /// </summary>
    public virtual void OnCopyAction(OperationContext action) { }

    /// <summary>
    /// Same contract as the other command hooks: Prepare runs only after a command reset, while
    /// Bind and then After run for every slice.
    /// </summary>
    public virtual void PrepareUpdateCommand(OperationContext action, DbCommand command) { }

    public virtual void BindUpdateParameters(OperationContext action, DbCommand command) { }

    public virtual void AfterUpdateCommand(OperationContext action, DbCommand command) { }

    /// <summary>
    /// Receives the output table of one Update plan; CheckConcurrency runs right after it.
    /// </summary>
    public virtual void OnUpdateResult(OperationContext action, DataTable table) { }

    /// <summary>
    /// Called by Execute only for a Streaming action whose ActionType is UpdateFromQuery.
    /// </summary>
    public virtual void OnUpdateFromQueryAction(OperationContext action) { }

    /// <summary>
    /// Execute keeps the returned object for its whole action list. Its Connection creates the
    /// command and any internal transaction, every action gets it as ConnectionScope, and it is
    /// disposed when Execute leaves, whether or not an exception was thrown.
    /// </summary>
    public virtual DisposableConnectionBase CreateSessionContext(OperationContext action) { return null; }

    #endregion

    /// <summary>
    /// Runs the actions in fixed phases. First all Insert-stage commands go in one command set,
    /// then each Copy action runs alone. A Parallel or Chunked hand-off may then end the method,
    /// and finally each None action runs followed by its operation callbacks. The list must not be
    /// empty, because actions[0] is read unconditionally.
    /// </summary>
    public void ExecuteActions(DbConnection connection, DbTransaction transaction, List<OperationContext> actions)
    {
        DbCommand command;
        var commands = new List<DbCommand>();

        foreach (var action in actions.Where(entry => entry.Stage == StageKind.Insert))
        {
            command = connection.CreateCommand();
            // The executor of the action's own writer fills the command in place; the returned
            // value is discarded.
            action.BulkOperation.BulkWriter.Executor.BuildInsertCommand(action, command);

            commands.Add(command);
        }

        // Runs even when no Insert-stage action exists; ExecuteCommands then sends an empty set
        // and sets no timeout.
        ExecuteCommands(connection, transaction, actions[0], commands);

        var copyActions = new List<OperationContext>();

        foreach (var action in actions.Where(entry => entry.Stage == StageKind.Copy))
        {
            // Copy actions are bound to the caller's connection and transaction, with a
            // RetryingConnectionOpener as their connection scope, before any of them runs.
            action.Transaction = transaction;
            action.BulkOperation.Connection = connection;
            action.ConnectionScope = new RetryingConnectionOpener(action.BulkOperation);

            copyActions.Add(action);
        }

        // Each Copy action goes through its own executor's Execute as a one-item list, so that
        // Execute treats it as the first and only entry.
        copyActions.ForEach(x => x.BulkOperation.BulkWriter.Executor.Execute(new List<OperationContext> { x }));

        foreach (var action in actions.Where(entry => entry.Stage == StageKind.Parallel))
        {
            // TryExecuteParallel decides by actions[0].Stage, not by this action's stage. So it
            // takes over only when the first entry is Parallel, and then the Chunked and None
            // phases below are skipped.
            if (action.BulkOperation.BulkWriter.Executor.TryExecuteParallel(actions))
                return;
        }

        foreach (var action in actions.Where(entry => entry.Stage == StageKind.Chunked))
        {
            // TryExecuteBatched also decides by actions[0], so it takes over only when the first
            // entry is Chunked; a true result ends the method before any None action runs.
            if (action.BulkOperation.BulkWriter.Executor.TryExecuteBatched(actions))
                return;
        }

        var noneActions = new List<OperationContext>();

        foreach (var action in actions.Where(entry => entry.Stage == StageKind.None))
        {
            // None actions get the same connection binding as Copy actions above.
            action.Transaction = transaction;
            action.BulkOperation.Connection = connection;
            action.ConnectionScope = new RetryingConnectionOpener(action.BulkOperation);

            noneActions.Add(action);
        }

        // Each None action runs alone, and InvokeOperationCallbacks follows its own Execute before
        // the next action starts.
        noneActions.ForEach(x =>
        {
            x.BulkOperation.BulkWriter.Executor.Execute(new List<OperationContext> { x });
            InvokeOperationCallbacks(x.BulkOperation);
        });
    }

    /// <summary>
    /// Sends one command per Merge-stage action in a single command set. The commands come from
    /// this executor's BuildMergeCommand, not the action's writer, and the list must hold at least
    /// one entry.
    /// </summary>
    public void ExecuteBatchedCommands(DbConnection connection, DbTransaction transaction, List<OperationContext> actions)
    {
        DbCommand command = null;
        var commands = new List<DbCommand>();

        foreach (var action in actions.Where(entry => entry.Stage == StageKind.Merge))
        {
            command = connection.CreateCommand();
            // The command created above is replaced by the value BuildMergeCommand returns, and
            // that value is what joins the set.
            command = BuildMergeCommand(action, command);

            commands.Add(command);
        }

        ExecuteCommands(connection, transaction, actions[0], commands);
    }

    /// <summary>
    /// Cuts each Streaming or Batch action into slices of BatchSize rows and returns one plan per
    /// slice: the prepared command, an optional output callback and the slice's row count. For
    /// example, 250 rows with BatchSize 100 give the ranges 0-99, 100-199 and 200-249 with counts
    /// 100, 100 and 50. An empty source still yields one plan with count 0. BatchSize must be
    /// positive, or index never advances.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>, int>> CreateBatchPlans(DbConnection connection, List<OperationContext> actions)
    {
        var batches = new List<Tuple<DbCommand, Action<DataTable>, int>>();

        foreach (var action in actions.Where(entry => entry.Stage == StageKind.Streaming || entry.Stage == StageKind.Batch))
        {
            // startIndex stays 0 here, so indexMax is capped by the full source count.
            var index = 0;
            var startIndex = 0;
            var hasNextBatch = true;

            while (hasNextBatch)
            {
                // StartIndex/EndIndex are shared action fields and are overwritten for every batch.
                // The result callbacks read them only when the table arrives.
                action.BatchRecords = action.Source;

                var indexMin = index;
                var indexMax = Math.Min(index + action.BatchSize, startIndex + action.BatchRecords.Count) - 1;

                action.StartIndex = indexMin;
                action.EndIndex = indexMax;

                // Every plan gets a new command, so the plans can sit together in one command set.
                var command = connection.CreateCommand();
                Action<DataTable> onTableCreated = null;

                if (action.BulkOperation.ActionType == BulkOperationActionType.Insert)
                {
                    // Each step goes through the action's own writer executor, so the action's
                    // subclass supplies the SQL rather than this instance.
                    action.BulkOperation.BulkWriter.Executor.PrepareInsertCommand(action, command);
                    action.BulkOperation.BulkWriter.Executor.BindInsertParameters(action, command);

                    // Because && binds tighter than ||, ForceSelectOutput alone is enough to attach
                    // a result callback.
                    if (action.BulkOperation.ForceSelectOutput || action.BulkOperation.context.OutputMappings.Count > 0 && action.BulkOperation.ActionType != BulkOperationActionType.Delete)
                    {
                        // Runs only when the command set delivers this command's output table. It
                        // first passes the table to the result hook and then runs the audit and
                        // after-action callbacks.
                        onTableCreated = table =>
                        {
                            action.BulkOperation.BulkWriter.Executor.OnInsertResult(action, table);
                            InvokeOperationCallbacks(action.BulkOperation);
                        };
                    }
                }
                else if (action.BulkOperation.ActionType == BulkOperationActionType.Merge)
                {
                    action.BulkOperation.BulkWriter.Executor.PrepareMergeCommand(action, command);
                    action.BulkOperation.BulkWriter.Executor.BindMergeParameters(action, command);

                    // Same output condition as the Insert branch; within this branch the Delete
                    // test is always true.
                    if (action.BulkOperation.ForceSelectOutput || action.BulkOperation.context.OutputMappings.Count > 0 && action.BulkOperation.ActionType != BulkOperationActionType.Delete)
                    {
                        onTableCreated = table =>
                        {
                            action.BulkOperation.BulkWriter.Executor.OnMergeResult(action, table);
                            InvokeOperationCallbacks(action.BulkOperation);
                        };
                    }
                }
                else if (action.BulkOperation.ActionType == BulkOperationActionType.Update)
                {
                    action.BulkOperation.BulkWriter.Executor.PrepareUpdateCommand(action, command);
                    action.BulkOperation.BulkWriter.Executor.BindUpdateParameters(action, command);

                    // For Update the callback also runs CheckConcurrency, so a short output table
                    // raises a concurrency exception after OnUpdateResult has seen it.
                    if (action.BulkOperation.ForceSelectOutput || action.BulkOperation.context.OutputMappings.Count > 0 && action.BulkOperation.ActionType != BulkOperationActionType.Delete)
                    {
                        onTableCreated = table =>
                        {
                            action.BulkOperation.BulkWriter.Executor.OnUpdateResult(action, table);
                            CheckConcurrency(action, table);
                            InvokeOperationCallbacks(action.BulkOperation);
                        };
                    }
                }
                else if (action.BulkOperation.ActionType == BulkOperationActionType.Delete)
                {
                    action.BulkOperation.BulkWriter.Executor.PrepareDeleteCommand(action, command);
                    action.BulkOperation.BulkWriter.Executor.BindDeleteParameters(action, command);

                    // For Delete a callback is attached when ForceSelectOutput or CheckConcurrency
                    // is set; output mappings play no part here.
                    if (action.BulkOperation.ForceSelectOutput || action.BulkOperation.context.CheckConcurrency)
                    {
                        onTableCreated = table =>
                        {
                            action.BulkOperation.BulkWriter.Executor.OnDeleteResult(action, table);
                            CheckConcurrency(action, table);
                            InvokeOperationCallbacks(action.BulkOperation);
                        };
                    }
                }

                // Item3 is the inclusive range length. For the last slice above it is 249 - 200 +
                // 1 = 50.
                batches.Add(new Tuple<DbCommand, Action<DataTable>, int>(command, onTableCreated, action.EndIndex - action.StartIndex + 1));

                index += action.BatchSize;
                // The loop stops once the next slice start reaches the source count. For 250 rows
                // the starts are 0, 100 and 200, then 300 ends it.
                hasNextBatch = index < action.Source.Count;
            }
        }

        return batches;
    }

    /// <summary>
    /// Sends each plan of at least the context BatchSize rows in its own command set, and packs the
    /// smaller plans into shared sets. Each set holds fewer than MaxCommandsPerBatch plans and at
    /// most BatchSize rows in total. The settings come from actions[0], so the list must not be
    /// empty.
    /// </summary>
    public void ExecuteBatchPlans(DbConnection connection, DbTransaction transaction, List<OperationContext> actions)
    {
        var batches = CreateBatchPlans(connection, actions);
        var maxCommands = actions[0].BulkOperation.MaxCommandsPerBatch;
        var batchSize = actions[0].BulkOperation.context.BatchSize;

        // A plan holding a full batch of rows is never combined with others.
        foreach (var batch in batches.Where(x => x.Item3 >= batchSize))
            ExecuteBatchPlan(connection, transaction, actions[0], batch);

        var smallBatches = batches.Where(x => x.Item3 < batchSize).ToList();

        if (smallBatches.Count > 0)
        {
            // groupSize splits small plans into large ones (primary) and tiny ones (secondary). A
            // BatchSize of 500 gives 50, 50 gives 10, 10 gives 2, and 2 or less gives 0, which
            // makes every small plan primary.
            var groupSize = 0;
            var batchSets = new List<List<Tuple<DbCommand, Action<DataTable>, int>>>();

            if (batchSize >= 100)
            {
                groupSize = batchSize / 10;
            }
            else if (batchSize >= 20)
            {
                groupSize = batchSize / 5;
            }
            else if (batchSize > 2)
            {
                groupSize = 2;
            }

            var batchesPrimary = new List<Tuple<DbCommand, Action<DataTable>, int>>();
            var batchesSecondary = new List<Tuple<DbCommand, Action<DataTable>, int>>();

            // Primary plans are taken largest first and secondary plans smallest first, so each
            // set pairs a large plan with small fillers.
            batchesPrimary.AddRange(smallBatches.Where(x => x.Item3 >= groupSize).OrderByDescending(x => x.Item3));
            batchesSecondary.AddRange(smallBatches.Where(x => x.Item3 < groupSize).OrderBy(x => x.Item3));

            // Each round builds one set and removes the plans it takes. With BatchSize 100 and
            // small plans of 60, 50, 30 and 5 rows, and room for at least three commands, set one
            // is 60+5, since adding 50 would make 115. Set two is 50+30.
            while ((batchesPrimary.Count > 0) || (batchesSecondary.Count > 0))
            {
                var batchSet = new List<Tuple<DbCommand, Action<DataTable>, int>>();

                while (batchesPrimary.Count > 0)
                {
                    var primaryBatch = batchesPrimary.First();

                    // The first plan of a set is always taken. A later primary plan is taken only
                    // if it fits, and a primary that does not fit closes the primary phase of this
                    // set.
                    if ((batchSet.Count != 0) && !CanAddToBatchSet(batchSet, primaryBatch, maxCommands, batchSize))
                        break;

                    batchSet.Add(primaryBatch);
                    batchesPrimary.RemoveAt(0);

                    // With no secondary plans left, the loop goes on adding primaries until one
                    // does not fit.
                    if (batchesSecondary.Count <= 0)
                        continue;

                    var secondaryBatch = batchesSecondary.First();

                    if (!CanAddToBatchSet(batchSet, secondaryBatch, maxCommands, batchSize))
                        break;

                    batchSet.Add(secondaryBatch);
                    batchesSecondary.RemoveAt(0);
                }

                // Tops the set up with the smallest remaining secondary plans until one does not
                // fit.
                while (batchesSecondary.Count > 0)
                {
                    var secondaryBatch = batchesSecondary.First();

                    if (!CanAddToBatchSet(batchSet, secondaryBatch, maxCommands, batchSize))
                        break;

                    batchSet.Add(secondaryBatch);
                    batchesSecondary.RemoveAt(0);
                }

                batchSets.Add(batchSet);
            }

            foreach (var batchSet in batchSets)
                ExecuteCommandSet(connection, transaction, actions[0], batchSet, actions.Any(x => x.BulkOperation.ForceOutputFromUnmodifiedRow));
        }
    }

    /// <summary>
    /// True only when the plan is not null, the set has fewer than maxCommands entries, and the
    /// set's row total plus this plan's rows is at most batchSize. For example, a set of 60 and 30
    /// with batchSize 100 accepts 10 but refuses 11.
    /// </summary>
    private static bool CanAddToBatchSet(List<Tuple<DbCommand, Action<DataTable>, int>> batchSet, Tuple<DbCommand, Action<DataTable>, int> batch, int maxCommands, int batchSize)
    {
        if (batch != null && batchSet.Count < maxCommands)
            return batchSet.Sum(x => x.Item3) + batch.Item3 <= batchSize;

        return false;
    }

    /// <summary>
    /// Sends one plan in its own command set, with its callback, using the operation's command
    /// timeout.
    /// </summary>
    public void ExecuteBatchPlan(DbConnection connection, DbTransaction transaction, OperationContext action, Tuple<DbCommand, Action<DataTable>, int> batch)
    {
        var sqlCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };
        sqlCommandSet.CommandTimeout = action.BulkOperation.context.CommandTimeout;

        // Logging is attached only when stopwatch timing applies. CheckSqlServerBulkOperations is
        // set on the next line in every case.
        if (action.BulkOperation.ShouldUseStopwatchTiming())
            sqlCommandSet.LogBulkOperation = action.BulkOperation;

        sqlCommandSet.CheckSqlServerBulkOperations = action.BulkOperation;

        sqlCommandSet.Add(batch.Item1, batch.Item2);
        sqlCommandSet.Execute(false);
    }

    /// <summary>
    /// Same setup as ExecuteBatchPlan but for a packed set of plans, each added with its own
    /// callback; scopeEnabled is passed on to Execute.
    /// </summary>
    public void ExecuteCommandSet(DbConnection connection, DbTransaction transaction, OperationContext action, List<Tuple<DbCommand, Action<DataTable>, int>> commands, bool scopeEnabled)
    {
        var sqlCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };
        sqlCommandSet.CommandTimeout = action.BulkOperation.context.CommandTimeout;

        if (action.BulkOperation.ShouldUseStopwatchTiming())
            sqlCommandSet.LogBulkOperation = action.BulkOperation;

        sqlCommandSet.CheckSqlServerBulkOperations = action.BulkOperation;

        foreach (var command in commands)
            sqlCommandSet.Add(command.Item1, command.Item2);

        sqlCommandSet.Execute(scopeEnabled);
    }

    /// <summary>
    /// Sends plain commands without result callbacks. Timeout and logging are set only when there
    /// is at least one command, CheckSqlServerBulkOperations is never set here, and Execute(false)
    /// runs even for an empty list.
    /// </summary>
    public void ExecuteCommands(DbConnection connection, DbTransaction transaction, OperationContext action, List<DbCommand> commands)
    {
        var sqlCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };

        if (commands.Count > 0)
        {
            sqlCommandSet.CommandTimeout = action.BulkOperation.context.CommandTimeout;

            if (action.BulkOperation.ShouldUseStopwatchTiming())
                sqlCommandSet.LogBulkOperation = action.BulkOperation;
        }

        foreach (var command in commands)
            sqlCommandSet.Add(command);

        sqlCommandSet.Execute(false);
    }

    /// <summary>
    /// Audit entries either replace the previous list or, with KeepAuditLog and an existing
    /// list, are added to it. The list is copied with ToList. The batch and operation callbacks
    /// then run, in that order.
    /// </summary>
    public void InvokeOperationCallbacks(BulkOperation bulkOperation)
    {
        // With UseAudit off neither branch runs, and AuditEntries is left as it was.
        if (bulkOperation.UseAudit && (!bulkOperation.KeepAuditLog || bulkOperation.AuditEntries == null))
        {
            bulkOperation.AuditEntries = bulkOperation.AuditBag.ToList();
        }
        else if (bulkOperation.UseAudit && bulkOperation.AuditEntries != null && bulkOperation.KeepAuditLog)
        {
            bulkOperation.AuditEntries.AddRange(bulkOperation.AuditBag.ToList());
        }

        if (bulkOperation.AfterBatchAction != null)
            bulkOperation.AfterBatchAction.Invoke(bulkOperation);

        if (bulkOperation.AfterOperationAction != null)
            bulkOperation.AfterOperationAction.Invoke(bulkOperation);
    }

    /// <summary>
    /// Does anything only when the context's CheckConcurrency is on. The expected row count comes
    /// from the action's current StartIndex and EndIndex. For example, a range of 100-199 expects
    /// 100 rows, so a table with 98 rows throws. A table that is not short clears ResultTable.
    /// </summary>
    private static void CheckConcurrency(OperationContext action, DataTable table)
    {
        if (action.BulkOperation.context.CheckConcurrency)
        {
            var expectedCount = action.EndIndex - action.StartIndex + 1;

            if (table.Rows.Count < expectedCount)
                throw new DbBulkOperationConcurrencyException(table, action.BatchRecords, action.StartIndex, action.EndIndex);

            action.ResultTable = null;
        }
    }

    /// <summary>
    /// Blocks the calling thread for BatchDelayInterval. Execute calls it only before slices after
    /// the first, and only when the interval is above zero.
    /// </summary>
    public void DelayBetweenBatches(OperationContext action, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// Decides by actions[0].Stage alone. When that stage is Parallel, it runs every action's
    /// GroupActions through Execute on parallel workers and returns true once all have finished,
    /// since Parallel.ForEach blocks until then. Otherwise it returns false so the caller
    /// continues.
    /// </summary>
    public bool TryExecuteParallel(List<OperationContext> actions)
    {
        if (actions[0].Stage == StageKind.Parallel)
        {
            Parallel.ForEach(actions, action => Execute(action.GroupActions));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Decides by actions[0] alone and returns true whenever its stage is Chunked. It takes slices
    /// of BatchSize records from the source and, for each slice, points the Source of every group
    /// action at it and runs the group through Execute.
    /// </summary>
    public bool TryExecuteBatched(List<OperationContext> actions)
    {
        var action = actions[0];

        if (action.Stage != StageKind.Chunked)
            return false;

        // A Count of -1 means the source length is unknown. Slices are taken until TakeBatch
        // returns null, or until the returned buffer's Position is below BatchSize - 1.
        if (action.Source.Count == -1)
        {
            AccessorIteratorBase recordsBuffered;

            do
            {
                recordsBuffered = action.Source.TakeBatch(action.BatchSize);

                if (recordsBuffered != null)
                {
                    action.GroupActions.ForEach(action2 => action2.Source = recordsBuffered);
                    Execute(action.GroupActions);
                }
            }
            while (recordsBuffered != null && recordsBuffered.Position >= action.BatchSize - 1);
        }
        else if (action.Source.Count > action.BatchSize)
        {
            // With a known count larger than BatchSize, slices are taken while Source.Position is
            // below Count - 1. This relies on TakeBatch moving Position forward.
            while (action.Source.Position < action.Source.Count - 1)
            {
                var recordsBuffered = action.Source.TakeBatch(action.BatchSize);
                action.GroupActions.ForEach(action2 => action2.Source = recordsBuffered);
                Execute(action.GroupActions);
            }
        }
        else
        {
            // A known count of at most BatchSize fits in one slice.
            var recordsBuffered = action.Source.TakeBatch(action.BatchSize);
            action.GroupActions.ForEach(action2 => action2.Source = recordsBuffered);
            Execute(action.GroupActions);
        }

        return true;
    }

    /// <summary>
    /// Returns null for any operation.
    /// </summary>
    public Dictionary<string, object> CreateParameterDictionary(BulkOperation bulkOperation)
    {
        return null;
    }

    // Add all bindings recursively
    public void AddMemberBindings(Dictionary<string, object> dictionary, Type type, MemberInitExpression memberInitExpression, string prefix = "")
    {
        // Flattens a member-init expression into the dictionary. Members of a nested initializer
        // get their parent's name and "_" as a prefix. A value that does not use a parameter of
        // the given type is evaluated now, and any other value is stored as its expression. For
        // example, with prefix "", A = 5 adds "A" → 5, and B = new U { C = 2 } adds "B_C" → 2.
        // Dictionary.Add throws on a repeated key.
        foreach (var binding in memberInitExpression.Bindings)
        {
            string propertyName = binding.Member.Name;

            var memberAssignment = binding as MemberAssignment;

            // Only plain assignments are accepted; list and nested member bindings throw here.
            if (memberAssignment == null)
                throw new Exception("Invalid Cast. The update expression MemberBinding must be of type MemberAssignment.");

            if (memberAssignment.Expression.NodeType == ExpressionType.MemberInit)
            {
                // The nested call passes the nested initializer's type, so parameter detection
                // below compares parameters against that type.
                AddMemberBindings(dictionary, memberAssignment.Expression.Type, (MemberInitExpression)memberAssignment.Expression, prefix + propertyName + "_");
            }
            else
            {
                var expression = memberAssignment.Expression;
                var usesParameter = false;

                // The replacer hands each parameter back unchanged; the walk serves only to note
                // whether any parameter has the given type.
                ExpressionReplacer<ParameterExpression>.Replace(expression, parameter =>
                {
                    if (parameter.Type == type)
                        usesParameter = true;

                    return parameter;
                });

                if (!usesParameter)
                {
                    object value;

                    // A constant is read directly. Any other expression without the parameter is
                    // compiled into a parameterless lambda and invoked, so captured variables and
                    // method calls are read at this moment.
                    if (expression.NodeType == ExpressionType.Constant)
                    {
                        var constantExpression = expression as ConstantExpression;

                        if (constantExpression == null)
                            throw new Exception("Invalid Cast. The MemberAssignment expression is must be of type ConstantExpression.");

                        value = constantExpression.Value;
                    }
                    else
                    {
                        value = Expression.Lambda(expression).Compile().DynamicInvoke();
                    }

                    dictionary.Add(prefix + propertyName, value);
                }
                else
                {
                    // An expression that uses the parameter is stored unevaluated, keyed by its
                    // prefixed name.
                    dictionary.Add(prefix + propertyName, expression);
                }
            }
        }
    }

    /// <summary>
    /// Runs the actions on one session and, where configured, one transaction. Streaming and Batch
    /// actions go through a slice loop that calls the hooks. Query-based and other stages are sent
    /// to a single hook. Failures are turned into specific messages where the error is recognised.
    /// Parallel and Chunked lists are handed off first, and those hand-offs call Execute again with
    /// their group actions.
    /// </summary>
    public void Execute(List<OperationContext> actions)
    {
        // The first entry supplies the session, the transaction settings and most of the
        // error-message context for the whole list.
        var action = actions[0];
        // Computed at most once per call, and only when a single action actually has more than one
        // row.
        bool? canExecuteMultipleRows = null;

        if (TryExecuteParallel(actions))
            return;

        if (TryExecuteBatched(actions))
            return;

        using (var session = CreateSessionContext(action))
        {
            // Defaults to the operation's own transaction. ByOperation and ByThread start one
            // transaction for the whole list, which is committed at the end or rolled back on
            // failure; ByBatch starts one per slice inside the loop.
            var transaction = action.BulkOperation.Transaction;
            bool isNewTransaction = false;

            if (action.BulkOperation.InternalTransaction == InternalTransactionType.ByOperation || action.BulkOperation.InternalTransaction == InternalTransactionType.ByThread)
            {
                transaction = TransactionFactory.BeginTransaction(session.Connection, action.BulkOperation.TransactionIsolationLevel);
                isNewTransaction = true;
            }

            try
            {
                foreach (var action2 in actions)
                {
                    // Cancellation is checked before each action and again before each slice.
                    var cancellationToken = action2.BulkOperation.CancellationToken;
                    cancellationToken.ThrowIfCancellationRequested();

                    // Every action in the list shares the session and the current transaction.
                    action2.ConnectionScope = session;
                    action2.Transaction = transaction;

                    var actionType = action2.BulkOperation.ActionType;

                    // Only Streaming and Batch actions that are not query-based go through the
                    // slice loop. DeleteFromQuery and UpdateFromQuery go to their hooks below.
                    if ((action2.Stage == StageKind.Streaming || action2.Stage == StageKind.Batch)
                        && actionType != BulkOperationActionType.DeleteFromQuery
                        && actionType != BulkOperationActionType.UpdateFromQuery)
                    {
                        if (actionType == BulkOperationActionType.Synchronize)
                        {
                            OnActionStarting(action2);

                            // For these SQL Server family providers with UseSqlServerSynchronize,
                            // the action skips the slice loop. `continue` also skips setting
                            // IsExecuted for it.
                            if (action2.BulkOperation.UseSqlServerSynchronize && (action2.BulkOperation.Provider == ProviderType.SqlServer || action2.BulkOperation.Provider == ProviderType.GlimpseSqlServer || action2.BulkOperation.Provider == ProviderType.HibernatingRhinosAppenderSqlServer || action2.BulkOperation.Provider == ProviderType.MiniProfilerSqlServer))
                                continue;
                        }

                        // index is the first row of the current slice, startIndex is where the
                        // current reader buffer begins, and count is the total for the Batch
                        // stage. isRetryError, keepIndexMax and keepBatchSize track
                        // RetrySingleAndContinue.
                        var index = 0;
                        var startIndex = 0;
                        var count = 0;
                        DataRowListReader recordsBuffered = null;
                        var hasNextBatch = true;
                        var isRetryError = false;
                        var keepIndexMax = 0;
                        var keepBatchSize = 0;

                        // One command is reused for every slice of this action and disposed when
                        // its loop ends.
                        using (var command = session.Connection.CreateCommand())
                        {
                            command.CommandTimeout = action2.BulkOperation.context.CommandTimeout;
                            command.Transaction = action2.Transaction;

                            OnBeforeBatch(action2);

                            // For Batch the total is Source.Count when positive, otherwise
                            // Position + 1. For example, a count of 0 with Position 41 gives 42.
                            if (action2.Stage == StageKind.Batch)
                                count = action2.Source.Count > 0 ? action2.Source.Count : action2.Source.Position + 1;

                            while (hasNextBatch)
                            {
                                // Exceptions thrown anywhere in this try, including the option
                                // checks below, go to the per-slice catch and so follow ErrorMode.
                                try
                                {
                                    cancellationToken = action2.BulkOperation.CancellationToken;
                                    cancellationToken.ThrowIfCancellationRequested();

                                    if (action2.BulkOperation.InternalTransaction == InternalTransactionType.ByBatch)
                                    {
                                        // ByBatch opens a new transaction for each slice. It is
                                        // committed after the slice or rolled back in the catch,
                                        // and the shared variable then holds the latest one.
                                        transaction = TransactionFactory.BeginTransaction(session.Connection, action2.BulkOperation.TransactionIsolationLevel);
                                        command.Transaction = transaction;

                                        isNewTransaction = true;
                                    }

                                    // A Streaming source with unknown length is read from the
                                    // reader BatchSize rows at a time. startIndex marks where this
                                    // buffer starts, and an empty read ends the loop without
                                    // advancing index.
                                    if (action2.Stage == StageKind.Streaming && action2.Source.Count == -1)
                                    {
                                        startIndex = index;
                                        recordsBuffered = ((DataReaderSource)action2.Source).ReadRows(action2.BatchSize);

                                        if (recordsBuffered.Count == 0)
                                            break;
                                    }

                                    // Never delays before the first slice.
                                    if (index != 0 && action2.BulkOperation.BatchDelayInterval > 0)
                                        DelayBetweenBatches(action2, action2.BulkOperation);

                                    // When a reader buffer exists, the batch reads from it.
                                    // Otherwise it reads from the full record list, and
                                    // StartIndex/EndIndex address into it.
                                    action2.BatchRecords = (AccessorIteratorBase)recordsBuffered ?? action2.Source;

                                    var indexMin = index;
                                    // indexMax is inclusive. For Streaming it is capped by the
                                    // rows buffered since startIndex, and for Batch by count. For
                                    // example, index 200, BatchSize 100 and 250 rows give indexMax
                                    // = min(300, 250) - 1 = 249.
                                    var indexMax = action2.Stage == StageKind.Streaming
                                        ? Math.Min(index + action2.BatchSize, startIndex + action2.BatchRecords.Count) - 1
                                        : Math.Min(index + action2.BatchSize, count) - 1;

                                    // Set before OnBatchPrepared and the command hooks run, so
                                    // every hook of this slice sees the current range.
                                    action2.StartIndex = indexMin;
                                    action2.EndIndex = indexMax;

                                    // Only one row can be used for Single Actions
                                    if (action2.BulkOperation.IsSingleAction && indexMax != 0)
                                    {
                                        // False whenever BulkOperationManager.IsCommunity is true;
                                        // otherwise ServerBulkPolicy decides.
                                        if (!canExecuteMultipleRows.HasValue)
                                            canExecuteMultipleRows = !BulkOperationManager.IsCommunity && ServerBulkPolicy.AllowsMultipleRows(action2.BulkOperation.Provider, action2.BulkOperation.IsEntityFramework, action2.BulkOperation._isDapperPlus, action2.BulkOperation._isLinqToSql, false);

                                        if (!canExecuteMultipleRows.Value)
                                            throw new Exception("Oops! Single[Action] is limited to one row. If you wish to use it with more than one row with the `IncludeGraph` option, an Entity Framework Extensions license is required: (https://license.example/)");
                                    }

                                    // An operation that requires read-only mode but is not
                                    // read-only fails here, on every slice.
                                    if (action2.BulkOperation.RequireReadOnly && !action2.BulkOperation.IsReadOnly)
                                        throw new Exception("Oops! The 'IsReadOnly' option is currently incompatible with another option." + ExceptionMessage.ContactUsForMoreInformation() + ".");

                                    // Before the retry starts, this keeps the last index of the
                                    // original slice, so the retry knows when the failed range is
                                    // done.
                                    if (action2.BulkOperation.ErrorMode == ErrorModeType.RetrySingleAndContinue)
                                    {
                                        if (!isRetryError)
                                            keepIndexMax = indexMax;
                                    }

                                    OnBatchPrepared(action2);

                                    // The SQL is rebuilt on the first slice, when
                                    // AlwaysResetCommand is set, during a retry, or when the slice
                                    // size differs from BatchSize. For example, the last slice of
                                    // 50 rows with BatchSize 100 is rebuilt. Otherwise the
                                    // previous SQL is kept and only the parameters are bound
                                    // again.
                                    var resetCommand = index == 0 || action2.BulkOperation.AlwaysResetCommand || indexMax - indexMin + 1 != action2.BatchSize || isRetryError;

                                    if (resetCommand)
                                    {
                                        command.CommandText = "";

                                        // The text is emptied before the parameters, so the
                                        // Prepare hook always starts from a blank command.
                                        if (command.Parameters != null)
                                            command.Parameters.Clear();
                                    }

                                    // Prepare runs only on a reset, while Bind and After run for
                                    // every slice, in that order.
                                    if (actionType == BulkOperationActionType.Insert)
                                    {
                                        if (resetCommand)
                                            PrepareInsertCommand(action2, command);

                                        BindInsertParameters(action2, command);
                                        AfterInsertCommand(action2, command);
                                    }
                                    else if (actionType == BulkOperationActionType.Update)
                                    {
                                        if (resetCommand)
                                            PrepareUpdateCommand(action2, command);

                                        BindUpdateParameters(action2, command);
                                        AfterUpdateCommand(action2, command);

                                        // The rows fetched for the previous output are checked
                                        // against the expected count of the current batch. Fewer
                                        // rows than EndIndex - StartIndex + 1 means some rows were
                                        // not affected and is reported as a concurrency conflict.
                                        // ResultTable is cleared so it is never checked twice.
                                        if (action2.BulkOperation.context.CheckConcurrency)
                                        {
                                            var expectedCount = action2.EndIndex - action2.StartIndex + 1;

                                            if (action2.ResultTable != null && action2.ResultTable.Rows.Count < expectedCount)
                                                throw new DbBulkOperationConcurrencyException(action2.ResultTable, action2.BatchRecords, action2.StartIndex, action2.EndIndex);

                                            action2.ResultTable = null;
                                        }
                                    }
                                    else if (actionType == BulkOperationActionType.Delete)
                                    {
                                        if (resetCommand)
                                            PrepareDeleteCommand(action2, command);

                                        BindDeleteParameters(action2, command);
                                        AfterDeleteCommand(action2, command);

                                        // The same ResultTable check as the Update branch, applied
                                        // to deletes.
                                        if (action2.BulkOperation.context.CheckConcurrency)
                                        {
                                            var expectedCount = action2.EndIndex - action2.StartIndex + 1;

                                            if (action2.ResultTable != null && action2.ResultTable.Rows.Count < expectedCount)
                                                throw new DbBulkOperationConcurrencyException(action2.ResultTable, action2.BatchRecords, action2.StartIndex, action2.EndIndex);

                                            action2.ResultTable = null;
                                        }
                                    }
                                    else if (actionType == BulkOperationActionType.Merge || action2.BulkOperation.ActionType == BulkOperationActionType.Synchronize)
                                    {
                                        if (resetCommand)
                                            PrepareMergeCommand(action2, command);

                                        BindMergeParameters(action2, command);
                                        AfterMergeCommand(action2, command);

                                        if (action2.BulkOperation.context.CheckConcurrency)
                                        {
                                            var expectedCount = action2.EndIndex - action2.StartIndex + 1;

                                            if (action2.ResultTable != null && action2.ResultTable.Rows.Count < expectedCount)
                                                throw new DbBulkOperationConcurrencyException(action2.ResultTable, action2.BatchRecords, action2.StartIndex, action2.EndIndex);

                                            action2.ResultTable = null;
                                        }
                                    }
                                    else
                                    {
                                        // Any other action type fails the slice and is handled by
                                        // the catch according to ErrorMode.
                                        throw new Exception("Unsupported Action");
                                    }

                                    OnBatchExecuted(action2);

                                    // Advances by the current BatchSize, which is 1 while retrying
                                    // single rows.
                                    index += action2.BatchSize;

                                    if (action2.BulkOperation.InternalTransaction == InternalTransactionType.ByBatch)
                                    {
                                        // Clearing isNewTransaction keeps the end-of-list commit
                                        // and the failure rollback away from this committed
                                        // transaction.
                                        command.Transaction.Commit();
                                        isNewTransaction = false;
                                    }

                                    // A Streaming source with unknown length keeps going while a
                                    // buffer exists and stops only on an empty read. A known
                                    // length stops once index reaches Source.Count, and Batch
                                    // stops at count.
                                    if (action2.Stage == StageKind.Streaming)
                                        hasNextBatch = index < action2.Source.Count || recordsBuffered != null;
                                    else
                                        hasNextBatch = index < count;

                                    // The retry ends once index passes the original slice. For
                                    // example, with BatchSize 100, a failed slice 0-99 is replayed
                                    // as rows 0 to 99; after row 99 index is 100, BatchSize
                                    // returns to 100 and the next slice starts at 100.
                                    if (isRetryError && index > keepIndexMax)
                                    {
                                        action2.BatchSize = keepBatchSize;
                                        isRetryError = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // ThrowException rethrows at once, and the outer catch then
                                    // handles the error as a failure of the whole list.
                                    if (action2.BulkOperation.ErrorMode == ErrorModeType.ThrowException)
                                        throw;

                                    if (action2.NotifyOnError)
                                        OnRecordError(action2);

                                    // On the first failure in RetrySingleAndContinue mode (only
                                    // without a reader buffer), the batch's own transaction is
                                    // rolled back and the batch is replayed from the same index
                                    // with BatchSize 1. `continue` skips advancing the index, so
                                    // every row of the failed batch is tried on its own.
                                    if (recordsBuffered == null && action2.BulkOperation.ErrorMode == ErrorModeType.RetrySingleAndContinue)
                                    {
                                        if (!isRetryError)
                                        {
                                            if (action2.BulkOperation.InternalTransaction == InternalTransactionType.ByBatch)
                                            {
                                                command.Transaction.Rollback();
                                                isNewTransaction = false;
                                            }

                                            isRetryError = true;
                                            keepBatchSize = action2.BatchSize;
                                            action2.BatchSize = 1;
                                            continue;
                                        }
                                    }

                                    // From the second failure on during a retry, each failing
                                    // single row is recorded with its exception. The Errors list
                                    // is created on first use, and the record is added only when
                                    // Source is an AccessorIterator. In other non-throwing modes
                                    // the failed slice is skipped without a record.
                                    if (isRetryError && recordsBuffered == null)
                                    {
                                        if (action2.BulkOperation.Errors == null)
                                            action2.BulkOperation.Errors = new List<BulkOperationError>();

                                        if (action2.Source is AccessorIterator)
                                        {
                                            action2.BulkOperation.Errors.Add(new BulkOperationError
                                            {
                                                Exception = ex,
                                                Record = action2.Source.GetItemAt(index)
                                            });
                                        }
                                    }

                                    // Skips past the failed row or slice so that the loop moves
                                    // on.
                                    index += action2.BatchSize;

                                    // Rolls back the failed slice's own transaction in ByBatch
                                    // mode.
                                    if (action2.BulkOperation.InternalTransaction == InternalTransactionType.ByBatch)
                                    {
                                        command.Transaction.Rollback();
                                        isNewTransaction = false;
                                    }

                                    if (action2.Stage == StageKind.Streaming)
                                        hasNextBatch = index < action2.Source.Count || recordsBuffered != null;
                                    else
                                        hasNextBatch = index < count;

                                    if (isRetryError && index > keepIndexMax)
                                    {
                                        action2.BatchSize = keepBatchSize;
                                        isRetryError = false;
                                    }
                                }
                            }

                            // Runs once after the loop, even when some slices failed and were
                            // skipped.
                            OnBatchCompleted(action2);
                        }

                        if (actionType == BulkOperationActionType.Synchronize)
                            OnSynchronizeCompleted(action2);
                    }
                    else
                    {
                        // Non-batched actions go to one hook each, chosen by stage and type. A
                        // combination not listed, such as a Batch stage with a query-based type,
                        // calls no hook but is still marked executed.
                        if (action2.Stage == StageKind.Streaming && actionType == BulkOperationActionType.DeleteFromQuery)
                            OnDeleteFromQueryAction(action2);
                        else if (action2.Stage == StageKind.Streaming && actionType == BulkOperationActionType.UpdateFromQuery)
                            OnUpdateFromQueryAction(action2);
                        else if (action2.Stage == StageKind.None)
                            OnNoneAction(action2);
                        else if (action2.Stage == StageKind.Insert)
                            OnInsertAction(action2);
                        else if (action2.Stage == StageKind.Copy)
                            OnCopyAction(action2);
                        else if (action2.Stage == StageKind.Merge)
                            OnMergeAction(action2);
                        else if (action2.Stage == StageKind.Identity)
                            OnIdentityAction(action2);
                    }

                    // The SQL Server error path reads this so that it notifies only actions that
                    // did not finish.
                    action2.IsExecuted = true;
                }

                // Commits only a transaction that this method started and that still has a
                // connection.
                if (isNewTransaction && transaction.Connection != null)
                {
                    transaction.Commit();
                    isNewTransaction = false;
                }

                return;
            }
            catch (Exception ex)
            {
                var notSupportedException = ex as NotSupportedException;
                var dbException = ex as DbException;

                // SQL Server errors are handled first. The method's own transaction is rolled back
                // with any rollback failure ignored, and then the error number is read to choose a
                // message.
                if (dbException != null && CoreExtensions.IsSqlException(dbException))
                {
                    if (isNewTransaction && transaction.Connection != null)
                    {
                        try
                        {
                            transaction.Rollback();
                        }
                        catch
                        {
                        }
                    }

                    var code = CoreExtensions.GetSqlErrorNumber(dbException);

                    // Timeout
                    if (code == -2)
                    {
                        var timeout = actions[0].BulkOperation.context.CommandTimeout;

                        if (actions[0].BulkOperation.IsEntityFramework)
                        {
                            if (actions[0].BulkOperation.ActionType == BulkOperationActionType.DeleteFromQuery)
                                throw new Exception($"A timeout error occured (Current Timeout = {timeout}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.DeleteFromQuery(operation => operation.BatchTimeout = timeoutValue);", ex);

                            if (actions[0].BulkOperation.ActionType == BulkOperationActionType.UpdateFromQuery)
                                throw new Exception($"A timeout error occured (Current Timeout = {timeout}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.UpdateFromQuery(expression, operation => operation.BatchTimeout = timeoutValue);", ex);

                            throw new Exception($"A timeout error occured (Current Timeout = {timeout}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = timeoutValue);", ex);
                        }

                        throw new Exception($"A timeout error occured (Current Timeout = {timeout}). Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: bulkOperation.BatchTimeout = timeoutValue;", ex);
                    }

                    if (code == 8672)
                    {
                        // Builds the quoted table name and a comma-joined list of quoted key
                        // column names. For example, table Orders with keys Id and Line gives
                        // 'Orders' and 'Id', 'Line'.
                        var tableName = "'" + action.BulkOperation.context.DestinationTableName + "'";
                        var uniqueName = string.Join(", ", action.BulkOperation.context.PrimaryKeyColumns.Select(x => "'" + x.DestinationName + "'"));

                        if (!string.IsNullOrEmpty(tableName))
                        {
                            if (!string.IsNullOrEmpty(uniqueName))
                                throw new Exception($"An error occured because the primary key ({uniqueName}) specified is not unique for the table {tableName}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", ex);
                        }

                        if (!string.IsNullOrEmpty(tableName))
                            throw new Exception($"An error occured because the primary key specified is not unique for the table {tableName}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", ex);

                        throw new Exception("An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", ex);
                    }

                    if (code == 4186)
                    {
                        throw new Exception("An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;", ex);
                    }

                    // The duplicate-key message for InsertIfNotExists is used only when that
                    // option is set; the same error without the option falls through to the
                    // generic path.
                    if (action.BulkOperation.InsertIfNotExists && code == 2627)
                    {
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);
                    }

                    // Before rethrowing, each action that wants error notice and was not executed
                    // gets OnRecordError; exceptions from that hook are swallowed.
                    foreach (var action2 in actions)
                    {
                        if (action2.NotifyOnError && !action2.IsExecuted)
                        {
                            try
                            {
                                OnRecordError(action2);
                            }
                            catch
                            {
                            }
                        }
                    }

                    if (action.BulkOperation.ShouldUseStopwatchTiming())
                        action.BulkOperation.Log_AddLogExecutedSqlCommandException(ex);

                    // Rethrows the original exception with its stack after logging.
                    throw;
                }

                // For non-SQL Server failures, actions with tables to drop or a named-lock
                // setting are told that they failed before the transaction is rolled
                // back.
                foreach (var action2 in actions)
                {
                    // TablesToDrop is read through .Value, so it must be set on every action that
                    // reaches this path.
                    if (action2.TablesToDrop.Value.Count > 0 || action2.UseNamedLock.HasValue)
                        OnActionFailed(action2);
                }

                // Rollback failures are ignored so that the original exception is the one
                // reported.
                if (isNewTransaction && transaction.Connection != null)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }

                if (action.BulkOperation.ShouldUseStopwatchTiming())
                    action.BulkOperation.Log_AddLogExecutedSqlCommandException(ex);

                // The MySQL and PostgreSQL duplicate-key errors are translated only with
                // InsertIfNotExists. The MySQL local-data error is translated only for the None
                // stage.
                if (dbException != null && CoreExtensions.IsMySqlException(dbException))
                {
                    if (action.BulkOperation.InsertIfNotExists && CoreExtensions.GetMySqlErrorNumber(dbException) == 1062)
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);

                    if (action.Stage == StageKind.None && CoreExtensions.GetMySqlErrorNumber(dbException) == 3948)
                        throw new Exception("Oops! Loading local data is disabled. To use MySqlBulkCopy, you must enable this feature on the MySQL server (for example, add local_infile=ON to your MySQL my.ini file and restart the server). See the inner exception for details.", ex);
                }
                else if (dbException != null && CoreExtensions.IsPostgresException(dbException))
                {
                    if (action.BulkOperation.InsertIfNotExists && CoreExtensions.GetPostgresErrorCode(dbException) == 23505)
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);
                }
                else if (notSupportedException != null)
                {
                    if (notSupportedException.Message != null)
                    {
                        // A NotSupportedException whose message mentions AllowLoadLocalInfile is
                        // turned into advice about the connection string.
                        if (notSupportedException.Message.Contains("AllowLoadLocalInfile"))
                        {
                            throw new Exception("Oops! The cache table information is currently cached to work with MySqlBulkCopy, but local file loading is not enabled in the current connection string. Set 'AllowLoadLocalInfile=true' to enable it.", ex);
                        }
                    }
                }

                // When the staging table has a repeated column alias, any other error is wrapped
                // with that explanation.
                if (action.BulkOperation.HasDuplicateColumnAlias)
                {
                    throw new Exception("Oops! The staging table contains the same destination column alias name multiple times. " + ExceptionMessage.PleaseReportTheIssue40(), ex);
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Runs in two rounds. First, the Streaming slice commands with their callbacks go in one
    /// command set. Then, after that set has run, the Insert-stage commands are built and sent in a
    /// second set. Settings come from actions[0] only when the list is not empty, and the second
    /// set does not set CheckSqlServerBulkOperations.
    /// </summary>
    public void ExecuteMainPipeline(DbConnection connection, DbTransaction transaction, List<OperationContext> actions)
    {
        var batches = BuildPrimaryCommands(connection, actions);

        var sqlCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };

        if (actions.Count > 0)
        {
            sqlCommandSet.CommandTimeout = actions[0].BulkOperation.context.CommandTimeout;

            if (actions[0].BulkOperation.ShouldUseStopwatchTiming())
                sqlCommandSet.LogBulkOperation = actions[0].BulkOperation;

            sqlCommandSet.CheckSqlServerBulkOperations = actions[0].BulkOperation;
        }

        foreach (var batch in batches)
            sqlCommandSet.Add(batch.Item1, batch.Item2);

        sqlCommandSet.Execute(false);

        // Built only after the first set has executed, so the insert commands are prepared after
        // the slice callbacks have run.
        var batchesSecondary = BuildSecondaryCommands(connection, actions);

        var sqlCommandSetSecondary = new SqlCommandSet { Connection = connection, Transaction = transaction };

        if (actions.Count > 0)
        {
            sqlCommandSetSecondary.CommandTimeout = actions[0].BulkOperation.context.CommandTimeout;

            if (actions[0].BulkOperation.ShouldUseStopwatchTiming())
                sqlCommandSetSecondary.LogBulkOperation = actions[0].BulkOperation;
        }

        foreach (var batch in batchesSecondary)
            sqlCommandSetSecondary.Add(batch.Item1, batch.Item2);

        sqlCommandSetSecondary.Execute(false);
    }

    public void ExecuteDirect(DbConnection connection, DbTransaction transaction, List<OperationContext> actions)
    {
        // Does no work of its own: it passes everything to PrepareActions.
        PrepareActions(connection, transaction, actions);
    }

    /// <summary>
    /// Sends the commands that BuildDeleteCommands returns for Merge-stage actions, as one set
    /// without callbacks. Timeout and logging come from actions[0] when the list is not empty.
    /// </summary>
    public void ExecuteCommandList(DbConnection connection, DbTransaction transaction, List<OperationContext> actions)
    {
        var commands = BuildDeleteCommands(actions, connection);

        var sqlCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };

        if (actions.Count > 0)
        {
            sqlCommandSet.CommandTimeout = actions[0].BulkOperation.context.CommandTimeout;

            if (actions[0].BulkOperation.ShouldUseStopwatchTiming())
                sqlCommandSet.LogBulkOperation = actions[0].BulkOperation;
        }

        foreach (var command in commands)
            sqlCommandSet.Add(command);

        sqlCommandSet.Execute(false);
    }

    /// <summary>
    /// Builds one command per Insert-stage action, filled in place by the action's own executor,
    /// with no result callback.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> BuildSecondaryCommands(DbConnection connection, List<OperationContext> actions)
    {
        DbCommand command;
        var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

        foreach (var action in actions)
        {
            if (action.Stage != StageKind.Insert)
                continue;

            command = connection.CreateCommand();
            action.BulkOperation.BulkWriter.Executor.BuildInsertCommand(action, command);

            commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, null));
        }

        return commands;
    }

    /// <summary>
    /// Slices Streaming actions the same way CreateBatchPlans does and returns each command with
    /// its optional callback, without a row count. For example, 250 rows with BatchSize 100 give
    /// three commands.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> BuildPrimaryCommands(DbConnection connection, List<OperationContext> actions)
    {
        var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

        foreach (var action in actions)
        {
            if (action.Stage != StageKind.Streaming)
                continue;

            var index = 0;
            var startIndex = 0;
            var hasNextBatch = true;

            while (hasNextBatch)
            {
                // The whole source is the batch record set, and StartIndex and EndIndex are
                // overwritten for each slice, so callbacks read whatever range was set last.
                action.BatchRecords = action.Source;

                var indexMin = index;
                var indexMax = Math.Min(index + action.BatchSize, startIndex + action.BatchRecords.Count) - 1;

                action.StartIndex = indexMin;
                action.EndIndex = indexMax;

                var command = connection.CreateCommand();
                Action<DataTable> onTableCreated = null;

                if (action.BulkOperation.ActionType == BulkOperationActionType.Insert)
                {
                    action.BulkOperation.BulkWriter.Executor.PrepareInsertCommand(action, command);
                    action.BulkOperation.BulkWriter.Executor.BindInsertParameters(action, command);

                    if (action.BulkOperation.ForceSelectOutput || action.BulkOperation.context.OutputMappings.Count > 0 && action.BulkOperation.ActionType != BulkOperationActionType.Delete)
                    {
                        onTableCreated = table =>
                        {
                            action.BulkOperation.BulkWriter.Executor.OnInsertResult(action, table);
                            InvokeOperationCallbacks(action.BulkOperation);
                        };
                    }
                }
                else if (action.BulkOperation.ActionType == BulkOperationActionType.Merge)
                {
                    action.BulkOperation.BulkWriter.Executor.PrepareMergeCommand(action, command);
                    action.BulkOperation.BulkWriter.Executor.BindMergeParameters(action, command);

                    if (action.BulkOperation.ForceSelectOutput || action.BulkOperation.context.OutputMappings.Count > 0 && action.BulkOperation.ActionType != BulkOperationActionType.Delete)
                    {
                        onTableCreated = table =>
                        {
                            action.BulkOperation.BulkWriter.Executor.OnMergeResult(action, table);
                            InvokeOperationCallbacks(action.BulkOperation);
                        };
                    }
                }
                else if (action.BulkOperation.ActionType == BulkOperationActionType.Update)
                {
                    action.BulkOperation.BulkWriter.Executor.PrepareUpdateCommand(action, command);
                    action.BulkOperation.BulkWriter.Executor.BindUpdateParameters(action, command);

                    if (action.BulkOperation.ForceSelectOutput || action.BulkOperation.context.OutputMappings.Count > 0 && action.BulkOperation.ActionType != BulkOperationActionType.Delete)
                    {
                        onTableCreated = table =>
                        {
                            action.BulkOperation.BulkWriter.Executor.OnUpdateResult(action, table);
                            CheckConcurrency(action, table);
                            InvokeOperationCallbacks(action.BulkOperation);
                        };
                    }
                }
                else if (action.BulkOperation.ActionType == BulkOperationActionType.Delete)
                {
                    action.BulkOperation.BulkWriter.Executor.PrepareDeleteCommand(action, command);
                    action.BulkOperation.BulkWriter.Executor.BindDeleteParameters(action, command);

                    // For Delete the callback is attached when ForceSelectOutput or
                    // CheckConcurrency is set, as in CreateBatchPlans.
                    if (action.BulkOperation.ForceSelectOutput || action.BulkOperation.context.CheckConcurrency)
                    {
                        onTableCreated = table =>
                        {
                            action.BulkOperation.BulkWriter.Executor.OnDeleteResult(action, table);
                            CheckConcurrency(action, table);
                            InvokeOperationCallbacks(action.BulkOperation);
                        };
                    }
                }

                commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, onTableCreated));

                index += action.BatchSize;
                hasNextBatch = index < action.Source.Count;
            }
        }

        return commands;
    }

    /// <summary>
    /// Walks the actions in order. Copy, None and Batch actions are bound to the caller's
    /// connection and transaction and run one at a time afterwards. A successful Parallel or
    /// Chunked hand-off returns at once, and then the actions collected before it are not run here.
    /// </summary>
    public void PrepareActions(DbConnection connection, DbTransaction transaction, List<OperationContext> actions)
    {
        var actionsToExecute = new List<OperationContext>();

        foreach (var action in actions)
        {
            if (action.Stage == StageKind.Parallel)
            {
                // TryExecuteParallel decides by actions[0], so a Parallel action takes over only
                // when it is also the first entry.
                if (action.BulkOperation.BulkWriter.Executor.TryExecuteParallel(actions))
                    return;
            }

            if (action.Stage == StageKind.Chunked)
            {
                if (action.BulkOperation.BulkWriter.Executor.TryExecuteBatched(actions))
                    return;
            }

            if (action.Stage == StageKind.Copy)
            {
                action.Transaction = transaction;
                action.BulkOperation.Connection = connection;
                action.ConnectionScope = new RetryingConnectionOpener(action.BulkOperation);

                actionsToExecute.Add(action);
            }

            if (action.Stage == StageKind.None)
            {
                action.Transaction = transaction;
                action.BulkOperation.Connection = connection;
                action.ConnectionScope = new RetryingConnectionOpener(action.BulkOperation);

                actionsToExecute.Add(action);
            }

            if (action.Stage == StageKind.Batch)
            {
                action.Transaction = transaction;
                action.BulkOperation.Connection = connection;
                action.ConnectionScope = new RetryingConnectionOpener(action.BulkOperation);

                actionsToExecute.Add(action);
            }
        }

        // Each collected action runs alone through its own executor. Only None and Batch actions
        // are followed by the operation callbacks; Copy actions are not.
        if (actionsToExecute.Count > 0)
        {
            actionsToExecute.ForEach(x =>
            {
                x.BulkOperation.BulkWriter.Executor.Execute(new List<OperationContext> { x });

                if (x.Stage == StageKind.None || x.Stage == StageKind.Batch)
                    InvokeOperationCallbacks(x.BulkOperation);
            });
        }
    }

    /// <summary>
    /// Despite its name, this collects commands for Merge-stage actions. It keeps the value
    /// BuildMergeCommand returns in place of the created command.
    /// </summary>
    public List<DbCommand> BuildDeleteCommands(List<OperationContext> actions, DbConnection connection)
    {
        DbCommand command = null;
        var commands = new List<DbCommand>();

        foreach (var action in actions)
        {
            if (action.Stage != StageKind.Merge)
                continue;

            command = connection.CreateCommand();
            command = BuildMergeCommand(action, command);

            commands.Add(command);
        }

        return commands;
    }
}
