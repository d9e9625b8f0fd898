/*
 * Extension methods that run bulk insert, merge, update, synchronize and save-changes operations
 * against a DbContext, plus conditional inserts filtered by an IQueryable. The synchronous merge
 * and update build a BulkOperation<T>, apply the caller's callback, and then either hand the work
 * to a batch runner when UseStream is set or call the dispatcher once between the configured pre
 * and post hooks. Each asynchronous variant passes a factory to a shared runner, and that factory
 * calls the matching synchronous method, so hooks and streaming behave the same way in both forms.
 * Overloads that take BulkOperationOptions<T> first turn it into a callback with
 * CreateCoreCallback and then fall through to the Action-based overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    /// <summary>
    /// The only overload that returns a BulkOptimizedAnalysis: the runner gets a factory rather
    /// than a ready action, so it supplies whatever wrapped options it builds and gets back a
    /// parameterless call to BulkInsertOptimized.
    /// </summary>
    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>> options, CancellationToken cancellationToken) where T : class
    {
        // The callback runs the synchronous BulkInsertOptimized on the thread pool and hands its
        // analysis back.
        return BulkOperationExtensions.AnalyzeBulkOperationAsync<T>(@this, wrapped => () => @this.BulkInsertOptimized(entities, wrapped), options, cancellationToken);
    }

    /// <summary>
    /// CreateCoreCallback turns the options object into the Action&lt;BulkOperation&lt;T&gt;&gt;
    /// form, so this overload and the next one differ only in the token they pass.
    /// </summary>
    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkInsertOptimizedAsync(entities, options.CreateCoreCallback(), CancellationToken.None);

    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class =>
        @this.BulkInsertOptimizedAsync(entities, options.CreateCoreCallback(), cancellationToken);

    /// <summary>
    /// The cast on null is needed because a bare null fits both the Action and the
    /// BulkOperationOptions&lt;T&gt; overloads, and the call would not compile as ambiguous.
    /// </summary>
    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkInsertAsync(entities, (Action<BulkOperation<T>>?)null, CancellationToken.None);

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class =>
        @this.BulkInsertAsync(entities, (Action<BulkOperation<T>>?)null, cancellationToken);

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        @this.BulkInsertAsync(entities, options, CancellationToken.None);

    /// <summary>
    /// This is the hub for every BulkInsertAsync overload, and options may be null here because the
    /// synchronous BulkInsert it calls receives the wrapped value.
    /// </summary>
    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        // The callback runs the synchronous BulkInsert on the thread pool with the wrapped options.
        return BulkOperationExtensions.RunBulkOperationAsync<T>(@this, wrapped => () => @this.BulkInsert(entities, wrapped), options, cancellationToken);
    }

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkInsertAsync(entities, options.CreateCoreCallback(), CancellationToken.None);

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class =>
        @this.BulkInsertAsync(entities, options.CreateCoreCallback(), cancellationToken);

    /// <summary>
    /// The null cast picks the Action overload, because the BulkOperationOptions&lt;T&gt; overload
    /// would make a plain null ambiguous.
    /// </summary>
    public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkMerge(entities, (Action<BulkOperation<T>>?)null);

    /// <summary>
    /// Streaming is decided per call: with UseStream set, the hooks and the dispatcher run through
    /// the batch runner; otherwise they run once around the whole sequence.
    /// </summary>
    public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class
    {
        // A fresh operation with default settings, so a null options callback leaves UseStream at
        // its default.
        var bulkOperationInner = new BulkOperation<T>();
        // The callback is applied here only so UseStream can be read, and the same callback is
        // still forwarded to the batch runner or the dispatcher below.
        options?.Invoke(bulkOperationInner);

        if (bulkOperationInner.UseStream)
        {
            // Adapts the dispatcher to the delegate shape the batch runner expects, where each
            // batch arrives as IEnumerable<object>.
            Func<DbContext, IEnumerable<object>, BulkOperation<T>, Action<BulkOperation<T>>, List<BulkOperation>> bulkMerge =
                (context, batch, operation, action) => BulkOperationDispatcher.BulkMerge<T>(context, batch, operation, action, false);

            // The pre and post hooks are passed as delegates instead of being called here, so
            // ExecuteInBatches decides when they run relative to the batches.
            BulkOperationExtensions2.ExecuteInBatches<T>(@this, entities, bulkOperationInner, options, bulkMerge, EFCoreConfig.PreBulkMerge, EFCoreConfig.PostBulkMerge, false);
        }
        else
        {
            // Each hook receives the context and the full entity sequence, and a null hook is
            // skipped.
            EFCoreConfig.PreBulkMerge?.Invoke(@this, entities);
            BulkOperationDispatcher.BulkMerge<T>(@this, entities, bulkOperationInner, options, false);
            EFCoreConfig.PostBulkMerge?.Invoke(@this, entities);
        }

        // Disposal comes only after the selected path returns.
        bulkOperationInner.Dispose();
        bulkOperationInner = null;
    }

    public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkMerge(entities, options.CreateCoreCallback());

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkMergeAsync(entities, (Action<BulkOperation<T>>?)null, CancellationToken.None);

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class =>
        @this.BulkMergeAsync(entities, (Action<BulkOperation<T>>?)null, cancellationToken);

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        @this.BulkMergeAsync(entities, options, CancellationToken.None);

    /// <summary>
    /// Because the factory calls the synchronous BulkMerge above, the async form also goes through
    /// the UseStream check and the merge hooks.
    /// </summary>
    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        // The callback runs the synchronous BulkMerge on the thread pool with the wrapped options.
        return BulkOperationExtensions.RunBulkOperationAsync<T>(@this, wrapped => () => @this.BulkMerge(entities, wrapped), options, cancellationToken);
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkMergeAsync(entities, options.CreateCoreCallback(), CancellationToken.None);

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class =>
        @this.BulkMergeAsync(entities, options.CreateCoreCallback(), cancellationToken);

    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkSynchronize(entities, (Action<BulkOperation<T>>?)null);

    /// <summary>
    /// Unlike merge and update, no BulkOperation&lt;T&gt; is built here and UseStream is never
    /// read: the hooks and the dispatcher always run once for the whole sequence.
    /// </summary>
    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class
    {
        EFCoreConfig.PreBulkSynchronize?.Invoke(@this, entities);
        // The null argument stands in for the operation object that merge and update create, so
        // the only configuration the dispatcher receives is the options callback.
        BulkOperationDispatcher.BulkSynchronize<T>(@this, entities, null, options);
        EFCoreConfig.PostBulkSynchronize?.Invoke(@this, entities);
    }

    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkSynchronize(entities, options.CreateCoreCallback());

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkSynchronizeAsync(entities, (Action<BulkOperation<T>>?)null, CancellationToken.None);

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class =>
        @this.BulkSynchronizeAsync(entities, (Action<BulkOperation<T>>?)null, cancellationToken);

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        @this.BulkSynchronizeAsync(entities, options, CancellationToken.None);

    /// <summary>
    /// Because the factory calls the synchronous BulkSynchronize, the synchronize hooks also run on
    /// the async path.
    /// </summary>
    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        // The callback runs the synchronous BulkSynchronize on the thread pool with the wrapped options.
        return BulkOperationExtensions.RunBulkOperationAsync<T>(@this, wrapped => () => @this.BulkSynchronize(entities, wrapped), options, cancellationToken);
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkSynchronizeAsync(entities, options.CreateCoreCallback(), CancellationToken.None);

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class =>
        @this.BulkSynchronizeAsync(entities, options.CreateCoreCallback(), cancellationToken);

    public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkUpdate(entities, (Action<BulkOperation<T>>?)null);

    /// <summary>
    /// This mirrors BulkMerge step for step, using the update dispatcher and the update hooks.
    /// </summary>
    public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class
    {
        var bulkOperationInner = new BulkOperation<T>();
        // With null options the defaults stand, so the non-streaming branch is taken unless the
        // default enables streaming.
        options?.Invoke(bulkOperationInner);

        if (bulkOperationInner.UseStream)
        {
            // Same adapter shape as the merge one, so the batch runner can call the update
            // dispatcher for each batch.
            Func<DbContext, IEnumerable<object>, BulkOperation<T>, Action<BulkOperation<T>>, List<BulkOperation>> bulkUpdate =
                (context, batch, operation, action) => BulkOperationDispatcher.BulkUpdate<T>(context, batch, operation, action, false);

            // The update hooks go to the batch runner along with the dispatcher delegate.
            BulkOperationExtensions2.ExecuteInBatches<T>(@this, entities, bulkOperationInner, options, bulkUpdate, EFCoreConfig.PreBulkUpdate, EFCoreConfig.PostBulkUpdate, false);
        }
        else
        {
            // The hooks wrap a single dispatcher call, so every entity is seen by both hooks
            // together.
            EFCoreConfig.PreBulkUpdate?.Invoke(@this, entities);
            BulkOperationDispatcher.BulkUpdate<T>(@this, entities, bulkOperationInner, options, false);
            EFCoreConfig.PostBulkUpdate?.Invoke(@this, entities);
        }

        bulkOperationInner.Dispose();
        bulkOperationInner = null;
    }

    public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkUpdate(entities, options.CreateCoreCallback());

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class =>
        @this.BulkUpdateAsync(entities, (Action<BulkOperation<T>>?)null, CancellationToken.None);

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class =>
        @this.BulkUpdateAsync(entities, (Action<BulkOperation<T>>?)null, cancellationToken);

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        @this.BulkUpdateAsync(entities, options, CancellationToken.None);

    /// <summary>
    /// The factory goes back through the synchronous BulkUpdate, so the async form keeps its
    /// UseStream branch and its disposal.
    /// </summary>
    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        // The callback runs the synchronous BulkUpdate on the thread pool with the wrapped options.
        return BulkOperationExtensions.RunBulkOperationAsync<T>(@this, wrapped => () => @this.BulkUpdate(entities, wrapped), options, cancellationToken);
    }

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options) where T : class =>
        @this.BulkUpdateAsync(entities, options.CreateCoreCallback(), CancellationToken.None);

    public static Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken) where T : class =>
        @this.BulkUpdateAsync(entities, options.CreateCoreCallback(), cancellationToken);
    
    #region BulkSaveChanges

    /// <summary>
    /// Saves every pending change of the context like SaveChanges, with one bulk statement for
    /// each group of changes that share a table, a state and a column shape.
    /// </summary>
    public static void BulkSaveChanges(this DbContext @this) =>
        @this.BulkSaveChanges(null);

    /// <summary>
    /// The hooks here take only the context, not an entity set, because the pending changes come
    /// from the context itself.
    /// </summary>
    public static void BulkSaveChanges(this DbContext @this, Action<BulkOperation>? options)
    {
        EFCoreConfig.PreBulkSaveChanges?.Invoke(@this);
        BulkOperationDispatcher.BulkSaveChanges(@this, options);
        EFCoreConfig.PostBulkSaveChanges?.Invoke(@this);
    }

    /// <summary>
    /// The token defaults, so it is optional in both async overloads.
    /// </summary>
    public static Task BulkSaveChangesAsync(this DbContext @this, CancellationToken cancellationToken = default) =>
        @this.BulkSaveChangesAsync(null, cancellationToken);

    public static Task BulkSaveChangesAsync(this DbContext @this, Action<BulkOperation>? options, CancellationToken cancellationToken = default)
    {
        // The synchronous save runs on the thread pool; the token only stops it from starting.
        return Task.Run(() => @this.BulkSaveChanges(options), cancellationToken);
    }

    #endregion

    #region WhereBulkInsert

    /// <summary>
    /// A bare null is unambiguous here because no overload of this name takes
    /// BulkOperationOptions&lt;T&gt;.
    /// </summary>
    public static Task WhereExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities) where T: class =>
        query.WhereExistsBulkInsertAsync(entities, null, CancellationToken.None);

    public static Task WhereExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        query.WhereExistsBulkInsertAsync(entities, options, CancellationToken.None);

    public static Task WhereExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class =>
        query.WhereExistsBulkInsertAsync(entities, null, cancellationToken);

    /// <summary>
    /// This four-argument overload is the target of the other overloads of this name, and a null
    /// options value reaches CombineActions together with the filter step.
    /// </summary>
    public static Task WhereExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        // The check runs before the context is resolved, and the method name is passed as its
        // label.
        QueryExtensions.EnsureNotInMemory(query, "WhereExistsBulkInsertAsync");
        // The insert runs on the context taken from the query, not on one chosen by the caller.
        DbContext context = QueryExtensions.GetDbContext(query);
        // The caller's options are merged with the query filter into one callback: only the
        // entities the query holds are inserted (the exclude filter's EXISTS formula). The
        // conditional insert then reuses the ordinary BulkInsertAsync path, including its
        // null-options handling.
        Action<BulkOperation<T>> combinedOptions = BulkOperationExtensions2.CombineActions<BulkOperation<T>>(options, operation => operation.ExcludeQueryFilter = (System.Linq.Expressions.Expression<Func<T, IQueryable<T>>>)(item => query));
        // The static call form of the extension method picks the Action overload because
        // combinedOptions is typed as Action<BulkOperation<T>>.
        return BulkInsertAsync(context, entities, combinedOptions, cancellationToken);
    }

    #endregion

    #region WhereExistsBulkInsert

    /// <summary>
    /// The synchronous twin of WhereExistsBulkInsertAsync, and options defaults to null so a single
    /// call covers both forms.
    /// </summary>
    public static void WhereExistsBulkInsert<T>(this IQueryable<T> query, IEnumerable<T> entities, Action<BulkOperation<T>>? options = null) where T : class
    {
        QueryExtensions.EnsureNotInMemory(query, "WhereExistsBulkInsert");
        DbContext context = QueryExtensions.GetDbContext(query);
        // The filter expression ignores its item parameter and returns the captured query, so
        // every entity is matched against the same query.
        Action<BulkOperation<T>> combinedOptions = BulkOperationExtensions2.CombineActions<BulkOperation<T>>(options, operation => operation.ExcludeQueryFilter = (System.Linq.Expressions.Expression<Func<T, IQueryable<T>>>)(item => query));
        // This calls BulkInsert directly instead of going through an async runner, so it blocks
        // until the insert returns.
        context.BulkInsert(entities, combinedOptions);
    }

    #endregion

    #region WhereNotExistsBulkInsert

    /// <summary>
    /// A bare null resolves here because the only three-argument overload of this name takes
    /// Action&lt;BulkOperation&lt;T&gt;&gt;? and a token.
    /// </summary>
    public static Task WhereNotExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities) where T: class =>
        query.WhereNotExistsBulkInsertAsync(entities, null, CancellationToken.None);

    public static Task WhereNotExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities, Action<BulkOperation<T>>? options) where T : class =>
        query.WhereNotExistsBulkInsertAsync(entities, options, CancellationToken.None);

    /// <summary>Inserts only the entities the query does not hold.</summary>
    public static Task WhereNotExistsBulkInsertAsync<T>(this IQueryable<T> query, IEnumerable<T> entities, Action<BulkOperation<T>>? options, CancellationToken cancellationToken) where T : class
    {
        // The label passed here is this method's own name, so any message from the check names
        // this operation.
        QueryExtensions.EnsureNotInMemory(query, "WhereNotExistsBulkInsertAsync");
        DbContext context = QueryExtensions.GetDbContext(query);
        // This differs from the WhereExists variants only in the property it sets:
        // IncludeQueryFilter instead of ExcludeQueryFilter, with the same expression returning the
        // captured query.
        Action<BulkOperation<T>> combinedOptions = BulkOperationExtensions2.CombineActions<BulkOperation<T>>(options, operation => operation.IncludeQueryFilter = (System.Linq.Expressions.Expression<Func<T, IQueryable<T>>>)(item => query));
        // Like the WhereExists async variant, it hands the combined callback to the ordinary
        // BulkInsertAsync path on the query's context.
        return BulkInsertAsync(context, entities, combinedOptions, cancellationToken);
    }

    #endregion
}
