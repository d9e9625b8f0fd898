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
using BatchCommand = System.Tuple<System.Data.Common.DbCommand, System.Action<System.Data.DataTable>, int>;

/// <summary>
/// Holds no instance fields; every method works through the BulkOperationContext items and their
/// BulkOperation passed in, which is why Parallel.ForEach can run Execute on one instance from
/// several threads.
/// </summary>
internal class BulkOperationProcessor
{
    /// <summary>
    /// Static, so a single value is shared by every processor instance and every thread.
    /// </summary>
    internal static bool IsEnabled = true;

    /// <summary>
    /// Execute calls this for UseMemorySource items when a window fails outside ThrowException
    /// mode, and the SQL error path calls it for such items that had not finished; that path
    /// swallows any exception thrown here.
    /// </summary>
    public virtual void OnItemFailed(BulkOperationContext item)
    {
    }

    public virtual DbCommand PrepareCommand(BulkOperationContext item, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand PrepareCommand(BulkOperationContext item)
    {
        return null;
    }

    public virtual void OnDataTable(DataTable dataTable)
    {
    }

    /// <summary>
    /// Execute calls this for items of kind ValidateDuplicateKey, which get no other handling in
    /// its loop.
    /// </summary>
    public virtual void OnItemSkipped(BulkOperationContext item)
    {
    }

    /// <summary>
    /// Runs a mixed item list in a fixed phase order: temporary tables are created first so the
    /// later copies into them have a target, those copies run one item at a time, then Parallel or
    /// Group work may take over, and plain BulkCopy items run last. items must hold at least one
    /// element because items[0] supplies the timeout and logging settings for the create step.
    /// </summary>
    public void ExecuteCommands(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> items)
    {
        var commands = new List<DbCommand>();
        // The dialect fills each command in place; all of them go to the server in one command set
        // without the SQL Server operation checks.
        foreach (var item in items.Where(x => x.Kind == BatchKind.CreateTemporaryTable))
        {
            var command = connection.CreateCommand();
            item.BulkOperation.ProviderOperationInstance.Dialect.PrepareInsertCommand(item, command);
            commands.Add(command);
        }

        ExecuteCommandList(connection, transaction, items[0], commands);

        var rowItems = new List<BulkOperationContext>();
        // Each copy receives the caller's connection and transaction plus a
        // RetryingConnectionInitializer built from its operation as its connection scope, so the
        // dialect's Execute sees the same connection and transaction as the create step.
        foreach (var item in items.Where(x => x.Kind == BatchKind.BulkCopyToTemporaryTable))
        {
            item.ActiveTransaction = transaction;
            item.BulkOperation.Connection = connection;
            item.ConnectionScope = new RetryingConnectionInitializer(item.BulkOperation);
            rowItems.Add(item);
        }
        rowItems.ForEach(x => x.BulkOperation.ProviderOperationInstance.Dialect.Execute(new List<BulkOperationContext> { x }));

        // A true result from the dialect ends the method at once, so the BulkCopy phase below is
        // skipped; a false result lets the next matching item try.
        foreach (var item in items.Where(x => x.Kind == BatchKind.Parallel))
        {
            if (item.BulkOperation.ProviderOperationInstance.Dialect.TryExecuteParallel(items))
                return;
        }

        foreach (var item in items.Where(x => x.Kind == BatchKind.Group))
        {
            if (item.BulkOperation.ProviderOperationInstance.Dialect.TryExecuteBatched(items))
                return;
        }

        // Plain bulk copies are wired the same way as the temporary-table copies, but
        // ExecuteAndNotify also calls NotifyOperationComplete after each one runs.
        var defaultItems = new List<BulkOperationContext>();
        foreach (var item in items.Where(x => x.Kind == BatchKind.BulkCopy))
        {
            item.ActiveTransaction = transaction;
            item.BulkOperation.Connection = connection;
            item.ConnectionScope = new RetryingConnectionInitializer(item.BulkOperation);
            defaultItems.Add(item);
        }
        defaultItems.ForEach(ExecuteAndNotify);
    }

    /// <summary>
    /// Builds one command per DropTemporaryTable item and runs them in one set; the command object
    /// from CreateCommand is replaced by whatever PrepareUpdateCommand returns. Like
    /// ExecuteCommands it reads items[0], so items must not be empty.
    /// </summary>
    public void ExecuteGroupedCommands(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> items)
    {
        var commands = new List<DbCommand>();
        foreach (var item in items.Where(x => x.Kind == BatchKind.DropTemporaryTable))
        {
            var command = connection.CreateCommand();
            command = PrepareUpdateCommand(item, command);
            commands.Add(command);
        }

        ExecuteCommandList(connection, transaction, items[0], commands);
    }

    /// <summary>
    /// Splits every DirectStatement or Action item into windows of BatchSize rows and builds one
    /// command per window; the tuple's third value is the window's row count, which ExecuteBatches
    /// uses for grouping. Example: Count 250 and BatchSize 100 give windows 0–99, 100–199 and
    /// 200–249 with counts 100, 100 and 50. An item whose Iterator.Count is 0 still yields one
    /// command with a count of 0, because the loop body runs before hasMore is tested.
    /// </summary>
    public List<BatchCommand> BuildBatchCommands(DbConnection connection, List<BulkOperationContext> items)
    {
        var commands = new List<BatchCommand>();

        foreach (var item in items.Where(x => x.Kind == BatchKind.DirectStatement || x.Kind == BatchKind.Action))
        {
            var offset = 0;
            var hasMore = true;
            while (hasMore)
            {
                // RowCount receives the window's first row index and BatchOffset its last;
                // VerifyResultRows and VerifyStagingTable derive the expected row count from these
                // two values.
                item.BatchIterator = item.Iterator;
                var firstRow = offset;
                var lastRow = Math.Min(offset + item.BatchSize, item.BatchIterator.Count) - 1;
                item.RowCount = firstRow;
                item.BatchOffset = lastRow;

                var command = connection.CreateCommand();
                // The callback captures item itself, not these values, so when it runs after
                // execution it reads RowCount and BatchOffset as they stand at that moment.
                var callback = PrepareBatchCommand(item, command);

                commands.Add(new BatchCommand(command, callback, item.BatchOffset - item.RowCount + 1));
                offset += item.BatchSize;
                hasMore = offset < item.Iterator.Count;
            }
        }

        return commands;
    }

    /// <summary>
    /// Packs the per-window commands into as few command sets as the limits allow: at most
    /// CombineMaxCommand commands per shared set and at most Context.BatchSize rows in total.
    /// Settings for every set come from items[0], so items must not be empty.
    /// </summary>
    public void ExecuteBatches(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> items)
    {
        var commands = BuildBatchCommands(connection, items);
        var countLimit = items[0].BulkOperation.CombineMaxCommand;
        var rowLimit = items[0].BulkOperation.Context.BatchSize;

        // A command joins a group only while the group stays under countLimit commands and
        // its total row count after the addition is still at most rowLimit.
        Func<List<BatchCommand>, BatchCommand, bool> canFitInBatch = (group, next) =>
            next != null && group.Count < countLimit && group.Sum(x => x.Item3) + next.Item3 <= rowLimit;

        // A command whose row count already reaches rowLimit cannot share a group, so each
        // one runs alone in its own command set.
        foreach (var command in commands.Where(x => x.Item3 >= rowLimit))
            ExecuteBatchItem(connection, transaction, items[0], command);

        // Commands under the row limit are split by a size threshold into large ones, taken
        // biggest first, and fillers, taken smallest first.
        var smallCommands = commands.Where(x => x.Item3 < rowLimit).ToList();
        if (smallCommands.Count <= 0)
            return;

        // threshold scales with rowLimit: 1000 gives 100, 50 gives 10, 10 gives 2, and a limit of
        // 2 or less leaves it at 0, so every command counts as large.
        var groups = new List<List<BatchCommand>>();
        var threshold = 0;
        if (rowLimit >= 100)
            threshold = rowLimit / 10;
        else if (rowLimit >= 20)
            threshold = rowLimit / 5;
        else if (rowLimit > 2)
            threshold = 2;

        var largeCommands = new List<BatchCommand>();
        var remainingCommands = new List<BatchCommand>();
        largeCommands.AddRange(smallCommands.Where(x => x.Item3 >= threshold).OrderByDescending(x => x.Item3));
        remainingCommands.AddRange(smallCommands.Where(x => x.Item3 < threshold).OrderBy(x => x.Item3));

        // Example with rowLimit 1000 and countLimit 5, large counts 600, 300, 150 and fillers 20,
        // 40: the first group takes 600, filler 20 (620), 300 (920) and filler 40 (960); adding
        // 150 would reach 1110, so it opens the second group alone.
        while (largeCommands.Count > 0 || remainingCommands.Count > 0)
        {
            var group = new List<BatchCommand>();

            while (largeCommands.Count > 0)
            {
                var next = largeCommands.First();
                // An empty group always accepts the next large command, so while large ones remain
                // every group starts with the biggest one still waiting.
                if (group.Count != 0 && !canFitInBatch(group, next))
                    break;

                group.Add(next);
                largeCommands.RemoveAt(0);

                // After each large command one filler is tried; if it does not fit, the large loop
                // ends, the same filler also fails below, and the group is closed with the
                // remaining large commands left for later groups.
                if (remainingCommands.Count <= 0)
                    continue;

                var filler = remainingCommands.First();
                if (!canFitInBatch(group, filler))
                    break;

                group.Add(filler);
                remainingCommands.RemoveAt(0);
            }

            // Once the large commands are used up or one no longer fits, the group is topped up
            // with fillers, smallest first, until the next one would break a limit.
            while (remainingCommands.Count > 0)
            {
                var filler = remainingCommands.First();
                if (!canFitInBatch(group, filler))
                    break;

                group.Add(filler);
                remainingCommands.RemoveAt(0);
            }

            groups.Add(group);
        }

        // Each group runs in its own command set; the flag passed to Execute is true when any item
        // in the whole list sets ForceOutputFromUnmodifiedRow.
        foreach (var group in groups)
            ExecuteCommandSet(connection, transaction, items[0], group, items.Any(x => x.BulkOperation.ForceOutputFromUnmodifiedRow));
    }

    /// <summary>
    /// Runs one oversized window alone, with the SQL Server operation checks enabled and false
    /// passed to Execute.
    /// </summary>
    public void ExecuteBatchItem(DbConnection connection, DbTransaction transaction, BulkOperationContext item, BatchCommand command)
    {
        var commandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };
        ConfigureCommandSet(commandSet, item, true);

        commandSet.Add(command.Item1, command.Item2);
        commandSet.Execute(false);
    }

