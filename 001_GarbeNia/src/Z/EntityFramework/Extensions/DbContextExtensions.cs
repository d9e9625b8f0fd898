using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GarbeNia;

namespace Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    /// <summary>
    /// Returns an analysis of the insert rather than a plain Task. The work goes through
    /// AnalyzeBulkOperationAsync, not RunBulkOperationAsync.
    /// </summary>
    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>> options, CancellationToken cancellationToken) where T : class
    {
        // The state object holds the context and entities so that its CreateAnalysis can be handed
        // over as a method group.
        var state = new BulkInsertOptimizedState2<T>();
        state.Context = @this;
        state.Entities = entities;
        return BulkOperationExtensions.AnalyzeBulkOperationAsync<T>(state.Context, state.CreateAnalysis, options, cancellationToken);
    }

    /// <summary>
    /// CreateCoreCallback is called on options, so a null options here throws
    /// NullReferenceException instead of falling back to the defaults.
    /// </summary>
    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkInsertOptimizedAsync(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback(), CancellationToken.None);

    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class =>
        @this.BulkInsertOptimizedAsync(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback(), cancellationToken);

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkInsertAsync(entities, (Action<BulkOperation<T>>?)null, CancellationToken.None);

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class =>
        @this.BulkInsertAsync(entities, (Action<BulkOperation<T>>?)null, cancellationToken);

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        @this.BulkInsertAsync(entities, options, CancellationToken.None);

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        // The state holds the context and entities for CreateAction, which RunBulkOperationAsync
        // receives together with the caller's options and token.
        var state = new BulkInsertState2<T>();
        state.Context = @this;
        state.Entities = entities;
        return BulkOperationExtensions.RunBulkOperationAsync<T>(state.Context, state.CreateAction, options, cancellationToken);
    }

    /// <summary>
    /// options must not be null. The overloads that take an Action accept null, but this one calls
    /// CreateCoreCallback first.
    /// </summary>
    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkInsertAsync(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback(), CancellationToken.None);

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class =>
        @this.BulkInsertAsync(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback(), cancellationToken);

    public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkMerge(entities, (Action<BulkOperation<T>>?)null);

    public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class
    {
        var bulkOperationInner = new BulkOperation<T>();
        options?.Invoke(bulkOperationInner);

        // The callback runs on this local operation only to read UseStream and pick a path. The
        // same callback is still passed on below, so it may configure another operation as well.
        if (bulkOperationInner.UseStream)
        {
            // The merge delegate is cached per T. If two calls race, each may create and store its
            // own delegate and the last store wins; both remain usable.
            var bulkMerge = BulkMergeDelegateCache<T>.CachedBulkMerge;
            if (bulkMerge == null)
            {
                bulkMerge = BulkMergeDelegateCache<T>.Instance.BulkMerge;
                BulkMergeDelegateCache<T>.CachedBulkMerge = bulkMerge;
            }

            // On the streamed path the pre and post hooks go to ExecuteInBatches instead of
            // running here. This method does not run them itself.
            BulkOperationExtensions2.ExecuteInBatches<T>(@this, entities, bulkOperationInner, options, bulkMerge, EntityFrameworkManager.PreBulkMerge, EntityFrameworkManager.PostBulkMerge, false);
        }
        else
        {
            // On the non-streamed path each hook runs once around the whole set and receives the
            // same entities sequence as the dispatcher.
            EntityFrameworkManager.PreBulkMerge?.Invoke(@this, entities);
            BulkOperationDispatcher.BulkMerge<T>(@this, entities, bulkOperationInner, options, false);
            // The post hook runs only if the dispatcher returns normally; an exception skips it.
            EntityFrameworkManager.PostBulkMerge?.Invoke(@this, entities);
        }

        bulkOperationInner.Dispose();
        bulkOperationInner = null;
    }

    public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkMerge(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback());

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkMergeAsync(entities, (Action<BulkOperation<T>>?)null, CancellationToken.None);

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class =>
        @this.BulkMergeAsync(entities, (Action<BulkOperation<T>>?)null, cancellationToken);

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        @this.BulkMergeAsync(entities, options, CancellationToken.None);

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        var state = new BulkMergeAsyncState<T>();
        state.Context = @this;
        state.Entities = entities;
        return BulkOperationExtensions.RunBulkOperationAsync<T>(state.Context, state.CreateAction, options, cancellationToken);
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkMergeAsync(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback(), CancellationToken.None);

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class =>
        @this.BulkMergeAsync(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback(), cancellationToken);

    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkSynchronize(entities, (Action<BulkOperation<T>>?)null);

    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class
    {
        // Synchronize never builds a local BulkOperation and has no streamed path: null is
        // dispatched and the options callback goes straight through. UseStream is never read here.
        EntityFrameworkManager.PreBulkSynchronize?.Invoke(@this, entities);
        BulkOperationDispatcher.BulkSynchronize<T>(@this, entities, null, options);
        EntityFrameworkManager.PostBulkSynchronize?.Invoke(@this, entities);
    }

    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkSynchronize(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback());

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkSynchronizeAsync(entities, (Action<BulkOperation<T>>?)null, CancellationToken.None);

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class =>
        @this.BulkSynchronizeAsync(entities, (Action<BulkOperation<T>>?)null, cancellationToken);

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        @this.BulkSynchronizeAsync(entities, options, CancellationToken.None);

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        var state = new BulkSynchronizeAsyncState<T>();
        state.Context = @this;
        state.Entities = entities;
        return BulkOperationExtensions.RunBulkOperationAsync<T>(state.Context, state.CreateAction, options, cancellationToken);
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkSynchronizeAsync(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback(), CancellationToken.None);

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class =>
        @this.BulkSynchronizeAsync(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback(), cancellationToken);

    public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkUpdate(entities, (Action<BulkOperation<T>>?)null);

    public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class
    {
        var bulkOperationInner = new BulkOperation<T>();
        options?.Invoke(bulkOperationInner);

        // Same split as BulkMerge: UseStream, read after the caller's options run, decides between
        // batching and a single dispatch.
        if (bulkOperationInner.UseStream)
        {
            // The delegate is cached per T in the same way as the merge delegate, and a racing
            // store is harmless in the same way.
            var bulkUpdate = BulkUpdateDelegateCache<T>.CachedBulkUpdate;
            if (bulkUpdate == null)
            {
                bulkUpdate = BulkUpdateDelegateCache<T>.Instance.BulkUpdate;
                BulkUpdateDelegateCache<T>.CachedBulkUpdate = bulkUpdate;
            }

            // The hooks go to ExecuteInBatches here, so this method does not invoke them itself.
            BulkOperationExtensions2.ExecuteInBatches<T>(@this, entities, bulkOperationInner, options, bulkUpdate, EntityFrameworkManager.PreBulkUpdate, EntityFrameworkManager.PostBulkUpdate, false);
        }
        else
        {
            EntityFrameworkManager.PreBulkUpdate?.Invoke(@this, entities);
            BulkOperationDispatcher.BulkUpdate<T>(@this, entities, bulkOperationInner, options, false);
            // The post hook is skipped if BulkUpdate throws.
            EntityFrameworkManager.PostBulkUpdate?.Invoke(@this, entities);
        }

        bulkOperationInner.Dispose();
        bulkOperationInner = null;
    }

    public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkUpdate(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback());

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkUpdateAsync(entities, (Action<BulkOperation<T>>?)null, CancellationToken.None);

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class =>
        @this.BulkUpdateAsync(entities, (Action<BulkOperation<T>>?)null, cancellationToken);

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        @this.BulkUpdateAsync(entities, options, CancellationToken.None);

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        var state = new BulkUpdateAsyncState<T>();
        state.Context = @this;
        state.Entities = entities;
        return BulkOperationExtensions.RunBulkOperationAsync<T>(state.Context, state.CreateAction, options, cancellationToken);
    }

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkUpdateAsync(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback(), CancellationToken.None);

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class =>
        @this.BulkUpdateAsync(entities, (Action<BulkOperation<T>>)options.CreateCoreCallback(), cancellationToken);
    
    #region WhereBulkInsert

    /// <summary>
    /// The null options resolves to the Action overload and is combined with the query's own
    /// configuration further down.
    /// </summary>
    public static Task WhereExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities) where T: class =>
        query.WhereExistsBulkInsertAsync(entities, null, CancellationToken.None);

    public static Task WhereExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        query.WhereExistsBulkInsertAsync(entities, options, CancellationToken.None);

    public static Task WhereExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class =>
        query.WhereExistsBulkInsertAsync(entities, null, cancellationToken);

    public static Task WhereExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        var state = new WhereExistsBulkInsertAsyncState<T>();
        state.Query = query;
        // Rejects in-memory queries before the context is resolved. The method name is passed
        // through for the failure.
        QueryExtensions.EnsureNotInMemory(state.Query, "WhereExistsBulkInsertAsync");
        // The context comes from the query itself, so the insert targets whichever context the
        // query was built on.
        DbContext context = QueryExtensions.GetDbContext(state.Query);
        // The caller's options are merged with state.ConfigureOptions into one callback. The
        // conditional insert then reuses the ordinary BulkInsertAsync path, including its
        // null-options handling.
        Action<BulkOperation<T>> combinedOptions = BulkOperationExtensions2.CombineActions<BulkOperation<T>>(options, state.ConfigureOptions);
        return BulkInsertAsync(context, entities, combinedOptions, cancellationToken);
    }

    #endregion

    #region WhereExistsBulkInsert

    /// <summary>
    /// This is the synchronous counterpart of WhereExistsBulkInsertAsync. It makes the same
    /// in-memory check and resolves the context from the query in the same way.
    /// </summary>
    public static void WhereExistsBulkInsert<T>(this IQueryable<T> query, IEnumerable<T> entities, Action<BulkOperation<T>>? options = null) where T : class
    {
        var state = new WhereExistsBulkInsertState<T>();
        state.Query = query;
        QueryExtensions.EnsureNotInMemory(state.Query, "WhereExistsBulkInsert");
        DbContext context = QueryExtensions.GetDbContext(state.Query);
        Action<BulkOperation<T>> combinedOptions = BulkOperationExtensions2.CombineActions<BulkOperation<T>>(options, state.ConfigureOptions);
        // The combined callback is never null here, so BulkInsert always receives options.
        BulkInsert(context, entities, combinedOptions);
    }

    #endregion

    #region WhereNotExistsBulkInsert

    public static Task WhereNotExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities) where T: class =>
        query.WhereNotExistsBulkInsertAsync(entities, null, CancellationToken.None);

    public static Task WhereNotExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        query.WhereNotExistsBulkInsertAsync(entities, options, CancellationToken.None);

    #endregion
}
