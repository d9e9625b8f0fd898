/*
 * Runs bulk delete, insert, merge, synchronize and update for any entity class against the Context
 * DbContext. Each public method builds a new EntityBulkOperation over Context and the given
 * entities and runs one action on it. The overloads differ only in how the operation is
 * configured: not at all, by a caller delegate, or by the delegate that BulkOperationOptions
 * produces. Context has an internal setter, so it is assigned inside the library before these
 * methods are called. The internal Create methods build operations the same way but do not run
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq.Expressions;
using GarbeNia;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using Z.EntityFramework.Extensions;

namespace Z.EntityFramework.Extensions
{
    /// <summary>Represents the Entity Extensions Database.</summary>

    public class EntityDatabase
    {
        #region Public Methods

        public void BulkDelete<T>(IEnumerable<T> entities) where T : class
        {
            new EntityBulkOperation<T>(Context, entities).BulkDelete();
        }

        /// <summary>
        /// Unlike the other delegate overloads, this one does not invoke the delegate itself. It
        /// hands it to the EntityBulkOperation constructor, so when the delegate runs depends on
        /// that constructor.
        /// </summary>
        public void BulkDelete<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            new EntityBulkOperation<T>(Context, bulkOperationFactory, entities).BulkDelete();
        }

        public void BulkDelete<T>(IEnumerable<T> entities, BulkOperationOptions options) where T : class
        {
            // The options become a configuration delegate through GetOperationDelegate, which is
            // passed to the constructor as in the overload above. options is dereferenced here, so
            // it must not be null.
            new EntityBulkOperation<T>(Context, options.GetOperationDelegate(), entities).BulkDelete();
        }

        public void BulkInsert<T>(IEnumerable<T> entities) where T : class
        {
            new EntityBulkOperation<T>(Context, entities).BulkInsert();
        }

        public void BulkInsert<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            var bulkOperation = new EntityBulkOperation<T>(Context, entities);
            // The caller's delegate configures the operation after it is built and before the
            // insert runs, so its settings apply to this insert only. The merge, synchronize and
            // update overloads follow the same order.
            bulkOperationFactory(bulkOperation);
            bulkOperation.BulkInsert();
        }

        public void BulkInsert<T>(IEnumerable<T> entities, BulkOperationOptions options) where T : class
        {
            var bulkOperation = new EntityBulkOperation<T>(Context, entities);
            // GetOperationDelegate is called and its result is invoked at once on the new
            // operation. This gives the same configure-then-run sequence as a caller delegate.
            // options is dereferenced, so it must not be null.
            options.GetOperationDelegate()(bulkOperation);
            bulkOperation.BulkInsert();
        }

        public void BulkMerge<T>(IEnumerable<T> entities) where T : class
        {
            new EntityBulkOperation<T>(Context, entities).BulkMerge();
        }

        public void BulkMerge<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            var bulkOperation = new EntityBulkOperation<T>(Context, entities);
            bulkOperationFactory(bulkOperation);
            bulkOperation.BulkMerge();
        }

        public void BulkMerge<T>(IEnumerable<T> entities, BulkOperationOptions options) where T : class
        {
            var bulkOperation = new EntityBulkOperation<T>(Context, entities);
            options.GetOperationDelegate()(bulkOperation);
            bulkOperation.BulkMerge();
        }

        public void BulkSynchronize<T>(IEnumerable<T> entities) where T : class
        {
            new EntityBulkOperation<T>(Context, entities).BulkSynchronize();
        }

        public void BulkSynchronize<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            var bulkOperation = new EntityBulkOperation<T>(Context, entities);
            bulkOperationFactory(bulkOperation);
            bulkOperation.BulkSynchronize();
        }

        public void BulkSynchronize<T>(IEnumerable<T> entities, BulkOperationOptions options) where T : class
        {
            var bulkOperation = new EntityBulkOperation<T>(Context, entities);
            options.GetOperationDelegate()(bulkOperation);
            bulkOperation.BulkSynchronize();
        }

        public void BulkUpdate<T>(IEnumerable<T> entities) where T : class
        {
            new EntityBulkOperation<T>(Context, entities).BulkUpdate();
        }

        public void BulkUpdate<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            var bulkOperation = new EntityBulkOperation<T>(Context, entities);
            bulkOperationFactory(bulkOperation);
            bulkOperation.BulkUpdate();
        }

        public void BulkUpdate<T>(IEnumerable<T> entities, BulkOperationOptions options) where T : class
        {
            var bulkOperation = new EntityBulkOperation<T>(Context, entities);
            options.GetOperationDelegate()(bulkOperation);
            bulkOperation.BulkUpdate();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Every operation this class builds shares this context. Each method reads it at call
        /// time, so a null Context is passed straight to the EntityBulkOperation constructor.
        /// </summary>
        public DbContext Context { get; internal set; }

        #endregion

        #region Internal Methods

        internal EntityBulkOperation<T> CreateOperation<T>() where T : class
        {
            return new EntityBulkOperation<T>(Context);
        }

        /// <summary>
        /// Takes a delegate over the base BulkOperation type rather than EntityBulkOperation. It
        /// returns the operation without running it, so the caller chooses which bulk action to
        /// run.
        /// </summary>
        internal EntityBulkOperation<T> CreateOperationWithFactory<T>(Action<BulkOperation<T>> bulkOperationFactory) where T : class
        {
            return new EntityBulkOperation<T>(Context, bulkOperationFactory);
        }

        internal EntityBulkOperation<T> CreateOperationForEntities<T>(IEnumerable<T> entities) where T : class
        {
            return new EntityBulkOperation<T>(Context, entities);
        }

        internal EntityBulkOperation<T> CreateOperationWithFactoryForEntities<T>(Action<BulkOperation<T>> bulkOperationFactory, IEnumerable<T> entities) where T : class
        {
            return new EntityBulkOperation<T>(Context, bulkOperationFactory, entities);
        }

        #endregion
    }
}
