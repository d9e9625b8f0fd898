/*
 * Async wrappers that move single-entity synchronize/update and update-from-query calls onto the
 * thread pool. Each method stores its arguments in a small invoker or caller object, hands that
 * object's method to Task.Run and awaits it with ConfigureAwait(false), so the continuation does
 * not resume on the caller's synchronization context. The Single methods first layer two wrappers
 * over the caller's options delegate. The UpdateFromQuery overloads pass their arguments through
 * unchanged and return the invoked method's int result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using System.Data.Entity;

using System.Linq.Expressions;
using System.Dynamic;

using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    #region Single
    public static async Task SingleSynchronizeAsync<T>(this DbContext context, T entity, Action<EntityBulkOperation<T>> options, CancellationToken cancellationToken) where T : class
    {
        var invoker = new SingleSynchronizeInvoker<T> { Context = context, Entity = entity, Configure = options };
        // Order matters: the factory wrapper goes on first, so the cancellation wrapper added next
        // is the outermost layer when Configure is called.
        invoker.Configure = WrapBulkOperationFactory(invoker.Configure);
        invoker.Configure = BulkActionExtensions.WithCancellation2(invoker.Configure, cancellationToken);
        // The token given to Task.Run only keeps the work from starting. Once
        // InvokeSingleSynchronize runs, the wrapped Configure is the only invoker field that
        // carries the token.
        await Task.Run(new Action(invoker.InvokeSingleSynchronize), cancellationToken).ConfigureAwait(false);
    }

    public static async Task SingleUpdateAsync<T>(this DbContext context, T entity, Action<EntityBulkOperation<T>> options, CancellationToken cancellationToken) where T : class
    {
        // Same pipeline as SingleSynchronizeAsync, differing only in the invoker type and the
        // method run.
        var invoker = new SingleUpdateInvoker<T> { Context = context, Entity = entity, Configure = options };
        invoker.Configure = WrapBulkOperationFactory(invoker.Configure);
        invoker.Configure = BulkActionExtensions.WithCancellation2(invoker.Configure, cancellationToken);
        await Task.Run(new Action(invoker.InvokeSingleUpdate), cancellationToken).ConfigureAwait(false);
    }
    #endregion

    #region UpdateFromQuery
    public static async Task<int> UpdateFromQueryAsync<T>(this IQueryable<T> query, Expression<Func<T, T>> updateExpression) where T : class
    {
        var invoker = new UpdateFromQueryExpressionInvoker<T> { Query = query, UpdateExpression = updateExpression };
        // Without a token, the queued work cannot be cancelled from here. The int from
        // InvokeUpdateFromQueryExpression is returned as is.
        return await Task.Run(new Func<int>(invoker.InvokeUpdateFromQueryExpression)).ConfigureAwait(false);
    }

    public static async Task<int> UpdateFromQueryAsync<T>(this IQueryable<T> query, Expression<Func<T, T>> updateExpression, CancellationToken cancellationToken) where T : class
    {
        var caller = new UpdateFromQueryExpressionCaller<T> { Query = query, UpdateExpression = updateExpression };
        // The token goes only to Task.Run, not to the caller object, so it can stop the update
        // only before it begins.
        return await Task.Run(new Func<int>(caller.CallUpdateFromQueryExpression), cancellationToken).ConfigureAwait(false);
    }

    public static async Task<int> UpdateFromQueryAsync<T>(this IQueryable<T> query, Expression<Func<T, T>> updateExpression, Action<BulkOperation> bulkOperationFactory) where T : class
    {
        // The bulkOperationFactory is stored under IncludeBuilder, the field the invoker reads it
        // from.
        var invoker = new UpdateFromQueryExpressionActionInvoker<T> { Query = query, UpdateExpression = updateExpression, IncludeBuilder = bulkOperationFactory };
        return await Task.Run(new Func<int>(invoker.InvokeUpdateFromQueryExpressionWithAction)).ConfigureAwait(false);
    }

    public static async Task<int> UpdateFromQueryAsync<T>(this IQueryable<T> query, Expression<Func<T, T>> updateExpression, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where T : class
    {
        var caller = new UpdateFromQueryExpressionActionCaller<T> { Query = query, UpdateExpression = updateExpression, IncludeBuilder = bulkOperationFactory };
        return await Task.Run(new Func<int>(caller.CallUpdateFromQueryExpressionWithAction), cancellationToken).ConfigureAwait(false);
    }

    public static async Task<int> UpdateFromQueryAsync<T>(this IQueryable<T> query, ExpandoObject updateValues) where T : class
    {
        // The values to assign come from an ExpandoObject instead of an expression, and the
        // invoker receives it unchanged.
        var invoker = new UpdateFromQueryExpandoInvoker<T> { Query = query, UpdateValues = updateValues };
        return await Task.Run(new Func<int>(invoker.InvokeUpdateFromQueryExpando)).ConfigureAwait(false);
    }

    public static async Task<int> UpdateFromQueryAsync<T>(this IQueryable<T> query, ExpandoObject updateValues, CancellationToken cancellationToken) where T : class
    {
        var caller = new UpdateFromQueryExpandoCaller<T> { Query = query, UpdateValues = updateValues };
        // As with the other token overloads, cancellation applies only before
        // CallUpdateFromQueryExpando starts.
        return await Task.Run(new Func<int>(caller.CallUpdateFromQueryExpando), cancellationToken).ConfigureAwait(false);
    }
    #endregion
}
