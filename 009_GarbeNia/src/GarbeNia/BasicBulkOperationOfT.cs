using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;

namespace GarbeNia
{
    #region BasicBulkOperation

    /// <summary>The basic bulk operation.</summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    [Obsolete("Use BulkOperation class instead. This class will be removed at the start of 2019.")]
    public class BasicBulkOperation<TEntity> : IDisposable
        where TEntity : class
    {
        /// <summary>
        /// Every property below reads or writes this one inner operation, so all calls on a wrapper
        /// share its connection, transaction, data source, mappings and action type.
        /// </summary>
        internal readonly BulkOperation<TEntity> Operation = new BulkOperation<TEntity>();

        #region Constructors

        public BasicBulkOperation()
        {
            // This hands the mapping list itself to the inner operation, not a copy, so mappings
            // added to ColumnMappings later are seen when the operation runs.
            Operation.ExpressionMappings = Mappings;
        }

        #endregion

        /// <summary>
        /// This is created before the constructor body runs, so the list already exists when it is
        /// passed on in the constructor.
        /// </summary>
        internal List<BasicColumnMapping<TEntity>> Mappings = new List<BasicColumnMapping<TEntity>>();

        /// <summary>Gets the column mappings.</summary>
        /// <value>The column mappings.</value>
        public List<BasicColumnMapping<TEntity>> ColumnMappings
        {
            [DebuggerStepThrough]
            get { return Mappings; }
            [DebuggerStepThrough]
            set { Mappings = value; Operation.ExpressionMappings = value; }
        }

        /// <summary>Gets or sets the batch size.</summary>
        /// <value>The size of the batch.</value>
        public int BatchSize
        {
            [DebuggerStepThrough]
            get { return Operation.BatchSize; }
            [DebuggerStepThrough]
            set { Operation.BatchSize = value; }
        }

        /// <summary>Gets the advanced.</summary>
        /// <value>The advanced.</value>
        public BulkOperation<TEntity> Advanced
        {
            // This returns the live inner operation, not a copy, so settings changed through it
            // also change this wrapper's behaviour.
            [DebuggerStepThrough]
            get { return Operation; }
        }

        /// <summary>Gets or sets the column input expression.</summary>
        /// <value>The column input expression.</value>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            [DebuggerStepThrough]
            get { return Operation.ColumnInputExpression; }
            [DebuggerStepThrough]
            set { Operation.ColumnInputExpression = value; }
        }

