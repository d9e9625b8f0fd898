/*
 * Wraps one bulk-operation engine object per instance and runs delete, insert, merge, synchronize
 * or update against it: every overload sets the engine's action type and then calls its Execute.
 * The overloads that take data first store it in the shared DataSource, and the DataTable
 * overloads first keep only the rows in a given DataRowState. The async variants put the token on
 * the engine and then run the matching synchronous method on the thread pool. The data source,
 * action type, token and other settings live on the engine and stay there between calls, so one
 * instance carries state from one operation to the next.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarbeNia
{
    /// <summary>
    /// Non-generic entry point that accepts any object as the data source, including DataTable rows
    /// filtered by state. All of its properties forward to Operation, so the wrapper holds no
    /// settings of its own.
    /// </summary>
    public class BasicBulkOperation : IDisposable
    {
        public void BulkDelete()
        {
            // The one Operation object serves every action, so ActionType has to be set before
            // Execute on each call. Otherwise the action left over from the previous call would
            // run.
            Operation.ActionType = BulkOperationActionType.Delete;
            Operation.Execute();
        }

        public void BulkDelete(object datasource)
        {
            // The data stays on the instance after the call, so a later parameterless BulkDelete()
            // runs against the same rows again.
            DataSource = datasource;

            BulkDelete();
        }

        public void BulkDelete(DataTable datasource, DataRowState dataRowState)
        {
            // ToList fixes the set of rows when the call is made. The stored source is a
            // List<DataRow> holding only the rows in the requested state, not the whole table.
            DataSource = DataExtensions.GetRowsByState(datasource, dataRowState).ToList();

            BulkDelete();
        }

        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the shared Operation and remains there after the task ends,
            // so later calls on this instance, synchronous ones included, still see it. If the
            // token is already canceled when Task.Run is called, the task ends as canceled without
            // running BulkDelete at all.
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkDelete(), cancellationToken);
        }

        public virtual Task BulkDeleteAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        public virtual Task BulkDeleteAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkDelete(datasource, dataRowState), cancellationToken);
        }

        public void BulkInsert()
        {
            Operation.ActionType = BulkOperationActionType.Insert;
            Operation.Execute();
        }

        public void BulkInsert(object datasource)
        {
            DataSource = datasource;

            BulkInsert();
        }

        public void BulkInsert(DataTable datasource, DataRowState dataRowState)
        {
            DataSource = DataExtensions.GetRowsByState(datasource, dataRowState).ToList();

            BulkInsert();
        }

        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkInsert(), cancellationToken);
        }

        public virtual Task BulkInsertAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        public virtual Task BulkInsertAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkInsert(datasource, dataRowState), cancellationToken);
        }

        public void BulkMerge()
        {
            Operation.ActionType = BulkOperationActionType.Merge;
            Operation.Execute();
        }

        public void BulkMerge(object datasource)
        {
            DataSource = datasource;

            BulkMerge();
        }

        public void BulkMerge(DataTable datasource, DataRowState dataRowState)
        {
            DataSource = DataExtensions.GetRowsByState(datasource, dataRowState).ToList();

            BulkMerge();
        }

        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkMerge(), cancellationToken);
        }

        public virtual Task BulkMergeAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        public virtual Task BulkMergeAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkMerge(datasource, dataRowState), cancellationToken);
        }

        /// <summary>
        /// The three lists are built before any operation runs, so what one step writes cannot
        /// change which rows the next step picks up. Each list is passed as an object, so the
        /// object overloads run rather than the DataTable ones.
        /// </summary>
        public virtual void BulkSaveChanges(DataTable dt)
        {
            List<DataRow> insert = DataExtensions.GetRowsByState(dt, DataRowState.Added).ToList();
            List<DataRow> update = DataExtensions.GetRowsByState(dt, DataRowState.Modified).ToList();
            List<DataRow> delete = DataExtensions.GetRowsByState(dt, DataRowState.Deleted).ToList();

            // An empty list is skipped, so no Execute runs for a state with no rows. For example,
            // with 2 Added rows, 0 Modified and 1 Deleted, there is an insert of 2 rows, no
            // update, then a delete of 1 row. DataSource is left holding that 1-row list.
            if (insert.Count > 0)
            {
                BulkInsert(insert);
            }

            if (update.Count > 0)
            {
                BulkUpdate(update);
            }

            if (delete.Count > 0)
            {
                BulkDelete(delete);
            }
        }

        public virtual Task BulkSaveChangesAsync(DataTable dt, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Runs all three steps in order on one thread-pool task. If an earlier step throws,
            // the later ones do not run.
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkSaveChanges(dt), cancellationToken);
        }

        public virtual void BulkSynchronize()
        {
            Operation.ActionType = BulkOperationActionType.Synchronize;
            Operation.Execute();
        }

        public virtual void BulkSynchronize(object datasource)
        {
            // Writes Operation.DataSource directly, which has the same effect as the DataSource
            // setter. Synchronize has no DataTable/DataRowState overload.
            Operation.DataSource = datasource;

            BulkSynchronize();
        }

        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkSynchronize(), cancellationToken);
        }

        public virtual Task BulkSynchronizeAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        public void BulkUpdate()
        {
            Operation.ActionType = BulkOperationActionType.Update;
            Operation.Execute();
        }

        public void BulkUpdate(object datasource)
        {
            DataSource = datasource;

            BulkUpdate();
        }

        public void BulkUpdate(DataTable datasource, DataRowState dataRowState)
        {
            DataSource = DataExtensions.GetRowsByState(datasource, dataRowState).ToList();

            BulkUpdate();
        }

        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkUpdate(), cancellationToken);
        }

        public virtual Task BulkUpdateAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        public virtual Task BulkUpdateAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkUpdate(datasource, dataRowState), cancellationToken);
        }

        #region Advanced Options
        /// <summary>
        /// Readonly, so the reference never changes. Every property, along with Advanced, reads and
        /// writes this one instance.
        /// </summary>
        internal readonly BulkOperation Operation = new BulkOperation();

        public BasicBulkOperation()
        {
            // Starts with an empty mapping list, so ColumnMappings is not null unless a caller
            // assigns null.
            Operation.ColumnMappings = new List<BasicColumnMapping>();
        }

        /// <summary>
        /// Returns the same object the wrapper's properties use, so a change made through Advanced
        /// is visible through them too, and the other way round.
        /// </summary>
        public BulkOperation Advanced
        {
            get { return Operation; }
        }

        public int BatchSize
        {
            get { return Operation.BatchSize; }
            set { Operation.BatchSize = value; }
        }

        public List<BasicColumnMapping> ColumnMappings
        {
            get { return Operation.ColumnMappings; }
            set { Operation.ColumnMappings = value; }
        }

        public DbConnection Connection
        {
            get { return Operation.Connection; }
            set { Operation.Connection = value; }
        }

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

        /// <summary>
        /// Only drops the reference to the data source. Connection and Transaction are not closed
        /// or disposed here, so they stay the caller's to manage.
        /// </summary>
        public void Dispose()
        {
            DataSource = null;
        }
    }

    /// <summary>
    /// Typed counterpart that takes List&lt;TEntity&gt; sources and adds expression-based column
    /// selection. It runs each action the same way, by setting ActionType on Operation2 and calling
    /// Execute.
    /// </summary>
    public class BasicBulkOperation<TEntity> : IDisposable where TEntity : class
    {
        public void BulkDelete()
        {
            Operation2.ActionType = BulkOperationActionType.Delete;
            Operation2.Execute();
        }

        public void BulkDelete(List<TEntity> datasource)
        {
            DataSource = datasource;

            BulkDelete();
        }

        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            // As in the non-generic class, the token stays on Operation2 after this call and
            // applies to later calls on the instance.
            return Task.Run(() => BulkDelete(), cancellationToken);
        }

        public virtual Task BulkDeleteAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        public void BulkInsert()
        {
            Operation2.ActionType = BulkOperationActionType.Insert;
            Operation2.Execute();
        }

        public void BulkInsert(List<TEntity> datasource)
        {
            DataSource = datasource;

            BulkInsert();
        }

        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkInsert(), cancellationToken);
        }

        public virtual Task BulkInsertAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        public void BulkMerge()
        {
            Operation2.ActionType = BulkOperationActionType.Merge;
            Operation2.Execute();
        }

        public void BulkMerge(List<TEntity> datasource)
        {
            DataSource = datasource;

            BulkMerge();
        }

        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkMerge(), cancellationToken);
        }

        public virtual Task BulkMergeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        public virtual void BulkSynchronize()
        {
            Operation2.ActionType = BulkOperationActionType.Synchronize;
            Operation2.Execute();
        }

        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            // Assigns Operation2.DataSource directly, with the same result as the DataSource
            // setter used by the other overloads.
            Operation2.DataSource = datasource;

            BulkSynchronize();
        }

        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkSynchronize(), cancellationToken);
        }

        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        public void BulkUpdate()
        {
            Operation2.ActionType = BulkOperationActionType.Update;
            Operation2.Execute();
        }

        public void BulkUpdate(List<TEntity> datasource)
        {
            DataSource = datasource;

            BulkUpdate();
        }

        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkUpdate(), cancellationToken);
        }

        public virtual Task BulkUpdateAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.CancelToken = cancellationToken;

            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        #region Advanced Options
        internal readonly BulkOperation<TEntity> Operation2 = new BulkOperation<TEntity>();
        /// <summary>
        /// The constructor points Operation2.ColumnMappings at this same list, so adding entries to
        /// either one adds them to both. The link breaks if Operation2.ColumnMappings is reassigned
        /// through Advanced rather than through the ColumnMappings setter.
        /// </summary>
        internal List<BasicColumnMapping<TEntity>> ColumnMappingList = new List<BasicColumnMapping<TEntity>>();

        public BasicBulkOperation()
        {
            Operation2.ColumnMappings = ColumnMappingList;
        }

        public BulkOperation<TEntity> Advanced
        {
            get { return Operation2; }
        }

        public int BatchSize
        {
            get { return Operation2.BatchSize; }
            set { Operation2.BatchSize = value; }
        }

        /// <summary>
        /// The setter replaces both the local field and Operation2.ColumnMappings, so a newly
        /// assigned list is the one used on execution.
        /// </summary>
        public List<BasicColumnMapping<TEntity>> ColumnMappings
        {
            get { return ColumnMappingList; }
            set { ColumnMappingList = value; Operation2.ColumnMappings = value; }
        }

        /// <summary>
        /// The three expression properties are kept on Operation2 unchanged. This wrapper only
        /// stores and returns them.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            get { return Operation2.ColumnInputExpression; }
            set { Operation2.ColumnInputExpression = value; }
        }

        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            get { return Operation2.ColumnOutputExpression; }
            set { Operation2.ColumnOutputExpression = value; }
        }

        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            get { return Operation2.ColumnPrimaryKeyExpression; }
            set { Operation2.ColumnPrimaryKeyExpression = value; }
        }

        public DbConnection Connection
        {
            get { return Operation2.Connection; }
            set { Operation2.Connection = value; }
        }

        /// <summary>
        /// Typed as object even though the overloads take List&lt;TEntity&gt;, so any value can be
        /// assigned here directly.
        /// </summary>
        public object DataSource
        {
            get { return Operation2.DataSource; }
            set { Operation2.DataSource = value; }
        }

        public string DestinationTableName
        {
            get { return Operation2.DestinationTableName; }
            set { Operation2.DestinationTableName = value; }
        }

        public DbTransaction Transaction
        {
            get { return Operation2.Transaction; }
            set { Operation2.Transaction = value; }
        }
        #endregion

        /// <summary>
        /// Clears only the data source reference. Connection, Transaction, mappings and expressions
        /// are left as they are.
        /// </summary>
        public void Dispose()
        {
            DataSource = null;
        }
    }
}
