/*
 * Drives bulk database operations described by lists of BulkOperationContext, leaving the
 * SQL-specific work to virtual Resolve and GetCommand hooks that do nothing or return null here
 * and are meant to be overridden. ExecuteBatches dispatches a list: Parallel and Batch contexts
 * fan out to their child operations and recurse back into ExecuteBatches, and the rest run one by
 * one on a connection holder from GetConnectionContainer. Those are sliced into batches of
 * Position rows, with transaction, delay, cancellation and concurrency checks around each slice. A
 * second path, used by ExecuteCommandSets and AssignConnections, prebuilds one command per batch
 * for Data contexts and sends them, along with temporary-table create and drop commands, through
 * SqlCommandSet objects. Each context carries the per-run state the hooks share: the current row
 * range in EndIndex and StartIndex, the rows in Keys, a returned WorkTable, the connection holder
 * in Schema and the transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

using GarbeNia;
using Z.Data.SqlClient;

/// <summary>
/// Base executor whose virtual members are the hook points; derived executors supply the connection
/// holder and the command text and parameters.
/// </summary>
internal class BaseActionExecutor
{
    /// <summary>
    /// Called before Bulk Copy To Table 
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveBulkCopyTableDirect(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Called before building and executing Command
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveCommandDelete(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called before building and executing Command Parameter
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveParameterDelete(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called before Bulk Deletion
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveDelete(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called after Bulk Deletion
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveDeleteExecuted(BulkOperationContext action, System.Data.DataTable dt)
    {
    }

    /// <summary>
    /// Called before Bulk Deletion from query
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveDeleteFromQuery(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Called when an error occured to drop temporary tables
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveErrorDropTemporaryTable(BulkOperationContext action)
    {
    }
    /// <summary>
    /// Called before building and executing Command
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveCommandInsert(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called before building and executing Command parameters
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveParameterInsert(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called before Bulk Insertion
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveInsert(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called after Bulk Insertion
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveInsertExecuted(BulkOperationContext action, System.Data.DataTable dt)
    {
    }

    /// <summary>
    /// Called before building and executing Command
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveCommandMerge(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called before building and executing Command Parameter
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveParameterMerge(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called before Bulk Merging
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveMerge(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called after Bulk Merging
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveMergeExecuted(BulkOperationContext action, System.Data.DataTable dt)
    {
    }

    /// <summary>
    /// Called after Bulk Action
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolvePostAction(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Called after each batch
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolvePostBatchAction(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Called before Bulk Action
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolvePreAction(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Called before each batch
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolvePreBatchAction(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Called before Synchronize
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveSynchronize(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Called before Synchronize delete
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveSynchronizeDelete(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Called to retrieve command for creating temporary table 
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual System.Data.Common.DbCommand GetCommandTemporaryTableCreate(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
        return null;
    }

    /// <summary>
    /// Called to retrieve command for creating temporary table 
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual System.Data.Common.DbCommand GetCommandTemporaryTableCreate(BulkOperationContext action)
    {
        return null;
    }

    /// <summary>
    /// Called for creating temporary table 
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveTemporaryTableCreate(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Builds the drop command for a TempTableDrop context; CreateTemporaryTableDropCommands stores
    /// whatever this returns in place of the command it passed in, so an override has to return a
    /// command rather than only fill the argument.
    /// </summary>
    public virtual System.Data.Common.DbCommand GetCommandTemporaryTableDrop(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
        return null;
    }

    public virtual System.Data.Common.DbCommand GetCommandTemporaryTableDrop(BulkOperationContext action)
    {
        return null;
    }

    /// <summary>
    /// Hook run by ExecuteBatches for a context whose Provider is TempTableDrop; empty in the base.
    /// </summary>
    public virtual void ResolveTemporaryTableDrop(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Hook run by ExecuteBatches for a TempTableInsert context; AssignConnections sends each such
    /// context there as its own single-element list.
    /// </summary>
    public virtual void ResolveTemporaryTableInsert(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Called before building and executing Command
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveCommandUpdate(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called before building and executing Command Parameter
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveParameterUpdate(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called before Bulk Updating
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveUpdate(BulkOperationContext action, System.Data.Common.DbCommand command)
    {
    }

    /// <summary>
    /// Called after Bulk Updating
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveUpdateExecuted(BulkOperationContext action, System.Data.DataTable dt)
    {
    }

    /// <summary>
    /// Called before Bulk Update from query
    /// </summary>
    /// <response>Bulk operation action</response>
    public virtual void ResolveUpdateFromQuery(BulkOperationContext action)
    {
    }

    /// <summary>
    /// Blocks the calling thread for BatchDelayInterval. ExecuteBatches calls it only before the
    /// second and later batches, and only when the interval is positive, so a single-batch run
    /// never waits.
    /// </summary>
    public void ApplyBatchDelay(BulkOperationContext context, BulkOperation operation)
    {
        Thread.Sleep(operation.BatchDelayInterval);
    }

    /// <summary>
    /// Decides from the first context alone. If its Provider is Parallel, every context in the list
    /// has its ChildOperations run through ExecuteBatches concurrently and true is returned after
    /// all have finished; otherwise nothing runs and the result is false. An empty list fails on
    /// the index access.
    /// </summary>
    public bool ResolveInParallel(List<BulkOperationContext> operations)
    {
        var first = operations[0];
        if (first.Provider == DatabaseKind.Parallel)
        {
            // Parallel.ForEach blocks until every iteration ends and wraps exceptions thrown by
            // the children in an AggregateException; each child list calls GetConnectionContainer
            // separately on the sequential path.
            Parallel.ForEach(operations, operation => ExecuteBatches(operation.ChildOperations));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Like ResolveInParallel, looks only at the first context. For the Batch kind it pulls rows
    /// from its Entities in slices requested with Position, hands each slice to every child context
    /// as their Entities, and runs the children through ExecuteBatches before fetching the next
    /// slice; other kinds return false untouched.
    /// </summary>
    public bool ResolveBatchedQuery(List<BulkOperationContext> operations)
    {
        var action = operations[0];
        if (action.Provider == DatabaseKind.Batch)
        {
            // initialize data and destination
            if (action.Entities.Count == -1)
            {
                // A Count of -1 marks a source whose size is not known up front, so slices are
                // fetched until the source gives a null or short slice.
                while (true)
                {
                    // A null result skips running the children and ends the loop just below.
                    var data = action.Entities.GetNextBatch(action.Position);
                    if (data != null)
                    {
                        // Every child context receives the same slice object as its Entities.
                        action.ChildOperations.ForEach(m => m.Entities = data);
                        ExecuteBatches(action.ChildOperations);
                    }

                    // Stops on a null slice, or once the returned slice's Position is below
                    // Position - 1; e.g. with Position 1000, a slice reporting 499 ends the loop
                    // after it has been executed.
                    if (data == null || data.Position < action.Position - 1)
                        break;
                }
            }

            // initialize data and destination
            else if (action.Entities.Count > action.Position)
            {
                // Taken when there are more rows than one slice holds. The loop ends only when
                // Entities.Position reaches Count - 1, so it relies on GetNextBatch moving that
                // position forward on each call.
                while (action.Entities.Position < action.Entities.Count - 1)
                {
                    var batch = action.Entities.GetNextBatch(action.Position);

                    action.ChildOperations.ForEach(m => m.Entities = batch);
                    ExecuteBatches(action.ChildOperations);
                }
            }

            // initialize data and destination
            else
            {
                // A Count from 0 up to Position fits in one slice, so one fetch and one run of the
                // children suffice.
                var data = action.Entities.GetNextBatch(action.Position);
                action.ChildOperations.ForEach(m => m.Entities = data);
                ExecuteBatches(action.ChildOperations);
            }

            return true;
        }

        return false;
    }

    public Dictionary<string, object> GetOperationValues(BulkOperation action)
    {
        return null;
    }

    /// <summary>
    /// Runs a list of contexts, using the first context's transaction, transaction type, connection
    /// holder and log settings for the whole list. Parallel and Batch heads are handed off first;
    /// anything else goes through the sequential path below on one connection holder and at most
    /// one operation-level transaction.
    /// </summary>
    public void ExecuteBatches(List<BulkOperationContext> actions)
    {
        // An empty list fails here on the index access.
        var first = actions[0];

        #region Parallel
        // Returns early when the first context fanned out, so the sequential code never sees a
        // Parallel or Batch context at the head of the list.
        if (ResolveInParallel(actions))
            return;
        #endregion

        #region Batched
        if (ResolveBatchedQuery(actions))
            return;
        #endregion

        #region Sequential (Insert, Update, Merge, Delete)
        // The holder is disposed at the end of the using block, after commit or rollback.
        // GetConnectionContainer returns null in the base, so a derived executor must supply a
        // holder whose Connection is usable.
        using (var db = GetConnectionContainer(first))
        {
            var transaction = first.Operation.Transaction; // set the custom transaction when exist
            var markTransaction = false;

            // ByOperation or ByThread
            if (first.Operation.InternalTransactionType == InternalTransactionType.ByOperation || first.Operation.InternalTransactionType == InternalTransactionType.ByThread)
            {
                // For ByOperation and ByThread the executor opens its own transaction over the
                // whole list, replacing any custom transaction, and markTransaction records that
                // it owns the commit or rollback.
                transaction = db.Connection.BeginTransaction();
                markTransaction = true;
            }

            try
            {
                foreach (var action in actions)
                {
                    // Cancellation is checked before each context and again before each batch, so
                    // a cancel takes effect between batches rather than in the middle of a hook.
                    action.Operation.CancelToken.ThrowIfCancellationRequested();

                    // Every context in the list gets the same holder and transaction, which the
                    // hooks read from Schema and Transaction.
                    action.Schema = db;
                    action.Transaction = transaction;
                    var type = action.Operation.ActionType;

                    #region Insert, Update, Merge
                    // Row-based Insert, Update, Merge, Delete and Synchronize run here for Data
                    // and DirectData providers. The two FromQuery types and all temporary-table
                    // and bulk-copy kinds go to the else branch.
                    if ((action.Provider == DatabaseKind.Data || action.Provider == DatabaseKind.DirectData)
                        && type != BulkOperationActionType.DeleteFromQuery && type != BulkOperationActionType.UpdateFromQuery)
                    {
                        #region BulkOperationCommandType.Synchronize
                        if (type == BulkOperationActionType.Synchronize)
                        {
                            // Synchronize first runs this hook, then each of its batches goes
                            // through the Merge branch, and ResolveSynchronizeDelete runs after
                            // the last batch.
                            ResolveSynchronize(action);
                        }
                        #endregion

                        #region init
                        // pos is the index of the first row of the current batch, nextBatchRows
                        // the offset of a streamed table, and minRows the total row count for
                        // DirectData.
                        var pos = 0;
                        var nextBatchRows = 0;
                        var minRows = 0;
                        DataRowSource nextBatch = null;
                        var hasNext = true;
                        #endregion

                        // One command object is reused across all batches of this context, so its
                        // text and parameters can be kept when the batch shape does not change.
                        using (var cmd = db.Connection.CreateCommand())
                        {
                            cmd.CommandTimeout = action.Operation.Options.BatchTimeout;
                            cmd.Transaction = action.Transaction;

                            // Runs once per context, before any batch.
                            ResolvePreAction(action);

                            // DirectData takes its row total from Count when that is positive,
                            // otherwise from Entities.Position + 1; e.g. Count 0 with
                            // Entities.Position 41 gives 42 rows.
                            if (action.Provider == DatabaseKind.DirectData)
                                minRows = action.Entities.Count > 0 ? action.Entities.Count : action.Entities.Position + 1;

                            while (hasNext)
                            {
                                action.Operation.CancelToken.ThrowIfCancellationRequested();

                                // begin by batch transaction
                                if (action.Operation.InternalTransactionType == InternalTransactionType.ByBatch)
                                {
                                    // ByBatch opens a new transaction for each batch and attaches
                                    // it to the reused command; it is committed at the end of the
                                    // same iteration.
                                    transaction = db.Connection.BeginTransaction();
                                    cmd.Transaction = transaction;
                                    markTransaction = true;
                                }

                                #region init Current data and destination
                                // A Data source with Count -1 is read as a DataReaderSource, one
                                // table per pass via ReadTable(Position), and an empty table ends
                                // the loop. nextBatchRows keeps the absolute offset of that
                                // table's first row.
                                if (action.Provider == DatabaseKind.Data && action.Entities.Count == -1)
                                {
                                    nextBatchRows = pos;
                                    nextBatch = ((DataReaderSource)action.Entities).ReadTable(action.Position);
                                    if (nextBatch.Count == 0)
                                        break;
                                }
                                #endregion

                                // There is no pause before the first batch (pos 0), and later
                                // batches wait only when the interval is positive.
                                if (pos != 0 && action.Operation.BatchDelayInterval > 0)
                                {
                                    ApplyBatchDelay(action, action.Operation);
                                }

                                // Keys is the streamed table when one was read, otherwise the
                                // whole Entities source; the row range below indexes into it.
                                action.Keys = nextBatch ?? action.Entities;
                                int minBatch = pos;
                                // Last row index of this batch, capped by the rows available. With
                                // Position 1000 and 2500 counted rows, pos 0 gives 999, pos 1000
                                // gives 1999 and pos 2000 gives min(3000, 2500) - 1 = 2499. A
                                // streamed table of 300 rows read at pos 2000 gives min(3000,
                                // 2300) - 1 = 2299.
                                int maxBatch = action.Provider == DatabaseKind.Data ? Math.Min(pos + action.Position, nextBatchRows + action.Keys.Count) - 1 : Math.Min(pos + action.Position, minRows) - 1;

                                // EndIndex receives the first row index and StartIndex the last;
                                // the hooks and the concurrency checks read the range through
                                // these two names.
                                action.EndIndex = minBatch;
                                action.StartIndex = maxBatch;

                                ResolvePreBatchAction(action);

                                #region cmd.CommandText build
                                // The command is rebuilt on the first batch, when DynamicSql is
                                // set, or when the batch size differs from Position. In the
                                // 2500-row example, only the batches at pos 0 and pos 2000 (500
                                // rows) clear the command; the batch at pos 1000 keeps the earlier
                                // text.
                                var rebuild = pos == 0 || action.Operation.DynamicSql || ((maxBatch - minBatch + 1) != (action.Position));
                                if (rebuild)
                                {
                                    // Clearing both leaves an empty command for the ResolveCommand
                                    // hook. When not rebuilt, the previous batch's text and
                                    // parameters stay and only the parameter hook and the action
                                    // hook run.
                                    cmd.CommandText = "";
                                    cmd.Parameters.Clear();
                                }
                                #endregion

                                #region Insert
                                // Each type runs its hooks in fixed order: the command hook (only
                                // on rebuild), then the parameter hook, then the hook named after
                                // the action.
                                if (type == BulkOperationActionType.Insert)
                                {
                                    if (rebuild)
                                        ResolveCommandInsert(action, cmd);
                                    ResolveParameterInsert(action, cmd);
                                    ResolveInsert(action, cmd);
                                }
                                #endregion

                                #region Update
                                else if (type == BulkOperationActionType.Update)
                                {
                                    if (rebuild)
                                        ResolveCommandUpdate(action, cmd);
                                    ResolveParameterUpdate(action, cmd);
                                    ResolveUpdate(action, cmd);

                                    // With ConcurrencyControl, a WorkTable left by the hooks must
                                    // hold at least as many rows as the batch covers. A 1000-row
                                    // batch (indexes 0 to 999) with 998 rows in WorkTable throws
                                    // DbBulkOperationConcurrencyException carrying the table, the
                                    // keys and the range. Resetting WorkTable to null stops the
                                    // next batch from being checked against stale rows.
                                    if (action.Operation.Options.ConcurrencyControl)
                                    {
                                        var rows = action.StartIndex - action.EndIndex + 1;
                                        // A null WorkTable skips the check.
                                        if (action.WorkTable != null && action.WorkTable.Rows.Count < rows)
                                            throw new DbBulkOperationConcurrencyException(action.WorkTable, action.Keys, action.EndIndex, action.StartIndex);
                                        action.WorkTable = null;
                                    }
                                }
                                #endregion

                                #region Delete
                                else if (type == BulkOperationActionType.Delete)
                                {
                                    if (rebuild)
                                        ResolveCommandDelete(action, cmd);
                                    ResolveParameterDelete(action, cmd);
                                    ResolveDelete(action, cmd);

                                    // Same row-count check as Update, on whatever rows the delete
                                    // hooks left in WorkTable.
                                    if (action.Operation.Options.ConcurrencyControl)
                                    {
                                        var rows = action.StartIndex - action.EndIndex + 1;
                                        if (action.WorkTable != null && action.WorkTable.Rows.Count < rows)
                                            throw new DbBulkOperationConcurrencyException(action.WorkTable, action.Keys, action.EndIndex, action.StartIndex);
                                        action.WorkTable = null;
                                    }
                                }
                                #endregion

                                #region Merge
                                else if (type == BulkOperationActionType.Merge || action.Operation.ActionType == BulkOperationActionType.Synchronize)
                                {
                                    // Synchronize also lands here because the Merge test includes
                                    // it, so each Synchronize batch is built and run through the
                                    // merge hooks.
                                    if (rebuild)
                                        ResolveCommandMerge(action, cmd);
                                    ResolveParameterMerge(action, cmd);
                                    ResolveMerge(action, cmd);

                                    if (action.Operation.Options.ConcurrencyControl)
                                    {
                                        var rows = action.StartIndex - action.EndIndex + 1;
                                        if (action.WorkTable != null && action.WorkTable.Rows.Count < rows)
                                            throw new DbBulkOperationConcurrencyException(action.WorkTable, action.Keys, action.EndIndex, action.StartIndex);
                                        action.WorkTable = null;
                                    }
                                }
                                #endregion
                                else
                                {
                                    // Any other action type ends the whole list; the general catch
                                    // below drops temporary tables, rolls back and rethrows.
                                    throw new Exception("Unsupported Action");
                                }

                                // Runs after the type-specific hooks and the concurrency check,
                                // still inside a per-batch transaction when one is used.
                                ResolvePostBatchAction(action);

                                // pos advances by a full Position even after a short last batch:
                                // with 2500 rows it goes 0, 1000, 2000, 3000, and the DirectData
                                // test 3000 < 2500 then ends the loop.
                                pos += action.Position;

                                // end by batch transaction
                                if (action.Operation.InternalTransactionType == InternalTransactionType.ByBatch)
                                {
                                    // Commits the transaction opened at the top of this iteration.
                                    // Setting markTransaction to false stops the operation-level
                                    // commit and the rollbacks from touching it again.
                                    cmd.Transaction.Commit();
                                    markTransaction = false;
                                }


                                // A counted Data source stops once pos reaches Count. A streamed
                                // one (Count -1) keeps going while a table was read, and ends only
                                // through the empty-table break above.
                                if (action.Provider == DatabaseKind.Data)
                                    hasNext = pos < action.Entities.Count || nextBatch != null;
                                else
                                    hasNext = pos < minRows;
                            }

                            // Runs once, after all batches of this context.
                            ResolvePostAction(action);
                        }

                        #region BulkOperationCommandType.Synchronize
                        if (type == BulkOperationActionType.Synchronize)
                        {
                            // Runs after all merge batches of the Synchronize have finished.
                            ResolveSynchronizeDelete(action);
                        }
                        #endregion
                    }
                    #endregion
                    #region TempTable
                    else
                    {
                        // Non-row contexts run a single hook with no batching; a provider and type
                        // matching none of these branches does nothing.
                        if (action.Provider == DatabaseKind.Data && type == BulkOperationActionType.DeleteFromQuery)
                        {
                            ResolveDeleteFromQuery(action);
                        }
                        else if (action.Provider == DatabaseKind.Data && type == BulkOperationActionType.UpdateFromQuery)
                        {
                            ResolveUpdateFromQuery(action);
                        }
                        else if (action.Provider == DatabaseKind.BulkCopy)
                        {
                            ResolveBulkCopyTableDirect(action);
                        }
                        else if (action.Provider == DatabaseKind.TempTableCreate)
                        {
                            ResolveTemporaryTableCreate(action);
                        }
                        else if (action.Provider == DatabaseKind.TempTableInsert)
                        {
                            ResolveTemporaryTableInsert(action);
                        }
                        else if (action.Provider == DatabaseKind.TempTableDrop)
                        {
                            ResolveTemporaryTableDrop(action);
                        }
                    }
                    #endregion
                }

                // end by operation transaction
                if (markTransaction && transaction.Connection != null)
                {
                    // Commits the transaction the executor began, once, after every context
                    // succeeded. A custom transaction is left to its owner because markTransaction
                    // stays false for it, and a SqlTransaction reports a null Connection once it
                    // has completed, which skips the commit.
                    transaction.Commit();
                    markTransaction = false;
                }
            }
            catch (SqlException ex)
            {
                // Rolls back first, then turns the handled error numbers into exceptions with
                // guidance messages that keep the SqlException as the inner exception; other SQL
                // errors are logged and rethrown unchanged. Only one catch clause handles a given
                // exception, so the temporary-table cleanup in the next clause is not reached from
                // here.
                if (markTransaction && transaction.Connection != null)
                    transaction.Rollback();

                // Timeout
                if (ex.Number == -2)
                {
                    // IsGlobal only selects the wording of the timeout message.
                    if (first.Operation.IsGlobal)
                        throw new Exception("A timeout error occured. Please increase the timeout globally: ctx.Database.CommandTimeout = 60; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = 60; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = 60);", ex);

                    throw new Exception("A timeout error occured. Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = 60; or by operation: bulkOperation.BatchTimeout = 60;", ex);
                }
                // Duplicate key found
                if (ex.Number == 8672)
                {
                    throw new Exception("An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", ex);
                }
                // OUTPUT clause cannot specify column with function
                if (ex.Number == 4186)
                {
                    throw new Exception("An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;", ex);
                }

                if (first.Operation != null || first.Operation.UseLogDump)
                {
                    first.Operation.LogSqlExceptionComplete(ex);
                }

                // Rethrows with the original stack trace.
                throw;
            }
            catch (Exception ex)
            {
                // Handles every non-SQL failure, including OperationCanceledException from the
                // cancellation checks and DbBulkOperationConcurrencyException. Each context with a
                // non-empty ColumnNameCache first gets its temporary tables dropped, then the
                // executor's transaction is rolled back and the exception is logged.
                foreach (var action in actions)
                {
                    if (action.ColumnNameCache.Value.Count > 0)
                        ResolveErrorDropTemporaryTable(action);
                }

                // Rollback
                if (markTransaction && transaction.Connection != null)
                    transaction.Rollback();

                if (first.Operation != null || first.Operation.UseLogDump)
                {
                    first.Operation.LogException(ex);
                }

                // Rethrows with the original stack trace.
                throw;
            }
        }
        #endregion
    }

    /// <summary>
    /// The base returns null; ExecuteBatches disposes whatever is returned and reads its
    /// Connection.
    /// </summary>
    public virtual ConnectionHolder GetConnectionContainer(BulkOperationContext action)
    {
        return null;
    }

    /// <summary>
    /// Sends all row batches of the Data contexts as one command set, then the temporary-table
    /// create commands as a second set, on the caller's connection and transaction. Timeout and
    /// logging for both sets come from the first context's operation; with an empty list both sets
    /// execute with no commands and nothing is configured. cn must be a SqlConnection and the
    /// transaction a SqlTransaction or null, or the casts throw InvalidCastException.
    /// </summary>
    public void ExecuteCommandSets(DbConnection cn, DbTransaction transaction, List<BulkOperationContext> batchActions)
    {
        var commands = CreateActionCommands(cn, batchActions);
        // No transaction is started, committed or rolled back here; that stays with the caller.
        var cmdSet = new SqlCommandSet() { Connection = (SqlConnection)cn, Transaction = (SqlTransaction)transaction };
        if (batchActions.Count > 0)
        {
            var options = batchActions[0].Operation.Options;
            cmdSet.CommandTimeout = options.BatchTimeout;

            var operation = batchActions[0].Operation;
            if (operation.Log != null || operation.UseLogDump)
                cmdSet.LogBulkOperation = operation;
        }

        foreach (var command in commands)
        {
            // Each batch command travels with its callback, or null. When invoked with a
            // DataTable, the callback runs the matching Executed hook, then audit and concurrency
            // handling for that batch.
            cmdSet.Add((SqlCommand)command.Item1, command.Item2);
        }
        cmdSet.Execute();

        // The create commands are built and sent only after the action command set has executed.
        var commands1 = CreateTemporaryTableCreateCommands(cn, batchActions);
        var cmdSet1 = new SqlCommandSet() { Connection = (SqlConnection)cn, Transaction = (SqlTransaction)transaction };
        if (batchActions.Count > 0)
        {
            var options = batchActions[0].Operation.Options;
            cmdSet1.CommandTimeout = options.BatchTimeout;

            var operation = batchActions[0].Operation;
            if (operation.Log != null || operation.UseLogDump)
                cmdSet1.LogBulkOperation = operation;
        }

        foreach (var command in commands1)
        {
            cmdSet1.Add((SqlCommand)command.Item1, command.Item2);
        }
        cmdSet1.Execute();
    }

    /// <summary>
    /// Only forwards to AssignConnections.
    /// </summary>
    public void PrepareOperations(DbConnection cn, DbTransaction transaction, List<BulkOperationContext> batchActions)
    {
        AssignConnections(cn, transaction, batchActions);
    }

    /// <summary>
    /// Builds the drop commands for TempTableDrop contexts and sends them as one set, with the
    /// first context's timeout and logging; unlike the create set, no callbacks are attached.
    /// </summary>
    public void ExecuteTemporaryTableDrops(DbConnection cn, DbTransaction transaction, List<BulkOperationContext> batchActions)
    {
        var commands = CreateTemporaryTableDropCommands(batchActions, cn);
        var cmdSet = new SqlCommandSet() { Connection = (SqlConnection)cn, Transaction = (SqlTransaction)transaction };

        if (batchActions.Count > 0)
        {
            var options = batchActions[0].Operation.Options;
            cmdSet.CommandTimeout = options.BatchTimeout;

            var operation = batchActions[0].Operation;
            if (operation.Log != null || operation.UseLogDump)
                cmdSet.LogBulkOperation = operation;
        }

        foreach (var command in commands)
        {
            cmdSet.Add((SqlCommand)command);
        }
        cmdSet.Execute();
    }

    /// <summary>
    /// Creates one command per TempTableCreate context and skips all others. The hook is called on
    /// the context's own executor, reached through Operation.ActionExecutor.BaseActionExecutor, so
    /// overrides there apply even when this method runs on another instance.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> CreateTemporaryTableCreateCommands(DbConnection cn, List<BulkOperationContext> actions)
    {
        var commands = new List<Tuple<DbCommand, Action<DataTable>>>();

        foreach (var action in actions)
        {
            if (action.Provider != DatabaseKind.TempTableCreate)
                continue;

            DbCommand cmd = cn.CreateCommand();
            // The returned command is discarded and cmd itself is queued, so the hook has to fill
            // cmd in place.
            action.Operation.ActionExecutor.BaseActionExecutor.GetCommandTemporaryTableCreate(action, cmd);
            commands.Add(new Tuple<DbCommand, Action<DataTable>>(cmd, null));
        }
        return commands;
    }

    /// <summary>
    /// Turns every Data context into one prebuilt command per batch of Position rows, each paired
    /// with a callback or null; other providers add nothing. With an Entities.Count of 0 or -1 the
    /// loop never runs, and Position must be positive for pos to advance.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> CreateActionCommands(DbConnection cn, List<BulkOperationContext> actions)
    {
        List<Tuple<DbCommand, Action<DataTable>>> commands = new List<Tuple<DbCommand, Action<DataTable>>>();
        foreach (var action in actions)
        {
            if (action.Provider != DatabaseKind.Data)
            {
                continue;
            }

            // One callback per type is created on first need and reused by every batch of this
            // context, which is why the range wrapper further down is needed.
            Action<DataTable> onInsert = null;
            Action<DataTable> onMerge = null;
            Action<DataTable> onUpdate = null;
            Action<DataTable> onDelete = null;

            var pos = 0;
            while (pos < action.Entities.Count)
            {
                // For 2500 rows and Position 1000 this yields three commands with ranges 0 to 999,
                // 1000 to 1999 and 2000 to 2499, held in EndIndex and StartIndex while the hooks
                // build each command.
                action.Keys = action.Entities;
                action.EndIndex = pos;
                action.StartIndex = Math.Min(pos + action.Position, action.Keys.Count) - 1;

                var commander = cn.CreateCommand();
                Action<DataTable> method = null;

                if (action.Operation.ActionType == BulkOperationActionType.Insert)
                {
                    action.Operation.ActionExecutor.BaseActionExecutor.ResolveCommandInsert(action, commander);
                    action.Operation.ActionExecutor.BaseActionExecutor.ResolveParameterInsert(action, commander);

                    // && binds tighter than ||, so a callback is attached when auditing is on or
                    // output columns are requested; the Delete test is always true inside this
                    // Insert branch.
                    if (action.Operation.UseAudit || action.Operation.Options.OutputColumns.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
                    {
                        // The callback runs the executed hook with the returned table, copies
                        // audit entries into AuditEntryList when auditing is on, and raises
                        // ElementExecuted.
                        method = onInsert ?? (onInsert = new Action<DataTable>(data =>
                        {
                            action.Operation.ActionExecutor.BaseActionExecutor.ResolveInsertExecuted(action, data);
                            if (action.Operation.UseAudit)
                                action.Operation.AuditEntryList = action.Operation.AuditEntries.ToList();
                            if (action.Operation.ElementExecuted != null)
                                action.Operation.ElementExecuted(action.Operation);
                        }));
                    }
                }
                else if (action.Operation.ActionType == BulkOperationActionType.Merge)
                {
                    action.Operation.ActionExecutor.BaseActionExecutor.ResolveCommandMerge(action, commander);
                    action.Operation.ActionExecutor.BaseActionExecutor.ResolveParameterMerge(action, commander);

                    if (action.Operation.UseAudit || action.Operation.Options.OutputColumns.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
                    {
                        method = onMerge ?? (onMerge = new Action<DataTable>(data =>
                        {
                            action.Operation.ActionExecutor.BaseActionExecutor.ResolveMergeExecuted(action, data);
                            if (action.Operation.UseAudit)
                                action.Operation.AuditEntryList = action.Operation.AuditEntries.ToList();
                            if (action.Operation.ElementExecuted != null)
                                action.Operation.ElementExecuted(action.Operation);
                        }));
                    }
                }
                else if (action.Operation.ActionType == BulkOperationActionType.Update)
                {
                    action.Operation.ActionExecutor.BaseActionExecutor.ResolveCommandUpdate(action, commander);
                    action.Operation.ActionExecutor.BaseActionExecutor.ResolveParameterUpdate(action, commander);

                    // Update also gets a callback for ConcurrencyControl alone, because its
                    // row-count check lives inside the callback.
                    if (action.Operation.UseAudit || action.Operation.Options.OutputColumns.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete || action.Operation.Options.ConcurrencyControl)
                    {
                        method = onUpdate ?? (onUpdate = new Action<DataTable>(data =>
                        {
                            action.Operation.ActionExecutor.BaseActionExecutor.ResolveUpdateExecuted(action, data);

                            if (action.Operation.Options.ConcurrencyControl)
                            {
                                var rows = action.StartIndex - action.EndIndex + 1;
                                // Checks the returned table itself rather than WorkTable: a
                                // 500-row batch that gets back 497 rows throws.
                                if (data.Rows.Count < rows)
                                    throw new DbBulkOperationConcurrencyException(data, action.Keys, action.EndIndex, action.StartIndex);
                                action.WorkTable = null;
                            }

                            if (action.Operation.UseAudit)
                                action.Operation.AuditEntryList = action.Operation.AuditEntries.ToList();
                            if (action.Operation.ElementExecuted != null)
                                action.Operation.ElementExecuted(action.Operation);
                        }));
                    }
                }
                else if (action.Operation.ActionType == BulkOperationActionType.Delete)
                {
                    action.Operation.ActionExecutor.BaseActionExecutor.ResolveCommandDelete(action, commander);
                    action.Operation.ActionExecutor.BaseActionExecutor.ResolveParameterDelete(action, commander);

                    // Delete attaches a callback only for auditing or ConcurrencyControl; output
                    // columns alone give none.
                    if (action.Operation.UseAudit || action.Operation.Options.ConcurrencyControl)
                    {
                        method = onDelete ?? (onDelete = new Action<DataTable>(data =>
                        {
                            action.Operation.ActionExecutor.BaseActionExecutor.ResolveDeleteExecuted(action, data);

                            if (action.Operation.Options.ConcurrencyControl)
                            {
                                var rows = action.StartIndex - action.EndIndex + 1;
                                if (data.Rows.Count < rows)
                                    throw new DbBulkOperationConcurrencyException(data, action.Keys, action.EndIndex, action.StartIndex);
                                action.WorkTable = null;
                            }

                            if (action.Operation.UseAudit)
                                action.Operation.AuditEntryList = action.Operation.AuditEntries.ToList();
                            if (action.Operation.ElementExecuted != null)
                                action.Operation.ElementExecuted(action.Operation);
                        }));
                    }
                }

                // EndIndex and StartIndex are overwritten by each later batch before any command
                // runs, so without this the shared callback would check every batch against the
                // last range (2000 to 2499 in the example above). The wrapper captures this
                // batch's pair and restores it before calling the shared callback.
                if (method != null && action.Operation.Options.ConcurrencyControl)
                {
                    var batchFirst = action.EndIndex;
                    var batchLast = action.StartIndex;
                    var shared = method;
                    method = data =>
                    {
                        action.EndIndex = batchFirst;
                        action.StartIndex = batchLast;
                        shared(data);
                    };
                }

                commands.Add(new Tuple<DbCommand, Action<DataTable>>(commander, method));
                pos += action.Position;
            }
        }

        return commands;
    }

    /// <summary>
    /// When the first context is Parallel or Batch, hands the whole list to ResolveInParallel or
    /// ResolveBatchedQuery and returns; those checks look at operations[0], not at the current
    /// context. TempTableInsert, BulkCopy and DirectData contexts get the caller's transaction and
    /// connection plus a RetryingSqlConnectionOpener as Schema, then each runs alone. Data contexts
    /// are not run here; ExecuteCommandSets builds their commands.
    /// </summary>
    public void AssignConnections(DbConnection cn, DbTransaction transaction, List<BulkOperationContext> operations)
    {
        List<BulkOperationContext> deleteOperations = new List<BulkOperationContext>();
        foreach (var action in operations)
        {
            if (action.Provider == DatabaseKind.Parallel)
            {
                if (action.Operation.ActionExecutor.BaseActionExecutor.ResolveInParallel(operations))
                    return;
            }

            if (action.Provider == DatabaseKind.Batch)
            {
                if (action.Operation.ActionExecutor.BaseActionExecutor.ResolveBatchedQuery(operations))
                    return;
            }

            if (action.Provider == DatabaseKind.TempTableInsert)
            {
                action.Transaction = transaction;
                action.Operation.Connection = cn;
                // ExecuteBatches assigns Schema again, from GetConnectionContainer, to every
                // context on its sequential path.
                action.Schema = new RetryingSqlConnectionOpener(action.Operation);
                deleteOperations.Add(action);
            }

            if (action.Provider == DatabaseKind.BulkCopy)
            {
                action.Transaction = transaction;
                action.Operation.Connection = cn;
                action.Schema = new RetryingSqlConnectionOpener(action.Operation);
                deleteOperations.Add(action);
            }

            if (action.Provider == DatabaseKind.DirectData)
            {
                action.Transaction = transaction;
                action.Operation.Connection = cn;
                action.Schema = new RetryingSqlConnectionOpener(action.Operation);
                deleteOperations.Add(action);
            }
        }

        if (deleteOperations.Count > 0)
            deleteOperations.ForEach(action =>
            {
                // Each context runs as its own single-element list, so it gets separate
                // transaction handling in ExecuteBatches, and a failure stops the contexts after
                // it.
                action.Operation.ActionExecutor.BaseActionExecutor.ExecuteBatches(new List<BulkOperationContext> { action });

                if (action.Provider == DatabaseKind.BulkCopy || action.Provider == DatabaseKind.DirectData)
                {
                    // BulkCopy and DirectData report audit entries and raise ElementExecuted here
                    // after they run; TempTableInsert does not.
                    if (action.Operation.UseAudit)
                        action.Operation.AuditEntryList = action.Operation.AuditEntries.ToList();
                    if (action.Operation.ElementExecuted != null)
                        action.Operation.ElementExecuted(action.Operation);
                }
            });
    }

    /// <summary>
    /// Creates one drop command per TempTableDrop context on db and ignores other providers.
    /// </summary>
    public List<DbCommand> CreateTemporaryTableDropCommands(List<BulkOperationContext> actions, DbConnection db)
    {
        var commands = new List<DbCommand>();

        foreach (var action in actions)
        {
            if (action.Provider == DatabaseKind.TempTableDrop)
            {
                var cmd = db.CreateCommand();
                // The hook's return value replaces cmd, so the base implementation would queue a
                // null entry.
                cmd = GetCommandTemporaryTableDrop(action, cmd);
                commands.Add(cmd);
            }
        }
        return commands;
    }
}
