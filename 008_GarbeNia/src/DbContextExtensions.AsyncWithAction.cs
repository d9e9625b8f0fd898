using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    /// <summary>
    /// Asynchronously bulk synchronizes the entities with the underlying database.
    /// </summary>
    /// <typeparam name="T0"></typeparam>
    /// <param name="context">A context for an Entity Framework model.</param>
    /// <param name="entities">The list of entities to bulk synchronize.</param>
    /// <param name="action">The operation action to execute.</param>
    /// <param name="cancellationToken">The CancellationToken.</param>
    public static async Task BulkSynchronizeAsync<T0>(this DbContext context, IEnumerable<T0> entities, Action<EntityBulkOperation<T0>> action, CancellationToken cancellationToken) where T0 : class
    {
        // Generic operations use WithCancellation2 rather than WithCancellation, which the save
        // overloads use with the non-generic BulkOperation.
        action = BulkActionExtensions.WithCancellation2<T0>(action, cancellationToken);

        // The token goes in two places: Task.Run skips the work if it is already cancelled before
        // the task starts, and the wrapped action carries it into the running operation.
        await Task.Run(() => context.BulkSynchronize<T0>(entities, action), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronously bulk updates the entities in the underlying database.
    /// </summary>
    /// <typeparam name="T0"></typeparam>
    /// <param name="context">A context for an Entity Framework model.</param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="action">The operation action to execute.</param>
    /// <param name="cancellationToken">The CancellationToken.</param>
    public static async Task BulkUpdateAsync<T0>(this DbContext context, IEnumerable<T0> entities, Action<EntityBulkOperation<T0>> action, CancellationToken cancellationToken) where T0 : class
    {
        action = BulkActionExtensions.WithCancellation2<T0>(action, cancellationToken);

        // Same pattern as the synchronize overload: the synchronous bulk update runs on a
        // thread-pool thread, and the caller awaits its completion.
        await Task.Run(() => context.BulkUpdate<T0>(entities, action), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronously bulk saves all changes made in this context to the underlying database.
    /// </summary>
    /// <param name="context">A context for an Entity Framework model.</param>
    /// <param name="action">The operation action to execute.</param>
    /// <param name="cancellationToken">The CancellationToken.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, Action<BulkOperation> action, CancellationToken cancellationToken)
    {
        action = BulkActionExtensions.WithCancellation(action, cancellationToken);

        await Task.Run(() => context.BulkSaveChanges(action), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronously bulk saves all changes made in this context to the underlying database.
    /// </summary>
    /// <param name="context">A context for an Entity Framework model.</param>
    /// <param name="flag">The flag passed to the bulk save.</param>
    /// <param name="action">The operation action to execute.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, bool flag, Action<BulkOperation> action)
    {
        // Without a token the bulk save can't be cancelled; the action is passed through as given.
        await Task.Run(() => context.BulkSaveChanges(flag, action)).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronously bulk saves all changes made in this context to the underlying database.
    /// </summary>
    /// <param name="context">A context for an Entity Framework model.</param>
    /// <param name="flag">The flag passed to the bulk save.</param>
    /// <param name="action">The operation action to execute.</param>
    /// <param name="cancellationToken">The CancellationToken.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, bool flag, Action<BulkOperation> action, CancellationToken cancellationToken)
    {
        action = BulkActionExtensions.WithCancellation(action, cancellationToken);

        // The flag is passed unchanged to BulkSaveChanges; only the action is wrapped for
        // cancellation.
        await Task.Run(() => context.BulkSaveChanges(flag, action), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronously bulk saves all changes made in this context to the underlying database.
    /// </summary>
    /// <param name="context">A context for an Entity Framework model.</param>
    /// <param name="options">The bulk operation options to use.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, BulkOperationOptions options)
    {
        // Runs on the calling thread, so a problem with the options is raised before any
        // background work is queued.
        options.EnsureNonGenericType();

        // The options object is turned into the callback form the synchronous BulkSaveChanges
        // accepts; this overload takes no token, so the task can't be cancelled.
        await Task.Run(() => context.BulkSaveChanges(options.CreateCompletionCallback())).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronously bulk saves all changes made in this context to the underlying database.
    /// </summary>
    /// <param name="context">A context for an Entity Framework model.</param>
    /// <param name="options">The bulk operation options to use.</param>
    /// <param name="cancellationToken">The CancellationToken.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        options.EnsureNonGenericType();
        // The completion callback is built first and then wrapped, so the bulk operation sees both
        // the options and the token.
        Action<BulkOperation> action = BulkActionExtensions.WithCancellation(options.CreateCompletionCallback(), cancellationToken);

        // The token passed to Task.Run only stops the delegate from starting; once it runs,
        // stopping depends on the wrapped action.
        await Task.Run(() => context.BulkSaveChanges(action), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronously bulk saves all changes made in this context to the underlying database.
    /// </summary>
    /// <param name="context">A context for an Entity Framework model.</param>
    /// <param name="flag">The flag passed to the bulk save.</param>
    /// <param name="options">The bulk operation options to use.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, bool flag, BulkOperationOptions options)
    {
        options.EnsureNonGenericType();

        // The callback is created inside the lambda, so it is built on the background thread after
        // the check has passed.
        await Task.Run(() => context.BulkSaveChanges(flag, options.CreateCompletionCallback())).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronously bulk saves all changes made in this context to the underlying database.
    /// </summary>
    /// <param name="context">A context for an Entity Framework model.</param>
    /// <param name="flag">The flag passed to the bulk save.</param>
    /// <param name="options">The bulk operation options to use.</param>
    /// <param name="cancellationToken">The CancellationToken.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, bool flag, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        // Checked before the callback is created, so the options are validated before they are
        // turned into an action.
        options.EnsureNonGenericType();
        Action<BulkOperation> action = BulkActionExtensions.WithCancellation(options.CreateCompletionCallback(), cancellationToken);

        await Task.Run(() => context.BulkSaveChanges(flag, action), cancellationToken).ConfigureAwait(false);
    }
}
