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

    /// <summary>Bulk deletes all entities contained in the collection.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be deleted.</param>
    public static void BulkDelete<T>(this DbContext context, IEnumerable<T> entities)
        where T : class
    {
        context.BulkDelete(entities, null);
    }

    /// <summary>Bulk deletes all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be deleted.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkDelete<T>(this DbContext context, IEnumerable<T> entities, Action<EntityBulkOperation<T>> options)
        where T : class
    {
        using (var operation = new EntityBulkOperation<T>(context, options))
        {
            BulkExecutor3.BulkDelete(context, operation, entities.Cast<object>());
        }
    }

    /// <summary>Bulk deletes untyped entities (of type T, or objects holding its members) with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be deleted.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkDelete<T>(this DbContext context, IEnumerable<object> entities, Action<EntityBulkOperation<T>> options)
        where T : class
    {
        using (var operation = new EntityBulkOperation<T>(context, options))
        {
            // The entity type comes from T, not from the items, which may be of any type.
            operation.IsQueryable = true;
            BulkExecutor3.BulkDelete(context, operation, entities);
        }
    }

    /// <summary>Bulk inserts all entities contained in the collection.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be inserted.</param>
    public static void BulkInsert<T>(this DbContext context, IEnumerable<T> entities)
        where T : class
    {
        context.BulkInsert(entities, null);
    }

    /// <summary>Bulk inserts all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be inserted.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkInsert<T>(this DbContext context, IEnumerable<T> entities, Action<EntityBulkOperation<T>> options)
        where T : class
    {
        using (var operation = new EntityBulkOperation<T>(context, options))
        {
            BulkExecutor3.BulkInsert(context, operation, entities.Cast<object>());
        }
    }

    /// <summary>Bulk inserts untyped entities (of type T, or objects holding its members) with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be inserted.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkInsert<T>(this DbContext context, IEnumerable<object> entities, Action<EntityBulkOperation<T>> options)
        where T : class
    {
        using (var operation = new EntityBulkOperation<T>(context, options))
        {
            // The entity type comes from T, not from the items, which may be of any type.
            operation.IsQueryable = true;
            BulkExecutor3.BulkInsert(context, operation, entities);
        }
    }

    /// <summary>Bulk merges all entities contained in the collection.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be merged.</param>
    public static void BulkMerge<T>(this DbContext context, IEnumerable<T> entities)
        where T : class
    {
        context.BulkMerge(entities, null);
    }

    /// <summary>Bulk merges all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be merged.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkMerge<T>(this DbContext context, IEnumerable<T> entities, Action<EntityBulkOperation<T>> options)
        where T : class
    {
        using (var operation = new EntityBulkOperation<T>(context, options))
        {
            BulkExecutor3.BulkMerge(context, operation, entities.Cast<object>());
        }
    }

    /// <summary>Bulk merges untyped entities (of type T, or objects holding its members) with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be merged.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkMerge<T>(this DbContext context, IEnumerable<object> entities, Action<EntityBulkOperation<T>> options)
        where T : class
    {
        using (var operation = new EntityBulkOperation<T>(context, options))
        {
            // The entity type comes from T, not from the items, which may be of any type.
            operation.IsQueryable = true;
            BulkExecutor3.BulkMerge(context, operation, entities);
        }
    }

    /// <summary>Bulk synchronizes all entities contained in the collection.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be synchronized.</param>
    public static void BulkSynchronize<T>(this DbContext context, IEnumerable<T> entities)
        where T : class
    {
        context.BulkSynchronize(entities, null);
    }

    /// <summary>Bulk synchronizes all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be synchronized.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkSynchronize<T>(this DbContext context, IEnumerable<T> entities, Action<EntityBulkOperation<T>> options)
        where T : class
    {
        using (var operation = new EntityBulkOperation<T>(context, options))
        {
            BulkExecutor3.BulkSynchronize(context, operation, entities.Cast<object>());
        }
    }

    /// <summary>Bulk synchronizes untyped entities (of type T, or objects holding its members) with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be synchronized.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkSynchronize<T>(this DbContext context, IEnumerable<object> entities, Action<EntityBulkOperation<T>> options)
        where T : class
    {
        using (var operation = new EntityBulkOperation<T>(context, options))
        {
            // The entity type comes from T, not from the items, which may be of any type.
            operation.IsQueryable = true;
            BulkExecutor3.BulkSynchronize(context, operation, entities);
        }
    }

    /// <summary>Bulk updates all entities contained in the collection.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be updated.</param>
    public static void BulkUpdate<T>(this DbContext context, IEnumerable<T> entities)
        where T : class
    {
        context.BulkUpdate(entities, null);
    }

    /// <summary>Bulk updates all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be updated.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkUpdate<T>(this DbContext context, IEnumerable<T> entities, Action<EntityBulkOperation<T>> options)
        where T : class
    {
        using (var operation = new EntityBulkOperation<T>(context, options))
        {
            BulkExecutor3.BulkUpdate(context, operation, entities.Cast<object>());
        }
    }

    /// <summary>Bulk updates untyped entities (of type T, or objects holding its members) with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity to be updated.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkUpdate<T>(this DbContext context, IEnumerable<object> entities, Action<EntityBulkOperation<T>> options)
        where T : class
    {
        using (var operation = new EntityBulkOperation<T>(context, options))
        {
            // The entity type comes from T, not from the items, which may be of any type.
            operation.IsQueryable = true;
            BulkExecutor3.BulkUpdate(context, operation, entities);
        }
    }

    /// <summary>Bulk inserts all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity.</param>
    /// <param name="options">An action to configure the operation.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task BulkInsertAsync<T>(this DbContext context, IEnumerable<T> entities, Action<EntityBulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        options = BulkOperationExtensions.WithCancellation2(options, cancellationToken);

        await Task.Run(() =>
            context.BulkInsert(entities, options), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Bulk merges all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity.</param>
    /// <param name="options">An action to configure the operation.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task BulkMergeAsync<T>(this DbContext context, IEnumerable<T> entities, Action<EntityBulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        options = BulkOperationExtensions.WithCancellation2(options, cancellationToken);

        await Task.Run(() =>
            context.BulkMerge(entities, options), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Bulk inserts entities of a type known only at run time.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="type">The entity type of the items.</param>
    /// <param name="entities">The entities to insert.</param>
    /// <param name="options">An action to configure the operation.</param>
    public static void BulkInsert(this DbContext context, Type type, IEnumerable<object> entities, Action<EntityBulkOperation<object>> options)
    {
        using (var operation = new EntityBulkOperation<object>(context, options))
        {
            BulkExecutor3.BulkInsert(operation, context, entities.ToList(), true, null, type, null);
        }
    }

    /// <summary>Bulk deletes all entities contained in the collection with additional configuration parameters.</summary>
    /// <param name="context">The context to extend.</param>
    /// <param name="entities">An IEnumerable of entity.</param>
    /// <param name="options">An action to configure the operation.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task BulkDeleteAsync<T>(this DbContext context, IEnumerable<T> entities, Action<EntityBulkOperation<T>> options, CancellationToken cancellationToken)
        where T : class
    {
        options = BulkOperationExtensions.WithCancellation2(options, cancellationToken);

        await Task.Run(() =>
            context.BulkDelete(entities, options), cancellationToken)
            .ConfigureAwait(false);
    }
}
