/*
 * Extension methods that push entity collections to the database in bulk as merge, synchronize and
 * update operations, plus DeleteFromQuery on IQueryable. Each overload funnels into one worker per
 * operation. The worker builds an EntityBulkOperation<T> through CreateEntityBulkOperation,
 * applying the caller's configuration action, and disposes it when done. BulkOperationOptions
 * overloads turn the options into that action through CreateCompletionCallback. Depending on the
 * operation's settings, a worker streams the input, saves it as a graph on a cloned context,
 * splits it into DataTableBatchSize windows, or sends it whole. Synchronous synchronize and update
 * wrap the work in the EntityFrameworkManager pre and post hooks; the async workers shown here do
 * not call them.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

// ReSharper disable once CheckNamespace
public static partial class DbContextExtensions
{
    /// <summary>
    /// Convenience overload that passes no cancellation; every BulkMergeAsync overload ends in the
    /// four-argument worker below.
    /// </summary>
    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        return BulkMergeAsync(@this, entities, bulkOperationFactory, CancellationToken.None);       
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities)
        where T : class
    {
        // A null configuration action goes straight through to CreateEntityBulkOperation, so the
        // operation is built without caller configuration.
        return BulkMergeAsync(@this, entities, null, CancellationToken.None);
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken)
        where T : class
    {
        return BulkMergeAsync(@this, entities, null, cancellationToken);
    }

    /// <summary>
    /// Merge worker. Windows are awaited one after another, so an exception from one window leaves
    /// the later windows unsent.
    /// </summary>
    public static async Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
        where T : class
    {
        var objectContext = ((IObjectContextAdapter)@this).ObjectContext;
        
        // The using block disposes the bulk operation on every exit path, including an exception
        // thrown from an awaited window.
        using (var bulk = CreateEntityBulkOperation(@this, bulkOperationFactory))
        {
            if (bulk.DataTableBatchSize > 0)
            {
                // The source is materialised once so that Skip and Take below re-read the same
                // in-memory list. Without this, a deferred query would be enumerated again for
                // each window.
                var list = entities.ToList();

                // With 2500 entities and DataTableBatchSize 1000, start takes 0, 1000 and 2000,
                // giving windows of 1000, 1000 and 500. An empty list skips the loop and sends
                // nothing.
                for (int start = 0; start < list.Count; start += (int) bulk.DataTableBatchSize)
                {
                    var entitiesPart = list.Skip(start).Take((int)bulk.DataTableBatchSize);
                    await bulk.BulkMergeAsync(@this, entitiesPart, cancellationToken);
                }
            }
            else
            {
                // Without a positive batch size the source is passed as is, still unmaterialised.
                await bulk.BulkMergeAsync(@this, entities, cancellationToken);
            }
        }
    }
    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options)
        where T : class
    {
        // The explicit cast throws at run time if CreateCompletionCallback returns anything other
        // than an Action<EntityBulkOperation<T>>.
        return BulkMergeAsync(@this, entities, (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), CancellationToken.None);
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options, CancellationToken cancellationToken)
        where T : class
    {
        return BulkMergeAsync(@this, entities, (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken);
    }

    /// <summary>
    /// Synchronous synchronize. The pre hook sees the entities before the bulk operation is
    /// created, and the post hook runs only if no exception escapes the using block.
    /// </summary>
    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        if (EntityFrameworkManager.PreBulkSynchronize != null)
        {
            EntityFrameworkManager.PreBulkSynchronize(@this, entities);
        }

        var objectContext = ((IObjectContextAdapter)@this).ObjectContext;

        using (var bulk = CreateEntityBulkOperation(@this, bulkOperationFactory))
        {
            // Graph mode is rejected for synchronize before any data is sent. The check comes
            // after the pre hook, so that hook has already run when this throws.
            if (bulk.IncludeGraph)
            {
                throw new Exception(ExceptionMessages.IncludeGraphDeleteSyncMessage);
            }

            if (bulk.DataTableBatchSize > 0)
            {
                var list = entities.ToList();

                // The whole set is synchronized in one call. Any meaning the synchronize step gives
                // to rows absent from its input therefore applies to the whole set and not per
                // window.
                BulkOperationHelper.SynchronizeTypeGraphSwapped(bulk, @this, list);
            }
            else
            {
                BulkOperationHelper.SynchronizeTypeGraphSwapped(bulk, @this, entities);
            }
        }

        if (EntityFrameworkManager.PostBulkSynchronize != null)
        {
            EntityFrameworkManager.PostBulkSynchronize(@this, entities);
        }
    }
        
    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities)
        where T : class
    {
        // The cast selects the configuration-action overload; a bare null would be ambiguous with
        // the BulkOperationOptions overload.
        BulkSynchronize(@this, entities, (Action<EntityBulkOperation<T>>)null);
    }

    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options)
        where T : class
    {
        BulkSynchronize(@this, entities, (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback());
    }
    
    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        return BulkSynchronizeAsync(@this, entities, bulkOperationFactory, CancellationToken.None);
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities)
        where T : class
    {
        return BulkSynchronizeAsync(@this, entities, null, CancellationToken.None);
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken)
        where T : class
    {
        return BulkSynchronizeAsync(@this, entities, null, cancellationToken);
    }

    /// <summary>
    /// Async synchronize. A positive batch size only materialises the list, which is then sent in a
    /// single call; merge and update split it into windows instead.
    /// </summary>
    public static async Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
        where T : class
    {
        var objectContext = ((IObjectContextAdapter)@this).ObjectContext;
        
        using (var bulk = CreateEntityBulkOperation(@this, bulkOperationFactory))
        {
            if (bulk.IncludeGraph)
            {
                throw new Exception(ExceptionMessages.IncludeGraphDeleteSyncMessage);
            }
            
            if (bulk.DataTableBatchSize > 0)
            {
                var list = entities.ToList();

                await bulk.BulkSynchronizeAsync(@this, list, cancellationToken);
            }
            else
            {
                await bulk.BulkSynchronizeAsync(@this, entities, cancellationToken);
            }
        }
    }
    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options)
        where T : class
    {
        return BulkSynchronizeAsync(@this, entities, (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), CancellationToken.None);
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options, CancellationToken cancellationToken)
        where T : class
    {
        return BulkSynchronizeAsync(@this, entities, (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken);
    }

    /// <summary>
    /// Synchronous update. It takes the first matching path: streaming, then include graph, then
    /// DataTableBatchSize windows, and otherwise a single call.
    /// </summary>
    public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        if (EntityFrameworkManager.PreBulkUpdate != null)
        {
            EntityFrameworkManager.PreBulkUpdate(@this, entities);
        }

        var objectContext = ((IObjectContextAdapter)@this).ObjectContext;

        using (var bulk = CreateEntityBulkOperation(@this, bulkOperationFactory))
        {
            // This compares the exact runtime type, so a List<T> continues below while an array, a
            // subclass of List<T> or a lazy sequence is streamed. This same method is handed to
            // StreamInBatches as the per-batch action. The return then skips the graph, windowing
            // and post-hook steps below.
            if (bulk.StreamSize > 0 && entities.GetType() != typeof(List<T>))
            {
                StreamInBatches(bulk, @this, entities, bulkOperationFactory, BulkUpdate);
                return;
            }

            if (bulk.IncludeGraph)
            {
                // The entities are added to a cloned context. When AddEntitiesWithFallback sets
                // isContextSynced, the clone's entities are reattached to this context after the
                // save; otherwise this context is left untouched.
                var cloned = EntityFrameworkManager.AddEntitiesWithFallback(@this, bulk, entities, bulk.UnsafeMode, out var isContextSynced);

                var bulkOperationBuilder = bulk.IncludeGraphOperationBuilder;

                // Each operation of the graph save is configured through the
                // IncludeGraphOperationBuilder captured from this bulk operation.
                cloned.BulkSaveChanges(false, b => bulkOperationBuilder(b));

                if (isContextSynced)
                {
                    EntityFrameworkManager.ReattachEntities(cloned, @this);
                }

                // The return sits inside the using block, so the bulk operation is still disposed,
                // but PostBulkUpdate is not reached.
                return;
            }
            else if (bulk.DataTableBatchSize > 0)
            {
                var list = entities.ToList();

                // Same windowing as merge, with each window going to a separate
                // UpdateTypeGraphSwapped call over the materialised list.
                for (int start = 0; start < list.Count; start += (int)bulk.DataTableBatchSize)
                {
                    var entitiesPart = list.Skip(start).Take((int)bulk.DataTableBatchSize);
                    BulkOperationHelper.UpdateTypeGraphSwapped(bulk, @this, entitiesPart);
                }
            }
            else
            {
                BulkOperationHelper.UpdateTypeGraphSwapped(bulk, @this, entities);
            }
        }

        if (EntityFrameworkManager.PostBulkUpdate != null)
        {
            EntityFrameworkManager.PostBulkUpdate(@this, entities);
        }
    }
    
    public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities)
        where T : class
    {
        BulkUpdate(@this, entities, (Action<EntityBulkOperation<T>>)null);
    }

    public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options)
        where T : class
    {
        BulkUpdate(@this, entities, (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback());
    }

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory)
        where T : class
    {
        return BulkUpdateAsync(@this, entities, bulkOperationFactory, CancellationToken.None);
    }

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities)
        where T : class
    {
        return BulkUpdateAsync(@this, entities, null, CancellationToken.None);
    }

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken)
        where T : class
    {
        return BulkUpdateAsync(@this, entities, null, cancellationToken);
    }

    /// <summary>
    /// Async update follows BulkUpdate step for step. The differences are that windows go through
    /// bulk.BulkUpdateAsync and the streaming path receives the token.
    /// </summary>
    public static async Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
        where T : class
    {
        var objectContext = ((IObjectContextAdapter)@this).ObjectContext;

        using (var bulk = CreateEntityBulkOperation(@this, bulkOperationFactory))
        {
            if (bulk.StreamSize > 0 && entities.GetType() != typeof(List<T>))
            {
                // This method is passed as the per-batch action along with the caller's token, and
                // the return skips the graph and windowing steps below.
                await StreamInBatchesAsync(bulk, @this, entities, bulkOperationFactory, BulkUpdateAsync, cancellationToken);
                return;
            }

            if (bulk.IncludeGraph)
            {
                var cloned = EntityFrameworkManager.AddEntitiesWithFallback(@this, bulk, entities, bulk.UnsafeMode, out var isContextSynced);

                var bulkOperationBuilder = bulk.IncludeGraphOperationBuilder;

                await cloned.BulkSaveChangesAsync(false, b => bulkOperationBuilder(b), cancellationToken);

                if (isContextSynced)
                {
                    EntityFrameworkManager.ReattachEntities(cloned, @this);
                }

                return;
            }
            else if (bulk.DataTableBatchSize > 0)
            {
                var list = entities.ToList();

                for (int start = 0; start < list.Count; start += (int) bulk.DataTableBatchSize)
                {
                    var entitiesPart = list.Skip(start).Take((int)bulk.DataTableBatchSize);
                    await bulk.BulkUpdateAsync(@this, entitiesPart, cancellationToken);
                }
            }
            else
            {
                await bulk.BulkUpdateAsync(@this, entities, cancellationToken);
            }
        }
    }
    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options)
        where T : class
    {
        return BulkUpdateAsync(@this, entities, (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), CancellationToken.None);
    }

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options, CancellationToken cancellationToken)
        where T : class
    {
        return BulkUpdateAsync(@this, entities, (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken);
    }

    /// <summary>
    /// Deletes through the query with default settings, since no configuration action is given.
    /// </summary>
    public static int DeleteFromQuery<TEntity>(this IQueryable<TEntity> query)
        where TEntity : class
    {
        return DeleteFromQuery(query, null);
    }

    public static int DeleteFromQuery<TEntity>(this IQueryable<TEntity> query, Action<BulkOperation> bulkOperationFactory)
        where TEntity : class
    {
        return ExecuteBatchDelete(query, bulkOperationFactory, CancellationToken.None);
    }

    /// <summary>
    /// Builds a BatchDelete, optionally shapes it from a caller-configured BulkOperation, and runs
    /// it on the query synchronously.
    /// </summary>
    private static int ExecuteBatchDelete<T>(IQueryable<T> query, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
        where T : class
    {
        BulkOperation bulkOperation = null;
        var batchDelete = new BatchDelete();

        // Without a configuration action the BatchDelete keeps its own defaults. In that case
        // neither the global BatchDeleteBuilder nor InternalBulkOperation is applied.
        if (bulkOperationFactory != null)
        {
            bulkOperation = new BulkOperation();
            bulkOperationFactory(bulkOperation);

            // The order sets precedence. The global builder runs first, the per-call builder can
            // then overwrite its settings, and a nonzero BatchSize or BatchDelayInterval on the
            // operation overwrites both.
            if (BatchDeleteManager.BatchDeleteBuilder != null)
            {
                BatchDeleteManager.BatchDeleteBuilder(batchDelete);
            }

            if (bulkOperation.BatchDeleteBuilder != null)
            {
                bulkOperation.BatchDeleteBuilder(batchDelete);
            }

            // Zero counts as not set here, so a zero on the operation never clears a size that a
            // builder chose.
            if (bulkOperation.BatchSize != 0)
            {
                batchDelete.BatchSize = bulkOperation.BatchSize;
            }

            if (bulkOperation.BatchDelayInterval != 0)
            {
                batchDelete.BatchDelayInterval = bulkOperation.BatchDelayInterval;
            }

            batchDelete.InternalBulkOperation = bulkOperation;
        }

        // Execute's integer result is returned unchanged to every DeleteFromQuery overload.
        return batchDelete.Execute(query);
    }

    public static async Task<int> DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query)
        where TEntity : class
    {
        // The synchronous delete runs on a thread-pool thread, so the caller is not blocked while
        // ExecuteBatchDelete does its work.
        return await Task.Run(() => ExecuteBatchDelete(query, null, CancellationToken.None));
    }

    public static async Task<int> DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query, CancellationToken cancellationToken)
        where TEntity : class
    {
        // Passing the token to Task.Run only stops the work from starting if the token is already
        // cancelled when the task would be scheduled.
        return await Task.Run(() => ExecuteBatchDelete(query, null, cancellationToken), cancellationToken);
    }

    public static async Task<int> DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Action<BulkOperation> bulkOperationFactory)
        where TEntity : class
    {
        // Same wrapping, here with a configuration action and no cancellation.
        return await Task.Run(() => ExecuteBatchDelete(query, bulkOperationFactory, CancellationToken.None));
    }
}
