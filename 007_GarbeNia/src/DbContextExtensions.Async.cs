using System;
using System.Data.Entity;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;

// <summary>
// DbContextExtensions.Async.cs
// </summary>
public static partial class DbContextExtensions
{
    //
    // <summary>
    // A DbContext extension method that bulk saves all changes asynchronously.
    // </summary>
    //
    // <param name="context">The context to bulk save.</param>
    // <param name="action">(Optional) The action is the last chance to change configuration before executing the method.</param>
    //
    // <returns>
    // A task that represents the asynchronous bulk save operation.
    // </returns>
    //
    public static async Task BulkSaveChangesAsync(this DbContext context, Action<BulkOperation> action = null)
    {
        // The synchronous bulk save runs on a thread-pool thread; ConfigureAwait(false) keeps the
        // continuation off the caller's synchronization context, so no context capture can
        // deadlock a blocking caller.
        await Task.Run(() => context.BulkSaveChanges(action)).ConfigureAwait(false);
    }

    //
    // <summary>
    // A DbContext extension method that bulk saves all changes asynchronously.
    // </summary>
    //
    // <param name="context">The context to bulk save.</param>
    // <param name="action">The action is the last chance to change configuration before executing the method.</param>
    // <param name="asyncToken">The async token.</param>
    //
    // <returns>
    // A task that represents the asynchronous bulk save operation.
    // </returns>
    //
    public static async Task BulkSaveChangesAsync(this DbContext context,
        Action<BulkOperation> action, CancellationToken asyncToken)
    {
        // The caller's action, which may be null, is wrapped so the token also reaches the bulk
        // operation itself.
        var customAction = BulkOperationExtensions.WithCancellation(action, asyncToken);
        // The token is checked by Task.Run only before the work starts; once running, cancellation
        // reaches the save only through the wrapped action.
        await Task.Run(() => context.BulkSaveChanges(customAction), asyncToken).ConfigureAwait(false);
    }

    //
    // <summary>
    // A DbContext extension method that bulk saves all changes asynchronously.
    // </summary>
    //
    // <param name="context">The context to bulk save.</param>
    // <param name="useEntityFrameworkPropagation">Whether changes are propagated the way Entity Framework does.</param>
    // <param name="action">(Optional) The action is the last chance to change configuration before executing the method.</param>
    //
    // <returns>
    // A task that represents the asynchronous bulk save operation.
    // </returns>
    //
    public static async Task BulkSaveChangesAsync(this DbContext context, bool useEntityFrameworkPropagation,
        Action<BulkOperation> action = null)
    {
        // Without a token the work cannot be cancelled once queued; errors surface when the
        // returned task is awaited.
        await Task.Run(() => context.BulkSaveChanges(useEntityFrameworkPropagation, action)).ConfigureAwait(false);
    }

    //
    // <summary>
    // A DbContext extension method that bulk saves all changes asynchronously.
    // </summary>
    //
    // <param name="context">The context to bulk save.</param>
    // <param name="useEntityFrameworkPropagation">Whether changes are propagated the way Entity Framework does.</param>
    // <param name="action">The action is the last chance to change configuration before executing the method.</param>
    // <param name="asyncToken">The async token.</param>
    //
    // <returns>
    // A task that represents the asynchronous bulk save operation.
    // </returns>
    //
    public static async Task BulkSaveChangesAsync(this DbContext context, bool useEntityFrameworkPropagation,
        Action<BulkOperation> action, CancellationToken asyncToken)
    {
        var customAction = BulkOperationExtensions.WithCancellation(action, asyncToken);
        await Task.Run(() => context.BulkSaveChanges(useEntityFrameworkPropagation, customAction), asyncToken).ConfigureAwait(false);
    }

    //
    // <summary>
    // A DbContext extension method that bulk saves all changes asynchronously.
    // </summary>
    //
    // <param name="context">The context to bulk save.</param>
    // <param name="options">The options used to configure the operation.</param>
    //
    // <returns>
    // A task that represents the asynchronous bulk save operation.
    // </returns>
    //
    public static async Task BulkSaveChangesAsync(this DbContext context, BulkOperationOptions options)
    {
        // Validation runs on the calling thread before any work is queued, so invalid options
        // throw here instead of inside the returned task's background work.
        options.ValidateNonGenericOptions();
        await Task.Run(() => context.BulkSaveChanges(options)).ConfigureAwait(false);
    }

    //
    // <summary>
    // A DbContext extension method that bulk saves all changes asynchronously.
    // </summary>
    //
    // <param name="context">The context to bulk save.</param>
    // <param name="options">The options used to configure the operation.</param>
    // <param name="asyncToken">The async token.</param>
    //
    // <returns>
    // A task that represents the asynchronous bulk save operation.
    // </returns>
    //
    public static async Task BulkSaveChangesAsync(this DbContext context, BulkOperationOptions options,
        CancellationToken asyncToken)
    {
        options.ValidateNonGenericOptions();
        // The options are turned into an action so the cancellation wrapper can be applied; the
        // options object itself is not passed on in this overload.
        var customAction = BulkOperationExtensions.WithCancellation(options.CreateOperationAction(), asyncToken);
        await Task.Run(() => context.BulkSaveChanges(customAction), asyncToken).ConfigureAwait(false);
    }

    //
    // <summary>
    // A DbContext extension method that bulk saves all changes asynchronously.
    // </summary>
    //
    // <param name="context">The context to bulk save.</param>
    // <param name="useEntityFrameworkPropagation">Whether changes are propagated the way Entity Framework does.</param>
    // <param name="options">The options used to configure the operation.</param>
    //
    // <returns>
    // A task that represents the asynchronous bulk save operation.
    // </returns>
    //
    public static async Task BulkSaveChangesAsync(this DbContext context, bool useEntityFrameworkPropagation,
        BulkOperationOptions options)
    {
        options.ValidateNonGenericOptions();
        // Unlike the token overloads, the options object is handed over directly, so nothing here
        // links the save to cancellation.
        await Task.Run(() => context.BulkSaveChanges(useEntityFrameworkPropagation, options)).ConfigureAwait(false);
    }

    //
    // <summary>
    // A DbContext extension method that bulk saves all changes asynchronously.
    // </summary>
    //
    // <param name="context">The context to bulk save.</param>
    // <param name="useEntityFrameworkPropagation">Whether changes are propagated the way Entity Framework does.</param>
    // <param name="options">The options used to configure the operation.</param>
    // <param name="asyncToken">The async token.</param>
    //
    // <returns>
    // A task that represents the asynchronous bulk save operation.
    // </returns>
    //
    public static async Task BulkSaveChangesAsync(this DbContext context, bool useEntityFrameworkPropagation,
        BulkOperationOptions options, CancellationToken asyncToken)
    {
        options.ValidateNonGenericOptions();
        // As in the overload without propagation, the options become an action so the token can be
        // attached before the save runs.
        var customAction = BulkOperationExtensions.WithCancellation(options.CreateOperationAction(), asyncToken);
        await Task.Run(() => context.BulkSaveChanges(useEntityFrameworkPropagation, customAction), asyncToken).ConfigureAwait(false);
    }
}
