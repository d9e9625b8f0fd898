using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// A class representing a basic operation for a bulk operation object.
    /// </summary>
    /// <typeparam name="TEntity">The generic type parameter.</typeparam>
    [Obsolete("Use BulkOperation class instead. This class will be removed at the start of 2019.")]
    public class BasicBulkOperation<TEntity> : IDisposable where TEntity : class
    {

        #region Property Attributs



        internal readonly BulkOperation<TEntity> Operation = new BulkOperation<TEntity>();

        internal List<BasicColumnMapping<TEntity>> ColumnMappingList = new List<BasicColumnMapping<TEntity>>();

        #endregion

        /// <summary>
        /// Initializes a new instance of the BasicBulkOperation class.
        /// </summary>
        public BasicBulkOperation()
        {
            // The operation reads its mappings through this reference, so mappings added to
            // ColumnMappingList after construction are seen by every later Execute call without
            // being copied.
            Operation.ExpressionMappings = ColumnMappingList;
        }



        #region Property



        /// <summary>
        /// Advanced Setting for enhance control
        /// </summary>
        /// <value>The bulk operation to enhance control</value>
        public BulkOperation<TEntity> Advanced
        {
            // This exposes the same operation instance the wrapper drives, so settings changed
            // here affect every wrapper method.
            get { return Operation; }
        }

        /// <summary>
        /// Every property below writes straight through to Operation and keeps no copy, so a value
        /// set here and one set through Advanced are the same value.
        /// </summary>
        public int BatchSize
        {
            get { return Operation.BatchSize; }
            set { Operation.BatchSize = value; }
        }

        /// <summary>
        /// The getter returns the live list, so Add and Remove on it reach the operation through
        /// the reference the operation holds.
        /// </summary>
        public List<BasicColumnMapping<TEntity>> ColumnMappings
        {
            get { return ColumnMappingList; }
            set
            {
                ColumnMappingList = value;
                Operation.ExpressionMappings = ColumnMappingList;
            }
        }

        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            get { return Operation.ColumnInputExpression; }
            set { Operation.ColumnInputExpression = value; }
        }

        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            get { return Operation.ColumnOutputExpression; }
            set { Operation.ColumnOutputExpression = value; }
        }

        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            get { return Operation.ColumnPrimaryKeyExpression; }
            set { Operation.ColumnPrimaryKeyExpression = value; }
        }

        public DbConnection Connection
        {
            get { return Operation.Connection; }
            set { Operation.Connection = value; }
        }

        /// <summary>
        /// This is typed as object. The list overloads assign a List of TEntity here, and other
        /// shapes are left for the operation to interpret.
        /// </summary>
        public object DataSource
        {
            get { return Operation.DataSource; }
            set { Operation.DataSource = value; }
        }

        public string DestinationTableName
        {
            get { return Operation.DestinationTableName; }
            set { Operation.DestinationTableName = value; }
        }

        public DbTransaction Transaction
        {
            get { return Operation.Transaction; }
            set { Operation.Transaction = value; }
        }




        #endregion




        #region Method



        /// <summary>
        /// Bulk delete the entities.
        /// </summary>
        public void BulkDelete()
        {
            // ActionType stays set on the shared operation after the call, so a later Execute on
            // the Advanced object repeats a delete unless the type is changed first.
            Operation.ActionType = BulkOperationActionType.Delete;
            Operation.Execute();
        }

        /// <summary>
        /// Bulk delete the entities.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        public void BulkDelete(List<TEntity> datasource)
        {
            // The list is kept on the operation after the call returns, and only Dispose clears
            // it.
            DataSource = datasource;
            BulkDelete();
        }

        /// <summary>
        /// Bulk delete the entities.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the shared operation before the task starts, so the work can
            // see it as well as Task.Run. If it is already cancelled, Task.Run never starts the
            // delete and the task ends cancelled.
            Advanced.OperationCancellationToken = cancellationToken;
            // The blocking BulkDelete runs on a thread-pool thread, so one thread is held for the
            // whole call. Starting a second async call on the same instance overwrites the token,
            // action type and data source that both calls share.
            return Task.Run(() => BulkDelete(), cancellationToken);
        }

        /// <summary>
        /// Bulk delete the entities.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        public virtual Task BulkDeleteAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellationToken = cancellationToken;
            // DataSource is assigned inside the task, so if the token is cancelled before the task
            // starts, DataSource keeps its earlier value.
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        /// <summary>
        /// Bulk insert the entities.
        /// </summary>
        public void BulkInsert()
        {
            // Each bulk method overwrites the action type, so one instance can run several
            // different actions in turn on the same data source and mappings.
            Operation.ActionType = BulkOperationActionType.Insert;
            Operation.Execute();
        }

        /// <summary>
        /// Bulk insert the entities.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        public void BulkInsert(List<TEntity> datasource)
        {
            DataSource = datasource;
            BulkInsert();
        }

        /// <summary>
        /// Bulk insert the entities.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same pattern as BulkDeleteAsync: the token is set on the operation, then the sync
            // method runs on the thread pool.
            Advanced.OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkInsert(), cancellationToken);
        }

        /// <summary>
        /// Bulk insert the entities.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        public virtual Task BulkInsertAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Setting the token here and again in Task.Run keeps a cancelled token from starting
            // the work at all.
            Advanced.OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        /// <summary>
        /// Bulk merge the entities.
        /// </summary>
        public void BulkMerge()
        {
            Operation.ActionType = BulkOperationActionType.Merge;
            Operation.Execute();
        }

        /// <summary>
        /// Bulk merge the entities.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        public void BulkMerge(List<TEntity> datasource)
        {
            DataSource = datasource;
            BulkMerge();
        }

        /// <summary>
        /// Bulk merge the entities.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same pattern as BulkDeleteAsync.
            Advanced.OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkMerge(), cancellationToken);
        }

        /// <summary>
        /// Bulk merge the entities.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        public virtual Task BulkMergeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        /// <summary>
        /// Bulk synchronize the entities.
        /// </summary>
        public virtual void BulkSynchronize()
        {
            Operation.ActionType = BulkOperationActionType.Synchronize;
            Operation.Execute();
        }

        /// <summary>
        /// Bulk synchronize the entities.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            // Synchronize passes the list through DataSource2 rather than DataSource, so
            // DataSource keeps whatever it held before and is not cleared by this call.
            Operation.DataSource2 = datasource;
            BulkSynchronize();
        }

        /// <summary>
        /// Bulk synchronize the entities.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same pattern as BulkDeleteAsync; the data source used is DataSource2 only when a
            // list is passed.
            Advanced.OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkSynchronize(), cancellationToken);
        }

        /// <summary>
        /// Bulk synchronize the entities.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        /// <summary>
        /// Bulk update the entities.
        /// </summary>
        public void BulkUpdate()
        {
            Operation.ActionType = BulkOperationActionType.Update;
            Operation.Execute();
        }

        /// <summary>
        /// Bulk update the entities.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        public void BulkUpdate(List<TEntity> datasource)
        {
            DataSource = datasource; ;
            BulkUpdate();
        }

        /// <summary>
        /// Bulk update the entities.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same pattern as BulkDeleteAsync.
            Advanced.OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkUpdate(), cancellationToken);
        }

        /// <summary>
        /// Bulk update the entities.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        public virtual Task BulkUpdateAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        /// <summary>
        /// Deletes from query.
        /// </summary>
        /// <param name="query">The query.</param>
        public virtual void DeleteFromQuery(Func<IQueryable<TEntity>, IEnumerable<TEntity>> query)
        {
            // The query delegate travels to the operation through DefaultValue; it receives the
            // table as an IQueryable and returns the rows to delete, so DataSource plays no part
            // here.
            Operation.DefaultValue = query;
            Operation.ActionType = BulkOperationActionType.DeleteFromQuery;
            // This calls ExecuteOperation, not Execute as the other bulk actions do, so the
            // ActionType must be set on the line before.
            Operation.ExecuteOperation();
        }

        #endregion

        #region IDisposable



        /// <summary>
        /// Dispose only drops the data source reference. The connection and transaction are not
        /// closed, so the caller still owns them.
        /// </summary>
        public void Dispose()
        {
            // This releases the entity list held by the operation, so a long-lived wrapper does
            // not keep the last batch alive.
            DataSource = null;
        }

        #endregion
    }
}
