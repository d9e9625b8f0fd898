using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Common;
using Z.EntityFramework.Extensions;
using System.Linq.Expressions;
using GarbeNia;
using System.Data.Entity;

namespace Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    #region BulkDelete - Async

    /// <summary>
    /// <para>BulkDelete - Async using the bulkOperationAction</para>
    /// <para>A method used to delete a list of entities in bulk with a list of custom options.</para>
    /// <para>Please contribute and report any improvement or bug. Thanks</para>
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="context">The context in which the deletion occurs.</param>
    /// <param name="query">The query of entities you wish to delete.</param>
    /// <param name="bulkOperationAction">The bulk operation action.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
    /// <returns>The number of items deleted</returns>
    public static async Task<int> BulkDeleteAsync<T>(this DbContext context, IQueryable<T> query, Action<BulkOperation> bulkOperationAction, CancellationToken cancellationToken = default(CancellationToken)) where T : class
    {
        // Here the token is given only to Task.Run, so it can stop the task from starting but is
        // not passed into BulkDelete; once the delete has begun it runs to completion and the
        // returned count is still delivered.
        return await Task.Run(() => query.DeleteFromQuery(bulkOperationAction), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// <para>BulkSave - Async using the bulkOperationAction</para>
    /// <para>A method used to save an entity in bulk with a list of custom options.</para>
    /// <para>Please contribute and report any improvement or bug. Thanks</para>
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="context">The context in which the save occurs.</param>
    /// <param name="entity">The entity to save.</param>
    /// <param name="bulkOperationAction">The bulkOperationAction callback</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
    public static async Task BulkSaveAsync<T>(this DbContext context, T entity, Action<EntityBulkOperation<T>> bulkOperationAction, CancellationToken cancellationToken = default(CancellationToken)) where T : class
    {
        var optionsAction = bulkOperationAction;
        optionsAction = WrapBulkOperationFactory(optionsAction);
        // Wrapping order matters: the factory wrap is applied first and the cancellation wrap goes
        // outermost, so the delegate handed to BulkSave carries both, and the caller's own
        // bulkOperationAction sits innermost.
        optionsAction = BulkOperationExtensions.WithCancellation2(optionsAction, cancellationToken);

        // The token reaches the work two ways: Task.Run only skips starting the delegate if the
        // token is already cancelled, while the token folded into optionsAction by
        // WithCancellation2 is what lets a running bulk operation see a later cancellation.
        await
             Task.Run(() => context.SingleMerge(entity, optionsAction)
                , cancellationToken
            ).ConfigureAwait(false);
    }

    /// <summary>
    /// <para>BulkInsert - Async using the bulkOperationAction</para>
    /// <para>A method used to insert an entity in bulk with a list of custom options.</para>
    /// <para>Please contribute and report any improvement or bug. Thanks</para>
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="context">The context in which the insertion occurs.</param>
    /// <param name="entity">The entity to insert.</param>
    /// <param name="bulkOperationAction">The bulk operation callback.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
    public static async Task BulkInsertAsync<T>(this DbContext context, T entity, Action<EntityBulkOperation<T>> bulkOperationAction, CancellationToken cancellationToken = default(CancellationToken)) where T : class
    {
        var optionsAction = bulkOperationAction;
        optionsAction = WrapBulkOperationFactory(optionsAction);
        optionsAction = BulkOperationExtensions.WithCancellation2(optionsAction, cancellationToken);

        // The synchronous insert runs on a thread-pool thread, and ConfigureAwait(false) means the
        // code after the await does not resume on the caller's synchronization context.
        await
            Task.Run(() => context.SingleInsert(entity, optionsAction)
                , cancellationToken
            ).ConfigureAwait(false);
    }

    /// <summary>
    /// <para>BulkMerge - Async using the bulkOperationAction</para>
    /// <para>A method used to merge an entity in bulk with a list of custom options.</para>
    /// <para>Please contribute and report any improvement or bug. Thanks</para>
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="context">The context in which the merge occurs.</param>
    /// <param name="entity">The entity to merge.</param>
    /// <param name="bulkOperationAction">The bulk options.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
    public static async Task BulkMergeAsync<T>(this DbContext context, T entity, Action<EntityBulkOperation<T>> bulkOperationAction, CancellationToken cancellationToken = default(CancellationToken)) where T : class
    {
        var optionsAction = bulkOperationAction;
        optionsAction = WrapBulkOperationFactory(optionsAction);
        optionsAction = BulkOperationExtensions.WithCancellation2(optionsAction, cancellationToken);

        // Same pattern as the save and insert: the token both gates Task.Run and travels inside
        // optionsAction into the merge.
        await
            Task.Run(() => context.SingleMerge(entity, optionsAction)
                , cancellationToken
            ).ConfigureAwait(false);
    }

    /// <summary>
    /// <para>BulkUpdate - Async using the bulkOperationAction</para>
    /// <para>A method used to update an entity in bulk with a list of custom options.</para>
    /// <para>Please contribute and report any improvement or bug. Thanks</para>
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="context">The context in which the update occurs.</param>
    /// <param name="entity">The entity to update.</param>
    /// <param name="bulkOperationAction">The bulk operation action.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
    public static async Task BulkUpdateAsync<T>(this DbContext context, T entity, Action<EntityBulkOperation<T>> bulkOperationAction, CancellationToken cancellationToken = default(CancellationToken)) where T : class
    {
        var optionsAction = bulkOperationAction;
        optionsAction = WrapBulkOperationFactory(optionsAction);
        optionsAction = BulkOperationExtensions.WithCancellation2(optionsAction, cancellationToken);

        // Same wrapping as the other single-entity variants; the caller's options run inside the
        // factory and cancellation wrappers.
        await
            Task.Run(() => context.SingleUpdate(entity, optionsAction)
                , cancellationToken
            ).ConfigureAwait(false);
    }

    /// <summary>
    /// <para>BulkDelete - Async using the bulkOperationAction</para>
    /// <para>A method used to delete an entity in bulk with a list of custom options.</para>
    /// <para>Please contribute and report any improvement or bug. Thanks</para>
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="context">The context in which the deletion occurs.</param>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="bulkOperationAction">The bulk operation action.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
    public static async Task BulkDeleteAsync<T>(this DbContext context, T entity, Action<EntityBulkOperation<T>> bulkOperationAction, CancellationToken cancellationToken = default(CancellationToken)) where T : class
    {
        var optionsAction = bulkOperationAction;
        optionsAction = WrapBulkOperationFactory(optionsAction);
        optionsAction = BulkOperationExtensions.WithCancellation2(optionsAction, cancellationToken);

        // Unlike the query-based BulkDeleteAsync, this variant passes the token into the operation
        // through optionsAction, and it returns no row count.
        await
            Task.Run(() => context.SingleDelete(entity, optionsAction)
                , cancellationToken
            ).ConfigureAwait(false);
    }

    /// <summary>
    /// <para>BulkUpdate - Async</para>
    /// <para>A method used to update a list of entities in bulk depending on the condition argument.</para>
    /// <para>Please contribute and report any improvement or bug. Thanks</para>
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="context">The context in which the update occurs.</param>
    /// <param name="query">The query of entities you wish to update</param>
    /// <param name="updateExpression">The specification expression you wish to update on the entities.</param>
    /// <returns>The number of items updated</returns>
    public static async Task<int> BulkUpdateAsync<T>(this DbContext context, IQueryable<T> query, Expression<Func<T, T>> updateExpression) where T : class
    {
        // No token is taken here, so this overload cannot be cancelled once called; the other
        // BulkUpdateAsync overload accepts one.
        return await Task.Run(() => query.UpdateFromQuery(updateExpression)).ConfigureAwait(false);
    }

    /// <summary>
    /// <para>BulkUpdate - Async</para>
    /// <para>A method used to update a list of entities in bulk depending on the condition argument.</para>
    /// <para>Please contribute and report any improvement or bug. Thanks</para>
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="context">The context in which the update occurs.</param>
    /// <param name="query">The query of entities you wish to update</param>
    /// <param name="updateExpression">The specification expression you wish to update on the entities.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
    /// <returns>The number of items updated</returns>
    public static async Task<int> BulkUpdateAsync<T>(this DbContext context, IQueryable<T> query, Expression<Func<T, T>> updateExpression, CancellationToken cancellationToken) where T : class
    {
        // As with the query delete, the token only guards the start of Task.Run and is not passed
        // into BulkUpdate, so an update already running is not interrupted.
        return await Task.Run(() => query.UpdateFromQuery(updateExpression)
            , cancellationToken
        ).ConfigureAwait(false);
    }

    #endregion
}
