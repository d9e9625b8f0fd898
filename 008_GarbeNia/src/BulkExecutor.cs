/*
 * Runs lists of BulkContext actions against a database connection. Execute is the central path. It
 * hands Parallel and Paged lists to recursive helpers, then opens a connection scope and picks who
 * owns the transaction. For Command and ReaderCommand actions it loops over row batches, calling
 * the virtual hooks in a fixed order and applying the operation's error mode; other kinds go to
 * one hook each. Failures are mapped to readable SQL Server, MySQL or PostgreSQL messages. The
 * other public methods build per-slice DbCommands and group them into SqlCommandSet runs, often
 * through the object at Operation.Escaper.Mapping. Their result callbacks run the table hooks and
 * then NotifyBulkOperation.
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
/// The virtual members in this class return null or do nothing. Execute calls them in a fixed order
/// per batch (PrepareCommand, BeforeBatchExecute, key and value setters, output mapping,
/// CompleteBatch, then FinishBatch after the loop), so an override can rely on RangeStart, RangeEnd
/// and BatchSource already being set for the current batch.
/// </summary>
internal class BulkExecutor
{
    internal static bool IsBatchingEnabled = true;

    /// <summary>
    /// Called from Execute's per-batch catch when the action has TrackErrors set. It is also called
    /// from the SQL Server failure path, but only for tracked actions not yet marked IsExecuted;
    /// there, any exception it throws is swallowed.
    /// </summary>
    public virtual void OnRecordError(BulkContext action)
    {
    }

    public virtual DbCommand CreateInsertCommand(BulkContext action, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand CreateInsertCommand(BulkContext action)
    {
        return null;
    }

    public virtual void OnTableLoaded(DataTable dataTable)
    {
    }

    /// <summary>
    /// Execute calls this for actions of kind Custom, then marks the action executed.
    /// </summary>
    public virtual void ProcessCustomAction(BulkContext action)
    {
    }

    /// <summary>
    /// Runs the actions in a fixed order of kinds. Delete commands for Truncate actions go first as
    /// one command set, then each Embedded action, then a possible early exit to parallel or paged
    /// execution, and finally each BulkInsert action. The list must hold at least one action,
    /// because actions[0] supplies the timeout and logging settings.
    /// </summary>
    public void ExecuteBatchedActions(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        var commands = new List<DbCommand>();
        foreach (var action in actions.Where(x => x.Kind == BulkActionKind.Truncate))
        {
            var command = connection.CreateCommand();
            // The return value of CreateDeleteCommand is ignored, so only the changes it makes to
            // the command passed in reach the database.
            action.Operation.Escaper.Mapping.CreateDeleteCommand(action, command);
            commands.Add(command);
        }

        // This runs even when no Truncate action exists. In that case an empty command set is
        // executed.
        ExecuteCommandList(connection, transaction, actions[0], commands);

        var embeddedActions = new List<BulkContext>();
        foreach (var action in actions.Where(x => x.Kind == BulkActionKind.Embedded))
        {
            // Each embedded action is bound to the caller's connection and transaction before its
            // nested Execute call. The nested call reassigns ConnectionScope and Transaction from
            // its own scope and transaction choice.
            action.Transaction = transaction;
            action.Operation.Connection = connection;
            action.ConnectionScope = new RetryingConnectionOpener(action.Operation);
            embeddedActions.Add(action);
        }

        // Each embedded action runs alone through Mapping.Execute, so each gets its own error
        // mapping and its own transaction decision.
        embeddedActions.ForEach(x => x.Operation.Escaper.Mapping.Execute(new List<BulkContext> { x }));

        foreach (var action in actions.Where(x => x.Kind == BulkActionKind.Parallel))
        {
            // TryExecuteInParallel receives the whole list and looks only at actions[0].Kind. It
            // returns true only when the first action is Parallel. The return then skips every
            // BulkInsert action below.
            if (action.Operation.Escaper.Mapping.TryExecuteInParallel(actions))
                return;
        }

        foreach (var action in actions.Where(x => x.Kind == BulkActionKind.Paged))
        {
            // TryExecuteInBatches also checks only actions[0]. When the first action is Paged, the
            // whole paged run happens here and the method ends.
            if (action.Operation.Escaper.Mapping.TryExecuteInBatches(actions))
                return;
        }

        var bulkInsertActions = new List<BulkContext>();
        foreach (var action in actions.Where(x => x.Kind == BulkActionKind.BulkInsert))
        {
            action.Transaction = transaction;
            action.Operation.Connection = connection;
            action.ConnectionScope = new RetryingConnectionOpener(action.Operation);
            bulkInsertActions.Add(action);
        }

        // After each bulk insert finishes, NotifyBulkOperation copies audit entries and fires the
        // completion callbacks for that action's operation.
        bulkInsertActions.ForEach(x =>
        {
            x.Operation.Escaper.Mapping.Execute(new List<BulkContext> { x });
            NotifyBulkOperation(x.Operation);
        });
    }

    /// <summary>
    /// Collects one command per Read action and runs them as a single set. The list must be
    /// non-empty, because actions[0] supplies the settings.
    /// </summary>
    public void ExecuteSingleCommandSet(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        var commands = new List<DbCommand>();
        foreach (var action in actions.Where(x => x.Kind == BulkActionKind.Read))
        {
            var command = connection.CreateCommand();
            // The value returned by CreateUpdateCommand replaces the command just created, so the
            // override decides which command object is sent.
            command = CreateUpdateCommand(action, command);
            commands.Add(command);
        }

        ExecuteCommandList(connection, transaction, actions[0], commands);
    }

    /// <summary>
    /// Splits each Command or ReaderCommand action's Source into BatchSize slices and builds one
    /// DbCommand per slice. Each tuple holds the command, an optional callback for the returned
    /// DataTable, and the slice's row count. Example: Count 250 with BatchSize 100 yields slices
    /// 0-99, 100-199 and 200-249, with counts 100, 100 and 50.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>, int>> BuildBatchCommands(DbConnection connection, List<BulkContext> actions)
    {
        var commands = new List<Tuple<DbCommand, Action<DataTable>, int>>();

        foreach (var action in actions.Where(x => x.Kind == BulkActionKind.Command || x.Kind == BulkActionKind.ReaderCommand))
        {
            int rangeStartPoint = 0, offset = 0;
            var hasMore = true;

            while (hasMore)
            {
                // BatchSource is reset to the full Source on each pass, so RangeStart and RangeEnd
                // index into the whole source.
                action.BatchSource = action.Source;

                var rangeStart = rangeStartPoint;
                // offset stays 0 here, so the end is min(start + BatchSize, Count) - 1. For the
                // third slice above: min(300, 250) - 1 = 249.
                var rangeEnd = Math.Min(rangeStartPoint + action.BatchSize, offset + action.BatchSource.Count) - 1;
                // The Mapping setters read RangeStart and RangeEnd from the action to know which
                // rows to bind, so both must be set before those calls.
                action.RangeStart = rangeStart;
                action.RangeEnd = rangeEnd;

                var command = connection.CreateCommand();
                Action<DataTable> callback = null;
                var operation = action.Operation;

                // Parameters are filled by the Mapping methods for the operation's action type. An
                // action type outside these four leaves the command without parameters and without
                // a callback. A callback is attached only when rows-affected validation is
                // required or output columns exist (for Delete: validation or a concurrency
                // check).
                if (operation.ActionType == BulkOperationActionType.Insert)
                {
                    operation.Escaper.Mapping.SetInsertKeyParameters(action, command);
                    operation.Escaper.Mapping.SetInsertValueParameters(action, command);
                    if (operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                        callback = table => CompleteInsertTable(action, table);
                }
                else if (operation.ActionType == BulkOperationActionType.Merge)
                {
                    operation.Escaper.Mapping.SetMergeKeyParameters(action, command);
                    operation.Escaper.Mapping.SetMergeValueParameters(action, command);
                    if (operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                        callback = table => CompleteMergeTable(action, table);
                }
                else if (operation.ActionType == BulkOperationActionType.Update)
                {
                    operation.Escaper.Mapping.SetUpdateKeyParameters(action, command);
                    operation.Escaper.Mapping.SetUpdateValueParameters(action, command);
                    if (operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                        callback = table => CompleteUpdateTable(action, table);
                }
                else if (operation.ActionType == BulkOperationActionType.Delete)
                {
                    operation.Escaper.Mapping.SetDeleteKeyParameters(action, command);
                    operation.Escaper.Mapping.PrepareDeleteCommand(action, command);
                    if (operation.RequiresRowsAffectedValidation || operation.Context.CheckConcurrency)
                        callback = table => CompleteDeleteTable(action, table);
                }

                if (callback != null)
                {
                    // Callbacks run later, when the command set executes, and by then the loop has
                    // moved RangeStart and RangeEnd to the last slice. The wrapper restores the
                    // range captured for its own slice, so a completion handler checks rows
                    // 100-199 and not 200-249.
                    var sliceCallback = callback;
                    callback = table =>
                    {
                        action.RangeStart = rangeStart;
                        action.RangeEnd = rangeEnd;
                        sliceCallback(table);
                    };
                }

                // Item3, the slice's row count, is the size that ExecuteBatches compares with the
                // command-size threshold. An empty Source still yields one slice, with range 0 to
                // -1 and count 0.
                commands.Add(new Tuple<DbCommand, Action<DataTable>, int>(command, callback, action.RangeEnd - action.RangeStart + 1));

                // The loop stops once the next start reaches Source.Count. It advances by
                // BatchSize, so BatchSize must be above zero for the loop to end when Source has
                // rows.
                rangeStartPoint += action.BatchSize;
                hasMore = rangeStartPoint < action.Source.Count;
            }
        }

        return commands;
    }

    /// <summary>
    /// Runs every slice from BuildBatchCommands against the command-size threshold. A slice at or
    /// above the threshold is executed alone, before any grouped batch. Smaller slices are packed
    /// into SqlCommandSet batches, each limited to MaxCommandsPerBatch commands and to a total row
    /// count of at most the threshold. Execution order can therefore differ from slice order.
    /// </summary>
    public void ExecuteBatches(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        var commands = BuildBatchCommands(connection, actions);
        var maxItemCount = actions[0].Operation.MaxCommandsPerBatch;
        var threshold = actions[0].Operation.Context.CommandSizeThreshold;

        // A candidate fits a batch only if it is not null, the batch has room under
        // MaxCommandsPerBatch, and the batch's row total plus the candidate's count stays within
        // the threshold.
        Func<List<Tuple<DbCommand, Action<DataTable>, int>>, Tuple<DbCommand, Action<DataTable>, int>, bool> canAddToBatch =
            (batch, command) => command != null && batch.Count < maxItemCount && batch.Sum(x => x.Item3) + command.Item3 <= threshold;

        foreach (var command in commands.Where(x => x.Item3 >= threshold))
        {
            ExecuteCommandSet(connection, transaction, actions[0], command);
        }

        var smallCommands = commands.Where(x => x.Item3 < threshold).ToList();
        if (smallCommands.Count <= 0)
            return;

        var batches = new List<List<Tuple<DbCommand, Action<DataTable>, int>>>();
        // targetSize divides small slices into large ones and tiny ones. Threshold 500 gives 50,
        // threshold 50 gives 10, threshold 10 gives 2, and a threshold of 2 or less leaves 0, so
        // every slice counts as large.
        var targetSize = 0;

        if (threshold < 100)
        {
            if (threshold >= 20)
                targetSize = threshold / 5;
            else if (threshold > 2)
                targetSize = 2;
        }
        else
        {
            targetSize = threshold / 10;
        }

        var largeCommands = new List<Tuple<DbCommand, Action<DataTable>, int>>();
        var tinyCommands = new List<Tuple<DbCommand, Action<DataTable>, int>>();
        // Large slices are taken biggest first and tiny slices smallest first, so each batch
        // starts with a big slice and is topped up with the smallest remaining ones.
        largeCommands.AddRange(smallCommands.Where(x => x.Item3 >= targetSize).OrderByDescending(x => x.Item3));
        tinyCommands.AddRange(smallCommands.Where(x => x.Item3 < targetSize).OrderBy(x => x.Item3));

        // Example with threshold 100 and slice sizes 80, 70 and 5 (targetSize 10): the first batch
        // takes 80, then adds 5 for a total of 85. Adding 70 would make 155, so the first batch
        // closes. The second batch holds 70 alone.
        while (largeCommands.Count > 0 || tinyCommands.Count > 0)
        {
            var batch = new List<Tuple<DbCommand, Action<DataTable>, int>>();

            while (largeCommands.Count > 0)
            {
                var nextCommand = largeCommands.First();
                // The first command of a batch is added without the fit check. Every slice here is
                // already below the threshold, so each pass makes progress as long as
                // MaxCommandsPerBatch is above zero.
                if (batch.Count != 0 && !canAddToBatch(batch, nextCommand))
                    break;

                batch.Add(nextCommand);
                largeCommands.RemoveAt(0);

                if (tinyCommands.Count <= 0)
                    continue;

                // After each large slice, one tiny slice is tried. When it does not fit, the
                // large-slice loop ends, and the loop below gets no further room either.
                var smallestCommand = tinyCommands.First();
                if (!canAddToBatch(batch, smallestCommand))
                    break;

                batch.Add(smallestCommand);
                tinyCommands.RemoveAt(0);
            }

            // Leftover tiny slices fill the batch until one no longer fits. A tiny slice that does
            // not fit starts the next batch.
            while (tinyCommands.Count > 0)
            {
                var cmd = tinyCommands.First();
                if (!canAddToBatch(batch, cmd))
                    break;

                batch.Add(cmd);
                tinyCommands.RemoveAt(0);
            }

            batches.Add(batch);
        }

        foreach (var batch in batches)
        {
            // The flag is true when any action's operation sets ForceOutputFromUnmodifiedRow and
            // is passed to SqlCommandSet.Execute. The oversized single slices run earlier with
            // false.
            ExecuteCommandSetWithFlag(connection, transaction, actions[0], batch, actions.Any(x => x.Operation.ForceOutputFromUnmodifiedRow));
        }
    }

    /// <summary>
    /// Wraps one command and its callback in a SqlCommandSet on the caller's connection and
    /// transaction. The timeout is always set, and the operation is always attached for
    /// CheckSqlServerBulkOperations; LogBulkOperation is attached only when the operation has
    /// action callbacks.
    /// </summary>
    public void ExecuteCommandSet(DbConnection connection, DbTransaction transaction, BulkContext action, Tuple<DbCommand, Action<DataTable>, int> command)
    {
        var commandSet = new GarbeNia.Internal.Data.SqlClient.SqlCommandSet { Connection = connection, Transaction = transaction };

        commandSet.CommandTimeout = action.Operation.Context.BatchTimeout;

        if (action.Operation.HasActionCallbacks())
            commandSet.LogBulkOperation = action.Operation;

        commandSet.CheckSqlServerBulkOperations = action.Operation;

        commandSet.Add(command.Item1, command.Item2);
        commandSet.Execute(false);
    }

    /// <summary>
    /// Same setup as ExecuteCommandSet, but it adds all commands of one packed batch to a single
    /// set and passes the flag through to Execute.
    /// </summary>
    public void ExecuteCommandSetWithFlag(DbConnection connection, DbTransaction transaction, BulkContext action, List<Tuple<DbCommand, Action<DataTable>, int>> commands, bool flag)
    {
        var commandSet = new GarbeNia.Internal.Data.SqlClient.SqlCommandSet { Connection = connection, Transaction = transaction };

        commandSet.CommandTimeout = action.Operation.Context.BatchTimeout;

        if (action.Operation.HasActionCallbacks())
            commandSet.LogBulkOperation = action.Operation;

        commandSet.CheckSqlServerBulkOperations = action.Operation;

        foreach (var command in commands)
        {
            commandSet.Add(command.Item1, command.Item2);
        }

        commandSet.Execute(flag);
    }

    /// <summary>
    /// Runs plain commands without result callbacks. Timeout and logging are configured only when
    /// commands exist, and CheckSqlServerBulkOperations is not set here. Execute(false) is still
    /// called on an empty list.
    /// </summary>
    public void ExecuteCommandList(DbConnection connection, DbTransaction transaction, BulkContext action, List<DbCommand> commands)
    {
        var commandSet = new GarbeNia.Internal.Data.SqlClient.SqlCommandSet { Connection = connection, Transaction = transaction };

        if (commands.Count > 0)
        {
            commandSet.CommandTimeout = action.Operation.Context.BatchTimeout;

            if (action.Operation.HasActionCallbacks())
                commandSet.LogBulkOperation = action.Operation;
        }

        foreach (var command in commands)
        {
            commandSet.Add(command);
        }

        commandSet.Execute(false);
    }

    /// <summary>
    /// When AuditDisabled is set, the current AuditBag contents are copied into AuditEntries2. The
    /// copy replaces the list unless AppendAudit is set and a list already exists, in which case it
    /// is appended. AfterExecute then FinishedCallback run afterwards. Slice callbacks call this
    /// once per completed slice, so these callbacks can fire several times for one operation.
    /// </summary>
    public void NotifyBulkOperation(BulkOperation operation)
    {
        if (operation.AuditDisabled)
        {
            if (!operation.AppendAudit || operation.AuditEntries2 == null)
                operation.AuditEntries2 = operation.AuditBag.ToList();
            else
                operation.AuditEntries2.AddRange(operation.AuditBag.ToList());
        }

        if (operation.AfterExecute != null)
            operation.AfterExecute(operation);

        if (operation.FinishedCallback != null)
            operation.FinishedCallback(operation);
    }

    /// <summary>
    /// Reads the parameters of a query through reflection: InternalQuery, then ObjectQuery, then
    /// its ToTraceString method and Parameters property. Each tuple holds the name, the type and
    /// the value. A missing member at any step returns the list built so far, which is empty. A
    /// null value from one of the property reads makes the next GetType call throw
    /// NullReferenceException.
    /// </summary>
    public List<Tuple<string, Type, object>> GetQueryParameters(IQueryable query)
    {
        var parameters = new List<Tuple<string, Type, object>>();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        var internalQueryProperty = query.GetType().GetProperty("InternalQuery", flags);
        if (internalQueryProperty == null)
            return parameters;

        var internalQuery = internalQueryProperty.GetValue(query, null);
        var objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", flags);
        if (objectQueryProperty == null)
            return parameters;

        var objectQuery = objectQueryProperty.GetValue(internalQuery, null);
        var toTraceStringMethod = objectQuery.GetType().GetMethod("ToTraceString", flags, null, new Type[0], null);
        var parametersProperty = objectQuery.GetType().GetProperty("Parameters", flags);

        if (toTraceStringMethod == null || parametersProperty == null)
            return parameters;

        // ToTraceString is invoked before Parameters is read, and its returned text is discarded.
        toTraceStringMethod.Invoke(objectQuery, new object[0]);

        foreach (var parameter in (ObjectParameterCollection)parametersProperty.GetValue(objectQuery, null))
        {
            var name = parameter.Name;
            var type = parameter.ParameterType;
            var value = parameter.Value;

            // An enum parameter is reported with its underlying type, so an enum based on byte is
            // listed as byte while its value stays the enum value.
            if (parameter.ParameterType.IsEnum)
                type = parameter.ParameterType.GetEnumUnderlyingType();

            parameters.Add(new Tuple<string, Type, object>(name, type, value));
        }

        return parameters;
    }

    /// <summary>
    /// Casts CachedValue to IQueryable. Any other non-null type throws InvalidCastException.
    /// </summary>
    public List<Tuple<string, Type, object>> GetQueryParametersFromOperation(BulkOperation operation)
    {
        return GetQueryParameters((IQueryable)operation.CachedValue);
    }

    public virtual void ProcessBulkInsertAction(BulkContext action)
    {
    }

    public virtual void SetDeleteKeyParameters(BulkContext action, DbCommand command)
    {
    }

    public virtual void PrepareDeleteCommand(BulkContext action, DbCommand command)
    {
    }

    public virtual void ApplyDeleteOutputMapping(BulkContext action, DbCommand command)
    {
    }

    public virtual void OnDeleteTableResult(BulkContext action, DataTable table)
    {
    }

    public virtual void ProcessDeleteFromQuery(BulkContext action)
    {
    }

    public virtual void FinalizeAction(BulkContext action)
    {
    }

    public virtual void SetInsertKeyParameters(BulkContext action, DbCommand command)
    {
    }

    public virtual void SetInsertValueParameters(BulkContext action, DbCommand command)
    {
    }

    public virtual void ApplyInsertOutputMapping(BulkContext action, DbCommand command)
    {
    }

    public virtual void OnInsertTableResult(BulkContext action, DataTable table)
    {
    }

    public virtual void SetMergeKeyParameters(BulkContext action, DbCommand command)
    {
    }

    public virtual void SetMergeValueParameters(BulkContext action, DbCommand command)
    {
    }

    public virtual void ApplyMergeOutputMapping(BulkContext action, DbCommand command)
    {
    }

    public virtual void OnMergeTableResult(BulkContext action, DataTable table)
    {
    }

    public virtual void FinishBatch(BulkContext action)
    {
    }

    public virtual void CompleteBatch(BulkContext action)
    {
    }

    public virtual void PrepareCommand(BulkContext action)
    {
    }

    public virtual void BeforeBatchExecute(BulkContext action)
    {
    }

    public virtual void InitializeAction(BulkContext action)
    {
    }

    public virtual void ProcessSynchronizeAction(BulkContext action)
    {
    }

    public virtual DbCommand CreateDeleteCommand(BulkContext action, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand CreateDeleteCommand(BulkContext action)
    {
        return null;
    }

    public virtual void ProcessTruncateAction(BulkContext action)
    {
    }

    public virtual DbCommand CreateUpdateCommand(BulkContext action, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand CreateUpdateCommand(BulkContext action)
    {
        return null;
    }

    public virtual void ProcessReadAction(BulkContext action)
    {
    }

    public virtual void ProcessEmbeddedAction(BulkContext action)
    {
    }

    public virtual void SetUpdateKeyParameters(BulkContext action, DbCommand command)
    {
    }

    public virtual void SetUpdateValueParameters(BulkContext action, DbCommand command)
    {
    }

    public virtual void ApplyUpdateOutputMapping(BulkContext action, DbCommand command)
    {
    }

    public virtual void OnUpdateTableResult(BulkContext action, DataTable table)
    {
    }

    public virtual void ProcessUpdateFromQuery(BulkContext action)
    {
    }

    /// <summary>
    /// Blocks the calling thread for BatchDelayValue milliseconds. Execute calls this only before
    /// the second and later batches, and only when the delay is above zero.
    /// </summary>
    public void WaitBetweenBatches(BulkContext action, BulkOperation operation)
    {
        Thread.Sleep(operation.BatchDelayValue);
    }

    /// <summary>
    /// Decides only on actions[0].Kind. When that kind is Parallel, every action's SubActions list
    /// runs through Execute on thread-pool threads, and Parallel.ForEach returns after all of them
    /// finish. Failures surface as an AggregateException. Each SubActions list must be non-empty,
    /// because Execute reads its first element.
    /// </summary>
    public bool TryExecuteInParallel(List<BulkContext> actions)
    {
        if (actions[0].Kind == BulkActionKind.Parallel)
        {
            Parallel.ForEach(actions, x => Execute(x.SubActions));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handles a Paged first action. Its source is cut into BatchSize pieces, each piece is
    /// assigned as the Source of every sub-action, and Execute runs the sub-actions once per piece.
    /// The method returns true after paging, and false for any other kind.
    /// </summary>
    public bool TryExecuteInBatches(List<BulkContext> actions)
    {
        var first = actions[0];

        if (first.Kind != BulkActionKind.Paged)
            return false;

        // A Count of -1 marks a source whose length is unknown. Pieces are taken until TakeBatch
        // returns null, or until a returned piece's CurrentIndex falls below BatchSize - 1. With
        // BatchSize 100, a piece at index 99 continues the loop and one at index 42 ends it.
        if (first.Source.Count == -1)
        {
            BulkDataReaderFactory batch;
            do
            {
                batch = first.Source.TakeBatch(first.BatchSize);
                if (batch != null)
                {
                    first.SubActions.ForEach(x => x.Source = batch);
                    Execute(first.SubActions);
                }
            } while (batch != null && batch.CurrentIndex >= first.BatchSize - 1);
        }
        else if (first.Source.Count > first.BatchSize)
        {
            // With a known Count larger than BatchSize, the loop runs while CurrentIndex is below
            // Count - 1, so it depends on TakeBatch advancing first.Source.CurrentIndex. For Count
            // 250 and BatchSize 100, that means three pieces.
            while (first.Source.CurrentIndex < first.Source.Count - 1)
            {
                var chunk = first.Source.TakeBatch(first.BatchSize);
                first.SubActions.ForEach(x => x.Source = chunk);
                Execute(first.SubActions);
            }
        }
        else
        {
            // A source with at most BatchSize rows goes through as one piece.
            var page = first.Source.TakeBatch(first.BatchSize);
            first.SubActions.ForEach(x => x.Source = page);
            Execute(first.SubActions);
        }

        return true;
    }

    /// <summary>
    /// Turns the operation's FilterExpression into column/value pairs. The expression must be a
    /// MemberInitExpression, such as the body of x =&gt; new T { A = 1 }, and must assign at least
    /// one member; otherwise it throws.
    /// </summary>
    public Dictionary<string, object> BuildUpdateColumns(BulkOperation operation)
    {
        var values = new Dictionary<string, object>();
        var expression = operation.FilterExpression;
        var entityType = operation.EntityType;

        var memberInit = expression as MemberInitExpression;
        if (memberInit == null)
            throw new Exception("Invalid Cast. The update expression must be of type MemberInitExpression.");

        AddMemberAssignments(values, entityType, memberInit, "");

        if (values.Count == 0)
            throw new Exception("Invalid update expression. Atleast one column must be updated");

        return values;
    }

    /// <summary>
    /// Walks one initializer's bindings. A nested initializer is flattened with a name prefix, so
    /// Address = new Address { City = c } yields the key "Address_City". A binding that is not a
    /// plain assignment throws. Duplicate flattened keys make Dictionary.Add throw
    /// ArgumentException.
    /// </summary>
    public void AddMemberAssignments(Dictionary<string, object> values, Type type, MemberInitExpression memberInit, string prefix = "")
    {
        foreach (var binding in memberInit.Bindings)
        {
            var name = binding.Member.Name;
            var assignment = binding as MemberAssignment;
            if (assignment == null)
                throw new Exception("Invalid Cast. The update expression MemberBinding must be of type MemberAssignment.");

            if (assignment.Expression.NodeType == ExpressionType.MemberInit)
            {
                // The nested call passes the nested initializer's own type, so parameter matching
                // at deeper levels compares against that type and not the entity type.
                AddMemberAssignments(values, assignment.Expression.Type, (MemberInitExpression)assignment.Expression, prefix + name + "_");
            }
            else
            {
                var expression = assignment.Expression;
                var hasTypeMatch = false;

                // The visitor returns each parameter unchanged. It only records whether any
                // parameter of the given type appears in the assigned expression.
                ExpressionVisitorExtensions.ReplaceNodes<ParameterExpression>(expression, parameter =>
                {
                    if (parameter.Type == type)
                        hasTypeMatch = true;
                    return parameter;
                });

                // An expression that uses no such parameter is evaluated now. Constants are read
                // directly, and anything else is compiled into a parameterless lambda and invoked
                // once. A value like DateTime.Now is therefore fixed at this moment. An expression
                // holding a parameter of some other type reaches Compile unbound, and Compile
                // throws.
                if (!hasTypeMatch)
                {
                    object value;
                    if (expression.NodeType == ExpressionType.Constant)
                    {
                        var constant = expression as ConstantExpression;
                        if (!(expression is ConstantExpression))
                            throw new Exception("Invalid Cast. The MemberAssignment expression is must be of type ConstantExpression.");

                        value = constant.Value;
                    }
                    else
                    {
                        value = Expression.Lambda(expression).Compile().DynamicInvoke(new object[0]);
                    }

                    values.Add(prefix + name, value);
                }
                else
                {
                    // An expression that refers to the entity parameter is stored as the
                    // expression itself, not as a value.
                    values.Add(prefix + name, expression);
                }
            }
        }
    }

    /// <summary>
    /// Runs a list of actions that share the first action's operation settings. Parallel and Paged
    /// lists are handed off first. Otherwise one connection scope and at most one owned transaction
    /// serve all actions in order. Command-type actions are driven batch by batch through the
    /// virtual hooks, and other kinds go to one hook each. The list must be non-empty.
    /// </summary>
    public void Execute(List<BulkContext> actions)
    {
        var first = actions[0];
        // The full-features check is computed at most once per call and reused for every later
        // batch and action.
        bool? hasFullFeatures = null;

        if (TryExecuteInParallel(actions))
            return;

        if (TryExecuteInBatches(actions))
            return;

        // This class's own CreateConnectionScope returns null, so Execute depends on an override
        // that returns a scope with a usable Connection. The scope is disposed when the method
        // ends, on success or failure.
        using (var connectionScope = CreateConnectionScope(first))
        {
            // By default the operation's active transaction is used and is not committed here.
            // With ByOperation or ByThread, a new transaction is begun and owned by this call: it
            // is committed after all actions, or rolled back in the catch. ByBatch transactions
            // are begun inside the batch loop instead.
            var transaction = first.Operation.ActiveTransaction;
            var ownsTransaction = false;

            if (first.Operation.TransactionKind == InternalTransactionType.ByOperation || first.Operation.TransactionKind == InternalTransactionType.ByThread)
            {
                transaction = TransactionFactory.BeginTransaction(connectionScope.Connection, first.Operation.Isolation);
                ownsTransaction = true;
            }

            try
            {
                foreach (var action in actions)
                {
                    var cancellationToken = action.Operation.OperationCancellationToken;
                    // Cancellation is checked before each action and again before each batch.
                    // OperationCanceledException is not a DbException, so it reaches the generic
                    // path of the outer catch (finalize, roll back, rethrow).
                    cancellationToken.ThrowIfCancellationRequested();

                    action.ConnectionScope = connectionScope;
                    action.Transaction = transaction;

                    var actionType = action.Operation.ActionType;
                    var isCommand = action.Kind == BulkActionKind.Command || action.Kind == BulkActionKind.ReaderCommand;

                    // Command and ReaderCommand actions enter the batch loop unless their type is
                    // DeleteFromQuery or UpdateFromQuery. Those two go to their own hooks below,
                    // but only for kind Command.
                    if (isCommand && actionType != BulkOperationActionType.DeleteFromQuery && actionType != BulkOperationActionType.UpdateFromQuery)
                    {
                        if (actionType == BulkOperationActionType.Synchronize)
                        {
                            InitializeAction(action);

                            // For a hinted Synchronize on one of these SQL Server providers, the
                            // batch loop is skipped. The continue also skips
                            // ProcessSynchronizeAction and the IsExecuted flag for this action.
                            if (action.Operation.IsHinted
                                && (action.Operation.Provider == ProviderType.SqlServer
                                    || action.Operation.Provider == ProviderType.GlimpseSqlServer
                                    || action.Operation.Provider == ProviderType.HibernatingRhinosAppenderSqlServer
                                    || action.Operation.Provider == ProviderType.MiniProfilerSqlServer))
                            {
                                continue;
                            }
                        }

                        // Loop state. currentPosition is the first row of the current batch.
                        // offset is where the current streamed chunk starts. total is the row
                        // count for ReaderCommand. retrying, retryUntil and originalBatchSize
                        // drive the row-by-row retry mode.
                        var currentPosition = 0;
                        var offset = 0;
                        var total = 0;
                        DataRowReader reader = null;
                        var hasMore = true;
                        var retrying = false;
                        var retryUntil = 0;
                        var originalBatchSize = 0;

                        // One command object is reused for all batches. Its text and parameters
                        // are cleared only when a reset is needed, so same-sized batches keep what
                        // the key-parameter setter built.
                        using (var command = connectionScope.Connection.CreateCommand())
                        {
                            command.CommandTimeout = action.Operation.Context.BatchTimeout;
                            command.Transaction = action.Transaction;
                            PrepareCommand(action);

                            // ReaderCommand uses Count when it is positive, else CurrentIndex + 1.
                            // For example, a Count of -1 with CurrentIndex 41 gives a total of 42.
                            if (action.Kind == BulkActionKind.ReaderCommand)
                                total = action.Source.Count > 0 ? action.Source.Count : action.Source.CurrentIndex + 1;

                            while (hasMore)
                            {
                                try
                                {
                                    cancellationToken = action.Operation.OperationCancellationToken;
                                    cancellationToken.ThrowIfCancellationRequested();

                                    // Under ByBatch, each batch gets its own transaction. It is
                                    // committed after the batch succeeds or rolled back in the
                                    // batch catch, and ownsTransaction is then cleared so the
                                    // final commit does not touch it.
                                    if (action.Operation.TransactionKind == InternalTransactionType.ByBatch)
                                    {
                                        transaction = TransactionFactory.BeginTransaction(connectionScope.Connection, action.Operation.Isolation);
                                        command.Transaction = transaction;
                                        ownsTransaction = true;
                                    }

                                    // For a streamed Command source (Count -1), the next chunk of
                                    // up to BatchSize rows is read. offset marks where that chunk
                                    // starts. An empty chunk leaves the while loop through break,
                                    // and that empty read is the only way a streamed source stops.
                                    if (action.Kind == BulkActionKind.Command && action.Source.Count == -1)
                                    {
                                        offset = currentPosition;
                                        reader = ((DataReaderAdapter)(object)action.Source).ReadRowBatch(action.BatchSize);
                                        if (reader.Count == 0)
                                            break;
                                    }

                                    if (currentPosition != 0 && action.Operation.BatchDelayValue > 0)
                                    {
                                        WaitBetweenBatches(action, action.Operation);
                                    }

                                    action.BatchSource = reader ?? action.Source;

                                    var rangeStart = currentPosition;
                                    // For Command, the end is min(position + BatchSize, offset +
                                    // chunk size) - 1. A second streamed chunk of 37 rows with
                                    // BatchSize 100 gives min(200, 137) - 1 = 136. For
                                    // ReaderCommand the end is capped by total instead: position
                                    // 40, BatchSize 20 and total 42 give 41.
                                    var rangeEnd = action.Kind == BulkActionKind.Command
                                        ? Math.Min(currentPosition + action.BatchSize, offset + action.BatchSource.Count) - 1
                                        : Math.Min(currentPosition + action.BatchSize, total) - 1;

                                    action.RangeStart = rangeStart;
                                    action.RangeEnd = rangeEnd;

                                    // A range end other than 0 means more than one row is in play.
                                    // A planned operation then requires the full-features check,
                                    // and the check throws when it fails or when
                                    // BulkOperationManager.IsCommunity is set.
                                    if (action.Operation.IsPlanned && rangeEnd != 0)
                                    {
                                        if (!hasFullFeatures.HasValue)
                                            hasFullFeatures = !BulkOperationManager.IsCommunity && LicenseValidator.HasFullFeatures(action.Operation.DatabaseProvider, action.Operation.IsEntityFramework, action.Operation._isDapperPlus, action.Operation._isLinqToSql, false);

                                        if (!hasFullFeatures.Value)
                                            throw new Exception("Oops! Single[Action] is limited to one row. If you wish to use it with more than one row with the `IncludeGraph` option, an Entity Framework Extensions license is required: (https://www.bulk-licensing.example/)");
                                    }

                                    // Throws when IsDistinct is set and IsReadOnly is not.
                                    if (action.Operation.IsDistinct && !action.Operation.IsReadOnly)
                                        throw new Exception("Oops! The 'IsReadOnly' option is currently incompatible with another option." + ExceptionMessage.ContactUsForMoreInformation() + ".");

                                    // Before a retry starts, the end of the batch about to run is
                                    // remembered. After a failure, single-row retries continue
                                    // until they pass this row.
                                    if (action.Operation.ErrorMode == ErrorModeType.RetrySingleAndContinue && !retrying)
                                        retryUntil = rangeEnd;

                                    BeforeBatchExecute(action);

                                    // A reset happens on the first batch, whenever SkipCache is
                                    // set, whenever the batch size differs from BatchSize, or
                                    // while retrying. With BatchSize 100 and 250 rows, the batches
                                    // at 0 and 200 reset, and the batch at 100 reuses the previous
                                    // command text and parameters.
                                    bool sizeChanged;
                                    if (currentPosition != 0 && !action.Operation.SkipCache)
                                        sizeChanged = !(rangeEnd - rangeStart + 1 == action.BatchSize);
                                    else
                                        sizeChanged = true;

                                    var resetCommand = sizeChanged | retrying;

                                    if (resetCommand)
                                    {
                                        command.CommandText = "";
                                        if (command.Parameters != null)
                                            command.Parameters.Clear();
                                    }

                                    if (actionType == BulkOperationActionType.Insert)
                                    {
                                        if (resetCommand)
                                            SetInsertKeyParameters(action, command);
                                        SetInsertValueParameters(action, command);
                                        ApplyInsertOutputMapping(action, command);
                                    }
                                    else if (actionType == BulkOperationActionType.Update)
                                    {
                                        if (resetCommand)
                                            SetUpdateKeyParameters(action, command);
                                        SetUpdateValueParameters(action, command);
                                        ApplyUpdateOutputMapping(action, command);
                                        // When CheckConcurrency is on, an output table with fewer
                                        // rows than the batch length means some rows were not
                                        // matched. For example, 98 rows back for a batch of 100
                                        // throws. The throw is caught below and handled by the
                                        // error mode like any other batch failure. OutputTable is
                                        // cleared so the next batch starts without it.
                                        if (action.Operation.Context.CheckConcurrency)
                                        {
                                            var length = action.RangeEnd - action.RangeStart + 1;
                                            if ((action.OutputTable != null) && (action.OutputTable.Rows.Count < length))
                                            {
                                                // Concurrency error
                                                throw new DbBulkOperationConcurrencyException(action.OutputTable, action.BatchSource, action.RangeStart, action.RangeEnd);
                                            }
                                            action.OutputTable = null;
                                        }
                                    }
                                    else if (actionType == BulkOperationActionType.Delete)
                                    {
                                        if (resetCommand)
                                            SetDeleteKeyParameters(action, command);
                                        PrepareDeleteCommand(action, command);
                                        ApplyDeleteOutputMapping(action, command);
                                        if (action.Operation.Context.CheckConcurrency)
                                        {
                                            var length = action.RangeEnd - action.RangeStart + 1;
                                            if ((action.OutputTable != null) && (action.OutputTable.Rows.Count < length))
                                            {
                                                // Concurrency error
                                                throw new DbBulkOperationConcurrencyException(action.OutputTable, action.BatchSource, action.RangeStart, action.RangeEnd);
                                            }
                                            action.OutputTable = null;
                                        }
                                    }
                                    else if (actionType == BulkOperationActionType.Merge || action.Operation.ActionType == BulkOperationActionType.Synchronize)
                                    {
                                        if (resetCommand)
                                            SetMergeKeyParameters(action, command);
                                        SetMergeValueParameters(action, command);
                                        ApplyMergeOutputMapping(action, command);
                                        if (action.Operation.Context.CheckConcurrency)
                                        {
                                            var length = action.RangeEnd - action.RangeStart + 1;
                                            if ((action.OutputTable != null) && (action.OutputTable.Rows.Count < length))
                                            {
                                                // Concurrency error
                                                throw new DbBulkOperationConcurrencyException(action.OutputTable, action.BatchSource, action.RangeStart, action.RangeEnd);
                                            }
                                            action.OutputTable = null;
                                        }
                                    }
                                    else
                                    {
                                        // Any other action type throws. Under any error mode other
                                        // than ThrowException, the per-batch catch treats that as
                                        // a failed batch and moves on.
                                        throw new Exception("Unsupported Action");
                                    }

                                    CompleteBatch(action);

                                    // The position advances by BatchSize, which is 1 while
                                    // retrying.
                                    currentPosition += action.BatchSize;

                                    if (action.Operation.TransactionKind == InternalTransactionType.ByBatch)
                                    {
                                        command.Transaction.Commit();
                                        ownsTransaction = false;
                                    }

                                    // A streamed Command source keeps looping while reader is set,
                                    // until an empty read. Other Command sources compare against
                                    // Source.Count, and ReaderCommand compares against total.
                                    if (action.Kind == BulkActionKind.Command)
                                        hasMore = currentPosition < action.Source.Count || reader != null;
                                    else
                                        hasMore = currentPosition < total;

                                    // The retry ends once the position passes the remembered end.
                                    // For example, if the batch 100-199 fails, rows 100 to 199 run
                                    // one at a time, and at position 200 BatchSize returns to 100.
                                    if (retrying && currentPosition > retryUntil)
                                    {
                                        action.BatchSize = originalBatchSize;
                                        retrying = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // In ThrowException mode the error goes straight to the outer
                                    // catch. A ByBatch transaction is still owned at that point,
                                    // so it is rolled back there.
                                    if (action.Operation.ErrorMode == ErrorModeType.ThrowException)
                                        throw;

                                    if (action.TrackErrors)
                                        OnRecordError(action);

                                    // The first failure in RetrySingleAndContinue mode, on a
                                    // non-streamed source, switches to single rows. It rolls back
                                    // the batch transaction and repeats from the same position,
                                    // because currentPosition was not advanced. Streamed chunks
                                    // are not retried.
                                    if (reader == null && action.Operation.ErrorMode == ErrorModeType.RetrySingleAndContinue && !retrying)
                                    {
                                        retrying = true;
                                        originalBatchSize = action.BatchSize;
                                        action.BatchSize = 1;
                                        if (action.Operation.TransactionKind == InternalTransactionType.ByBatch)
                                        {
                                            command.Transaction.Rollback();
                                            ownsTransaction = false;
                                        }
                                        continue; // retry the batch
                                    }

                                    // A single row that fails during the retry is recorded in
                                    // Errors with its record, but only for AccessorIterator
                                    // sources. The row is then skipped.
                                    if (retrying && reader == null)
                                    {
                                        if (action.Operation.Errors == null)
                                            action.Operation.Errors = new List<BulkOperationError>();

                                        if (action.Source is AccessorIterator)
                                            action.Operation.Errors.Add(new BulkOperationError() { Exception = ex, Record = action.Source.GetListItem(currentPosition) });
                                    }

                                    // Outside the retry switch, the failed batch or row is passed
                                    // over. In other non-throwing modes, a whole failed batch of
                                    // 100 rows is skipped.
                                    currentPosition += action.BatchSize;

                                    if (action.Operation.TransactionKind == InternalTransactionType.ByBatch)
                                    {
                                        command.Transaction.Rollback();
                                        ownsTransaction = false;
                                    }

                                    if (action.Kind == BulkActionKind.Command)
                                        hasMore = currentPosition < action.Source.Count || reader != null;
                                    else
                                        hasMore = currentPosition < total;

                                    if (retrying && currentPosition > retryUntil)
                                    {
                                        action.BatchSize = originalBatchSize;
                                        retrying = false;
                                    }
                                }
                            }

                            // FinishBatch runs once after the loop, before the reused command is
                            // disposed.
                            FinishBatch(action);
                        }

                        if (actionType == BulkOperationActionType.Synchronize)
                            ProcessSynchronizeAction(action);
                    }
                    else if (action.Kind == BulkActionKind.Command && actionType == BulkOperationActionType.DeleteFromQuery)
                    {
                        ProcessDeleteFromQuery(action);
                    }
                    else if (action.Kind == BulkActionKind.Command && actionType == BulkOperationActionType.UpdateFromQuery)
                    {
                        ProcessUpdateFromQuery(action);
                    }
                    else if (action.Kind == BulkActionKind.BulkInsert)
                    {
                        ProcessBulkInsertAction(action);
                    }
                    else if (action.Kind == BulkActionKind.Truncate)
                    {
                        ProcessTruncateAction(action);
                    }
                    else if (action.Kind == BulkActionKind.Embedded)
                    {
                        ProcessEmbeddedAction(action);
                    }
                    else if (action.Kind == BulkActionKind.Read)
                    {
                        ProcessReadAction(action);
                    }
                    else if (action.Kind == BulkActionKind.Custom)
                    {
                        ProcessCustomAction(action);
                    }

                    // IsExecuted lets the SQL Server failure path call OnRecordError only for
                    // actions that did not complete.
                    action.IsExecuted = true;
                }

                // The owned transaction is committed once, after every action has run. It is
                // skipped when the transaction no longer has a connection.
                if (ownsTransaction && transaction.Connection != null)
                {
                    transaction.Commit();
                    ownsTransaction = false;
                }
            }
            catch (Exception ex)
            {
                var notSupportedException = ex as NotSupportedException;
                var dbException = ex as DbException;

                // SQL Server errors are handled first. The owned transaction is rolled back, and
                // any rollback failure is swallowed so the original error is the one reported.
                // Known error numbers are then rethrown as messages with the original exception as
                // inner exception. This path does not call FinalizeAction.
                if (dbException != null && CoreExtensions.IsSqlServerException(dbException))
                {
                    if (ownsTransaction && transaction.Connection != null)
                    {
                        try
                        {
                            transaction.Rollback();
                        }
                        catch
                        { }
                    }

                    int errorCode = CoreExtensions.GetSqlServerErrorNumber(dbException);

                    // The number -2 is treated as a timeout. The message quotes the current
                    // BatchTimeout and, for Entity Framework operations, suggests the setting that
                    // fits DeleteFromQuery, UpdateFromQuery or other operations.
                    if (errorCode == -2)
                    {
                        var timeout = actions[0].Operation.Context.BatchTimeout;

                        if (actions[0].Operation.IsEntityFramework)
                        {
                            if (actions[0].Operation.ActionType == BulkOperationActionType.DeleteFromQuery)
                            {
                                throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.DeleteFromQuery(operation => operation.BatchTimeout = timeoutValue);", timeout), ex);
                            }
                            if (actions[0].Operation.ActionType == BulkOperationActionType.UpdateFromQuery)
                            {
                                throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.UpdateFromQuery(expression, operation => operation.BatchTimeout = timeoutValue);", timeout), ex);
                            }
                            throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = timeoutValue);", timeout), ex);
                        }

                        throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: bulkOperation.BatchTimeout = timeoutValue;", timeout), ex);
                    }

                    if (errorCode == 8672)
                    {
                        string table = "'" + first.Operation.Context.TableName + "'";
                        // Keys are quoted and joined, so primary keys Id and Code become 'Id',
                        // 'Code'.
                        string columns = string.Join(", ", first.Operation.Context.PrimaryKeys.Select(x => "'" + x.ColumnName + "'"));

                        if (string.IsNullOrEmpty(table) == false)
                        {
                            if (string.IsNullOrEmpty(columns) == false)
                            {
                                throw new Exception(string.Format("An error occured because the primary key ({0}) specified is not unique for the table {1}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", columns, table), ex);
                            }
                        }
                        if (string.IsNullOrEmpty(table) == false)
                        {
                            throw new Exception(string.Format("An error occured because the primary key specified is not unique for the table {0}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", table), ex);
                        }

                        throw new Exception("An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", ex);
                    }

                    if (errorCode == 4186)
                    {
                        throw new Exception("An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;", ex);
                    }

                    // 2627 is mapped only when InsertIfNotExists is set. Otherwise it falls
                    // through to error recording and a plain rethrow.
                    if (first.Operation.InsertIfNotExists && errorCode == 2627)
                    {
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);
                    }

                    foreach (var action in actions)
                    {
                        if (action.TrackErrors && !action.IsExecuted)
                        {
                            try
                            {
                                OnRecordError(action);
                            }
                            catch
                            {
                            }
                        }
                    }

                    if (first.Operation.HasActionCallbacks())
                        first.Operation.LogError(ex);

                    throw;
                }

                // For every non-SQL-Server failure, actions with deferred results or ForceFinalize
                // are finalized before the rollback, even though the run failed.
                foreach (var action in actions)
                {
                    if (action.DeferredResults.Value.Count <= 0 && !action.ForceFinalize)
                        continue;

                    FinalizeAction(action);
                }

                if (ownsTransaction && transaction.Connection != null)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    { }
                }

                if (first.Operation.HasActionCallbacks())
                    first.Operation.LogError(ex);

                // MySQL errors 1062 (with InsertIfNotExists) and 3948 (with a BulkInsert first
                // action) get explanatory messages. Other MySQL errors are rethrown unchanged.
                if (dbException != null && CoreExtensions.IsMySqlException(dbException))
                {
                    if (first.Operation.InsertIfNotExists && CoreExtensions.GetMySqlErrorNumber(dbException) == 1062)
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);
                    if (first.Kind == BulkActionKind.BulkInsert && CoreExtensions.GetMySqlErrorNumber(dbException) == 3948)
                        throw new Exception("Oops! Loading local data is disabled. To use MySqlBulkCopy, you must enable this feature on the MySQL server (for example, add local_infile=ON to your MySQL my.ini file and restart the server). See the inner exception for details.", ex);

                    throw;
                }

                // PostgreSQL code 23505 gets the duplicate-key message only when InsertIfNotExists
                // is set.
                if (dbException != null && CoreExtensions.IsPostgresException(dbException))
                {
                    if (first.Operation.InsertIfNotExists && CoreExtensions.GetPostgresErrorCode(dbException) == 23505)
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);

                    throw;
                }

                if (notSupportedException != null && notSupportedException.Message != null && notSupportedException.Message.Contains("AllowLoadLocalInfile"))
                {
                    throw new Exception("Oops! The cache table information is currently cached to work with MySqlBulkCopy, but local file loading is not enabled in the current connection string. Set 'AllowLoadLocalInfile=true' to enable it.", ex);
                }

                // Every other exception is rethrown unchanged with its stack trace. That includes
                // cancellation and concurrency exceptions raised in ThrowException mode.
                throw;
            }
        }
    }

    /// <summary>
    /// Returns null in this class, while Execute needs a scope with a Connection.
    /// </summary>
    public virtual DisposableConnection CreateConnectionScope(BulkContext action)
    {
        return null;
    }

    /// <summary>
    /// Runs two command sets in turn on the caller's connection and transaction. The first holds
    /// every Command action's slices with their result callbacks. The second holds the delete
    /// commands for Truncate actions, so truncation comes after the data commands here. Nothing is
    /// committed in this method.
    /// </summary>
    public void ExecuteSplitCommands(DbConnection sqlConnection, DbTransaction sqlTransaction, List<BulkContext> actions)
    {
        List<Tuple<DbCommand, Action<DataTable>>> commands = BuildCommandsWithCallbacks(sqlConnection, actions);

        var commandSet = new GarbeNia.Internal.Data.SqlClient.SqlCommandSet { Connection = sqlConnection, Transaction = sqlTransaction };

        if (actions.Count > 0)
        {
            commandSet.CommandTimeout = actions[0].Operation.Context.BatchTimeout;

            if (actions[0].Operation.HasActionCallbacks())
                commandSet.LogBulkOperation = actions[0].Operation;

            commandSet.CheckSqlServerBulkOperations = actions[0].Operation;
        }

        foreach (var command in commands)
        {
            commandSet.Add(command.Item1, command.Item2);
        }

        commandSet.Execute(false);

        // This second set does not set CheckSqlServerBulkOperations, unlike the first.
        List<Tuple<DbCommand, Action<DataTable>>> commandsAfter = BuildCommandsForActions(sqlConnection, actions);

        var commandSetAfter = new GarbeNia.Internal.Data.SqlClient.SqlCommandSet { Connection = sqlConnection, Transaction = sqlTransaction };

        if (actions.Count > 0)
        {
            commandSetAfter.CommandTimeout = actions[0].Operation.Context.BatchTimeout;

            if (actions[0].Operation.HasActionCallbacks())
                commandSetAfter.LogBulkOperation = actions[0].Operation;
        }

        foreach (var command in commandsAfter)
        {
            commandSetAfter.Add(command.Item1, command.Item2);
        }

        commandSetAfter.Execute(false);
    }

    /// <summary>
    /// Forwards to ExecutePreparedActions with the same arguments.
    /// </summary>
    public void ExecuteAll(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        ExecutePreparedActions(connection, transaction, actions);
    }

    /// <summary>
    /// Sends one command per Read action, built by CreateUpdateCommand, as a single set without
    /// callbacks.
    /// </summary>
    public void ExecuteCommandsInSet(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        var commands = BuildCommandList(actions, connection);

        var commandSet = new GarbeNia.Internal.Data.SqlClient.SqlCommandSet { Connection = connection, Transaction = transaction };

        if (actions.Count > 0)
        {
            commandSet.CommandTimeout = actions[0].Operation.Context.BatchTimeout;

            if (actions[0].Operation.HasActionCallbacks())
                commandSet.LogBulkOperation = actions[0].Operation;
        }

        foreach (var command in commands)
        {
            commandSet.Add(command);
        }

        commandSet.Execute(false);
    }

    /// <summary>
    /// Builds a delete command for each Truncate action, with no result callback. Other kinds are
    /// skipped.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> BuildCommandsForActions(DbConnection connection, List<BulkContext> actions)
    {
        var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

        foreach (var action in actions)
        {
            if (action.Kind != BulkActionKind.Truncate)
                continue;

            var command = connection.CreateCommand();
            action.Operation.Escaper.Mapping.CreateDeleteCommand(action, command);
            commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, null));
        }

        return commands;
    }

    /// <summary>
    /// Slices each Command action the same way as BuildBatchCommands, but without the ReaderCommand
    /// kind and without the row count. Callbacks here close over the action only.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> BuildCommandsWithCallbacks(DbConnection connection, List<BulkContext> actions)
    {
        var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

        foreach (var action in actions)
        {
            if (action.Kind != BulkActionKind.Command)
                continue;

            int rangeStartPoint = 0, offset = 0;
            var hasMore = true;

            while (hasMore)
            {
                action.BatchSource = action.Source;

                var rangeStart = rangeStartPoint;
                var rangeEnd = Math.Min(rangeStartPoint + action.BatchSize, offset + action.BatchSource.Count) - 1;
                action.RangeStart = rangeStart;
                action.RangeEnd = rangeEnd;

                var command = connection.CreateCommand();
                Action<DataTable> callback = null;
                var operation = action.Operation;

                if (operation.ActionType == BulkOperationActionType.Insert)
                {
                    operation.Escaper.Mapping.SetInsertKeyParameters(action, command);
                    operation.Escaper.Mapping.SetInsertValueParameters(action, command);
                    if (operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                        callback = table => CompleteInsertTable(action, table);
                }
                else if (operation.ActionType == BulkOperationActionType.Merge)
                {
                    operation.Escaper.Mapping.SetMergeKeyParameters(action, command);
                    operation.Escaper.Mapping.SetMergeValueParameters(action, command);
                    if (operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                        callback = table => CompleteMergeTable(action, table);
                }
                else if (operation.ActionType == BulkOperationActionType.Update)
                {
                    operation.Escaper.Mapping.SetUpdateKeyParameters(action, command);
                    operation.Escaper.Mapping.SetUpdateValueParameters(action, command);
                    if (operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                        callback = table => CompleteUpdateTable(action, table);
                }
                else if (operation.ActionType == BulkOperationActionType.Delete)
                {
                    operation.Escaper.Mapping.SetDeleteKeyParameters(action, command);
                    operation.Escaper.Mapping.PrepareDeleteCommand(action, command);
                    if (operation.RequiresRowsAffectedValidation || operation.Context.CheckConcurrency)
                        callback = table => CompleteDeleteTable(action, table);
                }

                commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, callback));

                rangeStartPoint += action.BatchSize;
                hasMore = rangeStartPoint < action.Source.Count;
            }
        }

        return commands;
    }

    /// <summary>
    /// Walks the list once in order. A Parallel or Paged entry ends the method, but only if the
    /// first action has that kind. Embedded, BulkInsert and ReaderCommand actions are bound to the
    /// caller's connection and transaction, then each runs alone through Mapping.Execute. Command,
    /// Truncate and Read kinds are not run here.
    /// </summary>
    public void ExecutePreparedActions(DbConnection connection, DbTransaction transaction, List<BulkContext> actions)
    {
        var pendingActions = new List<BulkContext>();

        foreach (var action in actions)
        {
            if (action.Kind == BulkActionKind.Parallel)
            {
                if (action.Operation.Escaper.Mapping.TryExecuteInParallel(actions))
                    return;
            }

            if (action.Kind == BulkActionKind.Paged)
            {
                if (action.Operation.Escaper.Mapping.TryExecuteInBatches(actions))
                    return;
            }

            if (action.Kind == BulkActionKind.Embedded)
            {
                action.Transaction = transaction;
                action.Operation.Connection = connection;
                action.ConnectionScope = new RetryingConnectionOpener(action.Operation);
                pendingActions.Add(action);
            }

            if (action.Kind == BulkActionKind.BulkInsert)
            {
                action.Transaction = transaction;
                action.Operation.Connection = connection;
                action.ConnectionScope = new RetryingConnectionOpener(action.Operation);
                pendingActions.Add(action);
            }

            if (action.Kind == BulkActionKind.ReaderCommand)
            {
                action.Transaction = transaction;
                action.Operation.Connection = connection;
                action.ConnectionScope = new RetryingConnectionOpener(action.Operation);
                pendingActions.Add(action);
            }
        }

        if (pendingActions.Count > 0)
        {
            pendingActions.ForEach(x =>
            {
                x.Operation.Escaper.Mapping.Execute(new List<BulkContext> { x });

                // Completion notification follows BulkInsert and ReaderCommand actions only, not
                // Embedded ones.
                if (x.Kind == BulkActionKind.BulkInsert || x.Kind == BulkActionKind.ReaderCommand)
                    NotifyBulkOperation(x.Operation);
            });
        }
    }

    /// <summary>
    /// Builds the same Read-action command list as ExecuteSingleCommandSet, without executing it.
    /// </summary>
    public List<DbCommand> BuildCommandList(List<BulkContext> actions, DbConnection connection)
    {
        var commands = new List<DbCommand>();

        foreach (var action in actions)
        {
            if (action.Kind != BulkActionKind.Read)
                continue;

            var command = connection.CreateCommand();
            command = CreateUpdateCommand(action, command);
            commands.Add(command);
        }

        return commands;
    }

    /// <summary>
    /// Result callback for an insert slice. The Mapping hook consumes the returned table before the
    /// operation's callbacks fire.
    /// </summary>
    private void CompleteInsertTable(BulkContext action, DataTable table)
    {
        action.Operation.Escaper.Mapping.OnInsertTableResult(action, table);
        NotifyBulkOperation(action.Operation);
    }

    private void CompleteMergeTable(BulkContext action, DataTable table)
    {
        action.Operation.Escaper.Mapping.OnMergeTableResult(action, table);
        NotifyBulkOperation(action.Operation);
    }

    /// <summary>
    /// Result callback for an update slice. With CheckConcurrency on, a slice 100-199 (100 rows)
    /// answered by a 97-row table throws inside the command set run, and NotifyBulkOperation is not
    /// called for that slice.
    /// </summary>
    private void CompleteUpdateTable(BulkContext action, DataTable table)
    {
        action.Operation.Escaper.Mapping.OnUpdateTableResult(action, table);

        if (action.Operation.Context.CheckConcurrency)
        {
            var length = action.RangeEnd - action.RangeStart + 1;
            if (table.Rows.Count < length)
            {
                // Concurrency error
                throw new DbBulkOperationConcurrencyException(table, action.BatchSource, action.RangeStart, action.RangeEnd);
            }
            action.OutputTable = null;
        }

        NotifyBulkOperation(action.Operation);
    }

    /// <summary>
    /// Result callback for a delete slice. It applies the same row-count concurrency check against
    /// the slice range as the update callback.
    /// </summary>
    private void CompleteDeleteTable(BulkContext action, DataTable table)
    {
        action.Operation.Escaper.Mapping.OnDeleteTableResult(action, table);

        if (action.Operation.Context.CheckConcurrency)
        {
            var length = action.RangeEnd - action.RangeStart + 1;
            if (table.Rows.Count < length)
            {
                // Concurrency error
                throw new DbBulkOperationConcurrencyException(table, action.BatchSource, action.RangeStart, action.RangeEnd);
            }
            action.OutputTable = null;
        }

        NotifyBulkOperation(action.Operation);
    }
}
