using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    /// <summary>Batch delete.</summary>
    /// <remarks>When possible, this method will generate a pure SQL statement that is more performant.</remarks>
    /// <param name="source">The source.</param>
    public static async Task<int> BatchDeleteAsync<T>(this IQueryable<T> source)
        where T : class
    {
        // The synchronous delete runs on a thread-pool thread; ConfigureAwait(false) keeps the
        // caller's synchronization context from being captured when the task resumes.
        return await Task.Run(() => source.BatchDelete())
            .ConfigureAwait(false);
    }

    /// <summary>Batch delete.</summary>
    /// <remarks>When possible, this method will generate a pure SQL statement that is more performant.</remarks>
    /// <param name="source">The source.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task<int> BatchDeleteAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken)
        where T : class
    {
        // The token is checked only before the delegate starts; BatchDelete itself is not given
        // it, so a delete that has already begun runs to completion.
        return await Task.Run(() =>
            source.BatchDelete(), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Batch delete.</summary>
    /// <remarks>When possible, this method will generate a pure SQL statement that is more performant.</remarks>
    /// <param name="source">The source.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static async Task<int> BatchDeleteAsync<T>(this IQueryable<T> source, Action<BulkOperation> options)
        where T : class
    {
        return await Task.Run(() => source.BatchDelete(options))
            .ConfigureAwait(false);
    }

    /// <summary>Batch delete.</summary>
    /// <remarks>When possible, this method will generate a pure SQL statement that is more performant.</remarks>
    /// <param name="source">The source.</param>
    /// <param name="options">An action to configure the operation.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task<int> BatchDeleteAsync<T>(this IQueryable<T> source, Action<BulkOperation> options, CancellationToken cancellationToken)
        where T : class
    {
        // Cancellation reaches only Task.Run, not BatchDelete, so it can prevent a delete that has
        // not started but not stop one that is running.
        return await Task.Run(() => source.BatchDelete(options), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Bulk synchronizes all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be synchronized.</param>
    /// <param name="options">An action to configure the operation.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task BulkSynchronizeAsync<T>(this DbContext context, IEnumerable<T> entities, Action<EntityBulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        // The token goes into the operation options too; the token passed to Task.Run only stops
        // the work if it is cancelled before the task starts, so cancelling mid-run has to reach
        // the bulk operation through these options.
        options = BulkOperationExtensions.WithCancellation2(options, cancellationToken);

        // If the token is already cancelled, the task is cancelled without running and awaiting it
        // throws, so no records are touched.
        await Task.Run(() =>
            context.BulkSynchronize(entities, options), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Bulk synchronizes all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be synchronized.</param>
    /// <param name="options">An action to configure the operation.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task BulkSynchronizeAsync<T>(this DbContext context, IEnumerable<object> entities, Action<EntityBulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        // This overload accepts untyped entities, while the options stay typed to T so the
        // cancellation wrapper applies in the same way as in the generic overload.
        options = BulkOperationExtensions.WithCancellation2(options, cancellationToken);

        await Task.Run(() =>
            context.BulkSynchronize(entities, options), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Bulk updates all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be updated.</param>
    /// <param name="options">An action to configure the operation.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task BulkUpdateAsync<T>(this DbContext context, IEnumerable<T> entities, Action<EntityBulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        // The options are replaced before the task starts, so the closure below captures the
        // wrapped delegate rather than the caller's original one.
        options = BulkOperationExtensions.WithCancellation2(options, cancellationToken);

        await Task.Run(() =>
            context.BulkUpdate(entities, options), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Bulk updates all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be updated.</param>
    /// <param name="options">An action to configure the operation.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task BulkUpdateAsync<T>(this DbContext context, IEnumerable<object> entities, Action<EntityBulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        // Same wrapping as the generic update overload; the untyped entities are passed through
        // unchanged.
        options = BulkOperationExtensions.WithCancellation2(options, cancellationToken);

        await Task.Run(() =>
            context.BulkUpdate(entities, options), cancellationToken)
            .ConfigureAwait(false);
    }
}
