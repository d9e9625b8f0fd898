using GarbeNia;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using System.Linq.Expressions;

namespace SelnoRen.Plus;

// Namespace contains extension methods used by Dapper Plus

public static partial class DapperPlusExtensions
{
    /// <summary>Performs Bulk Merge on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">The items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbConnection connection, string? mapperKey, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        // Overloads without a context fill in DapperPlusManager.DefaultContext at this point, so
        // whatever that property holds when the call is made is the context the operation uses.
        return connection.BulkMergeAsync<T>(DapperPlusManager.DefaultContext, mapperKey, items, selectors);
    }

    /// <summary>Performs Synchronize Merge on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, params T[] items)
    {
        // The cast selects the mapperKey overload. An uncast null would fit both the string?
        // mapperKey overload and the DapperPlusContext overload that takes params T[], and the
        // call would not compile because it is ambiguous. Calling with no items passes an empty
        // array, not null.
        return connection.BulkSynchronizeAsync<T>((string?)null, items);
    }

    /// <summary>Performs Synchronize Merge on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, T item, params Func<T, object?>[] selectors)
    {
        return connection.BulkSynchronizeAsync<T>((string?)null, item, selectors);
    }

    /// <summary>Performs Synchronize Merge on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        // Every keyless overload passes null as the key, so they all resolve the map the same way
        // an explicit null key does.
        return connection.BulkSynchronizeAsync<T>((string?)null, items, selectors);
    }

    /// <summary>Performs Synchronize Merge on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, string? mapperKey, params T[] items)
    {
        // The mapperKey overloads without a context forward to the context overloads with
        // DapperPlusManager.DefaultContext. A null mapperKey is passed on unchanged.
        return connection.BulkSynchronizeAsync<T>(DapperPlusManager.DefaultContext, mapperKey, items);
    }

    /// <summary>Performs Synchronize Merge on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, string? mapperKey, T item, params Func<T, object?>[] selectors)
    {
        return connection.BulkSynchronizeAsync<T>(DapperPlusManager.DefaultContext, mapperKey, item, selectors);
    }

    /// <summary>Performs Synchronize Merge on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, string? mapperKey, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.BulkSynchronizeAsync<T>(DapperPlusManager.DefaultContext, mapperKey, items, selectors);
    }

    /// <summary>Performs Bulk Update on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, params T[] items)
    {
        // The cast selects the mapperKey overload over the DapperPlusContext overload; an uncast
        // null would make the call ambiguous. With no items, params gives an empty array.
        return connection.BulkUpdateAsync<T>((string?)null, items);
    }

    /// <summary>Performs Bulk Update on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, T item, params Func<T, object?>[] selectors)
    {
        // The single item and its selectors are forwarded with a null key. With no selectors
        // listed, this is an empty array, not null.
        return connection.BulkUpdateAsync<T>((string?)null, item, selectors);
    }

    /// <summary>Performs Bulk Update on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.BulkUpdateAsync<T>((string?)null, items, selectors);
    }

    /// <summary>Performs Bulk Update on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, string? mapperKey, params T[] items)
    {
        return connection.BulkUpdateAsync<T>(DapperPlusManager.DefaultContext, mapperKey, items);
    }

    /// <summary>Performs Bulk Update on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, string? mapperKey, T item, params Func<T, object?>[] selectors)
    {
        return connection.BulkUpdateAsync<T>(DapperPlusManager.DefaultContext, mapperKey, item, selectors);
    }

    /// <summary>Performs Bulk Update on items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task.</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, string? mapperKey, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.BulkUpdateAsync<T>(DapperPlusManager.DefaultContext, mapperKey, items, selectors);
    }

    /// <summary>
    /// The Single methods always handle exactly one item and take no selectors and no context.
    /// </summary>
    public static Task SingleDeleteAsync<T>(this IDbConnection connection, T item)
    {
        // The keyless Single methods pass a null mapper key to their keyed counterpart, so both
        // paths share the builder swap and the one-element list.
        return connection.SingleDeleteAsync<T>((string?)null, item);
    }

    public static Task SingleDeleteAsync<T>(this IDbConnection connection, string? mapperKey, T item)
    {
        // The empty configuration lambda sets no options of its own. It only produces an action
        // set for this connection so that its builder can be swapped on the next line. No context
        // parameter is taken, so the Single methods never run against a context chosen by the
        // caller.
        var actionSet = connection.UseBulkOptions(options => { });
        // The builder returned by BulkOptionsHelper.ForSingleItem replaces the one the action set was
        // created with. This assignment has to stay after the action set is created and before the
        // delete is called, because the delete runs on this same action set. Every Single method,
        // async or not, repeats this step in this order.
        actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSet.BulkOptionsBuilder);
        // The item is wrapped in a one-element list so that the sequence overload runs with no
        // selectors. A null item is not rejected here; it is passed on as the list's only element.
        // The Task<DapperPlusActionSetForAsync<T>> is returned as a plain Task, so callers can
        // await completion but do not get the action set back.
        return actionSet.BulkDeleteAsync<T>(mapperKey, new List<T> { item });
    }

    public static Task SingleInsertAsync<T>(this IDbConnection connection, T item)
    {
        return connection.SingleInsertAsync<T>((string?)null, item);
    }

    public static Task SingleInsertAsync<T>(this IDbConnection connection, string? mapperKey, T item)
    {
        var actionSet = connection.UseBulkOptions(options => { });
        // Swap the builder after the action set exists and before the insert, in the same order as
        // the other Single methods.
        actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSet.BulkOptionsBuilder);
        // The item is wrapped in a one-element list with no selectors, and the action set is not
        // returned to the caller.
        return actionSet.BulkInsertAsync<T>(mapperKey, new List<T> { item });
    }

    public static Task SingleMergeAsync<T>(this IDbConnection connection, T item)
    {
        return connection.SingleMergeAsync<T>((string?)null, item);
    }

    public static Task SingleMergeAsync<T>(this IDbConnection connection, string? mapperKey, T item)
    {
        var actionSet = connection.UseBulkOptions(options => { });
        // Same builder swap before the merge; moving it after the call would leave the merge
        // running with the builder from UseBulkOptions.
        actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSet.BulkOptionsBuilder);
        return actionSet.BulkMergeAsync<T>(mapperKey, new List<T> { item });
    }

    public static Task SingleSynchronizeAsync<T>(this IDbConnection connection, T item)
    {
        return connection.SingleSynchronizeAsync<T>((string?)null, item);
    }

    public static Task SingleSynchronizeAsync<T>(this IDbConnection connection, string? mapperKey, T item)
    {
        var actionSet = connection.UseBulkOptions(options => { });
        // Same builder swap before the synchronize runs on this action set.
        actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSet.BulkOptionsBuilder);
        return actionSet.BulkSynchronizeAsync<T>(mapperKey, new List<T> { item });
    }

    public static Task SingleUpdateAsync<T>(this IDbConnection connection, T item)
    {
        return connection.SingleUpdateAsync<T>((string?)null, item);
    }

    public static Task SingleUpdateAsync<T>(this IDbConnection connection, string? mapperKey, T item)
    {
        var actionSet = connection.UseBulkOptions(options => { });
        // Same builder swap before the update runs on this action set.
        actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSet.BulkOptionsBuilder);
        return actionSet.BulkUpdateAsync<T>(mapperKey, new List<T> { item });
    }

    public static void SingleUpdate<T>(this IDbConnection connection, T item)
    {
        connection.SingleUpdate<T>((string?)null, item);
    }

    public static void SingleUpdate<T>(this IDbConnection connection, string? mapperKey, T item)
    {
        var actionSet = connection.UseBulkOptions(options => { });
        actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSet.BulkOptionsBuilder);
        // The synchronous Single methods discard the action set the bulk call returns, so callers
        // get nothing back from the operation.
        actionSet.BulkUpdate<T>(mapperKey, new List<T> { item });
    }

    public static void SingleSynchronize<T>(this IDbConnection connection, T item)
    {
        connection.SingleSynchronize<T>((string?)null, item);
    }

    public static void SingleSynchronize<T>(this IDbConnection connection, string? mapperKey, T item)
    {
        var actionSet = connection.UseBulkOptions(options => { });
        // Same builder swap, here before the synchronous synchronize.
        actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSet.BulkOptionsBuilder);
        actionSet.BulkSynchronize<T>(mapperKey, new List<T> { item });
    }

    public static void SingleMerge<T>(this IDbConnection connection, T item)
    {
        connection.SingleMerge<T>((string?)null, item);
    }

    public static void SingleMerge<T>(this IDbConnection connection, string? mapperKey, T item)
    {
        var actionSet = connection.UseBulkOptions(options => { });
        actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSet.BulkOptionsBuilder);
        actionSet.BulkMerge<T>(mapperKey, new List<T> { item });
    }

    public static void SingleInsert<T>(this IDbConnection connection, T item)
    {
        connection.SingleInsert<T>((string?)null, item);
    }

    public static void SingleInsert<T>(this IDbConnection connection, string? mapperKey, T item)
    {
        var actionSet = connection.UseBulkOptions(options => { });
        // Same builder swap, here before the synchronous insert.
        actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSet.BulkOptionsBuilder);
        actionSet.BulkInsert<T>(mapperKey, new List<T> { item });
    }

    public static void SingleDelete<T>(this IDbConnection connection, T item)
    {
        connection.SingleDelete<T>((string?)null, item);
    }

    public static void SingleDelete<T>(this IDbConnection connection, string? mapperKey, T item)
    {
        var actionSet = connection.UseBulkOptions(options => { });
        // Same builder swap, here before the synchronous delete.
        actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSet.BulkOptionsBuilder);
        actionSet.BulkDelete<T>(mapperKey, new List<T> { item });
    }

    /// <summary>
    /// Runs asyncAction on the thread pool against a new DapperPlusActionSet&lt;object&gt; for the
    /// given context and connection. Unlike the other methods here, no items, kind or mapper key
    /// are given to the action set up front; the action decides what runs on it.
    /// </summary>
    public static Task BulkActionAsync(this IDbConnection connection, DapperPlusContext context,
              Action<DapperPlusActionSet<object>> asyncAction,
              CancellationToken cancellationToken = default)
    {
        // The action set is built on the calling thread, before Task.Run. If its constructor
        // throws, the exception reaches the caller directly instead of faulting the returned task.
        // The same token goes to the action set and to Task.Run.
        DapperPlusActionSet<object> batch = new DapperPlusActionSet<object>(context, connection, cancellationToken);

        // If the token is already cancelled before the work starts, Task.Run never calls
        // asyncAction, and the returned task ends Canceled. Once the delegate is running, the
        // token given to Task.Run no longer stops it; only what the action set does with its copy
        // of the token can. The action runs on a thread-pool thread and uses the caller's
        // connection there. Because ADO.NET connections are not meant for concurrent use, the
        // caller should not touch that connection until the task completes.
        return Task.Run(() =>
        {
            // asyncAction is an Action, so an async lambda passed here becomes async void. The
            // returned task then completes when the lambda first awaits, not when its work ends,
            // and exceptions thrown after that point do not reach the task. An exception thrown
            // synchronously by asyncAction faults the returned task.
            asyncAction(batch);
        }, cancellationToken);
    }

    /// <summary>Deletes the items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbConnection connection, DapperPlusContext context, params T[] items)
    {
        // This null is the mapper key. A null literal cannot convert to an unconstrained T, so the
        // call binds to the overload taking a string? mapperKey, not to the one taking a single
        // item and selectors.
        return connection.BulkDeleteAsync<T>(context, null, items);
    }

    /// <summary>Deletes the item asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbConnection connection, DapperPlusContext context, T item, params Func<T, object?>[] selectors)
    {
        return connection.BulkDeleteAsync<T>(context, null, item, selectors);
    }

    /// <summary>Deleting the items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbConnection connection, DapperPlusContext context, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.BulkDeleteAsync<T>(context, null, items, selectors);
    }

    /// <summary>Deletes the items asynchronously using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, params T[] items)
    {
        // The empty lambda sets no options. The call is there to get an action set bound to the
        // given context, and the async delete then runs on that action set. All async overloads
        // that take a context go through UseBulkOptions this way, while the synchronous ones
        // construct DapperPlusActionSet directly.
        return connection.UseBulkOptions(context, option => { }).BulkDeleteAsync<T>(mapperKey, items);
    }

    /// <summary>Deletes the item asynchronously using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, T item, params Func<T, object?>[] selectors)
    {
        return connection.UseBulkOptions(context, option => { }).BulkDeleteAsync<T>(mapperKey, item, selectors);
    }

    /// <summary>Deletes the items asynchronously using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.UseBulkOptions(context, option => { }).BulkDeleteAsync<T>(mapperKey, items, selectors);
    }

    /// <summary>Deleting the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, DapperPlusContext context, params T[] items)
    {
        // Synchronous keyless overloads pass null for the key. As in the async ones, the null
        // binds to the string? parameter because it cannot convert to T.
        return connection.BulkDelete<T>(context, null, items);
    }

    /// <summary>Deleting the entity using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, DapperPlusContext context, T item, params Func<T, object?>[] selectors)
    {
        return connection.BulkDelete<T>(context, null, item, selectors);
    }

    /// <summary>Deleting the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, DapperPlusContext context, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.BulkDelete<T>(context, null, items, selectors);
    }

    /// <summary>Deletes the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, params T[] items)
    {
        // The array binds to the constructor that takes a sequence, so the array's
        // elements, not the array itself, are the items. An empty params array gives an empty
        // sequence.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Delete, items);
    }

    /// <summary>Deletes the item using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, T item, params Func<T, object?>[] selectors)
    {
        // Single-item constructor: the item and the selectors are passed on as given. When no
        // selectors are listed, params supplies an empty array, not null.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Delete, item, selectors);
    }

    /// <summary>Deletes the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        // The sequence is neither copied nor enumerated in this method. Later changes to a list,
        // or a lazy query, are therefore seen whenever the action set enumerates it.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Delete, items, selectors);
    }

    /// <summary>Inserts the items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbConnection connection, DapperPlusContext context, params T[] items)
    {
        return connection.BulkInsertAsync<T>(context, null, items);
    }

    /// <summary>Inserts the item asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbConnection connection, DapperPlusContext context, T item, params Func<T, object?>[] selectors)
    {
        return connection.BulkInsertAsync<T>(context, null, item, selectors);
    }

    /// <summary>Inserts the items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbConnection connection, DapperPlusContext context, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.BulkInsertAsync<T>(context, null, items, selectors);
    }

    /// <summary>Inserts the items asynchronously using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, params T[] items)
    {
        // The empty lambda only binds the action set to the given context; the async insert then
        // runs on that action set.
        return connection.UseBulkOptions(context, option => { }).BulkInsertAsync<T>(mapperKey, items);
    }

    /// <summary>Inserts the item asynchronously using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, T item, params Func<T, object?>[] selectors)
    {
        // Same context binding through UseBulkOptions; the item and selectors go to the async
        // insert unchanged.
        return connection.UseBulkOptions(context, option => { }).BulkInsertAsync<T>(mapperKey, item, selectors);
    }

    /// <summary>Inserts the items asynchronously using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.UseBulkOptions(context, option => { }).BulkInsertAsync<T>(mapperKey, items, selectors);
    }

    /// <summary>Inserting the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, DapperPlusContext context, params T[] items)
    {
        return connection.BulkInsert<T>(context, null, items);
    }

    /// <summary>Inserting the entity using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, DapperPlusContext context, T item, params Func<T, object?>[] selectors)
    {
        return connection.BulkInsert<T>(context, null, item, selectors);
    }

    /// <summary>Inserting the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, DapperPlusContext context, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.BulkInsert<T>(context, null, items, selectors);
    }

    /// <summary>Insert the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, params T[] items)
    {
        // Same binding as in BulkDelete. Only the action kind differs, Insert here, so the elements
        // of the array are the items.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Insert, items);
    }

    /// <summary>Insert the item using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, T item, params Func<T, object?>[] selectors)
    {
        // Item and selectors are passed through unchanged to the single-item constructor with the
        // Insert kind.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Insert, item, selectors);
    }

    /// <summary>Insert the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        // The sequence is passed as given with the Insert kind; it is not enumerated in this
        // method.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Insert, items, selectors);
    }

    /// <summary>Merges the items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbConnection connection, DapperPlusContext context, params T[] items)
    {
        return connection.BulkMergeAsync<T>(context, null, items);
    }

    /// <summary>Merges the item asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbConnection connection, DapperPlusContext context, T item, params Func<T, object?>[] selectors)
    {
        return connection.BulkMergeAsync<T>(context, null, item, selectors);
    }

    /// <summary>Merges the items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbConnection connection, DapperPlusContext context, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.BulkMergeAsync<T>(context, null, items, selectors);
    }

    /// <summary>Merges the items asynchronously using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, params T[] items)
    {
        // The empty lambda only binds the action set to the given context; the async merge then
        // runs on that action set.
        return connection.UseBulkOptions(context, option => { }).BulkMergeAsync<T>(mapperKey, items);
    }

    /// <summary>Merge the item asynchronously using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, T item, params Func<T, object?>[] selectors)
    {
        return connection.UseBulkOptions(context, option => { }).BulkMergeAsync<T>(mapperKey, item, selectors);
    }

    /// <summary>Merges the items asynchronously using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        // Same context binding; the sequence and selectors go to the async merge unchanged.
        return connection.UseBulkOptions(context, option => { }).BulkMergeAsync<T>(mapperKey, items, selectors);
    }

    /// <summary>Merging the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, DapperPlusContext context, params T[] items)
    {
        return connection.BulkMerge<T>(context, null, items);
    }

    /// <summary>Merging the entity using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, DapperPlusContext context, T item, params Func<T, object?>[] selectors)
    {
        return connection.BulkMerge<T>(context, null, item, selectors);
    }

    /// <summary>Merging the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, DapperPlusContext context, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        return connection.BulkMerge<T>(context, null, items, selectors);
    }

    /// <summary>Merge the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, params T[] items)
    {
        // Same binding as in BulkDelete and BulkInsert, with the Merge kind.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Merge, items);
    }

    /// <summary>Merge the item using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, T item, params Func<T, object?>[] selectors)
    {
        // Item and selectors are passed through unchanged with the Merge kind.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Merge, item, selectors);
    }

    /// <summary>Merge the items using a connection.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="mapperKey">(Optional) The key used for the BulkMap. Automatically performs DefineMap with the specified key or retrieve an existing BulkMap for this key.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>An action set for this operation type.</returns>
		public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, DapperPlusContext context, string? mapperKey, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        // The sequence is passed as given with the Merge kind; it is not enumerated in this
        // method.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Merge, items, selectors);
    }

    /// <summary>Synchronize the items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">The items to process.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, DapperPlusContext context, params T[] items)
    {
        // The null here is the mapper key, not an item, because a null literal cannot convert to
        // an unconstrained T.
        return connection.BulkSynchronizeAsync<T>(context, null, items);
    }

    /// <summary>Synchronize the item asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="item">The item to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, DapperPlusContext context, T item, params Func<T, object?>[] selectors)
    {
        return connection.BulkSynchronizeAsync<T>(context, null, item, selectors);
    }

    /// <summary>Synchronize the items asynchronously.</summary>
		/// <typeparam name="T">The type of items.</typeparam>
		/// <param name="connection">The connection.</param>
		/// <param name="context">The context.</param>
		/// <param name="items">List of items to process.</param>
		/// <param name="selectors">(Optional) A list of expression to select properties.</param>
		/// <returns>A Task&lt;DapperPlusActionSetForAsync&lt;T&gt;&gt;</returns>
		public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, DapperPlusContext context, IEnumerable<T> items, params Func<T, object?>[] selectors)
    {
        // The null is the mapper key. The sequence and selectors are forwarded to the keyed
        // context overload unchanged.
        return connection.BulkSynchronizeAsync<T>(context, null, items, selectors);
    }
}
