using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Threading;
using System.Transactions;

using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Objects;
using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    public static partial class DbContextExtensions
    {
        #region Helper


        /// <summary>
        /// Excecute extension method or call default extension action by stream size;
        /// </summary>
        internal static void InvokeInStreamBatches<T>(this EntityBulkOperation<T> i, DbContext context,
             IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, Action<DbContext, IEnumerable<T>, Action<EntityBulkOperation<T>>> defaultBulkAction) where T : class
        {
            // One buffer is reused for every chunk, so the source is enumerated only once and at
            // most StreamSize items are held in memory at a time.
            var list = new List<T>();

            foreach (var entity in entities)
            {
                list.Add(entity);

                // The buffer is cleared after every flush, so the count modulo StreamSize is zero
                // exactly when the buffer holds StreamSize items. For example, StreamSize 1000 and
                // 2500 items flush 1000, then 1000, and the final 500 are flushed below. Callers
                // only get here after checking StreamSize > 0, so the modulo never divides by
                // zero.
                if (list.Count % i.StreamSize == 0)
                {
                    // defaultBulkAction gets the same list instance every time and it is cleared
                    // right after, so the action must finish with it before returning; a reference
                    // kept past the call would see its contents change.
                    defaultBulkAction(context, list, bulkOperationFactory);
                    list.Clear();
                }
            }

            // Flushes the last partial chunk. An empty source makes no call at all, and a source
            // whose size is an exact multiple of StreamSize ends with an empty buffer and skips
            // this call.
            if (list.Count > 0)
            {
                defaultBulkAction(context, list, bulkOperationFactory);
                list.Clear();
            }
        }
        #endregion
        #region Z.EntityFramework.EF5

        /// <summary>
        /// <para>BulkDelete entities from database.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk delete</param>
        public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities) where T : class
        {
            // The null is cast so the call binds to the factory overload and not the options
            // overload.
            BulkDelete(@this, entities, (Action<EntityBulkOperation<T>>)null);
        }

        /// <summary>
        /// <para>BulkDelete entities from database.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk delete</param>
        /// <param name="options">The options parameter allow to configure for the BulkDelete. The <see cref="BulkOperationOptions"/> provide properties to specify what to configure.</param>
        public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
        {
            // options is dereferenced here, so a null options throws before any hook runs.
            BulkDelete(@this, entities, options.GetOperationDelegate());
        }

        /// <summary>
        /// <para>BulkDelete entities from database.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk delete</param>
        /// <param name="bulkOperationFactory">
        ///     <para>The default bulk operation factory. You can override default value for all bulk operation by setting.</para>
        /// </param>
        public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            // RAISE PRE BULK ACTION EVENT
            if (EntityFrameworkManager.PreBulkDelete != null)
                EntityFrameworkManager.PreBulkDelete(@this, entities);

            // CONTEXT INITIALIZED
            // Ensure Context is initialized.
            ObjectContext objectContext = ((IObjectContextAdapter) @this).ObjectContext;

            // BUILD EXECUTION METHOD
            using (var i = CreateBulkOperationWithFactory(@this, bulkOperationFactory))
            {
                // Dapper mode hands the whole call to BulkSynchronize with the same factory and
                // returns before the post-delete hook. The pre-delete hook has already fired by
                // then.
                if (i.UseDapperMode)
                {
                    BulkSynchronize(@this, entities, bulkOperationFactory);
                    return;
                }
                else
                {
                    // Only sequences that are not exactly List<T> are streamed.
                    // InvokeInStreamBatches passes a List<T> back into BulkDelete, so each chunk
                    // takes the non-streaming path and the call does not recurse again. A subclass
                    // of List<T> fails this exact type check and is still streamed.
                    if (i.StreamSize > 0 && entities.GetType() != typeof(List<T>))
                    {
                        // Each chunk runs the full BulkDelete again, so the pre and post hooks
                        // fire once per chunk. The early return skips the post hook for the whole
                        // sequence; only the pre hook above has fired for it.
                        InvokeInStreamBatches(i, @this, entities, bulkOperationFactory, BulkDelete);
                        return;
                    }
                    else if (i.IncludeGraph)
                    {
                        // Reached only when not streaming, so IncludeGraph is rejected only for
                        // input that goes through the direct path.
                        throw new Exception(ErrorMessages.IncludeGraphBulkDeleteMessage);
                    }

                    if (i.DataTableBatchSize != 0)
                    {
                        // The input is materialized once so batches can be cut by position. With
                        // 2500 items and DataTableBatchSize 1000, the batches are 0–999, 1000–1999
                        // and 2000–2499. The loop only moves forward when DataTableBatchSize is
                        // positive.
                        var list = ObjectExtensions.ToOptimizedList(entities, 0);

                        // Skip(y) walks the list from the start on each pass, so the total work
                        // grows with the number of batches times the list size.
                        for (int y = 0; y < list.Count; y += i.DataTableBatchSize)
                        {
                            var subList = list.Skip(y).Take(i.DataTableBatchSize);
                            BulkWriteHelper.BulkDeleteReversed(i, @this, subList);
                        }
                    }
                    else
                    {
                        BulkWriteHelper.BulkDeleteReversed(i, @this, entities);
                    }
                }
            }

            // RAISE POST BULK ACTION EVENT
            if (EntityFrameworkManager.PostBulkDelete != null)
                EntityFrameworkManager.PostBulkDelete(@this, entities);
        }

        /// <summary>
        /// <para>BulkDelete entities from database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk delete</param>
        /// <param name="bulkOperationFactory">
        ///     <para>The default bulk operation factory. You can override default value for all bulk operation by setting.</para>
        /// </param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            // Passing None means the operation cannot be cancelled through this overload.
            return BulkDeleteAsync(@this, entities, bulkOperationFactory, CancellationToken.None);
        }
        /// <summary>
        /// <para>BulkDelete entities from database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk delete</param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
        {
            return BulkDeleteAsync(@this, entities, (Action<EntityBulkOperation<T>>)null, CancellationToken.None);
        }

        /// <summary>
        /// <para>BulkDelete entities from database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk delete</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken = default(CancellationToken)) where T : class
        {
            return BulkDeleteAsync(@this, entities, (Action<EntityBulkOperation<T>>)null, cancellationToken);
        }

        /// <summary>
        /// <para>BulkDelete entities from database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk delete</param>
        /// <param name="bulkOperationFactory">
        ///     <para>The default bulk operation factory. You can override default value for all bulk operation by setting.</para>
        /// </param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public static async Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
        {
            // RAISE PRE BULK ACTION EVENT
            if (EntityFrameworkManager.PreBulkDelete != null)
                EntityFrameworkManager.PreBulkDelete(@this, entities);

            // CONTEXT INITIALIZED
            // Ensure Context is initialized.
            ObjectContext objectContext = ((IObjectContextAdapter) @this).ObjectContext;

            // BUILD EXECUTION METHOD
            using (var i = CreateBulkOperationWithFactory(@this, bulkOperationFactory))
            {
                // Same routing as the synchronous BulkDelete. Dapper mode goes to
                // BulkSynchronizeAsync and returns before the post-delete hook.
                if (i.UseDapperMode)
                {
                    await BulkSynchronizeAsync(@this, entities, bulkOperationFactory, cancellationToken).ConfigureAwait(false);
                    return;
                }
                else
                {
                    // Streaming on this path runs the synchronous InvokeInStreamBatches and
                    // BulkDelete for each chunk, so nothing here observes cancellationToken.
                    if (i.StreamSize > 0 && entities.GetType() != typeof(List<T>))
                    {
                        InvokeInStreamBatches(i, @this, entities, bulkOperationFactory, BulkDelete);
                        return;
                    }
                    else if (i.IncludeGraph)
                    {
                        throw new Exception(ErrorMessages.IncludeGraphBulkDeleteMessage);
                    }

                    // Batches are awaited one after another, so a cancellation stops the batches
                    // that have not yet started. Batches that already finished have still been
                    // written.
                    if (i.DataTableBatchSize != 0)
                    {
                        var list = ObjectExtensions.ToOptimizedList(entities, 0);

                        for (int y = 0; y < list.Count; y += i.DataTableBatchSize)
                        {
                            var subList = list.Skip(y).Take(i.DataTableBatchSize);
                            await Task.Run(() => BulkWriteHelper.BulkDeleteReversed(i, @this, subList), cancellationToken).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        await Task.Run(() => BulkWriteHelper.BulkDeleteReversed(i, @this, entities), cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            // RAISE POST BULK ACTION EVENT
            if (EntityFrameworkManager.PostBulkDelete != null)
                EntityFrameworkManager.PostBulkDelete(@this, entities);
        }

        /// <summary>
        /// <para>BulkDelete entities from database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk delete</param>
        /// <param name="options">The options parameter allow to configure for the BulkDelete. The <see cref="BulkOperationOptions"/> provide properties to specify what to configure.</param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
        {
            return BulkDeleteAsync(@this, entities, (Action<EntityBulkOperation<T>>)options.GetOperationDelegate(), CancellationToken.None);
        }

        /// <summary>
        /// <para>BulkDelete entities from database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk delete</param>
        /// <param name="options">The options parameter allow to configure for the BulkDelete. The <see cref="BulkOperationOptions"/> provide properties to specify what to configure.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
        {
            return BulkDeleteAsync(@this, entities, (Action<EntityBulkOperation<T>>)options.GetOperationDelegate(), cancellationToken);
        }

        /// <summary>
        /// <para>BulkInsert entities into database.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk insert</param>
        /// <param name="bulkOperationFactory">
        ///     <para>The default bulk operation factory. You can override default value for all bulk operation by setting.</para>
        /// </param>
        internal static void BulkInsertInternal<T>(this DbContext @this, IEnumerable<T> entities, 
            Action<EntityBulkOperation<T>> bulkOperationFactory, List<object> enumerations) where T:class
        {
            // RAISE PRE BULK ACTION EVENT
            if (EntityFrameworkManager.PreBulkInsert != null)
                EntityFrameworkManager.PreBulkInsert(@this, entities);

            // CONTEXT INITIALIZED
            // Ensure Context is initialized.
            ObjectContext objectContext = ((IObjectContextAdapter)@this).ObjectContext;

            // BUILD EXECUTION METHOD
            using (var i = CreateBulkOperationWithFactory(@this, bulkOperationFactory))
            {
                // Batch mode sends the input to BulkMerge and streaming mode sends it to
                // BulkUpdate. Both return here, so the post-insert hook is skipped, and those
                // methods raise their own hooks on top of the pre-insert hook already raised.
                if (i.IsBatchMode)
                {
                    BulkMerge(@this, entities, bulkOperationFactory);
                    return;
                }
                else if (i.IsStreaming)
                {
                    BulkUpdate(@this, entities, bulkOperationFactory);
                    return;
                }

                // The input is materialized so the data-source hook below can replace it. The cast
                // requires that hook to return a List<T>, otherwise an InvalidCastException is
                // thrown.
                var newList = ObjectExtensions.ToOptimizedList(entities, 0);

                // Convert | Switch from Parent:=>Child to Child:=>Parent
                if (EntityFrameworkManager.SetDataSourceBulkInsertAction != null)
                    newList = (List<T>)EntityFrameworkManager.SetDataSourceBulkInsertAction(newList);

                if (i.DataTableBatchSize != 0)
                {
                    var start = 0;
                    // Steps through the list by DataTableBatchSize. For example, 25 items with
                    // size 10 give batches of 10, 10 and 5. The loop ends only if
                    // DataTableBatchSize is positive.
                    while (start < newList.Count)
                    {
                        var list = newList.Skip(start).Take(i.DataTableBatchSize);
                        // The same enumerations list goes to every batch, so anything a batch adds
                        // to it is visible to the batches after it.
                        BulkWriteHelper.InvokeBulkInsert(i, @this, list, enumerations);
                        start += i.DataTableBatchSize;
                    }
                }
                else
                {
                    BulkWriteHelper.InvokeBulkInsert(i, @this, newList, enumerations);
                }

            }

            // RAISE POST BULK ACTION EVENT
            if (EntityFrameworkManager.PostBulkInsert != null)
                EntityFrameworkManager.PostBulkInsert(@this, entities);
        }

        /// <summary>
        /// <para>BulkInsert entities into database.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk insert</param>
        public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities) where T : class
        {
            BulkInsert(@this, entities, (Action<EntityBulkOperation<T>>)null);
        }
        internal static void BulkInsertWithOptionsInternal<T>(this DbContext @this, IEnumerable<T> entities,
            BulkOperationOptions options, List<object> enumerations) where T : class
        {
            // Unlike the public BulkInsert, this path has no streaming or graph branches and
            // passes enumerations through.
            BulkInsertInternal(@this, entities, options.GetOperationDelegate(), enumerations);
        }

        /// <summary>
        /// <para>BulkInsert entities into database.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk insert</param>
        /// <param name="options">The options parameter allow to configure for the BulkInsert. The <see cref="BulkOperationOptions"/> provide properties to specify what to configure.</param>
        public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
        {
            BulkInsert<T>(@this, entities, options.GetOperationDelegate());
        }

        /// <summary>
        /// <para>BulkInsert entities into database.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk insert</param>
        /// <param name="bulkOperationFactory">
        ///     <para>The default bulk operation factory. You can override default value for all bulk operation by setting.</para>
        /// </param>
        public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            // RAISE PRE BULK ACTION EVENT
            if (EntityFrameworkManager.PreBulkInsert != null)
                EntityFrameworkManager.PreBulkInsert(@this, entities);

            // CONTEXT INITIALIZED
            // Ensure Context is initialized.
            ObjectContext objectContext = ((IObjectContextAdapter)@this).ObjectContext;

            // BUILD EXECUTION METHOD
            using (var i = CreateBulkOperationWithFactory(@this, bulkOperationFactory))
            {
                // Stream check comes first, so a non-List<T> source with StreamSize set is chunked
                // before batch mode, streaming mode or IncludeGraph is looked at. Each chunk
                // re-enters BulkInsert as a List<T>.
                if (i.StreamSize > 0 && entities.GetType() != typeof(List<T>))
                {
                    InvokeInStreamBatches(i, @this, entities, bulkOperationFactory, BulkInsert);
                    return;
                }
                else if (i.IsBatchMode)
                {
                    BulkMerge(@this, entities, bulkOperationFactory);
                    return;
                }
                else if (i.IsStreaming)
                {
                    BulkUpdate(@this, entities, bulkOperationFactory);
                    return;
                }

                // The graph path saves through BulkSaveChanges and returns. The post-insert hook
                // is never raised for a graph insert.
                if (i.IncludeGraph)
                {
                    bool isNewContext;
                    // djw also reports through isNewContext whether it returned a context other
                    // than @this. That flag decides whether djx runs below.
                    var newContext = EntityFrameworkManager.InsertEntitiesWithFallback(@this, i, entities, i.UnsafeMode, out isNewContext);

                    // The builder is copied to a local so the lambda captures that delegate and
                    // not the operation object i.
                    var includeGraphOperationBuilder = i.IncludeGraphOperationBuilder;
                    BulkSaveChanges(newContext, false, x =>
                        includeGraphOperationBuilder(x));

                    // djx runs only when djw produced a separate context. When @this itself was
                    // used, nothing is handed back.
                    if (isNewContext)
                        EntityFrameworkManager.ReattachEntities(newContext, @this);

                    return;
                }
                else if (i.DataTableBatchSize != 0)
                {
                    List<T> list = ObjectExtensions.ToOptimizedList(entities, 0);

                    for (int y = 0; y < list.Count; y += i.DataTableBatchSize)
                    {
                        IEnumerable<T> subList = list.Skip(y).Take(i.DataTableBatchSize);

                        // null is passed for enumerations here, unlike BulkInsertInternal.
                        BulkWriteHelper.InvokeBulkInsert(i, @this, subList, null);
                    }
                }
                else
                {
                    BulkWriteHelper.InvokeBulkInsert(i, @this, entities, null);
                }
            }

            // RAISE POST BULK ACTION EVENT
            if (EntityFrameworkManager.PostBulkInsert != null)
                EntityFrameworkManager.PostBulkInsert(@this, entities);
        }

        /// <summary>
        /// <para>BulkInsert entities into database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk insert</param>
        /// <param name="bulkOperationFactory">
        ///     <para>The default bulk operation factory. You can override default value for all bulk operation by setting.</para>
        /// </param>
        public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            return BulkInsertAsync(@this, entities, bulkOperationFactory, CancellationToken.None);
        }

        /// <summary>
        /// <para>BulkInsert entities into database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk insert</param>
        public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
        {
            return BulkInsertAsync(@this, entities, (Action<EntityBulkOperation<T>>)null, CancellationToken.None);
        }

        /// <summary>
        /// <para>BulkInsert entities into database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk insert</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
        {
            return BulkInsertAsync(@this, entities, (Action<EntityBulkOperation<T>>)null, cancellationToken);
        }

        /// <summary>
        /// <para>BulkInsert entities into database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk insert</param>
        /// <param name="bulkOperationFactory">
        ///     <para>The default bulk operation factory. You can override default value for all bulk operation by setting.</para>
        /// </param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public static async Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
        {
            // RAISE PRE BULK ACTION EVENT
            if (EntityFrameworkManager.PreBulkInsert != null)
                EntityFrameworkManager.PreBulkInsert(@this, entities);

            // CONTEXT INITIALIZED
            // Ensure Context is initialized.
            ObjectContext objectContext = ((IObjectContextAdapter)@this).ObjectContext;

            // BUILD EXECUTION METHOD
            using (var i = CreateBulkOperationWithFactory(@this, bulkOperationFactory))
            {
                // This path streams through the synchronous BulkInsert, so chunked inserts do not
                // observe cancellationToken.
                if (i.StreamSize > 0 && entities.GetType() != typeof(List<T>))
                {
                    InvokeInStreamBatches(i, @this, entities, bulkOperationFactory, BulkInsert);
                    return;
                }
                else if (i.IsBatchMode)
                {
                    await BulkMergeAsync(@this, entities, bulkOperationFactory, cancellationToken).ConfigureAwait(false);
                    return;
                }
                else if (i.IsStreaming)
                {
                    await BulkUpdateAsync(@this, entities, bulkOperationFactory, cancellationToken).ConfigureAwait(false);
                    return;
                }

                // Graph inserts are saved through BulkSaveChangesAsync with the caller's token and
                // return before the post-insert hook.
                if (i.IncludeGraph)
                {
                    bool isNewContext;
                    var newContext = EntityFrameworkManager.InsertEntitiesWithFallback(@this, i, entities, i.UnsafeMode, out isNewContext);

                    var includeGraphOperationBuilder = i.IncludeGraphOperationBuilder;
                    await newContext.BulkSaveChangesAsync(x =>
                        includeGraphOperationBuilder(x), cancellationToken).ConfigureAwait(false);

                    if (isNewContext)
                        EntityFrameworkManager.ReattachEntities(newContext, @this);

                    return;
                }
                else if (i.DataTableBatchSize != 0)
                {
                    List<T> list = ObjectExtensions.ToOptimizedList(entities, 0);

                    for (int y = 0; y < list.Count; y += i.DataTableBatchSize)
                    {
                        IEnumerable<T> subList = list.Skip(y).Take(i.DataTableBatchSize);

                        // Batches are awaited in order, each sharing the already created
                        // operation i.
                        await Task.Run(() => BulkWriteHelper.InvokeBulkInsert(i, @this, subList, null), cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    await Task.Run(() => BulkWriteHelper.InvokeBulkInsert(i, @this, entities, null), cancellationToken).ConfigureAwait(false);
                }
            }

            // RAISE POST BULK ACTION EVENT
            if (EntityFrameworkManager.PostBulkInsert != null)
                EntityFrameworkManager.PostBulkInsert(@this, entities);
        }

        /// <summary>
        /// <para>BulkInsert entities into database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk insert</param>
        /// <param name="options">The options parameter allow to configure for the BulkInsert. The <see cref="BulkOperationOptions"/> provide properties to specify what to configure.</param>
        public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
        {
            return BulkInsertAsync(@this, entities, (Action<EntityBulkOperation<T>>)options.GetOperationDelegate(), CancellationToken.None);
        }

        /// <summary>
        /// <para>BulkInsert entities into database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk insert</param>
        /// <param name="options">The options parameter allow to configure for the BulkInsert. The <see cref="BulkOperationOptions"/> provide properties to specify what to configure.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
        {
            return BulkInsertAsync(@this, entities, (Action<EntityBulkOperation<T>>)options.GetOperationDelegate(), cancellationToken);
        }

        /// <summary>
        /// <para>BulkMerge entities into database.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk merge</param>
        public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities) where T : class
        {
            BulkMerge(@this, entities, (Action<EntityBulkOperation<T>>)null);
        }

        /// <summary>
        /// <para>BulkMerge entities into database.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk merge</param>
        /// <param name="options">The options parameter allow to configure for the BulkMerge. The <see cref="BulkOperationOptions"/> provide properties to specify what to configure.</param>
        public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
        {
            BulkMerge<T>(@this, entities, options.GetOperationDelegate());
        }
        /// <summary>
        /// <para>BulkMerge entities into database.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk merge</param>
        /// <param name="bulkOperationFactory">
        ///     <para>The default bulk operation factory. You can override default value for all bulk operation by setting.</para>
        /// </param>
        public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            // RAISE PRE BULK ACTION EVENT
            if (EntityFrameworkManager.PreBulkMerge != null)
                EntityFrameworkManager.PreBulkMerge(@this, entities);

            // CONTEXT INITIALIZED
            // Ensure Context is initialized.
            ObjectContext objectContext = ((IObjectContextAdapter)@this).ObjectContext;

            // BUILD EXECUTION METHOD
            using (var i = CreateBulkOperationWithFactory(@this, bulkOperationFactory))
            {
                // Merge has no Dapper, batch or streaming branches. Only chunking, graph mode and
                // DataTableBatchSize change the path.
                if (i.StreamSize > 0 && entities.GetType() != typeof(List<T>))
                {
                    InvokeInStreamBatches(i, @this, entities, bulkOperationFactory, BulkMerge);
                    return;
                }

                // Unlike delete, merge accepts IncludeGraph and saves the related entities through
                // BulkSaveChanges on the context that djw returns.
                if (i.IncludeGraph)
                {
                    bool isNewContext;
                    var newContext = EntityFrameworkManager.InsertEntitiesWithFallback(@this, i, entities, i.UnsafeMode, out isNewContext);

                    var includeGraphOperationBuilder = i.IncludeGraphOperationBuilder;
                    BulkSaveChanges(newContext, false, x => includeGraphOperationBuilder(x));

                    if (isNewContext)
                        EntityFrameworkManager.ReattachEntities(newContext, @this);

                    return;
                }
                else if (i.DataTableBatchSize != 0)
                {
                    // PERFORM BULK COMMIT
                    List<T> list = ObjectExtensions.ToOptimizedList(entities, 0);

                    // Same positional batching as delete and insert. With 2500 items and size
                    // 1000, InvokeBulkMerge gets 1000, 1000, then 500 items.
                    for (int y = 0; y < list.Count; y += i.DataTableBatchSize)
                    {
                        IEnumerable<T> subList = list.Skip(y).Take(i.DataTableBatchSize);
                        BulkWriteHelper.InvokeBulkMerge(i, @this, subList);
                    }
                }
                else
                {
                    // PERFORM BULK COMMIT
                    BulkWriteHelper.InvokeBulkMerge(i, @this, entities);
                }
            }

            // RAISE POST BULK ACTION EVENT
            if (EntityFrameworkManager.PostBulkMerge != null)
                EntityFrameworkManager.PostBulkMerge(@this, entities);
        }

        /// <summary>
        /// <para>BulkMerge entities into database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk merge</param>
        /// <param name="bulkOperationFactory">
        ///     <para>The default bulk operation factory. You can override default value for all bulk operation by setting.</para>
        /// </param>
        public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
        {
            // Forwards with None, so this overload cannot be cancelled.
            return BulkMergeAsync(@this, entities, bulkOperationFactory, CancellationToken.None);
        }

        /// <summary>
        /// <para>BulkMerge entities into database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk merge</param>
        public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
        {
            return BulkMergeAsync(@this, entities, (Action<EntityBulkOperation<T>>)null, CancellationToken.None);
        }

        /// <summary>
        /// <para>BulkMerge entities into database asynchronously.</para>
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="this">DbContext instance</param>
        /// <param name="entities">List of entity to bulk merge</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
        {
            return BulkMergeAsync(@this, entities, (Action<EntityBulkOperation<T>>)null, cancellationToken);
        }
        #endregion
    }
}
