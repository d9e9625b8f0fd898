using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarbeNia
{

    /// <summary>
    /// A class that provide basic methods to bulk an entity collection to its correspond table into the database.
    /// </summary>
    [Obsolete("Use BulkOperation class instead. This class will be removed at the start of 2019.")]
    public class BasicBulkOperation<TEntity> : IDisposable where TEntity : class
    {
        /// <summary>
        /// Every property and bulk method on this class reads or writes this single instance. The
        /// Action, DataSource and CancellationToken set by one call stay in place for the next
        /// call, so two calls must not run at the same time on one object.
        /// </summary>
        internal readonly BulkOperation<TEntity> Operation = new BulkOperation<TEntity>();

        /// <summary>
        /// This field starts as the same list instance that the constructor hands to Operation.
        /// Items added through ColumnMappings therefore reach the operation without being copied.
        /// </summary>
        internal List<BasicColumnMapping<TEntity>> _columnMappings = new List<BasicColumnMapping<TEntity>>();

        /// <summary>
        /// Constructor for a new basic instance of BasicBulkOperation.
        /// </summary>
        public BasicBulkOperation()
        {
            // This shares the list by reference rather than copying it. Mappings added to
            // ColumnMappings after construction are still seen when Execute runs.
            Operation.AdvancedColumnMappings = _columnMappings;
        }

        /// <summary>
        /// Specifies the class that expose all Advance features available on this component.
        /// </summary>
        public BulkOperation<TEntity> Advanced
        {
            // This exposes the same operation object that the wrapper properties write to. Changes
            // made here and changes made through this class affect one shared state.
            get { return Operation; }
        }

        /// <summary>Specified the number of records to send to the database in a single set. </summary>
        /// <value>The size of the batch.</value>
        public int BatchSize { get { return Operation.BatchSize; } set { Operation.BatchSize = value; } }

        /// <summary>Specified the columns collection. </summary>
        public List<BasicColumnMapping<TEntity>> ColumnMappings { get { return _columnMappings; } set { _columnMappings = value; Operation.AdvancedColumnMappings = value; } }

        /// <summary>Specified the input column use during GetDataReader method. </summary>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            // This delegates straight to the operation and keeps no value of its own. A value set
            // through Advanced shows up here too.
            get { return Operation.ColumnInputExpression; }
            set { Operation.ColumnInputExpression = value; }
        }

        /// <summary>Specified the output columns. </summary>
        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            // This delegates to the operation in the same way as ColumnInputExpression.
            get { return Operation.ColumnOutputExpression; }
            set { Operation.ColumnOutputExpression = value; }
        }

        /// <summary>Specified columns use to find the record during update or meger.</summary>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            // This sets the key columns used to match rows during update, merge and related
            // actions. It is stored only on the operation.
            get { return Operation.ColumnPrimaryKeyExpression; }
            set { Operation.ColumnPrimaryKeyExpression = value; }
        }

        /// <summary>Specified the connection to use. </summary>
        public System.Data.Common.DbConnection Connection
        {
            // This connection belongs to the caller. Dispose does not close or release it.
            get { return Operation.Connection; }
            set { Operation.Connection = value; }
        }

        /// <summary>Specified the entity collection to bulk.</summary>
        public object DataSource
        {
            // This is typed as object, so the compiler does not check that the value is a
            // collection of TEntity.
            get { return Operation.DataSource; }
            set { Operation.DataSource = value; }
        }

        /// <summary>Specified the table name where the entity collection will be bulk. </summary>
        public string DestinationTableName { get { return Operation.DestinationTableName; } set { Operation.DestinationTableName = value; } }

        /// <summary>Specified the transaction to use. </summary>
        public System.Data.Common.DbTransaction Transaction
        {
            // This transaction belongs to the caller. Dispose leaves it untouched.
            get { return Operation.Transaction; }
            set { Operation.Transaction = value; }
        }

        /// <summary>
        /// Bulk delete the entity collection to its correspond table in the database.
        /// </summary>
        public void BulkDelete()
        {
            // Action must be set before Execute, because Execute reads it to choose the operation.
            // Otherwise the action left by the previous call on this instance would run again.
            Operation.Action = BulkOperationActionType.Delete;
            Operation.Execute();
        }

        /// <summary>
        /// Bulk delete the datasource to its correspond table in the database.
        /// </summary>
        /// <param name="datasource">An entity list of item to bulk.</param>
        public void BulkDelete(List<TEntity> datasource)
        {
            // The list stays assigned after the call returns. A later parameterless call reuses it
            // until DataSource is changed or Dispose clears it.
            DataSource = datasource;
            BulkDelete();
        }

        /// <summary>
        /// Bulk delete the entity collection to its correspond table in the database.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the operation before the task starts, so Execute can observe
            // it while it runs. It stays stored for later calls on this instance.
            Advanced.CancellationToken = cancellationToken;

            // Passing the token to Task.Run returns a canceled task without running BulkDelete if
            // the token is already canceled when the task would start. Once the task is running,
            // cancellation depends only on the token stored on the operation.
            return Task.Run(() => BulkDelete(), cancellationToken);
        }

        /// <summary>
        /// Bulk delete the datasource to its correspond table in the database.
        /// </summary>
        /// <param name="datasource">An entity list of item to bulk.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkDeleteAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored before the task starts, as in the parameterless overload.
            Advanced.CancellationToken = cancellationToken;

            // DataSource is assigned inside the task, not before this method returns. The instance
            // must not be changed until the returned task completes.
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        /// <summary>
        /// Bulk insert the entity collection to its correspond table in the database.
        /// </summary>
        public void BulkInsert()
        {
            // Action is set immediately before Execute so that a previous action on this instance
            // cannot leak into this call.
            Operation.Action = BulkOperationActionType.Insert;
            Operation.Execute();
        }

        /// <summary>
        /// Bulk insert the datasource to its correspond table in the database.
        /// </summary>
        /// <param name="datasource">An entity list of item to bulk.</param>
        public void BulkInsert(List<TEntity> datasource)
        {
            // The list stays assigned after the call, as with BulkDelete(List).
            DataSource = datasource;
            BulkInsert();
        }

        /// <summary>
        /// Bulk insert the entity collection to its correspond table in the database.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the operation first, so the running insert can observe it.
            Advanced.CancellationToken = cancellationToken;

            // A token that is already canceled stops the task before BulkInsert starts.
            return Task.Run(() => BulkInsert(), cancellationToken);
        }
        /// <summary>
        /// Bulk insert the datasource to its correspond table in the database.
        /// </summary>
        /// <param name="datasource">An entity list of item to bulk.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkInsertAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored before the task starts and is kept for later calls.
            Advanced.CancellationToken = cancellationToken;

            // DataSource is set on the worker thread, so the instance must stay untouched until
            // the task ends.
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        /// <summary>
        /// Bulk merge the entity collection to its correspond table in the database..
        /// </summary>
        public void BulkMerge()
        {
            // Action is set right before Execute so that this call always merges, whatever the
            // previous call did.
            Operation.Action = BulkOperationActionType.Merge;
            Operation.Execute();
        }

        /// <summary>
        /// Bulk merge the datasource to its correspond table in the database.
        /// </summary>
        /// <param name="datasource">An entity list of item to bulk.</param>
        public void BulkMerge(List<TEntity> datasource)
        {
            // The list stays assigned after the call, as with the other list overloads.
            DataSource = datasource;
            BulkMerge();
        }

        /// <summary>
        /// Bulk merge the entity collection to its correspond table in the database.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the operation first, so the running merge can observe it.
            Advanced.CancellationToken = cancellationToken;

            // A token that is already canceled stops the task before BulkMerge starts.
            return Task.Run(() => BulkMerge(), cancellationToken);
        }

        /// <summary>
        /// Bulk merge the datasource to its correspond table in the database.
        /// </summary>
        /// <param name="datasource">An entity list of item to bulk.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkMergeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored before the task starts and is kept for later calls.
            Advanced.CancellationToken = cancellationToken;

            // DataSource is set on the worker thread, so the instance must stay untouched until
            // the task ends.
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        /// <summary>
        /// Bulk synchronize the entity collection to its correspond table in the database.
        /// </summary>
        public virtual void BulkSynchronize()
        {
            // Action is set right before Execute so that this call always synchronizes.
            Operation.Action = BulkOperationActionType.Synchronize;
            Operation.Execute();
        }

        /// <summary>
        /// Bulk synchronize the datasource to its correspond table in the database.
        /// </summary>
        /// <param name="datasource">An entity list of item to bulk.</param>
        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            // This overload assigns Operation.Source, while the other list overloads assign the
            // DataSource property.
            Operation.Source = datasource;
            BulkSynchronize();
        }

        /// <summary>
        /// Bulk synchronize the entity collection to its correspond table in the database.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the operation first, so the running synchronize can observe
            // it.
            Advanced.CancellationToken = cancellationToken;

            // A token that is already canceled stops the task before BulkSynchronize starts.
            return Task.Run(() => BulkSynchronize(), cancellationToken);
        }

        /// <summary>
        /// Bulk synchronize the datasource to its correspond table in the database.
        /// </summary>
        /// <param name="datasource">An entity list of item to bulk.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored before the task starts and is kept for later calls.
            Advanced.CancellationToken = cancellationToken;

            // Operation.Source is set on the worker thread, so the instance must stay untouched
            // until the task ends.
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        /// <summary>
        /// Bulk update the entity collection to its correspond table in the database.
        /// </summary>
        public void BulkUpdate()
        {
            // Action is set right before Execute so that this call always updates.
            Operation.Action = BulkOperationActionType.Update;
            Operation.Execute();
        }

        /// <summary>
        /// Bulk update the datasource to its correspond table in the database.
        /// </summary>
        /// <param name="datasource">An entity list of item to bulk.</param>
        public void BulkUpdate(List<TEntity> datasource)
        {
            // The list stays assigned after the call, as with the other list overloads.
            DataSource = datasource;
            BulkUpdate();
        }

        /// <summary>
        /// Bulk update the entity collection to its correspond table in the database.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the operation first, so the running update can observe it.
            Advanced.CancellationToken = cancellationToken;

            // A token that is already canceled stops the task before BulkUpdate starts.
            return Task.Run(() => BulkUpdate(), cancellationToken);
        }

        /// <summary>
        /// Bulk update the datasource to its correspond table in the database.
        /// </summary>
        /// <param name="datasource">An entity list of item to bulk.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkUpdateAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored before the task starts and is kept for later calls.
            Advanced.CancellationToken = cancellationToken;

            // DataSource is set on the worker thread, so the instance must stay untouched until
            // the task ends.
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        /// <summary>
        /// Delete from database where entity is in query.
        /// </summary>
        /// <param name="query">The query to include.</param>
        public virtual void DeleteFromQuery(Func<IQueryable<TEntity>, IEnumerable<TEntity>> query)
        {
            // The query is stored on the operation and stays there after this call. It receives an
            // IQueryable of TEntity and returns the entities to delete.
            Operation.FilterIncludeQuery = query;
            // Both the filter and the action must be in place before ExecuteOperation runs. Unlike
            // the other actions, this path calls ExecuteOperation instead of Execute.
            Operation.Action = BulkOperationActionType.DeleteFromQuery;
            // This call is synchronous and reads no cancellation token. Any token left from an
            // earlier async call is still stored on the operation.
            Operation.ExecuteOperation();
        }

        /// <summary>
        /// Publicly release resources.
        /// </summary>
        public void Dispose()
        {
            // Only the reference to the data source is dropped. The connection, transaction,
            // mappings and operation stay as they are, and the instance can still be used
            // afterwards.
            DataSource = null;
        }
    }
}
