/*
 * Extension methods on DbContext that run bulk insert, merge and synchronize over sequences of
 * untyped objects, in synchronous and task-returning forms, plus one BulkUpdate overload. Short
 * overloads fill in a null callback or CancellationToken.None and forward to a full overload.
 * Options-object overloads become callbacks through CreateCoreCallback, and the non-generic ones
 * call EnsureNonGenericOptions first. Generic async forms wrap the synchronous generic call in a
 * deferred lambda for RunBulkOperationAsync, and Type-based forms go to BulkOperationInvoker with
 * an action type. Synchronous BulkMerge<T> and BulkSynchronize<T> use a typed call when every
 * element is T; otherwise they wrap a BulkOperationDispatcher call in the EFCoreConfig Pre/Post
 * hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Z.EntityFramework.Extensions;
using GarbeNia;
using System.Threading.Tasks;
using System.Threading;

public static partial class DbContextExtensions
{
    /// <summary>
    /// Calls EnsureNonGenericOptions on the options object, turns it into a callback with
    /// CreateCoreCallback, and forwards with CancellationToken.None to the callback overload, which
    /// produces the BulkOptimizedAnalysis task.
    /// </summary>
    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync(this DbContext @this, Type type, IEnumerable<object> entities, BulkOperationOptions options)
    {
        options.EnsureNonGenericOptions();

        return BulkInsertOptimizedAsync(@this, type, entities, options.CreateCoreCallback(), CancellationToken.None);
    }

    /// <summary>
    /// Same conversion as the overload above, but the caller's token is passed through.
    /// </summary>
    public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync(this DbContext @this, Type type, IEnumerable<object> entities, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        options.EnsureNonGenericOptions();

        return BulkInsertOptimizedAsync(@this, type, entities, options.CreateCoreCallback(), cancellationToken);
    }

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<object> entities)
        where T : class
    {
        // The cast on null picks the Action<BulkOperation<T>> overload; a bare null would also
        // match the BulkOperationOptions<T> overload and the call would be ambiguous.
        return BulkInsertAsync<T>(@this, entities, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<object> entities, CancellationToken cancellationToken)
        where T : class
    {
        return BulkInsertAsync<T>(@this, entities, (Action<BulkOperation<T>>)null, cancellationToken);
    }

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<object> entities, Action<BulkOperation<T>> options)
        where T : class
    {
        return BulkInsertAsync<T>(@this, entities, options, CancellationToken.None);
    }

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<object> entities, Action<BulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        // RunBulkOperationAsync gets a factory: given a set of bulk options, it returns a deferred
        // call to the synchronous BulkInsert<T>. It also gets the caller's callback and token, so
        // no insert runs until that helper invokes the returned action.
        return BulkOperationExtensions.RunBulkOperationAsync<T>(@this, bulkOptions => () => @this.BulkInsert<T>(entities, bulkOptions), options, cancellationToken);
    }

    public static Task BulkInsertAsync(this DbContext @this, Type type, IEnumerable<object> entities)
    {
        return BulkInsertAsync(@this, type, entities, (Action<BulkOperation>)null, CancellationToken.None);
    }

    public static Task BulkInsertAsync(this DbContext @this, Type type, IEnumerable<object> entities, CancellationToken cancellationToken)
    {
        return BulkInsertAsync(@this, type, entities, (Action<BulkOperation>)null, cancellationToken);
    }

    public static Task BulkInsertAsync(this DbContext @this, Type type, IEnumerable<object> entities, Action<BulkOperation> options)
    {
        return BulkInsertAsync(@this, type, entities, options, CancellationToken.None);
    }

    public static Task BulkInsertAsync(this DbContext @this, Type type, IEnumerable<object> entities, Action<BulkOperation> options, CancellationToken cancellationToken)
    {
        // Every Type-based insert overload ends here, with the runtime entity type and
        // BulkOperationActionType.Insert telling the shared invoker which operation to run.
        return BulkOperationInvoker.ExecuteBulkOperationAsync(@this, type, entities, options, cancellationToken, BulkOperationActionType.Insert);
    }

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<object> entities, BulkOperationOptions<T> options)
        where T : class
    {
        // Generic options objects go straight to CreateCoreCallback; only the non-generic
        // overloads call EnsureNonGenericOptions.
        return BulkInsertAsync<T>(@this, entities, options.CreateCoreCallback(), CancellationToken.None);
    }

    public static Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<object> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken)
        where T : class
    {
        return BulkInsertAsync<T>(@this, entities, options.CreateCoreCallback(), cancellationToken);
    }

    public static Task BulkInsertAsync(this DbContext @this, Type type, IEnumerable<object> entities, BulkOperationOptions options)
    {
        options.EnsureNonGenericOptions();

        return BulkInsertAsync(@this, type, entities, options.CreateCoreCallback(), CancellationToken.None);
    }

    public static Task BulkInsertAsync(this DbContext @this, Type type, IEnumerable<object> entities, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        options.EnsureNonGenericOptions();

        return BulkInsertAsync(@this, type, entities, options.CreateCoreCallback(), cancellationToken);
    }

    public static void BulkMerge<T>(this DbContext @this, IEnumerable<object> entities)
        where T : class
    {
        BulkMerge<T>(@this, entities, (Action<BulkOperation<T>>)null);
    }

    /// <summary>
    /// Runs a merge for objects that should map to T. It builds and configures a
    /// BulkOperation&lt;T&gt; first, then takes one of three paths: streaming, all elements typed,
    /// or mixed.
    /// </summary>
    public static void BulkMerge<T>(this DbContext @this, IEnumerable<object> entities, Action<BulkOperation<T>> options)
        where T : class
    {
        BulkOperation<T> bulk = new BulkOperation<T>();
        // The caller's callback runs here, before any path is chosen, so settings such as
        // UseStream are known. A null callback leaves the defaults in place.
        options?.Invoke(bulk);

        if(bulk.UseStream == true)
        {
          // The streaming path hands the source sequence, without calling ToList, to
          // ExecuteInBatches. It passes the preconfigured bulk, the callback, a factory that
          // returns an empty list, and both merge hooks.
          BulkOperationExtensions2.ExecuteInBatches<T>(@this, entities, bulk, options, (op, newEntities, bulkConfig, initializer) => new List<BulkOperation>(), EFCoreConfig.PreBulkMerge, EFCoreConfig.PostBulkMerge, true);
        }
        else
        {
          // Materializes the sequence once, so the type check, the cast and the hooks all see the
          // same elements without enumerating the source again.
          List<object> list = entities.ToList();
          // All returns true for an empty list, so empty input takes the typed call. With elements
          // { t1, someOtherObject }, the check fails and control falls through to the dispatcher
          // path.
          if (list.All(o => o is T))
          {
              // The typed overload receives the caller's callback again. On this path this method
              // calls neither PreBulkMerge nor PostBulkMerge.
              @this.BulkMerge(list.Cast<T>(), options);
              return;
          }

          // The hook gets the context and the full materialized list before anything is
          // dispatched; it is skipped when not set.
          if (EFCoreConfig.PreBulkMerge != null)
              EFCoreConfig.PreBulkMerge(@this, list);

          Action<BulkOperation<T>> initalizeAction = bulk2 =>
            {
                // Every mixed-type merge passes an initializer that sets IgnoreIdentityColumn,
                // whatever the caller's callback chose.
                bulk2.IgnoreIdentityColumn = true;
            };
          // Marks the bulk, which already holds the caller's settings, as preconfigured before it
          // reaches the dispatcher together with the initializer.
          bulk.IsPreconfigured = true;
            BulkOperationDispatcher.BulkMerge<T>(@this, list, bulk, initalizeAction, false);

          // Runs only after the dispatcher call returns; if that call throws, the post hook is
          // skipped.
          if (EFCoreConfig.PostBulkMerge != null)
              EFCoreConfig.PostBulkMerge(@this, list);
        }

        // Reached after the streaming and mixed paths; the typed path returns at its own return
        // statement and does not reach this line.
        bulk.Dispose();
        bulk = null;
    }

    public static void BulkMerge(this DbContext @this, Type type, IEnumerable<object> entities)
    {
        BulkMerge(@this, type, entities, (Action<BulkOperation>)null);
    }

    public static void BulkMerge(this DbContext @this, Type type, IEnumerable<object> entities, Action<BulkOperation> options)
    {
        // Type-based synchronous merges delegate to BulkOperationInvoker.ExecuteBulkOperation with
        // the Merge action type, so no per-T path from above applies.
        BulkOperationInvoker.ExecuteBulkOperation(@this, type, entities, options, BulkOperationActionType.Merge);
    }

    public static void BulkMerge<T>(this DbContext @this, IEnumerable<object> entities, BulkOperationOptions<T> options)
        where T : class
    {
        BulkMerge<T>(@this, entities, options.CreateCoreCallback());
    }

    public static void BulkMerge(this DbContext @this, Type type, IEnumerable<object> entities, BulkOperationOptions options)
    {
        // As with the other non-generic options objects, EnsureNonGenericOptions runs before
        // CreateCoreCallback.
        options.EnsureNonGenericOptions();

        BulkMerge(@this, type, entities, options.CreateCoreCallback());
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<object> entities)
        where T : class
    {
        return BulkMergeAsync<T>(@this, entities, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<object> entities, CancellationToken cancellationToken)
        where T : class
    {
        return BulkMergeAsync<T>(@this, entities, (Action<BulkOperation<T>>)null, cancellationToken);
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<object> entities, Action<BulkOperation<T>> options)
        where T : class
    {
        return BulkMergeAsync<T>(@this, entities, options, CancellationToken.None);
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<object> entities, Action<BulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        // The deferred action calls the synchronous BulkMerge<T>, so the UseStream check and the
        // typed-or-mixed split happen inside it.
        return BulkOperationExtensions.RunBulkOperationAsync<T>(@this, bulkOptions => () => @this.BulkMerge<T>(entities, bulkOptions), options, cancellationToken);
    }

    public static Task BulkMergeAsync(this DbContext @this, Type type, IEnumerable<object> entities)
    {
        return BulkMergeAsync(@this, type, entities, (Action<BulkOperation>)null, CancellationToken.None);
    }

    public static Task BulkMergeAsync(this DbContext @this, Type type, IEnumerable<object> entities, CancellationToken cancellationToken)
    {
        return BulkMergeAsync(@this, type, entities, (Action<BulkOperation>)null, cancellationToken);
    }

    public static Task BulkMergeAsync(this DbContext @this, Type type, IEnumerable<object> entities, Action<BulkOperation> options)
    {
        return BulkMergeAsync(@this, type, entities, options, CancellationToken.None);
    }

    public static Task BulkMergeAsync(this DbContext @this, Type type, IEnumerable<object> entities, Action<BulkOperation> options, CancellationToken cancellationToken)
    {
        // Same shared invoker as the Type-based insert and synchronize overloads; only the action
        // type differs.
        return BulkOperationInvoker.ExecuteBulkOperationAsync(@this, type, entities, options, cancellationToken, BulkOperationActionType.Merge);
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<object> entities, BulkOperationOptions<T> options)
        where T : class
    {
        return BulkMergeAsync<T>(@this, entities, options.CreateCoreCallback(), CancellationToken.None);
    }

    public static Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<object> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken)
        where T : class
    {
        return BulkMergeAsync<T>(@this, entities, options.CreateCoreCallback(), cancellationToken);
    }

    public static Task BulkMergeAsync(this DbContext @this, Type type, IEnumerable<object> entities, BulkOperationOptions options)
    {
        options.EnsureNonGenericOptions();

        return BulkMergeAsync(@this, type, entities, options.CreateCoreCallback(), CancellationToken.None);
    }

    public static Task BulkMergeAsync(this DbContext @this, Type type, IEnumerable<object> entities, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        options.EnsureNonGenericOptions();

        return BulkMergeAsync(@this, type, entities, options.CreateCoreCallback(), cancellationToken);
    }

    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<object> entities)
        where T : class
    {
        BulkSynchronize<T>(@this, entities, (Action<BulkOperation<T>>)null);
    }

    /// <summary>
    /// Same typed-or-mixed split as BulkMerge&lt;T&gt;, but without a streaming check and without
    /// building a BulkOperation&lt;T&gt; up front.
    /// </summary>
    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<object> entities, Action<BulkOperation<T>> options)
        where T : class
    {
        List<object> list = entities.ToList();
        // As in the merge, an empty list counts as all T and goes to the typed overload with the
        // caller's callback.
        if (list.All(o => o is T))
        {
            @this.BulkSynchronize(list.Cast<T>(), options);
            return;
        }

        // The pre hook sees the materialized list before dispatch; it is skipped when null.
        if (EFCoreConfig.PreBulkSynchronize != null)
            EFCoreConfig.PreBulkSynchronize(@this, list);
            
        Action<BulkOperation<T>> initalizeAction = bulk =>
        {
            bulk.IgnoreIdentityColumn = true;
        };
        // The dispatcher gets null for the bulk argument, and the caller's callback is not passed
        // on this path. The only configuration supplied here is the initializer that sets
        // IgnoreIdentityColumn.
        BulkOperationDispatcher.BulkSynchronize<T>(@this, list, null, initalizeAction);

        // Runs only when the dispatcher call returns normally.
        if (EFCoreConfig.PostBulkSynchronize != null)
            EFCoreConfig.PostBulkSynchronize(@this, list);
    }

    public static void BulkSynchronize(this DbContext @this, Type type, IEnumerable<object> entities)
    {
        BulkSynchronize(@this, type, entities, (Action<BulkOperation>)null);
    }

    public static void BulkSynchronize(this DbContext @this, Type type, IEnumerable<object> entities, Action<BulkOperation> options)
    {
        // Type-based synchronize shares BulkOperationInvoker.ExecuteBulkOperation with merge,
        // selected by BulkOperationActionType.Synchronize.
        BulkOperationInvoker.ExecuteBulkOperation(@this, type, entities, options, BulkOperationActionType.Synchronize);
    }

    public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<object> entities, BulkOperationOptions<T> options)
        where T : class
    {
        BulkSynchronize<T>(@this, entities, options.CreateCoreCallback());
    }

    public static void BulkSynchronize(this DbContext @this, Type type, IEnumerable<object> entities, BulkOperationOptions options)
    {
        options.EnsureNonGenericOptions();

        BulkSynchronize(@this, type, entities, options.CreateCoreCallback());
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<object> entities)
        where T : class
    {
        return BulkSynchronizeAsync<T>(@this, entities, (Action<BulkOperation<T>>)null, CancellationToken.None);
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<object> entities, CancellationToken cancellationToken)
        where T : class
    {
        return BulkSynchronizeAsync<T>(@this, entities, (Action<BulkOperation<T>>)null, cancellationToken);
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<object> entities, Action<BulkOperation<T>> options)
        where T : class
    {
        return BulkSynchronizeAsync<T>(@this, entities, options, CancellationToken.None);
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<object> entities, Action<BulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        // Defers the synchronous BulkSynchronize<T> through the same RunBulkOperationAsync pattern
        // as insert and merge.
        return BulkOperationExtensions.RunBulkOperationAsync<T>(@this, bulkOptions => () => @this.BulkSynchronize<T>(entities, bulkOptions), options, cancellationToken);
    }

    public static Task BulkSynchronizeAsync(this DbContext @this, Type type, IEnumerable<object> entities)
    {
        return BulkSynchronizeAsync(@this, type, entities, (Action<BulkOperation>)null, CancellationToken.None);
    }

    public static Task BulkSynchronizeAsync(this DbContext @this, Type type, IEnumerable<object> entities, CancellationToken cancellationToken)
    {
        return BulkSynchronizeAsync(@this, type, entities, (Action<BulkOperation>)null, cancellationToken);
    }

    public static Task BulkSynchronizeAsync(this DbContext @this, Type type, IEnumerable<object> entities, Action<BulkOperation> options)
    {
        return BulkSynchronizeAsync(@this, type, entities, options, CancellationToken.None);
    }

    public static Task BulkSynchronizeAsync(this DbContext @this, Type type, IEnumerable<object> entities, Action<BulkOperation> options, CancellationToken cancellationToken)
    {
        // Async Type-based synchronize ends in ExecuteBulkOperationAsync with the caller's token.
        return BulkOperationInvoker.ExecuteBulkOperationAsync(@this, type, entities, options, cancellationToken, BulkOperationActionType.Synchronize);
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<object> entities, BulkOperationOptions<T> options)
        where T : class
    {
        return BulkSynchronizeAsync<T>(@this, entities, options.CreateCoreCallback(), CancellationToken.None);
    }

    public static Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<object> entities, BulkOperationOptions<T> options, CancellationToken cancellationToken)
        where T : class
    {
        return BulkSynchronizeAsync<T>(@this, entities, options.CreateCoreCallback(), cancellationToken);
    }

    public static Task BulkSynchronizeAsync(this DbContext @this, Type type, IEnumerable<object> entities, BulkOperationOptions options)
    {
        options.EnsureNonGenericOptions();

        return BulkSynchronizeAsync(@this, type, entities, options.CreateCoreCallback(), CancellationToken.None);
    }

    public static Task BulkSynchronizeAsync(this DbContext @this, Type type, IEnumerable<object> entities, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        options.EnsureNonGenericOptions();

        return BulkSynchronizeAsync(@this, type, entities, options.CreateCoreCallback(), cancellationToken);
    }
    
    /// <summary>
    /// Forwards with a null callback typed as Action&lt;BulkOperation&lt;T&gt;&gt;, to pick that
    /// overload over any options-object overload.
    /// </summary>
    public static void BulkUpdate<T>(this DbContext @this, IEnumerable<object> entities)
        where T : class
    {
        BulkUpdate<T>(@this, entities, (Action<BulkOperation<T>>)null);
    }
}