    /// <summary>
    /// Same set-up as ExecuteBatchItem for a whole group of windows; each command keeps its own
    /// result callback, which may be null.
    /// </summary>
    public void ExecuteCommandSet(DbConnection connection, DbTransaction transaction, BulkOperationContext item, List<BatchCommand> commands, bool executeInTransaction)
    {
        var commandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };
        ConfigureCommandSet(commandSet, item, true);

        foreach (var command in commands)
            commandSet.Add(command.Item1, command.Item2);

        commandSet.Execute(executeInTransaction);
    }

    /// <summary>
    /// Runs plain commands without callbacks. Timeout and logging settings are copied from item
    /// only when there is at least one command; with an empty list Execute(false) is still called
    /// on the empty set.
    /// </summary>
    public void ExecuteCommandList(DbConnection connection, DbTransaction transaction, BulkOperationContext item, List<DbCommand> commands)
    {
        var commandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };
        if (commands.Count > 0)
            ConfigureCommandSet(commandSet, item, false);

        foreach (var command in commands)
            commandSet.Add(command);

        commandSet.Execute(false);
    }

    /// <summary>
    /// With UseAudit set, AuditEntries is replaced by a snapshot of AuditBag unless AuditAppend is
    /// set and a list already exists, in which case the snapshot is appended. Every callback built
    /// by PrepareBatchCommand calls this, and ExecuteAndNotify and DispatchOperations call it after
    /// items, so one operation can pass through here several times.
    /// </summary>
    public void NotifyOperationComplete(BulkOperation bulkOperation)
    {
        if (bulkOperation.UseAudit && (!bulkOperation.AuditAppend || bulkOperation.AuditEntries == null))
        {
            bulkOperation.AuditEntries = bulkOperation.AuditBag.ToList();
        }
        else if (bulkOperation.UseAudit && bulkOperation.AuditEntries != null && bulkOperation.AuditAppend)
        {
            bulkOperation.AuditEntries.AddRange(bulkOperation.AuditBag.ToList());
        }

        // BulkOperationExecuted is raised here after execution and just before OnCompleted, and both run
        // only when assigned.
        if (bulkOperation.BulkOperationExecuted != null)
            bulkOperation.BulkOperationExecuted(bulkOperation);

        if (bulkOperation.OnCompleted != null)
            bulkOperation.OnCompleted(bulkOperation);
    }

    /// <summary>
    /// Execute calls this for BulkCopy items instead of running the windowed loop.
    /// </summary>
    public virtual void OnItemDefault(BulkOperationContext item)
    {
    }

    /// <summary>
    /// In Execute's windowed loop this runs only when the command is being rebuilt; OnDelete and
    /// AfterDelete run for every window.
    /// </summary>
    public virtual void BeforeDelete(BulkOperationContext item, DbCommand command)
    {
    }

    public virtual void OnDelete(BulkOperationContext item, DbCommand command)
    {
    }

    public virtual void AfterDelete(BulkOperationContext item, DbCommand command)
    {
    }

    /// <summary>
    /// PrepareBatchCommand's Delete callback calls the dialect's version of this with the result
    /// table, before row counts are checked and completion is notified.
    /// </summary>
    public virtual void AfterDeleteData(BulkOperationContext item, DataTable dataTable)
    {
    }

    /// <summary>
    /// Execute calls this for DirectStatement items whose action is DeleteFromQuery; such items
    /// bypass the windowed loop.
    /// </summary>
    public virtual void OnDeleteFromQuery(BulkOperationContext item)
    {
    }

    /// <summary>
    /// Called from Execute's non-SQL error path for items that have cached column names or a set
    /// IsOutputEnabled value.
    /// </summary>
    public virtual void OnItemFinished(BulkOperationContext item)
    {
    }

    /// <summary>
    /// In Execute's windowed loop this runs only on a rebuild, after the command text and
    /// parameters were cleared; OnInsert and AfterInsert run for every window.
    /// </summary>
    public virtual void BeforeInsert(BulkOperationContext item, DbCommand command)
    {
    }

    public virtual void OnInsert(BulkOperationContext item, DbCommand command)
    {
    }

    public virtual void AfterInsert(BulkOperationContext item, DbCommand command)
    {
    }

    /// <summary>
    /// PrepareBatchCommand's Insert callback calls the dialect's version of this with the output
    /// table, then notifies completion without a row-count check.
    /// </summary>
    public virtual void AfterInsertData(BulkOperationContext item, DataTable dataTable)
    {
    }

    /// <summary>
    /// Runs only on a rebuild in Execute's windowed loop; Synchronize actions also come through the
    /// merge hooks.
    /// </summary>
    public virtual void BeforeMerge(BulkOperationContext item, DbCommand command)
    {
    }

    public virtual void OnMerge(BulkOperationContext item, DbCommand command)
    {
    }

    public virtual void AfterMerge(BulkOperationContext item, DbCommand command)
    {
    }

    public virtual void AfterMergeData(BulkOperationContext item, DataTable dataTable)
    {
    }

    /// <summary>
    /// Runs once per item after its windowed loop ends, whether its windows succeeded or were
    /// skipped after errors.
    /// </summary>
    public virtual void OnBatchesCompleted(BulkOperationContext item)
    {
    }

    /// <summary>
    /// Runs after each window that finished without an exception, before offset advances and before
    /// a ByBatch transaction is committed.
    /// </summary>
    public virtual void OnBatchCompleted(BulkOperationContext item)
    {
    }

    /// <summary>
    /// Runs once per windowed item, after the command's timeout and transaction are set and before
    /// the first window.
    /// </summary>
    public virtual void OnBeforeExecute(BulkOperationContext item)
    {
    }

    /// <summary>
    /// Runs for every window, retries included, before Execute decides whether to clear and rebuild
    /// the command.
    /// </summary>
    public virtual void OnBeforeBuildCommand(BulkOperationContext item)
    {
    }

    /// <summary>
    /// Execute calls this only for Synchronize actions, before checking whether native synchronize
    /// lets the item skip the windowed loop.
    /// </summary>
    public virtual void OnItemStarting(BulkOperationContext item)
    {
    }

    /// <summary>
    /// Runs after the windowed loop of a Synchronize item; an item skipped for native synchronize
    /// never reaches it.
    /// </summary>
    public virtual void OnSynchronized(BulkOperationContext item)
    {
    }

    /// <summary>
    /// ExecuteCommands and BuildPlainCommands call the dialect's version of this for
    /// CreateTemporaryTable items and ignore its return value, so only changes made to the passed
    /// command take effect there.
    /// </summary>
    public virtual DbCommand PrepareInsertCommand(BulkOperationContext item, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand PrepareInsertCommand(BulkOperationContext item)
    {
        return null;
    }

    /// <summary>
    /// Execute calls this for CreateTemporaryTable items.
    /// </summary>
    public virtual void OnPassThrough(BulkOperationContext item)
    {
    }

    /// <summary>
    /// ExecuteGroupedCommands and BuildCommandList call this on the processor itself, not through
    /// the dialect, and run whatever it returns as the command.
    /// </summary>
    public virtual DbCommand PrepareUpdateCommand(BulkOperationContext item, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand PrepareUpdateCommand(BulkOperationContext item)
    {
        return null;
    }

    /// <summary>
    /// Execute calls this for DropTemporaryTable items.
    /// </summary>
    public virtual void OnSelectItem(BulkOperationContext item)
    {
    }

    /// <summary>
    /// Execute calls this for BulkCopyToTemporaryTable items.
    /// </summary>
    public virtual void OnRowItem(BulkOperationContext item)
    {
    }

    /// <summary>
    /// Runs only on a rebuild in Execute's windowed loop; after AfterUpdate the staging table's row
    /// count is verified.
    /// </summary>
    public virtual void BeforeUpdate(BulkOperationContext item, DbCommand command)
    {
    }

    public virtual void OnUpdate(BulkOperationContext item, DbCommand command)
    {
    }

    public virtual void AfterUpdate(BulkOperationContext item, DbCommand command)
    {
    }

    /// <summary>
    /// PrepareBatchCommand's Update callback calls the dialect's version of this with the output
    /// table, then checks the row count against the window.
    /// </summary>
    public virtual void AfterUpdateData(BulkOperationContext item, DataTable dataTable)
    {
    }

    /// <summary>
    /// Execute calls this for DirectStatement items whose action is UpdateFromQuery; such items
    /// bypass the windowed loop.
    /// </summary>
    public virtual void OnUpdateFromQuery(BulkOperationContext item)
    {
    }

    /// <summary>
    /// Blocks the calling thread for BatchDelayInterval; Execute calls it before every window
    /// except the first, and only when the interval is above zero.
    /// </summary>
    public void DelayBetweenBatches(BulkOperationContext item, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// Only items[0] decides: when it is Parallel, every item in the list, whatever its kind, has
    /// its ChildContexts run through Execute on parallel threads, and the call returns after all
    /// finish. Parallel.ForEach gathers exceptions from the workers into an AggregateException.
    /// </summary>
    public bool TryExecuteParallel(List<BulkOperationContext> items)
    {
        if (items[0].Kind == BatchKind.Parallel)
        {
            Parallel.ForEach(items, ExecuteChildContexts);
            return true;
        }

        return false;
    }

    /// <summary>
    /// When items[0] is a Group, its Iterator is cut into BatchSize chunks, each chunk is handed to
    /// every child context, and the children run through Execute, which may enter this method again
    /// for them. It returns true whenever the first item is a Group, so Execute never reaches its
    /// own loop for that list.
    /// </summary>
    public bool TryExecuteBatched(List<BulkOperationContext> items)
    {
        var first = items[0];
        if (first.Kind != BatchKind.Group)
            return false;

        // A Count of -1 marks a source of unknown length that is read forward. It is drained in
        // BatchSize chunks until none is left or a chunk ends short of a full batch.
        if (first.Iterator.Count == -1)
        {
            // With BatchSize 100, a returned batch whose Position is 99 or more asks for another
            // chunk, while one at 39 ends the loop.
            AccessorIteratorBase batch;
            do
            {
                batch = first.Iterator.Take(first.BatchSize);
                if (batch != null)
                {
                    first.ChildContexts.ForEach(x => x.Iterator = batch);
                    Execute(first.ChildContexts);
                }
            } while (batch != null && batch.Position >= first.BatchSize - 1);
        }
        else if (first.Iterator.Count > first.BatchSize)
        {
            // A known length larger than one batch is read until the iterator's Position reaches
            // Count - 1, relying on each Take to move Position forward.
            while (first.Iterator.Position < first.Iterator.Count - 1)
            {
                var chunk = first.Iterator.Take(first.BatchSize);
                first.ChildContexts.ForEach(x => x.Iterator = chunk);
                Execute(first.ChildContexts);
            }
        }
        else
        {
            // A known length of at most one batch is taken as a single chunk.
            var tail = first.Iterator.Take(first.BatchSize);
            first.ChildContexts.ForEach(x => x.Iterator = tail);
            Execute(first.ChildContexts);
        }

        return true;
    }

    /// <summary>
    /// Turns an update body such as new T { A = 1, B = x.B + 1 }, where x has the element type,
    /// into column values: A maps to the computed value 1 and B keeps its expression because it
    /// reads the row. Throws when the body is not a member initializer or when no column is
    /// produced.
    /// </summary>
    public Dictionary<string, object> GetUpdateColumns(BulkOperation bulkOperation)
    {
        var columns = new Dictionary<string, object>();
        var expression = bulkOperation.UpdateExpression;
        var elementType = bulkOperation.ElementType;

        var memberInit = expression as MemberInitExpression;
        if (memberInit == null)
            throw new Exception("Invalid Cast. The update expression must be of type MemberInitExpression.");

        AddUpdateColumns(columns, elementType, memberInit, "");

        if (columns.Count == 0)
            throw new Exception("Invalid update expression. Atleast one column must be updated");

        return columns;
    }

    /// <summary>
    /// Nested initializers are flattened with an underscore-joined prefix: Address = new Address {
    /// City = "X" } adds the key Address_City. Each binding must be a plain assignment, so list or
    /// member-member bindings throw. Because Dictionary.Add is used, two bindings that produce the
    /// same key throw an ArgumentException.
    /// </summary>
    public void AddUpdateColumns(Dictionary<string, object> columns, Type tableType, MemberInitExpression memberInit, string prefix = "")
    {
        foreach (var binding in memberInit.Bindings)
        {
            var name = binding.Member.Name;
            var assignment = binding as MemberAssignment;
            if (assignment == null)
                throw new Exception("Invalid Cast. The update expression MemberBinding must be of type MemberAssignment.");

            if (assignment.Expression.NodeType == ExpressionType.MemberInit)
            {
                AddUpdateColumns(columns, tableType, (MemberInitExpression)assignment.Expression, prefix + name + "_");
            }
            else
            {
                var expression = assignment.Expression;
                var usesTableParameter = false;
                // The Rewrite callback serves only as a visitor: it sets usesTableParameter for
                // any parameter of tableType and returns each parameter unchanged, and the
                // rewritten result is not used.
                ExpressionRewriteExtensions.Rewrite<ParameterExpression>(expression, parameter =>
                {
                    if (parameter.Type == tableType)
                        usesTableParameter = true;
                    return parameter;
                });

                // A value that does not read the row is computed once, now: constants are read
                // directly and other expressions are compiled into a parameterless lambda and
                // invoked, so captured variables take their current values.
                if (!usesTableParameter)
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
                        value = Expression.Lambda(expression).Compile().DynamicInvoke();
                    }

                    columns.Add(prefix + name, value);
                }
                else
                {
                    // A value that reads the row stays an Expression in the dictionary, so callers
                    // must tell Expression entries apart from computed values.
                    columns.Add(prefix + name, expression);
                }
            }
        }
    }

    /// <summary>
    /// actions must not be empty, since actions[0] supplies the scope, transaction settings and
    /// error messages. isLicensed caches the license answer across all items and windows of this
    /// call, so the license check runs at most once.
    /// </summary>
    public void Execute(List<BulkOperationContext> actions)
    {
        var first = actions[0];
        bool? isLicensed = null;

        if (TryExecuteParallel(actions))
            return;

        if (TryExecuteBatched(actions))
            return;

        // The scope from CreateConnectionScope is disposed when the method leaves, on success or
        // on error, and its Connection serves every command and transaction below.
        using (var scope = CreateConnectionScope(first))
        {
            // By default the operation's own Transaction is used and left to its owner;
            // ByOperation and ByThread begin a new one here, and ownsTransaction marks that this
            // method must commit or roll it back.
            var transaction = first.BulkOperation.Transaction;
            var ownsTransaction = false;
            if (first.BulkOperation.InternalTransaction == InternalTransactionType.ByOperation || first.BulkOperation.InternalTransaction == InternalTransactionType.ByThread)
            {
                transaction = TransactionSource.BeginTransaction(scope.Connection, first.BulkOperation.TransactionIsolationLevel);
                ownsTransaction = true;
            }

            try
            {
                foreach (var item in actions)
                {
                    var cancellationToken = item.BulkOperation.CancellationToken;
                    // Cancellation is checked before each item and again before each window.
                    cancellationToken.ThrowIfCancellationRequested();
                    item.ConnectionScope = scope;
                    item.ActiveTransaction = transaction;
                    var actionType = item.BulkOperation.Action;

                    // Only DirectStatement and Action items that are not DeleteFromQuery or
                    // UpdateFromQuery go through the windowed loop; every other kind goes to a
                    // single hook below.
                    if ((item.Kind == BatchKind.DirectStatement || item.Kind == BatchKind.Action)
                        && actionType != BulkOperationActionType.DeleteFromQuery
                        && actionType != BulkOperationActionType.UpdateFromQuery)
                    {
                        if (actionType == BulkOperationActionType.Synchronize)
                        {
                            OnItemStarting(item);
                            // With native synchronize on one of the listed SQL Server provider
                            // types the item is skipped; continue also skips setting
                            // UseOutputColumns, so the SQL error path still treats the item as
                            // unfinished.
                            if (item.BulkOperation.UseNativeSynchronize
                                && (item.BulkOperation.Provider == ProviderType.SqlServer
                                    || item.BulkOperation.Provider == ProviderType.GlimpseSqlServer
                                    || item.BulkOperation.Provider == ProviderType.HibernatingRhinosAppenderSqlServer
                                    || item.BulkOperation.Provider == ProviderType.MiniProfilerSqlServer))
                                continue;
                        }

                        // offset is the first row of the current window, readerOffset the offset
                        // at which the current reader page began, and retryUntil the last row of a
                        // window being retried one row at a time; savedBatchSize keeps BatchSize
                        // while a retry shrinks it to 1.
                        var offset = 0;
                        var readerOffset = 0;
                        var totalCount = 0;
                        DataRowCursor page = null;
                        var hasMore = true;
                        var retrying = false;
                        var retryUntil = 0;
                        var savedBatchSize = 0;

                        using (var command = scope.Connection.CreateCommand())
                        {
                            command.CommandTimeout = item.BulkOperation.Context.BatchTimeout;
                            command.Transaction = item.ActiveTransaction;
                            OnBeforeExecute(item);

                            // For Action items a non-positive Count falls back to Position + 1:
                            // Count 0 with Position 4 gives 5 rows.
                            if (item.Kind == BatchKind.Action)
                                totalCount = item.Iterator.Count > 0 ? item.Iterator.Count : item.Iterator.Position + 1;

                            while (hasMore)
                            {
                                try
                                {
                                    cancellationToken = item.BulkOperation.CancellationToken;
                                    cancellationToken.ThrowIfCancellationRequested();

                                    // In ByBatch mode each window gets its own transaction,
                                    // committed after the window or rolled back when it fails.
                                    if (item.BulkOperation.InternalTransaction == InternalTransactionType.ByBatch)
                                    {
                                        transaction = TransactionSource.BeginTransaction(scope.Connection, item.BulkOperation.TransactionIsolationLevel);
                                        command.Transaction = transaction;
                                        ownsTransaction = true;
                                    }

                                    // A DirectStatement whose Count is -1 reads from a data
                                    // reader: each window loads the next BatchSize rows into page,
                                    // and an empty page ends the loop.
                                    if (item.Kind == BatchKind.DirectStatement && item.Iterator.Count == -1)
                                    {
                                        readerOffset = offset;
                                        page = ((DataReaderWrapper)item.Iterator).ToDataRowList(item.BatchSize);
                                        if (page.Count == 0)
                                            break;
                                    }

                                    if (offset != 0 && item.BulkOperation.BatchDelayInterval > 0)
                                        DelayBetweenBatches(item, item.BulkOperation);

                                    // lastRow is clamped to the rows present. Reader example:
                                    // BatchSize 100 and a page of 40 rows read at offset 200 give
                                    // min(300, 240) - 1 = 239. Action example: totalCount 250 at
                                    // offset 200 gives min(300, 250) - 1 = 249.
                                    item.BatchIterator = page ?? item.Iterator;
                                    var firstRow = offset;
                                    var lastRow = item.Kind == BatchKind.DirectStatement
                                        ? Math.Min(offset + item.BatchSize, readerOffset + item.BatchIterator.Count) - 1
                                        : Math.Min(offset + item.BatchSize, totalCount) - 1;
                                    item.RowCount = firstRow;
                                    item.BatchOffset = lastRow;

                                    // lastRow != 0 means the window reaches past the first row;
                                    // for a single-row action that is allowed only when
                                    // BulkOperationManager.IsCommunity is false and
                                    // LicenseChecker.IsLicensed returns true.
                                    if (item.BulkOperation.IsSingleAction && lastRow != 0)
                                    {
                                        if (!isLicensed.HasValue)
                                            isLicensed = !BulkOperationManager.IsCommunity && LicenseChecker.IsLicensed(item.BulkOperation.Provider, item.BulkOperation.AllowNestedMapping, item.BulkOperation._isDapperPlus, item.BulkOperation._isLinqToSql, false);

                                        if (!isLicensed.Value)
                                            throw new Exception("Oops! Single[Action] is limited to one row. If you wish to use it with more than one row with the `IncludeGraph` option, an Entity Framework Extensions license is required: (https://bulk-library.example/)");
                                    }

                                    if (item.BulkOperation.RequiresReadOnly && !item.BulkOperation.IsReadOnly)
                                        throw new Exception("Oops! The 'IsReadOnly' option is currently incompatible with another option." + ExceptionMessage.ContactUsForMoreInformation() + ".");

                                    // retryUntil is captured only on a normal pass, so it keeps
                                    // the last row of the failed window while the row-by-row retry
                                    // walks through it.
                                    if (item.BulkOperation.ErrorMode == ErrorModeType.RetrySingleAndContinue && !retrying)
                                        retryUntil = lastRow;

                                    OnBeforeBuildCommand(item);

                                    // The command text and parameters are reused from the previous
                                    // window when the sizes match. With BatchSize 100 and 250
                                    // rows: window 0–99 rebuilds (offset 0), 100–199 reuses, and
                                    // 200–249 rebuilds because its 50 rows differ from 100.
                                    // Before* hooks run only on a rebuild.
                                    var rebuildCommand = offset == 0 || item.BulkOperation.AlwaysRebuildCommand || lastRow - firstRow + 1 != item.BatchSize;
                                    rebuildCommand |= retrying;

                                    if (rebuildCommand)
                                    {
                                        command.CommandText = "";
                                        if (command.Parameters != null)
                                            command.Parameters.Clear();
                                    }

                                    if (actionType == BulkOperationActionType.Insert)
                                    {
                                        if (rebuildCommand)
                                            BeforeInsert(item, command);
                                        OnInsert(item, command);
                                        AfterInsert(item, command);
                                    }
                                    else if (actionType == BulkOperationActionType.Update)
                                    {
                                        if (rebuildCommand)
                                            BeforeUpdate(item, command);
                                        OnUpdate(item, command);
                                        AfterUpdate(item, command);
                                        // Update, Delete and Merge check the staging table's row
                                        // count after each window; Insert does not.
                                        VerifyStagingTable(item);
                                    }
                                    else if (actionType == BulkOperationActionType.Delete)
                                    {
                                        if (rebuildCommand)
                                            BeforeDelete(item, command);
                                        OnDelete(item, command);
                                        AfterDelete(item, command);
                                        VerifyStagingTable(item);
                                    }
                                    else if (actionType == BulkOperationActionType.Merge || item.BulkOperation.Action == BulkOperationActionType.Synchronize)
                                    {
                                        // Synchronize shares the merge hooks, so its windows are
                                        // built exactly like a Merge.
                                        if (rebuildCommand)
                                            BeforeMerge(item, command);
                                        OnMerge(item, command);
                                        AfterMerge(item, command);
                                        VerifyStagingTable(item);
                                    }
                                    else
                                    {
                                        throw new Exception("Unsupported Action");
                                    }

                                    OnBatchCompleted(item);
                                    // offset moves by the BatchSize in force now, which is 1
                                    // during a retry.
                                    offset += item.BatchSize;

                                    if (item.BulkOperation.InternalTransaction == InternalTransactionType.ByBatch)
                                    {
                                        command.Transaction.Commit();
                                        ownsTransaction = false;
                                    }

                                    // For a reader-backed DirectStatement page stays non-null
                                    // after the first read, so that loop ends only through the
                                    // empty-page break above.
                                    hasMore = item.Kind == BatchKind.DirectStatement
                                        ? offset < item.Iterator.Count || page != null
                                        : offset < totalCount;

                                    // Once a retry has moved past retryUntil, the saved batch size
                                    // returns. Example: BatchSize 100 and window 200–299 fails;
                                    // rows 200 to 299 run one at a time, and after row 299 offset
                                    // is 300 > 299, so BatchSize is 100 again.
                                    if (retrying && offset > retryUntil)
                                    {
                                        item.BatchSize = savedBatchSize;
                                        retrying = false;
                                    }
                                }
                                catch (Exception batchException)
                                {
                                    // ThrowException mode, and a cancellation in any mode, hand the
                                    // error straight to the outer handler, which owns the
                                    // transaction and maps the message.
                                    if (item.BulkOperation.ErrorMode == ErrorModeType.ThrowException || batchException is OperationCanceledException)
                                        throw;

                                    // A failed window of a memory-source item reports through
                                    // OnItemFailed before any retry or skip decision.
                                    if (item.UseMemorySource)
                                        OnItemFailed(item);

                                    // RetrySingleAndContinue reruns the failed window one row at a
                                    // time: offset stays unchanged and continue restarts the loop
                                    // at the same first row. Reader-backed windows, where page is
                                    // set, are not retried this way.
                                    if (page == null && item.BulkOperation.ErrorMode == ErrorModeType.RetrySingleAndContinue && !retrying)
                                    {
                                        retrying = true;
                                        savedBatchSize = item.BatchSize;
                                        item.BatchSize = 1;
                                        if (item.BulkOperation.InternalTransaction == InternalTransactionType.ByBatch)
                                        {
                                            command.Transaction.Rollback();
                                            ownsTransaction = false;
                                        }
                                        continue;
                                    }

                                    // During a retry the failing row is recorded with its
                                    // exception; the record is looked up only for AccessorIterator
                                    // sources, so other iterators record nothing.
                                    if (retrying && page == null)
                                    {
                                        if (item.BulkOperation.Errors == null)
                                            item.BulkOperation.Errors = new List<BulkOperationError>();

                                        if (item.Iterator is AccessorIterator)
                                            item.BulkOperation.Errors.Add(new BulkOperationError { Exception = batchException, Record = item.Iterator.GetItemAt(offset) });
                                    }

                                    // Any other failure skips the window: offset advances by the
                                    // current BatchSize and the loop goes on with the following
                                    // rows.
                                    offset += item.BatchSize;

                                    if (item.BulkOperation.InternalTransaction == InternalTransactionType.ByBatch)
                                    {
                                        command.Transaction.Rollback();
                                        ownsTransaction = false;
                                    }

                                    hasMore = item.Kind == BatchKind.DirectStatement
                                        ? offset < item.Iterator.Count || page != null
                                        : offset < totalCount;

                                    if (retrying && offset > retryUntil)
                                    {
                                        item.BatchSize = savedBatchSize;
                                        retrying = false;
                                    }
                                }
                            }

                            OnBatchesCompleted(item);
                        }

                        // Synchronize items that ran the loop finish with OnSynchronized, after
                        // OnBatchesCompleted.
                        if (actionType == BulkOperationActionType.Synchronize)
                            OnSynchronized(item);
                    }
                    else if (item.Kind == BatchKind.DirectStatement && actionType == BulkOperationActionType.DeleteFromQuery)
                    {
                        OnDeleteFromQuery(item);
                    }
                    else if (item.Kind == BatchKind.DirectStatement && actionType == BulkOperationActionType.UpdateFromQuery)
                    {
                        OnUpdateFromQuery(item);
                    }
                    else if (item.Kind == BatchKind.BulkCopy)
                    {
                        OnItemDefault(item);
                    }
                    else if (item.Kind == BatchKind.CreateTemporaryTable)
                    {
                        OnPassThrough(item);
                    }
                    else if (item.Kind == BatchKind.BulkCopyToTemporaryTable)
                    {
                        OnRowItem(item);
                    }
                    else if (item.Kind == BatchKind.DropTemporaryTable)
                    {
                        OnSelectItem(item);
                    }
                    else if (item.Kind == BatchKind.ValidateDuplicateKey)
                    {
                        OnItemSkipped(item);
                    }

                    // UseOutputColumns is set once an item has been handled without error; the SQL
                    // error path uses it to call OnItemFailed only for items that had not reached
                    // this point.
                    item.UseOutputColumns = true;
                }

                // An owned transaction is committed only after every item succeeded and only while
                // it still has a Connection; in ByBatch mode the last per-window commit already
                // cleared ownsTransaction.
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

                // SQL Server errors roll back an owned transaction, get a specific message for a
                // few error numbers, and are otherwise rethrown unchanged after unfinished items
                // are notified; Rollback failures are swallowed so the original error surfaces.
                if (dbException != null && CoreExtensions.IsSqlException(dbException))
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

                    var errorNumber = CoreExtensions.GetSqlErrorNumber(dbException);

                    // Error number -2 is reported as a timeout with the current BatchTimeout in
                    // the message; operations with AllowNestedMapping get advice that matches the
                    // call that started them.
                    if (errorNumber == -2)
                    {
                        var timeout = first.BulkOperation.Context.BatchTimeout;
                        if (first.BulkOperation.AllowNestedMapping)
                        {
                            if (first.BulkOperation.Action == BulkOperationActionType.DeleteFromQuery)
                                throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.DeleteFromQuery(operation => operation.BatchTimeout = timeoutValue);", timeout), ex);

                            if (first.BulkOperation.Action == BulkOperationActionType.UpdateFromQuery)
                                throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.UpdateFromQuery(expression, operation => operation.BatchTimeout = timeoutValue);", timeout), ex);

                            throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = timeoutValue);", timeout), ex);
                        }

                        throw new Exception(string.Format("A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: bulkOperation.BatchTimeout = timeoutValue;", timeout), ex);
                    }

                    // The duplicate primary key message names the destination table and the key
                    // columns from the operation's primary key mappings.
                    if (errorNumber == 8672)
                    {
                        var tableName = "'" + first.BulkOperation.Context.DestinationTableName + "'";
                        var keyNames = string.Join(", ", first.BulkOperation.Context.PrimaryKeyMappings.Select(x => "'" + x.DestinationName + "'"));

                        if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(keyNames))
                            throw new Exception(string.Format("An error occured because the primary key ({0}) specified is not unique for the table {1}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", keyNames, tableName), ex);

                        if (!string.IsNullOrEmpty(tableName))
                            throw new Exception(string.Format("An error occured because the primary key specified is not unique for the table {0}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", tableName), ex);

                        throw new Exception("An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", ex);
                    }

                    if (errorNumber == 4186)
                        throw new Exception("An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;", ex);

                    if (first.BulkOperation.InsertIfNotExists && errorNumber == 2627)
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);

                    // Items whose memory source had not finished get OnItemFailed, each call
                    // guarded so one failing hook does not hide the database error.
                    foreach (var item in actions)
                    {
                        if (item.UseMemorySource && !item.UseOutputColumns)
                        {
                            try
                            {
                                OnItemFailed(item);
                            }
                            catch
                            {
                            }
                        }
                    }

                    if (first.BulkOperation.IsStopwatchRequired())
                        first.BulkOperation.LogException(ex);

                    throw;
                }

                // Every other exception, cancellation included, arrives here: items with cached
                // column names or an IsOutputEnabled value get OnItemFinished, then an owned
                // transaction is rolled back and the error logged before provider-specific
                // mapping.
                foreach (var item in actions)
                {
                    if (item.CachedColumnNames.Value.Count > 0 || item.IsOutputEnabled.HasValue)
                        OnItemFinished(item);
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

                if (first.BulkOperation.IsStopwatchRequired())
                    first.BulkOperation.LogException(ex);

                // MySQL and PostgreSQL errors are matched by provider-specific numbers to clearer
                // messages; unmatched ones fall through to the checks below and are rethrown as
                // they are.
                if (dbException != null && CoreExtensions.IsMySqlException(dbException))
                {
                    if (first.BulkOperation.InsertIfNotExists && CoreExtensions.GetMySqlErrorNumber(dbException) == 1062)
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);

                    if (first.Kind == BatchKind.BulkCopy && CoreExtensions.GetMySqlErrorNumber(dbException) == 3948)
                        throw new Exception("Oops! Loading local data is disabled. To use MySqlBulkCopy, you must enable this feature on the MySQL server (for example, add local_infile=ON to your MySQL my.ini file and restart the server). See the inner exception for details.", ex);
                }
                else if (dbException != null && CoreExtensions.IsPostgresException(dbException))
                {
                    if (first.BulkOperation.InsertIfNotExists && CoreExtensions.GetPostgresErrorCode(dbException) == 23505)
                        throw new Exception("Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.", ex);
                }
                else if (notSupportedException != null && notSupportedException.Message != null && notSupportedException.Message.Contains("AllowLoadLocalInfile"))
                {
                    // A NotSupportedException that mentions AllowLoadLocalInfile is rewrapped with
                    // advice about the connection string setting.
                    throw new Exception("Oops! The cache table information is currently cached to work with MySqlBulkCopy, but local file loading is not enabled in the current connection string. Set 'AllowLoadLocalInfile=true' to enable it.", ex);
                }

                // Any error on an operation with duplicate column aliases in its staging table is
                // rewrapped with that cause before the plain rethrow.
                if (first.BulkOperation.HasDuplicateColumnAlias)
                    throw new Exception("Oops! The staging table contains the same destination column alias name multiple times. " + ExceptionMessage.PleaseReportTheIssue40(), ex);

                throw;
            }
        }
    }

    /// <summary>
    /// Execute wraps the returned scope in a using block and reads its Connection for every command
    /// and transaction it creates.
    /// </summary>
    public virtual DisposableConnection CreateConnectionScope(BulkOperationContext item)
    {
        return null;
    }

    /// <summary>
    /// Runs two command sets on one connection and transaction: first one command per window of
    /// each DirectStatement item, with result callbacks and SQL Server operation checks, then one
    /// CreateTemporaryTable command per item without callbacks or checks. With an empty list both
    /// sets run without the settings from ConfigureCommandSet.
    /// </summary>
    public void ExecuteSplitCommands(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> items)
    {
        var callbackCommands = BuildCallbackCommands(connection, items);
        var commandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };
        if (items.Count > 0)
            ConfigureCommandSet(commandSet, items[0], true);

        foreach (var command in callbackCommands)
            commandSet.Add(command.Item1, command.Item2);

        commandSet.Execute(false);

        var plainCommands = BuildPlainCommands(connection, items);
        var plainCommandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };
        if (items.Count > 0)
            ConfigureCommandSet(plainCommandSet, items[0], false);

        foreach (var command in plainCommands)
            plainCommandSet.Add(command.Item1, command.Item2);

        plainCommandSet.Execute(false);
    }

    public void ExecuteDispatch(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> items)
    {
        DispatchOperations(connection, transaction, items);
    }

    /// <summary>
    /// Builds DropTemporaryTable commands through BuildCommandList and runs them in one set; unlike
    /// ExecuteGroupedCommands it tolerates an empty items list.
    /// </summary>
    public void ExecuteCommandBatch(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> items)
    {
        var commands = BuildCommandList(items, connection);
        var commandSet = new SqlCommandSet { Connection = connection, Transaction = transaction };
        if (items.Count > 0)
            ConfigureCommandSet(commandSet, items[0], false);

        foreach (var command in commands)
            commandSet.Add(command);

        commandSet.Execute(false);
    }

    /// <summary>
    /// Each tuple carries a null callback; the command is filled in place by the dialect's
    /// PrepareInsertCommand, whose return value is ignored.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> BuildPlainCommands(DbConnection connection, List<BulkOperationContext> items)
    {
        var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

        foreach (var item in items)
        {
            if (item.Kind != BatchKind.CreateTemporaryTable)
                continue;

            var command = connection.CreateCommand();
            item.BulkOperation.ProviderOperationInstance.Dialect.PrepareInsertCommand(item, command);
            commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, null));
        }

        return commands;
    }

    /// <summary>
    /// Same windowing as BuildBatchCommands, restricted to DirectStatement items and without the
    /// row count: Count 250 with BatchSize 100 yields three commands.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> BuildCallbackCommands(DbConnection connection, List<BulkOperationContext> items)
    {
        var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

        foreach (var item in items)
        {
            if (item.Kind != BatchKind.DirectStatement)
                continue;

            var offset = 0;
            var hasMore = true;
            while (hasMore)
            {
                item.BatchIterator = item.Iterator;
                var firstRow = offset;
                var lastRow = Math.Min(offset + item.BatchSize, item.BatchIterator.Count) - 1;
                item.RowCount = firstRow;
                item.BatchOffset = lastRow;

                var command = connection.CreateCommand();
                var callback = PrepareBatchCommand(item, command);

                commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, callback));
                offset += item.BatchSize;
                hasMore = offset < item.Iterator.Count;
            }
        }

        return commands;
    }

    /// <summary>
    /// Walks items once in order. A Parallel or Group item whose dialect call returns true ends the
    /// method at once, so items collected before it are not executed by this call.
    /// BulkCopyToTemporaryTable, BulkCopy and Action items get the shared connection, transaction
    /// and a RetryingConnectionInitializer scope and run afterwards in list order.
    /// </summary>
    public void DispatchOperations(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> items)
    {
        var pending = new List<BulkOperationContext>();

        foreach (var item in items)
        {
            if (item.Kind == BatchKind.Parallel && item.BulkOperation.ProviderOperationInstance.Dialect.TryExecuteParallel(items))
                return;

            if (item.Kind == BatchKind.Group && item.BulkOperation.ProviderOperationInstance.Dialect.TryExecuteBatched(items))
                return;

            if (item.Kind == BatchKind.BulkCopyToTemporaryTable)
            {
                item.ActiveTransaction = transaction;
                item.BulkOperation.Connection = connection;
                item.ConnectionScope = new RetryingConnectionInitializer(item.BulkOperation);
                pending.Add(item);
            }

            if (item.Kind == BatchKind.BulkCopy)
            {
                item.ActiveTransaction = transaction;
                item.BulkOperation.Connection = connection;
                item.ConnectionScope = new RetryingConnectionInitializer(item.BulkOperation);
                pending.Add(item);
            }

            if (item.Kind == BatchKind.Action)
            {
                item.ActiveTransaction = transaction;
                item.BulkOperation.Connection = connection;
                item.ConnectionScope = new RetryingConnectionInitializer(item.BulkOperation);
                pending.Add(item);
            }
        }

        if (pending.Count > 0)
        {
            pending.ForEach(x =>
            {
                x.BulkOperation.ProviderOperationInstance.Dialect.Execute(new List<BulkOperationContext> { x });
                // Only BulkCopy and Action items notify completion; temporary-table copies do not.
                if (x.Kind == BatchKind.BulkCopy || x.Kind == BatchKind.Action)
                    NotifyOperationComplete(x.BulkOperation);
            });
        }
    }

    /// <summary>
    /// Keeps only DropTemporaryTable items and takes each command from PrepareUpdateCommand,
    /// replacing the one CreateCommand returned.
    /// </summary>
    public List<DbCommand> BuildCommandList(List<BulkOperationContext> items, DbConnection connection)
    {
        var commands = new List<DbCommand>();

        foreach (var item in items)
        {
            if (item.Kind != BatchKind.DropTemporaryTable)
                continue;

            var command = connection.CreateCommand();
            command = PrepareUpdateCommand(item, command);
            commands.Add(command);
        }

        return commands;
    }

    /// <summary>
    /// Runs one item through the dialect, then raises completion for its operation even when no
    /// result callback did.
    /// </summary>
    private void ExecuteAndNotify(BulkOperationContext item)
    {
        item.BulkOperation.ProviderOperationInstance.Dialect.Execute(new List<BulkOperationContext> { item });
        NotifyOperationComplete(item.BulkOperation);
    }

    /// <summary>
    /// Serves as the Parallel.ForEach body, so Execute may run on several threads at once for
    /// different child lists.
    /// </summary>
    private void ExecuteChildContexts(BulkOperationContext item)
    {
        Execute(item.ChildContexts);
    }

    /// <summary>
    /// Timeout always comes from BatchTimeout; logging is attached only when the operation needs a
    /// stopwatch, and the SQL Server operation checks only when checkOperations is true.
    /// </summary>
    private static void ConfigureCommandSet(SqlCommandSet commandSet, BulkOperationContext item, bool checkOperations)
    {
        commandSet.CommandTimeout = item.BulkOperation.Context.BatchTimeout;
        if (item.BulkOperation.IsStopwatchRequired())
            commandSet.LogBulkOperation = item.BulkOperation;
        if (checkOperations)
            commandSet.CheckSqlServerBulkOperations = item.BulkOperation;
    }

    /// <summary>
    /// Acts only with a concurrency column: a window of rows 200–249 expects 50 staging rows, and
    /// fewer raise DbBulkOperationConcurrencyException with the window bounds. A null StagingTable
    /// passes the check, and StagingTable is cleared afterwards so the next window starts without
    /// it.
    /// </summary>
    private static void VerifyStagingTable(BulkOperationContext item)
    {
        if (item.BulkOperation.Context.HasConcurrencyColumn)
        {
            var expectedRows = item.BatchOffset - item.RowCount + 1;
            if (item.StagingTable != null && item.StagingTable.Rows.Count < expectedRows)
                throw new DbBulkOperationConcurrencyException(item.StagingTable, item.BatchIterator, item.RowCount, item.BatchOffset);
            item.StagingTable = null;
        }
    }

    /// <summary>
    /// Same check against the table handed to a result callback; StagingTable is cleared as well,
    /// though the count came from table.
    /// </summary>
    private static void VerifyResultRows(BulkOperationContext item, DataTable table)
    {
        if (item.BulkOperation.Context.HasConcurrencyColumn)
        {
            var expectedRows = item.BatchOffset - item.RowCount + 1;
            if (table.Rows.Count < expectedRows)
                throw new DbBulkOperationConcurrencyException(table, item.BatchIterator, item.RowCount, item.BatchOffset);
            item.StagingTable = null;
        }
    }

    /// <summary>
    /// Fills command through the dialect's Before and On hooks for the operation's action and
    /// returns a callback only when results must be processed; otherwise, and for any other action,
    /// it returns null. Insert and Merge callbacks only pass data on, while Update and Delete also
    /// verify row counts before notifying.
    /// </summary>
    private Action<DataTable> PrepareBatchCommand(BulkOperationContext item, DbCommand command)
    {
        Action<DataTable> callback = null;

        if (item.BulkOperation.Action == BulkOperationActionType.Insert)
        {
            item.BulkOperation.ProviderOperationInstance.Dialect.BeforeInsert(item, command);
            item.BulkOperation.ProviderOperationInstance.Dialect.OnInsert(item, command);
            // && binds tighter than ||, so output is requested when UseAudit is set or when
            // output columns exist. The Delete test always holds in this branch.
            if (item.BulkOperation.UseAudit || item.BulkOperation.Context.OutputMappings.Count > 0 && item.BulkOperation.Action != BulkOperationActionType.Delete)
            {
                callback = table =>
                {
                    item.BulkOperation.ProviderOperationInstance.Dialect.AfterInsertData(item, table);
                    NotifyOperationComplete(item.BulkOperation);
                };
            }
        }
        else if (item.BulkOperation.Action == BulkOperationActionType.Merge)
        {
            item.BulkOperation.ProviderOperationInstance.Dialect.BeforeMerge(item, command);
            item.BulkOperation.ProviderOperationInstance.Dialect.OnMerge(item, command);
            if (item.BulkOperation.UseAudit || item.BulkOperation.Context.OutputMappings.Count > 0 && item.BulkOperation.Action != BulkOperationActionType.Delete)
            {
                callback = table =>
                {
                    item.BulkOperation.ProviderOperationInstance.Dialect.AfterMergeData(item, table);
                    NotifyOperationComplete(item.BulkOperation);
                };
            }
        }
        else if (item.BulkOperation.Action == BulkOperationActionType.Update)
        {
            item.BulkOperation.ProviderOperationInstance.Dialect.BeforeUpdate(item, command);
            item.BulkOperation.ProviderOperationInstance.Dialect.OnUpdate(item, command);
            if (item.BulkOperation.UseAudit || item.BulkOperation.Context.OutputMappings.Count > 0 && item.BulkOperation.Action != BulkOperationActionType.Delete)
            {
                callback = table =>
                {
                    item.BulkOperation.ProviderOperationInstance.Dialect.AfterUpdateData(item, table);
                    VerifyResultRows(item, table);
                    NotifyOperationComplete(item.BulkOperation);
                };
            }
        }
        else if (item.BulkOperation.Action == BulkOperationActionType.Delete)
        {
            item.BulkOperation.ProviderOperationInstance.Dialect.BeforeDelete(item, command);
            item.BulkOperation.ProviderOperationInstance.Dialect.OnDelete(item, command);
            // Delete asks for a callback when auditing or when a concurrency column needs its row
            // count checked; output mappings play no part here.
            if (item.BulkOperation.UseAudit || item.BulkOperation.Context.HasConcurrencyColumn)
            {
                callback = table =>
                {
                    item.BulkOperation.ProviderOperationInstance.Dialect.AfterDeleteData(item, table);
                    VerifyResultRows(item, table);
                    NotifyOperationComplete(item.BulkOperation);
                };
            }
        }

        return callback;
    }
}
