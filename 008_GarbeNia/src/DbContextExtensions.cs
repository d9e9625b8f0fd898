using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Data.Entity;
using System.Data.Objects;
using System.Collections;
using System.Collections.Concurrent;

using GarbeNia;
using Z.EntityFramework.Extensions;


public static partial class DbContextExtensions
{
    #region Extensions

    #region Streaming

    /// <summary>
    /// Reads the source once and hands it to the action in chunks of StreamSize, so an unbounded or
    /// lazy sequence is never held in memory whole. Callers pass their own public overload as the
    /// action. The buffer is a List&lt;T&gt;, so the nested call skips the streaming branch instead
    /// of streaming again. StreamSize must be above zero here, or the modulo below divides by zero.
    /// </summary>
    internal static void StreamInBatches<T>(this EntityBulkOperation<T> bulkOperation, DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, Action<DbContext, IEnumerable<T>, Action<EntityBulkOperation<T>>> action) where T : class
    {
        List<T> buffer = new List<T>();

        foreach (var entity in entities)
        {
            buffer.Add(entity);

            // The buffer is cleared after every flush, so Count % StreamSize is zero exactly when
            // the chunk is full. For example, 2500 items with a StreamSize of 1000 give flushes of
            // 1000, 1000 and then the 500 left over below.
            if (buffer.Count % bulkOperation.StreamSize == 0)
            {
                // The same buffer instance is reused after Clear, so the action must finish with
                // the list before it returns and must not keep a reference to it.
                action(@this, buffer, bulkOperationFactory);
                buffer.Clear();
            }
        }

        // Sends the last partial chunk. An empty source triggers no call at all.
        if (buffer.Count > 0)
        {
            action(@this, buffer, bulkOperationFactory);
            buffer.Clear();
        }
    }

    #endregion

    #region BulkDelete

    #region Sychnronous