        /// <summary>Gets or sets the column output expression.</summary>
        /// <value>The column output expression.</value>
        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            [DebuggerStepThrough]
            get { return Operation.ColumnOutputExpression; }
            [DebuggerStepThrough]
            set { Operation.ColumnOutputExpression = value; }
        }

        /// <summary>Gets or sets the column primary key expression.</summary>
        /// <value>The column primary key expression.</value>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            [DebuggerStepThrough]
            get { return Operation.ColumnPrimaryKeyExpression; }
            [DebuggerStepThrough]
            set { Operation.ColumnPrimaryKeyExpression = value; }
        }

        /// <summary>Gets or sets the connection.</summary>
        /// <value>The connection.</value>
        public DbConnection Connection
        {
            [DebuggerStepThrough]
            get { return Operation.Connection; }
            [DebuggerStepThrough]
            set { Operation.Connection = value; }
        }

        /// <summary>Gets or sets the data source.</summary>
        /// <value>The data source.</value>
        public object DataSource
        {
            [DebuggerStepThrough]
            get { return Operation.DataSource; }
            // The data source stays on the operation after a call returns. A later call with no
            // arguments reuses the last list assigned.
            [DebuggerStepThrough]
            set { Operation.DataSource = value; }
        }

        /// <summary>Gets or sets the name of the destination table.</summary>
        /// <value>The name of the destination table.</value>
        public string DestinationTableName
        {
            [DebuggerStepThrough]
            get { return Operation.DestinationTableName; }
            [DebuggerStepThrough]
            set { Operation.DestinationTableName = value; }
        }

        /// <summary>Gets or sets the transaction.</summary>
        /// <value>The transaction.</value>
        public DbTransaction Transaction
        {
            [DebuggerStepThrough]
            get { return Operation.Transaction; }
            [DebuggerStepThrough]
            set { Operation.Transaction = value; }
        }

        /// <summary>Bulk deletes entities in the data store.</summary>
        public void BulkDelete()
        {
            // The action type must be set before Execute, because the inner operation holds only
            // one action type. Two calls running at once on the same instance would overwrite each
            // other's action and data source.
            Operation.ActionType = BulkOperationActionType.Delete;
            Operation.Execute();
        }

        /// <summary>Bulk deletes entities in the data store.</summary>
        /// <param name="datasource">The entities that are to be deleted in the data store.</param>
        public void BulkDelete(List<TEntity> datasource)
        {
            // The list is stored on the shared operation before the delete runs, so it stays
            // referenced until it is replaced or Dispose clears it.
            DataSource = datasource;
            BulkDelete();
        }

        /// <summary>Executes the bulk delete by batch asynchronous operation as an asynchronous operation.</summary>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task that represents the asynchronous bulk delete operation.</returns>
        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the inner operation so that the bulk work itself can see
            // cancellation. Passing it to Task.Run only stops the work from starting; if the token
            // is already cancelled, the task ends cancelled and BulkDelete never runs.
            Advanced.OperationCancellation = cancellationToken;
            // The synchronous delete runs on a thread-pool thread, so the inner operation's state
            // is read from that thread. The instance should not be changed until the task
            // finishes.
            return Task.Run(() => BulkDelete(), cancellationToken);
        }

        /// <summary>Executes the bulk delete by batch asynchronous operation as an asynchronous operation.</summary>
        /// <param name="datasource">The entities that are to be deleted in the data store.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task that represents the asynchronous bulk delete operation.</returns>
        public virtual Task BulkDeleteAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored before the task is queued, so it is already set when
            // BulkDelete(datasource) runs on the worker thread.
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        /// <summary>Bulk inserts the datasource into the data store.</summary>
        public void BulkInsert()
        {
            // This sets the insert action on the shared operation right before running it, so an
            // action left by an earlier call does not matter.
            Operation.ActionType = BulkOperationActionType.Insert;
            Operation.Execute();
        }

        /// <summary>Bulk inserts the datasource into the data store.</summary>
        /// <param name="datasource">The entities to inserts into the data store.</param>
        public void BulkInsert(List<TEntity> datasource)
        {
            // This replaces any list from an earlier call. Passing null stores null as the data
            // source.
            DataSource = datasource;
            BulkInsert();
        }

        /// <summary>Executes the bulk insert by batch asynchronous operation as an asynchronous operation.</summary>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task that represents the asynchronous bulk insert operation.</returns>
        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the operation as well as passed to Task.Run, so cancellation
            // can be seen both before the work starts and while it runs.
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => BulkInsert(), cancellationToken);
        }

        /// <summary>Executes the bulk insert by batch asynchronous operation as an asynchronous operation.</summary>
        /// <param name="datasource">The entities to inserts into the data store.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task that represents the asynchronous bulk insert operation.</returns>
        public virtual Task BulkInsertAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            // The insert runs on a thread-pool thread, so the returned task completes only after
            // all batches have been sent.
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        /// <summary>Bulk merges the datasource into the data store.</summary>
        public void BulkMerge()
        {
            // Merge uses the same operation state as insert and update, so the key mappings or
            // primary key expression set on this wrapper also control how rows are matched here.
            Operation.ActionType = BulkOperationActionType.Merge;
            Operation.Execute();
        }

        /// <summary>Bulk merges the datasource into the data store.</summary>
        /// <param name="datasource">The entities to merge into the data store.</param>
        public void BulkMerge(List<TEntity> datasource)
        {
            // The list is stored on the shared operation before the merge is run.
            DataSource = datasource;
            BulkMerge();
        }

        /// <summary>Executes the bulk merge operation as an asynchronous operation.</summary>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task that represents the asynchronous bulk merge operation.</returns>
        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token stays on the inner operation after the task ends, so a later synchronous
            // call on this instance still sees it.
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => BulkMerge(), cancellationToken);
        }

        /// <summary>Executes the bulk merge operation as an asynchronous operation.</summary>
        /// <param name="datasource">The entities to merge into the data store.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task that represents the asynchronous bulk merge operation.</returns>
        public virtual Task BulkMergeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        /// <summary>Bulk synchronize the datasource into the data store.</summary>
        public virtual void BulkSynchronize()
        {
            // The synchronize action is set on the shared operation right before it runs.
            Operation.ActionType = BulkOperationActionType.Synchronize;
            Operation.Execute();
        }

        /// <summary>Bulk synchronize the datasource into the data store.</summary>
        /// <param name="datasource">The entities to merge into the data store.</param>
        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            // Unlike the other overloads, this assigns RawDataSource and not DataSource, so the
            // DataSource property does not return this list afterwards.
            Operation.RawDataSource = datasource;
            BulkSynchronize();
        }

        /// <summary>Executes the bulk synchronize operation as an asynchronous operation.</summary>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task that represents the asynchronous bulk synchronize operation.</returns>
        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the inner operation before the synchronize task is queued.
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => BulkSynchronize(), cancellationToken);
        }

        /// <summary>Executes the bulk synchronize operation as an asynchronous operation.</summary>
        /// <param name="datasource">The entities to merge into the data store.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task that represents the asynchronous bulk synchronize operation.</returns>
        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The list is passed to BulkSynchronize(datasource), so it goes to RawDataSource on
            // the worker thread.
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        /// <summary>Bulk updates entities in the data store.</summary>
        public void BulkUpdate()
        {
            // The update action is set on the shared operation right before it runs, so an action
            // left by an earlier call does not matter.
            Operation.ActionType = BulkOperationActionType.Update;
            Operation.Execute();
        }

        /// <summary>Bulk updates entities in the data store.</summary>
        /// <param name="datasource">The entities that are to be updated in the data store.</param>
        public void BulkUpdate(List<TEntity> datasource)
        {
            // The list is stored on the shared operation before the update is run.
            DataSource = datasource;
            BulkUpdate();
        }

        /// <summary>Executes the bulk update operation as an asynchronous operation.</summary>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task that represents the asynchronous bulk update operation.</returns>
        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the inner operation as well as passed to Task.Run.
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => BulkUpdate(), cancellationToken);
        }

        /// <summary>Executes the bulk update operation as an asynchronous operation.</summary>
        /// <param name="datasource">The entities that are to be updated in the data store.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task that represents the asynchronous bulk update operation.</returns>
        public virtual Task BulkUpdateAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        /// <summary>Deletes entities in the data store using the supplied query.</summary>
        /// <param name="query">The query used to select entities in the data store to delete.</param>
        public virtual void DeleteFromQuery(Func<IQueryable<TEntity>, IEnumerable<TEntity>> query)
        {
            // The query delegate is stored as the cached value, and it is set before the action
            // type. This path calls Execute2 and not Execute.
            Operation.CachedValue = query;
            Operation.ActionType = BulkOperationActionType.DeleteFromQuery;
            Operation.Execute2();
        }

        /// <summary>Releases all resources used by this class.</summary>
        public void Dispose()
        {
            // This only drops the reference to the data source. It does not close or dispose
            // Connection or Transaction, which stay with the caller.
            DataSource = null;
        }
    }

    #endregion
}
