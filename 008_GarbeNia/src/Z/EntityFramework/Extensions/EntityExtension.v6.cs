namespace Z.EntityFramework.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using BulkOperations;

    #region EntityDatabase
    /// <summary>An entity database.</summary>
    public class EntityDatabase
    {
        #region Context

        /// <summary>Context for the database.</summary>
        public DbContext Context { get; internal set; }

        #endregion

        #region BulkInsert

        /// <summary>A bulk insert.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        public void BulkInsert<T>(IEnumerable<T> entities) where T : class
        {
            // The operation runs with its defaults, because no callback or options object is
            // applied before the insert.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            operation.BulkInsert();
        }

        /// <summary>A bulk insert.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        /// <param name="bulkOperationFactory"> The bulk operation factory.</param>
        public void BulkInsert<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            // The callback runs after the operation is created and before the insert, so any
            // setting it changes applies to this call only.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            // A null callback throws here, before any SQL is sent.
            bulkOperationFactory(operation);
            operation.BulkInsert();
        }

        /// <summary>A bulk insert.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        /// <param name="options"> Options for controlling the operation.</param>
        public void BulkInsert<T>(IEnumerable<T> entities, BulkOperations.BulkOperationOptions options) where T : class
        {
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            // The options object is turned into a callback that is applied to the operation. Every
            // options overload follows this same create, configure, execute order.
            options.CreateCompletionCallback()(operation);
            operation.BulkInsert();
        }
        #endregion

        #region BulkDelete
        /// <summary>A bulk delete.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        public void BulkDelete<T>(IEnumerable<T> entities) where T : class
        {
            // The operation runs with its defaults, because no callback or options object is
            // applied before the delete.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            operation.BulkDelete();
        }

        /// <summary>A bulk delete.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">             The entities.</param>
        /// <param name="bulkOperationFactory"> The bulk operation factory.</param>
        public void BulkDelete<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            // Unlike the insert, merge, synchronize and update overloads, this one does not invoke
            // the callback itself. The callback is handed to the constructor together with the
            // entities, and the operation decides when to apply it.
            var operation = new EntityBulkOperation<T>(this.Context, bulkOperationFactory, entities);
            operation.BulkDelete();
        }

        /// <summary>A bulk delete.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        /// <param name="options"> Options for controlling the operation.</param>
        public void BulkDelete<T>(IEnumerable<T> entities, BulkOperations.BulkOperationOptions options) where T : class
        {
            // The callback is built from the options before the operation is constructed, then
            // handed to the constructor in the same way as the callback overload above.
            var operation = new EntityBulkOperation<T>(this.Context, options.CreateCompletionCallback(), entities);
            operation.BulkDelete();
        }
        #endregion

        #region BulkMerge
        /// <summary>A bulk merge.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        public void BulkMerge<T>(IEnumerable<T> entities) where T : class
        {
            // The operation runs with its defaults, because no callback or options object is
            // applied before the merge.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            operation.BulkMerge();
        }

        /// <summary>A bulk merge.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        /// <param name="bulkOperationFactory"> The bulk operation factory.</param>
        public void BulkMerge<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            // The callback must run before the merge so that its settings apply to that execution.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            bulkOperationFactory(operation);
            operation.BulkMerge();
        }

        /// <summary>A bulk merge.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        /// <param name="options"> Options for controlling the operation.</param>
        public void BulkMerge<T>(IEnumerable<T> entities, BulkOperations.BulkOperationOptions options) where T : class
        {
            // The options are applied as a callback before the merge, in the same order as for the
            // insert.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            options.CreateCompletionCallback()(operation);
            operation.BulkMerge();
        }
        #endregion

        #region BulkSynchronize

        /// <summary>A bulk synchronize.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        public void BulkSynchronize<T>(IEnumerable<T> entities) where T : class
        {
            // The operation runs with its defaults, because no callback or options object is
            // applied before the synchronize.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            operation.BulkSynchronize();
        }

        /// <summary>A bulk synchronize.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        /// <param name="bulkOperationFactory"> The bulk operation factory.</param>
        public void BulkSynchronize<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            // The callback must run before the synchronize so that its settings apply to that
            // execution.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            bulkOperationFactory(operation);
            operation.BulkSynchronize();
        }

        /// <summary>A bulk synchronize.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        /// <param name="options"> Options for controlling the operation.</param>
        public void BulkSynchronize<T>(IEnumerable<T> entities, BulkOperations.BulkOperationOptions options) where T : class
        {
            // The options are applied as a callback before the synchronize, in the same order as
            // for the insert.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            options.CreateCompletionCallback()(operation);
            operation.BulkSynchronize();
        }
        #endregion

        #region BulkUpdate

        /// <summary>A bulk update.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        public void BulkUpdate<T>(IEnumerable<T> entities) where T : class
        {
            // The operation runs with its defaults, because no callback or options object is
            // applied before the update.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            operation.BulkUpdate();
        }

        /// <summary>A bulk update.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        /// <param name="bulkOperationFactory"> The bulk operation factory.</param>
        public void BulkUpdate<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            // The callback must run before the update so that its settings apply to that
            // execution.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            bulkOperationFactory(operation);
            operation.BulkUpdate();
        }

        /// <summary>A bulk update.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        /// <param name="options"> Options for controlling the operation.</param>
        public void BulkUpdate<T>(IEnumerable<T> entities, BulkOperations.BulkOperationOptions options) where T : class
        {
            // The options are applied as a callback before the update, in the same order as for
            // the insert.
            var operation = new EntityBulkOperation<T>(this.Context, entities);
            options.CreateCompletionCallback()(operation);
            operation.BulkUpdate();
        }
        #endregion

        #region EntityBulkOperation<T>

        /// <summary>A bulk operation.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        ///
        /// <returns>An EntityBulkOperation&lt;T&gt;</returns>
        internal EntityBulkOperation<T> CreateOperation<T>() where T : class
        {
            // This creates an operation on the current context with no entities and no callback.
            // The caller supplies both before executing it.
            return new EntityBulkOperation<T>(this.Context);
        }

        /// <summary>A bulk operation.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="bulkOperationFactory"> The bulk operation factory.</param>
        ///
        /// <returns>An EntityBulkOperation&lt;T&gt;</returns>
        internal EntityBulkOperation<T> CreateOperationWithFactory<T>(Action<BulkOperations.BulkOperation<T>> bulkOperationFactory) where T : class
        {
            // The callback is typed on the base BulkOperation of T, so it can only reach members
            // declared on that base type.
            return new EntityBulkOperation<T>(this.Context, bulkOperationFactory);
        }

        /// <summary>A bulk operation.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="entities">The entities.</param>
        ///
        /// <returns>An EntityBulkOperation&lt;T&gt;</returns>
        internal EntityBulkOperation<T> CreateOperationForEntities<T>(IEnumerable<T> entities) where T : class
        {
            // This creates an operation for the given entities with no configuration callback.
            return new EntityBulkOperation<T>(this.Context, entities);
        }

        /// <summary>A bulk operation.</summary>
        ///
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="bulkOperationFactory"> The bulk operation factory.</param>
        /// <param name="entities">             The entities.</param>
        ///
        /// <returns>An EntityBulkOperation&lt;T&gt;</returns>
        internal EntityBulkOperation<T> CreateOperationForEntitiesWithFactory<T>(Action<BulkOperations.BulkOperation<T>> bulkOperationFactory, IEnumerable<T> entities) where T : class
        {
            // The callback and the entities are both handed to the constructor, which is the same
            // form the public BulkDelete overloads use.
            return new EntityBulkOperation<T>(this.Context, bulkOperationFactory, entities);
        }
        #endregion
    }
    #endregion
}
