using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

namespace Z.EntityFramework.Extensions;

/// <summary>A database context extensions.</summary>
public static partial class DbContextExtensions
{
    #region Async

    #region BulkSaveChanges

    /// <summary>Saves all changes.</summary>
    /// <param name="context">The context.</param>
    /// <param name="options">The options.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, BulkOperationOptions options)
    {
        // This check runs before any work is queued. If it throws, the returned task faults and no
        // save is started.
        options.EnsureNonGenericType();
        // The context is used on a pool thread, and a DbContext cannot be used from two threads at
        // once. Callers must not touch it until this task completes.
        await Task.Run(() => context.BulkSaveChanges(options)).ConfigureAwait(false);
    }

    /// <summary>Saves all changes.</summary>
    /// <param name="context">         The context.</param>
    /// <param name="options">The options.</param>
    /// <param name="cancellationToken">Object used to observe requests for cancellation.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        options.EnsureNonGenericType();
        // The options become a configuration delegate so the token can be wrapped in. Cancellation
        // then reaches the running save, not just the start of the task.
        var configureOperation = BulkOperationExtensions.WithCancellation(options.GetOperationDelegate(), cancellationToken);
        // Passing the token to Task.Run only stops the work if it is cancelled before the task
        // begins. Once the save is running, only the wrapped delegate observes it.
        await Task.Run(() => context.BulkSaveChanges(configureOperation), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Saves all changes.</summary>
    /// <param name="context">The context.</param>
    /// <param name="useTransaction">The flag passed to the save operation.</param>
    /// <param name="options">The options.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, bool useTransaction, BulkOperationOptions options)
    {
        options.EnsureNonGenericType();
        // Without a token, this save cannot be cancelled once queued.
        await Task.Run(() => context.BulkSaveChanges(useTransaction, options)).ConfigureAwait(false);
    }

    /// <summary>Saves all changes.</summary>
    /// <param name="context">         The context.</param>
    /// <param name="useTransaction">The flag passed to the save operation.</param>
    /// <param name="options">The options.</param>
    /// <param name="cancellationToken">Object used to observe requests for cancellation.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, bool useTransaction, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        options.EnsureNonGenericType();
        var configureOperation = BulkOperationExtensions.WithCancellation(options.GetOperationDelegate(), cancellationToken);
        await Task.Run(() => context.BulkSaveChanges(useTransaction, configureOperation), cancellationToken).ConfigureAwait(false);
    }

    #endregion

    #region BulkSynchronize

    /// <summary>Bulk synchronize asynchronous.</summary>
    /// <typeparam name="T0">Generic type parameter.</typeparam>
    /// <param name="context">                   The context.</param>
    /// <param name="entities">                  The entities.</param>
    /// <param name="action">The action.</param>
    /// <param name="cancellationToken">Object used to observe requests for cancellation.</param>
    /// <returns>An asynchronous result.</returns>
    public static async Task BulkSynchronizeAsync<T0>(this DbContext context, IEnumerable<T0> entities, Action<EntityBulkOperation<T0>> action, CancellationToken cancellationToken)
        where T0 : class
    {
        // Reassigning the action matters because the lambda below captures this variable. It must
        // hold the wrapped version for the token to reach the operation.
        action = BulkOperationExtensions.WithCancellation2(action, cancellationToken);
        await Task.Run(() => context.BulkSynchronize(entities, action), cancellationToken).ConfigureAwait(false);
    }

    #endregion

    #region BulkUpdate

    /// <summary>Bulk update asynchronous.</summary>
    /// <typeparam name="T0">Generic type parameter.</typeparam>
    /// <param name="context">                    The context.</param>
    /// <param name="entities">                   The entities.</param>
    /// <param name="action">The action.</param>
    /// <param name="cancellationToken">Object used to observe requests for cancellation.</param>
    public static async Task BulkUpdateAsync<T0>(this DbContext context, IEnumerable<T0> entities, Action<EntityBulkOperation<T0>> action, CancellationToken cancellationToken)
        where T0 : class
    {
        action = BulkOperationExtensions.WithCancellation2(action, cancellationToken);
        await Task.Run(() => context.BulkUpdate(entities, action), cancellationToken).ConfigureAwait(false);
    }
    #endregion
    #region DeleteFromQuery

    #endregion

    #endregion
}
