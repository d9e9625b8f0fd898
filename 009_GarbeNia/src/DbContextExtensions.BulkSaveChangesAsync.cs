using System;
using System.Collections.Generic;
using System.Data.Entity;

using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;
using GarbeNia;
using Z.EntityFramework.Extensions;

namespace Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    #region BulkSaveChanges

    /// <summary>
    /// Bulk SaveChanges all entities into database.
    /// </summary>
    /// <param name="context">The context.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context)
    {
        // The closure carries the context to the thread-pool thread. DbContext is not thread-safe,
        // so the caller must not touch this context until the returned task completes.
        var closure = new SaveChangesClosure { Context = context };
        // ConfigureAwait(false) keeps the continuation off the caller's synchronization context,
        // so a caller that blocks on this task does not wait on its own context.
        await Task.Run(() => closure.Execute()).ConfigureAwait(false);
    }

    /// <summary>
    /// Bulk SaveChanges all entities into database with cancellationToken support.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, CancellationToken cancellationToken)
    {
        var closure = new BulkSaveClosure { Context = context, ConfigureOperation = null };
        // Wrapping must happen before Task.Run so the background run sees the cancellation-aware
        // delegate. Here the wrapped delegate starts as null because there are no caller settings.
        closure.ConfigureOperation = BulkOperationExtensions.WithCancellation(closure.ConfigureOperation, cancellationToken);
        // The token given to Task.Run only stops the work if it is cancelled before the work
        // starts. Cancellation after that relies on the delegate wrapped above.
        await Task.Run(() => closure.Execute(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Bulk SaveChanges all entities into database.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="useTransaction">The flag passed to the operation.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, bool useTransaction)
    {
        var closure = new BulkSaveTransactionalClosure { Context = context, UseTransaction = useTransaction };
        await Task.Run(() => closure.Execute()).ConfigureAwait(false);
    }

    /// <summary>
    /// Bulk SaveChanges all entities into database with cancellationToken support.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="useTransaction">The flag passed to the operation.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, bool useTransaction, CancellationToken cancellationToken)
    {
        var closure = new BulkDeleteClosure { Context = context, UseTransaction = useTransaction, ConfigureOperation = null };
        // The settings are wrapped with the token before the background run starts, in the same
        // order as the other cancellable overloads.
        closure.ConfigureOperation = BulkOperationExtensions.WithCancellation(closure.ConfigureOperation, cancellationToken);
        // If the token is already cancelled, the task ends as cancelled and Execute never runs.
        await Task.Run(() => closure.Execute(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Bulk SaveChanges all entities into database.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="actionOption">The action option.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, Action<BulkOperation> actionOption)
    {
        // The caller's settings are handed over unchanged and apply to the whole save.
        var closure = new BulkMergeClosure { Context = context, ConfigureOperation = actionOption };
        await Task.Run(() => closure.Execute()).ConfigureAwait(false);
    }

    /// <summary>
    /// Bulk SaveChanges all entities into database with cancellationToken support.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="actionOption">The action option.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, Action<BulkOperation> actionOption, CancellationToken cancellationToken)
    {
        var closure = new BulkSaveConfigureOptionsClosure { Context = context, ConfigureOperation = actionOption };
        // The wrapper takes the caller's settings and the token, so both take effect on the same
        // operation.
        closure.ConfigureOperation = BulkOperationExtensions.WithCancellation(closure.ConfigureOperation, cancellationToken);
        await Task.Run(() => closure.Execute(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Bulk SaveChanges all entities into database.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="useTransaction">The flag passed to the operation.</param>
    /// <param name="actionOption">The action option.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, bool useTransaction, Action<BulkOperation> actionOption)
    {
        var closure = new BulkSaveTransactionalOptionsClosure { Context = context, UseTransaction = useTransaction, ConfigureOperation = actionOption };
        await Task.Run(() => closure.Execute()).ConfigureAwait(false);
    }

    /// <summary>
    /// Bulk SaveChanges all entities into database with cancellationToken support.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="useTransaction">The flag passed to the operation.</param>
    /// <param name="actionOption">The action option.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public static async Task BulkSaveChangesAsync(this DbContext context, bool useTransaction, Action<BulkOperation> actionOption, CancellationToken cancellationToken)
    {
        var closure = new BulkReadClosure { Context = context, UseTransaction = useTransaction, ConfigureOperation = actionOption };
        // This replaces the caller's delegate with the wrapped one before the run starts. Reading
        // ConfigureOperation afterwards gives the wrapper, not the original.
        closure.ConfigureOperation = BulkOperationExtensions.WithCancellation(closure.ConfigureOperation, cancellationToken);
        await Task.Run(() => closure.Execute(), cancellationToken).ConfigureAwait(false);
    }

    #endregion

}
