/*
 * Bulk operations that are bound to an Entity Framework context or to a raw connection, with
 * errors suppressed from construction on. Each generic constructor stores the context and an
 * optional entity source, then calls Initialize. Initialize runs the caller's option callback
 * first and only then falls back to the context's connection, opening it if closed and reading the
 * context's transaction. Insert, update, delete and merge send data readers and data tables to the
 * base implementation and every other source to BulkWriteHelper together with the context. Dispose
 * closes the connection only when Initialize opened it, so dispose the operation after the last
 * bulk call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    /// <summary>A bulk operation over a database connection.</summary>
    public class EntityBulkOperation : BulkOperation
    {
        /// <summary>
        /// Wraps a connection the caller already has; nothing here opens or closes it.
        /// </summary>
        internal EntityBulkOperation(DbConnection connection)
        {
            Connection2 = connection;
            SuppressErrors = true;
        }
    }

    /// <summary>Options of an entity bulk operation.</summary>
    public class EntityBulkOperationOptions<T> : BulkOperationOptions<T> where T : class
    {
        /// <summary>
        /// Backing value for DataTableBatchSize on the options object; the operation itself gets
        /// the value later through PostOperationActions.
        /// </summary>
        internal int DataTableBatchSizeValue;

        /// <summary>Gets or sets the batch size of the data table.</summary>
        public int DataTableBatchSize
        {
            get { return DataTableBatchSizeValue; }
            set
            {
                // Each assignment queues another action, so if the actions run in order the
                // operation ends with the last assigned value; the action casts, so it expects an
                // EntityBulkOperation<T>.
                PostOperationActions.Add(operation => ((EntityBulkOperation<T>)operation).DataTableBatchSize = value);
                DataTableBatchSizeValue = value;
            }
        }

        public EntityBulkOperationOptions()
        {
        }
    }

    /// <summary>A bulk operation over the entities of a context.</summary>
    public class EntityBulkOperation<T> : BulkOperation<T>, IDisposable where T : class
    {
        internal int DataTableBatchSizeSetting;
        internal DbContext Context2;
        /// <summary>
        /// True only when Initialize opened the context's connection; Dispose reads it to decide
        /// whether to close that connection.
        /// </summary>
        internal bool OwnsConnection;

        /// <summary>Gets or sets the batch size of the data table.</summary>
        public int DataTableBatchSize
        {
            get { return DataTableBatchSizeSetting; }
            set { DataTableBatchSizeSetting = value; }
        }

        internal EntityBulkOperation(DbContext context)
        {
            SuppressErrors = true;
            Context2 = context;
            Initialize(null);
        }

        internal EntityBulkOperation(DbContext context, Action<EntityBulkOperation<T>> options)
        {
            SuppressErrors = true;
            Context2 = context;
            Initialize(options);
        }

        internal EntityBulkOperation(DbContext context, IEnumerable<T> entities)
        {
            SuppressErrors = true;
            Context2 = context;
            DataSource = entities;
            Initialize(null);
        }

        internal EntityBulkOperation(DbContext context, Action<EntityBulkOperation<T>> options, IEnumerable<T> entities)
        {
            SuppressErrors = true;
            Context2 = context;
            DataSource = entities;
            Initialize(options);
        }

        public void Dispose()
        {
            if (OwnsConnection)
            {
                DbContextExtensions.CloseOwnedConnection(Context2.Database.Connection, Context2);
            }
        }

        internal void Initialize(Action<EntityBulkOperation<T>> options)
        {
            if (options != null)
            {
                options(this);
            }

            // Options run first, so a connection set by the callback skips this block and leaves
            // Transaction and ownership untouched.
            if (Connection == null)
            {
                Connection = Context2.Database.Connection;
                // A connection that is already open stays open after Dispose, because ownership is
                // only claimed here.
                if (Connection.State == ConnectionState.Closed)
                {
                    OwnsConnection = true;
                    DbContextExtensions.OpenConnection(Connection, Context2);
                }
                // Read even when the connection was already open, so the operation uses whatever
                // transaction this helper returns for the context's Database.
                Transaction = DatabaseExtensions.GetDbTransaction(Context2.Database);
            }
        }

        public override void BulkDelete()
        {
            // Readers and tables take the base path; any other source is cast to IEnumerable<T>,
            // and a DataSource that is not one throws InvalidCastException at that cast.
            if (DataSource is EntityDataReader || DataSource is DataTable)
            {
                base.BulkDelete();
                return;
            }

            BulkWriteHelper.DispatchBulkDelete<T>(Context2, this, (IEnumerable<T>)DataSource);
        }

        /// <summary>
        /// These overloads take the entities directly and ignore DataSource, even when it holds a
        /// reader or a table.
        /// </summary>
        public void BulkDelete(IEnumerable<T> entities)
        {
            BulkWriteHelper.DispatchBulkDelete<T>(Context2, this, entities);
        }

        public override void BulkInsert()
        {
            if (DataSource is EntityDataReader || DataSource is DataTable)
            {
                base.BulkInsert();
                return;
            }

            BulkWriteHelper.DispatchBulkInsert<T>(Context2, this, (IEnumerable<T>)DataSource, null);
        }

        public void BulkInsert(IEnumerable<T> entities)
        {
            BulkWriteHelper.DispatchBulkInsert<T>(Context2, this, entities, null);
        }

        public override void BulkUpdate()
        {
            if (DataSource is EntityDataReader || DataSource is DataTable)
            {
                base.BulkUpdate();
                return;
            }

            BulkWriteHelper.DispatchBulkUpdate<T>(Context2, this, (IEnumerable<T>)DataSource);
        }

        public void BulkUpdate(IEnumerable<T> entities)
        {
            BulkWriteHelper.DispatchBulkUpdate<T>(Context2, this, entities);
        }

        public override void BulkMerge()
        {
            if (DataSource is EntityDataReader || DataSource is DataTable)
            {
                base.BulkMerge();
                return;
            }

            BulkWriteHelper.DispatchBulkMerge<T>(Context2, this, (IEnumerable<T>)DataSource);
        }

        public void BulkMerge(IEnumerable<T> entities)
        {
            BulkWriteHelper.DispatchBulkMerge<T>(Context2, this, entities);
        }

        internal void ForwardOperation(BulkOperation operation)
        {
            CopyConfigurationTo(operation);
        }
    }
}
