/*
 * Adapts the bulk-operation API to a simpler facade: every property and call is forwarded to one
 * inner BulkOperation instance, and no state is kept locally except the column-mapping list. Each
 * Bulk* method writes the action type onto that shared instance and then runs Execute, so the
 * action kind is decided by whichever method called last. Overloads that take a list first store
 * it as DataSource, and the Async variants store the token on the inner operation before starting
 * the work on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace GarbeNia
{
    /// <summary>
    ///     Represents a bulk operation on an entity.
    /// </summary>
    [Obsolete("Use BulkOperation class instead. This class will be removed at the start of 2019.")]
    public class BasicBulkOperation<TEntity> : IDisposable
        where TEntity : class
    {
        /// <summary>
        /// Created once per wrapper and never replaced; every forwarded property reads and writes
        /// this one object, so values set through Advanced are the same values seen here.
        /// </summary>
        internal readonly BulkOperation<TEntity> operation = new BulkOperation<TEntity>();
        /// <summary>
        /// Not readonly because the ColumnMappings setter swaps it, and the constructor and that
        /// setter keep it the same instance as operation.sourceMappings.
        /// </summary>
        internal List<BasicColumnMapping<TEntity>> columnMappings = new List<BasicColumnMapping<TEntity>>();

        /// <summary>
        ///     Initializes a new instance of the
        ///     <see cref="BasicBulkOperation{TEntity}">BasicBulkOperation</see>
        ///     class.
        /// </summary>
        public BasicBulkOperation()
        {
            // The inner operation is handed this list instance itself; replacing ColumnMappings
            // later through the setter also updates operation.sourceMappings.
            operation.sourceMappings = columnMappings;
        }

        /// <summary>
        /// Hands out the inner operation itself, not a copy, for settings the wrapper does not
        /// expose.
        /// </summary>
        public BulkOperation<TEntity> Advanced
        {
            get { return operation; }
        }

        /// <summary>
        /// Stored only on the inner operation; this wrapper applies no default or range check of
        /// its own.
        /// </summary>
        public int BatchSize
        {
            get { return operation.BatchSize; }
            set { operation.BatchSize = value; }
        }

        public List<BasicColumnMapping<TEntity>> ColumnMappings
        {
            get { return columnMappings; }
            // Assigning a new list here also hands it to the inner operation.
            set { columnMappings = value; operation.sourceMappings = value; }
        }

        /// <summary>
        /// The three expression properties below store nothing here and go straight to the inner
        /// operation.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            get { return operation.ColumnInputExpression; }
            set { operation.ColumnInputExpression = value; }
        }

        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            get { return operation.ColumnOutputExpression; }
            set { operation.ColumnOutputExpression = value; }
        }

        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            get { return operation.ColumnPrimaryKeyExpression; }
            set { operation.ColumnPrimaryKeyExpression = value; }
        }

        /// <summary>
        /// The wrapper only holds this connection for the inner operation; Dispose does not close
        /// or release it, nor the Transaction.
        /// </summary>
        public System.Data.Common.DbConnection Connection
        {
            get { return operation.Connection; }
            set { operation.Connection = value; }
        }

        /// <summary>
        /// Typed as object, so nothing here checks what kind of source is given; the list overloads
        /// assign it, and it stays set after the call ends.
        /// </summary>
        public object DataSource
        {
            get { return operation.DataSource; }
            set { operation.DataSource = value; }
        }

        public string DestinationTableName
        {
            get { return operation.DestinationTableName; }
            set { operation.DestinationTableName = value; }
        }

        public System.Data.Common.DbTransaction Transaction
        {
            get { return operation.Transaction; }
            set { operation.Transaction = value; }
        }

        /// <summary>
        /// Only drops the DataSource reference; the inner operation, connection, transaction and
        /// mappings are left as they are.
        /// </summary>
        public void Dispose()
        {
            DataSource = null;
        }

        /// <summary>
        ///     Performs a bulk delete on the data source.
        /// </summary>
        public void BulkDelete()
        {
            // ActionType lives on the shared inner operation and stays set after Execute returns,
            // so it must be written right before each Execute call.
            operation.ActionType = BulkOperationActionType.Delete;
            operation.Execute();
        }

        /// <summary>
        /// Replaces any earlier DataSource with this list, then runs the same path as the
        /// parameterless overload.
        /// </summary>
        public void BulkDelete(List<TEntity> datasource)
        {
            DataSource = datasource;
            BulkDelete();
        }

        /// <summary>
        /// The token is stored on the inner operation before the task is queued, so it is already
        /// set by the time Execute runs.
        /// </summary>
        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            Advanced.CancellationToken = cancellationToken;
            // If the token is already cancelled, Task.Run returns a cancelled task and BulkDelete
            // never runs, yet Advanced.CancellationToken has still been overwritten.
            return Task.Run(() => BulkDelete(), cancellationToken);
        }

        public virtual Task BulkDeleteAsync(List<TEntity> datasource, CancellationToken cancellationToken = new CancellationToken())
        {
            Advanced.CancellationToken = cancellationToken;
            // DataSource is assigned inside the queued task, so right after this method returns
            // the wrapper may still hold the previous source.
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        public void BulkInsert()
        {
            operation.ActionType = BulkOperationActionType.Insert;
            operation.Execute();
        }

        public void BulkInsert(List<TEntity> datasource)
        {
            DataSource = datasource;
            BulkInsert();
        }

        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            Advanced.CancellationToken = cancellationToken;
            return Task.Run(() => BulkInsert(), cancellationToken);
        }

        public virtual Task BulkInsertAsync(List<TEntity> datasource, CancellationToken cancellationToken = new CancellationToken())
        {
            Advanced.CancellationToken = cancellationToken;
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        public void BulkMerge()
        {
            operation.ActionType = BulkOperationActionType.Merge;
            operation.Execute();
        }

        public void BulkMerge(List<TEntity> datasource)
        {
            DataSource = datasource;
            BulkMerge();
        }

        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            Advanced.CancellationToken = cancellationToken;
            return Task.Run(() => BulkMerge(), cancellationToken);
        }

        public virtual Task BulkMergeAsync(List<TEntity> datasource, CancellationToken cancellationToken = new CancellationToken())
        {
            Advanced.CancellationToken = cancellationToken;
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        public virtual void BulkSynchronize()
        {
            operation.ActionType = BulkOperationActionType.Synchronize;
            operation.Execute();
        }

        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            // Writes the inner operation directly instead of going through the DataSource
            // property; since that property forwards to the same field, the result is the same.
            operation.DataSource = datasource;
            BulkSynchronize();
        }

        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            Advanced.CancellationToken = cancellationToken;
            return Task.Run(() => BulkSynchronize(), cancellationToken);
        }

        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource, CancellationToken cancellationToken = new CancellationToken())
        {
            Advanced.CancellationToken = cancellationToken;
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        public void BulkUpdate()
        {
            operation.ActionType = BulkOperationActionType.Update;
            operation.Execute();
        }

        public void BulkUpdate(List<TEntity> datasource)
        {
            DataSource = datasource;
            BulkUpdate();
        }

        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            Advanced.CancellationToken = cancellationToken;
            return Task.Run(() => BulkUpdate(), cancellationToken);
        }

        /// <summary>
        /// Like the other list-taking Async overloads: the token is stored before queuing, the list
        /// is assigned on the worker thread, then the update runs.
        /// </summary>
        public virtual Task BulkUpdateAsync(List<TEntity> datasource, CancellationToken cancellationToken = new CancellationToken())
        {
            Advanced.CancellationToken = cancellationToken;
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }
    }
}