    /// <summary>
    /// Deletes a collection of entities
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities) where T : class
    {
        BulkDelete(@this, entities, bulkOperationFactory: null);
    }

    /// <summary>
    /// Deletes a collection of entities
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="options">Fluent interface to set optional parameters</param>
    public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
    {
        BulkDelete(@this, entities, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback());
    }

    /// <summary>
    /// Deletes a collection of entities
    /// </summary>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="bulkOperationFactory">
    /// The raw bulk operation. Useful to override defaults or set options.
    /// </param>
    public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        // The pre hook sees the caller's sequence before any option is read. When streaming, it
        // runs again inside each chunk's call.
        if (EntityFrameworkManager.PreBulkDelete != null)
            EntityFrameworkManager.PreBulkDelete(@this, entities);

        ObjectContext objectContext = ((IObjectContextAdapter)@this).ObjectContext;

        using (var bulkOperation = CreateBulkOperation<T>(@this, bulkOperationFactory))
        {
            // A parallel operation hands the whole call to BulkSynchronize and returns early, so
            // the post-delete hook below is not raised here.
            if (bulkOperation.IsParallel)
            {
                BulkSynchronize<T>(@this, entities, bulkOperationFactory);
                return;
            }
            else
            {
                if (bulkOperation.StreamSize > 0)
                {
                    // Only an object whose exact runtime type is List<T> skips streaming. A
                    // derived list or an array is still streamed. Streaming returns early, so this
                    // outer call never raises the post hook. Each chunk's nested call raises its
                    // own pre and post hooks.
                    if (entities.GetType() != typeof(List<T>))
                    {
                        bulkOperation.StreamInBatches(@this, entities, bulkOperationFactory, BulkDelete);
                        return;
                    }
                }

                // Deleting with IncludeGraph always throws on this synchronous path. The check
                // comes after the streaming branch, so when streaming applies, the nested call for
                // each chunk throws instead.
                if (bulkOperation.IncludeGraph)
                {
                    throw new Exception(ExceptionMessages.IncludeGraphDeleteSyncMessage);
                }

                // The list is built once so each batch can be sliced with Skip/Take without
                // enumerating the source again. For example, 2500 items with a DataTableBatchSize
                // of 1000 run three batches starting at 0, 1000 and 2000.
                if (bulkOperation.DataTableBatchSize != 0)
                {
                    List<T> list = ObjectConversionExtensions.ToListOptimized<T>(entities, 0);

                    int i = 0;

                    IEnumerable<T> items;

                    while (i < list.Count)
                    {
                        items = list.Skip(i).Take(bulkOperation.DataTableBatchSize);

                        SqlBulkOperations.PerformDeleteAsync<T>(bulkOperation, @this, items, CancellationToken.None).GetAwaiter().GetResult();

                        i += bulkOperation.DataTableBatchSize;
                    }
                }
                else
                {
                    // With no batch size, the original sequence goes through in a single call
                    // without first being copied to a list.
                    SqlBulkOperations.PerformDeleteAsync<T>(bulkOperation, @this, entities, CancellationToken.None).GetAwaiter().GetResult();
                }
            }
        }

        // Runs only when the work above finishes without throwing and without one of the early
        // returns.
        if (EntityFrameworkManager.PostBulkDelete != null)
            EntityFrameworkManager.PostBulkDelete(@this, entities);
    }


    #endregion

    #region Asynchronous

    /// <summary>
    /// Asynchronously deletes a collection of entities
    /// </summary>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <typeparam name="T">The type of the entity</typeparam>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkDeleteAsync(@this, entities, bulkOperationFactory: null, cancellationToken: System.Threading.CancellationToken.None);
    }

    /// <summary>
    /// Asynchronously deletes a collection of entities
    /// </summary>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="cancellationToken">The cancellation instructions</param>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken = default(CancellationToken)) where T : class
    {
        return BulkDeleteAsync(@this, entities, bulkOperationFactory: null, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Asynchronously deletes a collection of entities
    /// </summary>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="bulkOperationFactory">
    /// The raw bulk operation. Useful to override defaults or set options.
    /// </param>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkDeleteAsync(@this, entities, bulkOperationFactory: bulkOperationFactory, cancellationToken: System.Threading.CancellationToken.None);
    }

    /// <summary>
    /// Deletes a collection of entities
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="options">Fluent interface to set optional parameters</param>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
    {
        return BulkDeleteAsync(@this, entities, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken: System.Threading.CancellationToken.None);
    }

    /// <summary>
    /// Asynchronously delete a collection of entities
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="options">Fluent interface to set optional parameters</param>
    /// <param name="cancellationToken">The cancellation instructions</param>
    public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
    {
        return BulkDeleteAsync(@this, entities, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Asynchronously deletes a collection of entities
    /// </summary>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="bulkOperationFactory">
    /// The raw bulk operation. Useful to override defaults or set options.
    /// </param>
    /// <param name="cancellationToken">The cancellation instructions</param>
    public async static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        // The async hooks are awaited, so a hook that fails stops the delete before a bulk
        // operation is created.
        if (EntityFrameworkManager.PreBulkDeleteAsync != null)
            await EntityFrameworkManager.PreBulkDeleteAsync(@this, entities);

        ObjectContext objectContext = ((IObjectContextAdapter)@this).ObjectContext;

        using (var bulkOperation = CreateBulkOperation<T>(@this, bulkOperationFactory))
        {
            // The streaming branch hands each chunk to the synchronous BulkDelete, so those chunks
            // run without awaiting and without the cancellation token.
            if (bulkOperation.StreamSize > 0)
            {
                if (entities.GetType() != typeof(List<T>))
                {
                    bulkOperation.StreamInBatches(@this, entities, bulkOperationFactory, BulkDelete);
                    return;
                }
            }

            // Only a positive batch size splits the work here. The source is materialised with
            // ToList so every slice reads from the same snapshot.
            if (bulkOperation.DataTableBatchSize > 0)
            {
                List<T> list = entities.ToList();

                int i = 0;

                IEnumerable<T> items;

                while (i < list.Count)
                {
                    items = list.Skip(i).Take(bulkOperation.DataTableBatchSize);

                    await SqlBulkOperations.PerformDeleteAsync<T>(bulkOperation, @this, items, cancellationToken);

                    i += bulkOperation.DataTableBatchSize;

                    // Cancellation is checked only between batches, after the current batch's
                    // awaited call returns. A request that arrives during the last batch is not
                    // raised here, but the token is still passed into that call.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                }
            }
            else
            {
                await SqlBulkOperations.PerformDeleteAsync<T>(bulkOperation, @this, entities, cancellationToken);
            }
        }

        // Skipped when the operation is canceled or throws, because the exception leaves the
        // method first.
        if (EntityFrameworkManager.PostBulkDeleteAsync != null)
            await EntityFrameworkManager.PostBulkDeleteAsync(@this, entities);
    }

    #endregion

    #endregion

    #region BulkInsert

    #region Private methods

    /// <summary>
    /// This is the shared insert path that the options-based helper uses. It takes the DbSet
    /// property tuples on to the output step and never streams. The pre and post hooks wrap the
    /// whole call once.
    /// </summary>
    internal static void BulkInsertCore<T>(this DbContext dbContext, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, List<object> tupleOfDbSetProperties) where T : class
    {
        if (EntityFrameworkManager.PreBulkInsert != null)
            EntityFrameworkManager.PreBulkInsert(dbContext, entities);

        ObjectContext objectContext = ((IObjectContextAdapter)dbContext).ObjectContext;

        using (var bulkOperation = CreateBulkOperation<T>(dbContext, bulkOperationFactory))
        {
            if (bulkOperation.IsOrdered)
            {
                BulkMerge<T>(dbContext, entities, bulkOperationFactory);
                return;
            }

            if (bulkOperation.IsSerialized)
            {
                BulkUpdate<T>(dbContext, entities, bulkOperationFactory);
                return;
            }

            // The input is always copied to a list, even without batching, so that the data-source
            // hook below can replace it as a whole.
            List<T> list = ObjectConversionExtensions.ToListOptimized<T>(entities, 0);

            // The hook's result is cast back to List<T>, so the hook must return a List<T> or the
            // cast throws. Batches are then taken from the replaced list, while the post hook
            // still receives the original entities.
            if (EntityFrameworkManager.SetDataSourceBulkInsertAction != null)
            {
                list = (List<T>)EntityFrameworkManager.SetDataSourceBulkInsertAction(list);
            }

            // Each slice goes to the output-returning insert together with the same tuple list.
            // For example, with 2500 items and a batch size of 1000, the tuple list is passed
            // three times.
            if (bulkOperation.DataTableBatchSize != 0)
            {
                int i = 0;

                IEnumerable<T> items;

                while (i < list.Count)
                {
                    items = list.Skip(i).Take(bulkOperation.DataTableBatchSize);

                    BulkOperationHelper.InsertTypeGraphWithOutputSwapped<T>(bulkOperation, dbContext, items, tupleOfDbSetProperties);

                    i += bulkOperation.DataTableBatchSize;
                }
            }
            else
            {
                BulkOperationHelper.InsertTypeGraphWithOutputSwapped<T>(bulkOperation, dbContext, list, tupleOfDbSetProperties);
            }
        }

        if (EntityFrameworkManager.PostBulkInsert != null)
            EntityFrameworkManager.PostBulkInsert(dbContext, entities);
    }

    /// <summary>
    /// Turns the fluent options into the factory callback and inserts through BulkInsertCore with
    /// the given DbSet tuples.
    /// </summary>
    internal static void BulkInsertWithOptions<T>(this DbContext dbContext, IEnumerable<T> entities, BulkOperationOptions options, List<object> tupleOfDbSetProperties) where T : class
    {
        BulkInsertCore<T>(dbContext, entities, (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), tupleOfDbSetProperties);
    }

    #endregion


    #region Synchronous

    /// <summary>
    /// Inserts a collection of entities
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities) where T : class
    {
        BulkInsert(@this, entities, bulkOperationFactory: null);
    }

    /// <summary>
    /// Inserts a collection of entities using options
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="options">The fluent options to customize the bulk operation</param>
    public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
    {
        BulkInsert(@this, entities, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback());
    }

    /// <summary>
    /// Inserts a collection of entities using options
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="bulkOperationFactory">The raw bulk operation</param>
    public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        if (EntityFrameworkManager.PreBulkInsert != null)
            EntityFrameworkManager.PreBulkInsert(@this, entities);

        ObjectContext objectContext = ((IObjectContextAdapter)@this).ObjectContext;

        using (var bulkOperation = CreateBulkOperation<T>(@this, bulkOperationFactory))
        {
            // When the input is not exactly a List<T>, it is streamed through this same overload.
            // The IsOrdered, IsSerialized and IncludeGraph checks are then made again inside each
            // chunk's call.
            if (bulkOperation.StreamSize > 0)
            {
                if (entities.GetType() != typeof(List<T>))
                {
                    bulkOperation.StreamInBatches(@this, entities, bulkOperationFactory, BulkInsert);
                    return;
                }
            }

            if (bulkOperation.IsOrdered)
            {
                BulkMerge<T>(@this, entities, bulkOperationFactory);
                return;
            }

            if (bulkOperation.IsSerialized)
            {
                BulkUpdate<T>(@this, entities, bulkOperationFactory);
                return;
            }

            // Graph inserts are saved through the second context returned by
            // AddEntitiesWithFallback, not through this one. That path returns before the
            // post-insert hook.
            if (bulkOperation.IncludeGraph)
            {
                bool graphIsNotNull;
                var dbContextGraph = EntityFrameworkManager.AddEntitiesWithFallback<T>(@this, bulkOperation, entities, bulkOperation.UnsafeMode, out graphIsNotNull);

                var includeGraphOperation = bulkOperation.IncludeGraphOperationBuilder;

                // The false argument and the wrapped builder are passed through unchanged.
                // UnsafeMode is set to true after the caller's builder runs, so the builder cannot
                // turn it off for the graph save.
                BulkSaveChanges(dbContextGraph, false, operation =>
                {
                    includeGraphOperation(operation);
                    operation.UnsafeMode = true;
                });

                // Entities are moved back to the caller's context only when graphIsNotNull is set
                // by AddEntitiesWithFallback.
                if (graphIsNotNull)
                    EntityFrameworkManager.ReattachEntities(dbContextGraph, @this);

                return;
            }

            if (bulkOperation.DataTableBatchSize != 0)
            {
                List<T> list = ObjectConversionExtensions.ToListOptimized<T>(entities, 0);
                int i = 0;

                IEnumerable<T> items;

                while (i < list.Count)
                {
                    items = list.Skip(i).Take(bulkOperation.DataTableBatchSize);
                    // The null passes no DbSet property tuples, unlike the path through
                    // BulkInsertCore.
                    BulkOperationHelper.InsertTypeGraphWithOutputSwapped<T>(bulkOperation, @this, items, null);
                    i += bulkOperation.DataTableBatchSize;
                }
            }
            else
            {
                BulkOperationHelper.InsertTypeGraphWithOutputSwapped<T>(bulkOperation, @this, entities, null);
            }
        }

        if (EntityFrameworkManager.PostBulkInsert != null)
            EntityFrameworkManager.PostBulkInsert(@this, entities);
    }


    #endregion

    #region Asynchronous

    /// <summary>
    /// Asynchronously inserts a collection of entities
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
    {
        return BulkInsertAsync(@this, entities, bulkOperationFactory: null, cancellationToken: System.Threading.CancellationToken.None);
    }

    /// <summary>
    /// Asynchronously inserts a collection of entities
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="cancellationToken">The cancellation instructions</param>
    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
    {
        return BulkInsertAsync(@this, entities, bulkOperationFactory: null, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Asynchronously inserts a collection of entities
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="bulkOperationFactory">The raw bulk operation</param>
    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        return BulkInsertAsync(@this, entities, bulkOperationFactory: bulkOperationFactory, cancellationToken: System.Threading.CancellationToken.None);
    }

    /// <summary>
    /// Asynchronously inserts a collection of entities using options
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="options">The fluent options to customize the bulk operation</param>
    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
    {
        return BulkInsertAsync(@this, entities, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken: System.Threading.CancellationToken.None);
    }

    /// <summary>
    /// Asynchronously inserts a collection of entities using options
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="options">The fluent options to customize the bulk operation</param>
    /// <param name="cancellationToken">The cancellation instructions</param>
    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options, CancellationToken cancellationToken) where T : class
    {
        return BulkInsertAsync(@this, entities, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback(), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Asynchronously inserts a collection of entities using options
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="bulkOperationFactory">The raw bulk operation</param>
    /// <param name="cancellationToken">The cancellation instructions</param>
    public async static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        if (EntityFrameworkManager.PreBulkInsertAsync != null)
            await EntityFrameworkManager.PreBulkInsertAsync(@this, entities);

        ObjectContext objectContext = ((IObjectContextAdapter)@this).ObjectContext;

        using (var bulkOperation = CreateBulkOperation<T>(@this, bulkOperationFactory))
        {
            // The streamed chunks use the synchronous BulkInsert, so the cancellation token does
            // not reach them.
            if (bulkOperation.StreamSize > 0)
            {
                if (entities.GetType() != typeof(List<T>))
                {
                    bulkOperation.StreamInBatches(@this, entities, bulkOperationFactory, BulkInsert);
                    return;
                }
            }

            if (bulkOperation.IsOrdered)
            {
                await BulkMergeAsync(@this, entities, bulkOperationFactory);
                return;
            }

            if (bulkOperation.IsSerialized)
            {
                await BulkUpdateAsync(@this, entities, bulkOperationFactory);
                return;
            }

            // The async insert rejects IncludeGraph with an exception, while the synchronous
            // overload saves the graph through a second context.
            if (bulkOperation.IncludeGraph)
            {
                throw new Exception("IncludeGraph is not supported with SqlBulkCopy. Enable and fill \"Use BulkMerge\" if you want to also insert a graph");
            }

            // Only a positive size batches here. Each batch is awaited in turn, and cancellation
            // is checked once each batch has finished.
            if (bulkOperation.DataTableBatchSize > 0)
            {
                List<T> list = entities.ToList();
                int i = 0;

                IEnumerable<T> items;

                while (i < list.Count)
                {
                    items = list.Skip(i).Take(bulkOperation.DataTableBatchSize);

                    await SqlBulkOperations.PerformInsertAsync(bulkOperation, @this, items, cancellationToken);

                    i += bulkOperation.DataTableBatchSize;

                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                }
            }
            else
            {
                await SqlBulkOperations.PerformInsertAsync(bulkOperation, @this, entities, cancellationToken);
            }
        }

        if (EntityFrameworkManager.PostBulkInsertAsync != null)
            await EntityFrameworkManager.PostBulkInsertAsync(@this, entities);
    }


    #endregion

    #endregion

    #region BulkMerge

    #region Synchronous

    /// <summary>
    /// Inserts or updates a collection of entities.
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities"> The collection of entities </param>
    public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities) where T : class
    {
        BulkMerge(@this, entities, bulkOperationFactory: null);
    }

    /// <summary>
    /// Inserts or updates a collection of entities.
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities"> The collection of entities </param>
    /// <param name="options">  The fluent options to customize the bulk operation </param>
    public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions options) where T : class
    {
        BulkMerge(@this, entities, bulkOperationFactory: (Action<EntityBulkOperation<T>>)options.CreateCompletionCallback());
    }

    /// <summary>
    /// Inserts or updates a collection of entities.
    /// </summary>
    /// <typeparam name="T">The type of the entity</typeparam>
    /// <param name="this">The DbContext</param>
    /// <param name="entities">The collection of entities</param>
    /// <param name="bulkOperationFactory">The raw bulk operation</param>
    public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        if (EntityFrameworkManager.PreBulkMerge != null)
            EntityFrameworkManager.PreBulkMerge(@this, entities);

        ObjectContext objectContext = ((IObjectContextAdapter)@this).ObjectContext;

        using (var bulkOperation = CreateBulkOperation<T>(@this, bulkOperationFactory))
        {
            if (bulkOperation.StreamSize > 0)
            {
                if (entities.GetType() != typeof(List<T>))
                {
                    bulkOperation.StreamInBatches(@this, entities, bulkOperationFactory, BulkMerge);
                    return;
                }
            }

            if (bulkOperation.IncludeGraph)
            {
                bool graphIsNotNull;
                // The merge graph is saved the same way as the insert graph: through the second
                // context, with UnsafeMode forced on after the caller's builder runs.
                var dbContextGraph = EntityFrameworkManager.AddEntitiesWithFallback<T>(@this, bulkOperation, entities, bulkOperation.UnsafeMode, out graphIsNotNull);

                var includeGraphOperation = bulkOperation.IncludeGraphOperationBuilder;


                BulkSaveChanges(dbContextGraph, false, operation =>
                {
                    includeGraphOperation(operation);
                    operation.UnsafeMode = true;
                });

                if (graphIsNotNull)
                    EntityFrameworkManager.ReattachEntities(dbContextGraph, @this);

                return;
            }

            // Batching works the same way as in delete and insert. With 2500 items and a size of
            // 1000, MergeTypeGraphSwapped is called for 1000, 1000 and 500 items.
            if (bulkOperation.DataTableBatchSize != 0)
            {
                List<T> list = ObjectConversionExtensions.ToListOptimized<T>(entities, 0);
                int i = 0;

                IEnumerable<T> items;

                while (i < list.Count)
                {
                    items = list.Skip(i).Take(bulkOperation.DataTableBatchSize);
                    BulkOperationHelper.MergeTypeGraphSwapped<T>(bulkOperation, @this, items);
                    i += bulkOperation.DataTableBatchSize;
                }
            }
            else
            {
                BulkOperationHelper.MergeTypeGraphSwapped<T>(bulkOperation, @this, entities);
            }
        }

        // Not reached on the streaming or IncludeGraph paths, because both return earlier.
        if (EntityFrameworkManager.PostBulkMerge != null)
            EntityFrameworkManager.PostBulkMerge(@this, entities);
    }
    #endregion

    #endregion

    #endregion
}
