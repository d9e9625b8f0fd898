using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;

namespace SelnoRen.Plus
{
    /// <summary>
    /// SelnoRen.Plus extensions for IDbTransaction object.
    /// </summary>
    public static partial class DapperPlusExtensions
    {
        #region BulkUpdateAsync

        /// <summary>
        /// An IDbTransaction extension method that executes an update in async.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>An asynchronous result that yields a DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbTransaction transaction, string mapperKey, T item, params Func<T, object>[] selectors)
        {
            // This uses the default context. The overloads that take a context are the way to run
            // against another one.
            return BulkUpdateAsync(transaction, DapperPlusManager.DefaultContext, mapperKey, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes an update in async.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>An asynchronous result that yields a DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbTransaction transaction, string mapperKey,
            IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // This uses the default context, like the other BulkUpdateAsync overload shown here.
            return BulkUpdateAsync(transaction, DapperPlusManager.DefaultContext, mapperKey, items, selectors);
        }

        #endregion

        #region BulkUpdate

        /// <summary>
        /// An IDbTransaction extension method that executes the update operation.
        /// The update is executed using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, params T[] items)
        {
            // The explicit type argument and the named mapperKey send null to the string mapperKey
            // overload, so the update runs without a mapping key and with the default context.
            return BulkUpdate<T>(transaction, mapperKey: null, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the update operation.
        /// The update is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, T item, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key. The selectors array is passed through as received.
            return BulkUpdate<T>(transaction, mapperKey: null, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the update operation.
        /// The update is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key. The sequence is not enumerated here.
            return BulkUpdate<T>(transaction, mapperKey: null, items, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the update operation using the default context.
        /// The update is executed using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, string mapperKey, params T[] items)
        {
            // The array binds as a collection of items to the constructor that takes an
            // IEnumerable<T>, not to the overload that takes a single item. A call with no items
            // passes an empty array, not null. A null array passed explicitly reaches the
            // constructor as null.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, transaction, mapperKey, DapperPlusActionKind.Update, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the update operation using the default context.
        /// The update is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, string mapperKey, T item, params Func<T, object>[] selectors)
        {
            // Selectors are plain delegates, not expression trees. A selector returning a
            // value-type property boxes that value into object. With no selectors given, the array
            // is empty, not null.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, transaction, mapperKey, DapperPlusActionKind.Update, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the update operation using the default context.
        /// The update is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // The items are passed as given, without copying. A lazy sequence is enumerated
            // wherever the action set reads it, not here.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, transaction, mapperKey, DapperPlusActionKind.Update, items, selectors);
        }

        #endregion

        #region SingleDeleteAsync

        /// <summary>
        /// An IDbTransaction extension method that single delete an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task SingleDeleteAsync<T>(this IDbTransaction transaction, T item)
        {
            // The null binds to the string mapperKey of the three-argument overload, the only
            // other overload with that arity, so the item is deleted with no mapping key.
            return SingleDeleteAsync(transaction, mapperKey: null, item);
        }

        /// <summary>
        /// An IDbTransaction extension method that single delete an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task SingleDeleteAsync<T>(this IDbTransaction transaction, string mapperKey, T item)
        {
            // This creates a fresh root for this call only, with SetSingle as its builder, so the
            // single-row option is not left on any other root. This overload always uses the
            // default context, because UseBulkOptions with only a builder never takes one.
            var actionSetRoot = transaction.UseBulkOptions(x => x.SetSingle());
            // The wrapped builder replaces the one set just above. This must run after the root
            // exists and before the operation starts; the operation uses whatever builder the root
            // holds at that moment. If this line is removed, the root keeps the bare SetSingle
            // builder.
            actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
            // The single item goes into a new one-element list so it can take the bulk path. The
            // item is not checked here: a null item is accepted and becomes the list's only entry.
            return actionSetRoot.BulkDeleteAsync(mapperKey, new List<T>() { item });
        }

        #endregion

        #region SingleDelete

        /// <summary>
        /// An IDbTransaction extension method that single delete an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        public static void SingleDelete<T>(this IDbTransaction transaction, T item)
        {
            // The null goes to mapperKey, so no mapping key is used.
            SingleDelete(transaction, mapperKey: null, item);
        }

        /// <summary>
        /// An IDbTransaction extension method that single delete an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        public static void SingleDelete<T>(this IDbTransaction transaction, string mapperKey, T item)
        {
            // Same steps as SingleDeleteAsync: a fresh root with SetSingle for this call only,
            // then its builder wrapped. The call blocks until the bulk delete returns.
            var actionSetRoot = transaction.UseBulkOptions(x => x.SetSingle());
            actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
            // The list is built inside the call, so a caller that holds only the item has no way
            // to change what is deleted while the operation runs.
            actionSetRoot.BulkDelete(mapperKey, new List<T>() { item });
        }

        #endregion

        #region SingleInsertAsync

        /// <summary>
        /// An IDbTransaction extension method that single insert an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task SingleInsertAsync<T>(this IDbTransaction transaction, T item)
        {
            // Forwards with a null mapping key.
            return SingleInsertAsync(transaction, mapperKey: null, item);
        }

        /// <summary>
        /// An IDbTransaction extension method that single insert an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task SingleInsertAsync<T>(this IDbTransaction transaction, string mapperKey, T item)
        {
            // The root is per call, and its builder is replaced by the wrapped one before the
            // insert starts. Keep this order.
            var actionSetRoot = transaction.UseBulkOptions(x => x.SetSingle());
            actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
            // A one-element list, so a single insert takes the same bulk path as a list of one.
            // Whatever the bulk insert writes back to the item, it writes to the caller's own
            // object, because the list holds that same reference for reference types.
            return actionSetRoot.BulkInsertAsync(mapperKey, new List<T>() { item });
        }

        #endregion

        #region SingleInsert

        /// <summary>
        /// An IDbTransaction extension method that single insert an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        public static void SingleInsert<T>(this IDbTransaction transaction, T item)
        {
            // Forwards with a null mapping key.
            SingleInsert(transaction, mapperKey: null, item);
        }

        /// <summary>
        /// An IDbTransaction extension method that single insert an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        public static void SingleInsert<T>(this IDbTransaction transaction, string mapperKey, T item)
        {
            // Same per-call root and builder wrapping as the other Single methods; the wrap must
            // come after creation and before the insert.
            var actionSetRoot = transaction.UseBulkOptions(x => x.SetSingle());
            actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
            actionSetRoot.BulkInsert(mapperKey, new List<T>() { item });
        }

        #endregion

        #region SingleMergeAsync

        /// <summary>
        /// An IDbTransaction extension method that single merge an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task SingleMergeAsync<T>(this IDbTransaction transaction, T item)
        {
            // Forwards with a null mapping key.
            return SingleMergeAsync(transaction, mapperKey: null, item);
        }

        /// <summary>
        /// An IDbTransaction extension method that single merge an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task SingleMergeAsync<T>(this IDbTransaction transaction, string mapperKey, T item)
        {
            // The merge gets the same single-row root and wrapped builder as the other Single
            // methods, built new for each call.
            var actionSetRoot = transaction.UseBulkOptions(x => x.SetSingle());
            actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
            // The item is sent as a one-element list; no null check is done here.
            return actionSetRoot.BulkMergeAsync(mapperKey, new List<T> {item});
        }

        #endregion

        #region SingleSynchronizeAsync

        /// <summary>
        /// An IDbTransaction extension method that single synchronize an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task SingleSynchronizeAsync<T>(this IDbTransaction transaction, T item)
        {
            // Forwards with a null mapping key.
            return SingleSynchronizeAsync(transaction, mapperKey: null, item);
        }

        /// <summary>
        /// An IDbTransaction extension method that single synchronize an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task SingleSynchronizeAsync<T>(this IDbTransaction transaction, string mapperKey, T item)
        {
            // The synchronize runs on a root built for this call with SetSingle, then its builder
            // is wrapped before the operation starts.
            var actionSetRoot = transaction.UseBulkOptions(x => x.SetSingle());
            actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
            // Only this one item is in the list passed to the bulk synchronize.
            return actionSetRoot.BulkSynchronizeAsync(mapperKey, new List<T> {item});
        }

        #endregion

        #region SingleUpdateAsync

        /// <summary>
        /// An IDbTransaction extension method that single update an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task SingleUpdateAsync<T>(this IDbTransaction transaction, T item)
        {
            // Forwards with a null mapping key.
            return SingleUpdateAsync(transaction, mapperKey: null, item);
        }

        /// <summary>
        /// An IDbTransaction extension method that single update an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task SingleUpdateAsync<T>(this IDbTransaction transaction, string mapperKey, T item)
        {
            // A per-call root with its builder wrapped, in that order, before the update starts.
            var actionSetRoot = transaction.UseBulkOptions(x => x.SetSingle());
            actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
            // The update sees a one-element list; the item is not validated here.
            return actionSetRoot.BulkUpdateAsync(mapperKey, new List<T>() { item });
        }

        #endregion

        #region SingleUpdate

        /// <summary>
        /// An IDbTransaction extension method that single update an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        public static void SingleUpdate<T>(this IDbTransaction transaction, T item)
        {
            // Forwards with a null mapping key.
            SingleUpdate(transaction, mapperKey: null, item);
        }

        /// <summary>
        /// An IDbTransaction extension method that single update an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        public static void SingleUpdate<T>(this IDbTransaction transaction, string mapperKey, T item)
        {
            // Same root creation and builder wrapping as SingleUpdateAsync, but the call blocks
            // until the update returns.
            var actionSetRoot = transaction.UseBulkOptions(x => x.SetSingle());
            actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
            actionSetRoot.BulkUpdate(mapperKey, new List<T>() { item });
        }

        #endregion

        #region SingleSynchronize

        /// <summary>
        /// An IDbTransaction extension method that single synchronize an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        public static void SingleSynchronize<T>(this IDbTransaction transaction, T item)
        {
            // Forwards with a null mapping key.
            SingleSynchronize(transaction, mapperKey: null, item);
        }

        /// <summary>
        /// An IDbTransaction extension method that single synchronize an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        public static void SingleSynchronize<T>(this IDbTransaction transaction, string mapperKey, T item)
        {
            // A per-call single-row root; its builder is wrapped before the synchronize, as in
            // every Single method.
            var actionSetRoot = transaction.UseBulkOptions(x => x.SetSingle());
            actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
            actionSetRoot.BulkSynchronize(mapperKey, new List<T> {item});
        }

        #endregion

        #region SingleMerge

        /// <summary>
        /// An IDbTransaction extension method that single merge an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="item">The entity item.</param>
        public static void SingleMerge<T>(this IDbTransaction transaction, T item)
        {
            // Forwards with a null mapping key.
            SingleMerge(transaction, mapperKey: null, item);
        }

        /// <summary>
        /// An IDbTransaction extension method that single merge an entity item.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="mapperKey">The mapperKey.</param>
        /// <param name="item">The entity item.</param>
        public static void SingleMerge<T>(this IDbTransaction transaction, string mapperKey, T item)
        {
            // A per-call single-row root; its builder is wrapped before the merge.
            var actionSetRoot = transaction.UseBulkOptions(x => x.SetSingle());
            actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
            actionSetRoot.BulkMerge(mapperKey, new List<T> { item });
        }

        #endregion

        #region UseBulkOptions

        /// <summary>
        /// An IDbTransaction extension method that use bulk options.
        /// </summary>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="bulkOptionsBuilder">The bulkOptionsBuilder.</param>
        /// <returns>A DapperPlusActionSetRoot.</returns>
        public static DapperPlusActionSetRoot<object> UseBulkOptions(this IDbTransaction transaction, Action<BulkOperation> bulkOptionsBuilder)
        {
            // This overload always uses the default context. The async Bulk methods that take a
            // context reach a root through the overload that also takes a context instead. Each
            // call returns a new root, so options set through one root are not seen by another.
            return new DapperPlusActionSetRoot<object>(DapperPlusManager.DefaultContext, transaction, bulkOptionsBuilder);
        }

        /// <summary>
        /// An IDbTransaction extension method that use bulk options.
        /// </summary>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="options">Options for controlling the bulk operation.</param>
        /// <returns>A DapperPlusActionSetRoot.</returns>
        public static DapperPlusActionSetRoot<object> UseBulkOptions(this IDbTransaction transaction, BulkOperationOptions options)
        {
            // This routes through the builder overload, so a root made from options also always
            // uses the default context. The options are turned into a builder at this call.
            return UseBulkOptions(transaction, options.ToAction());
        }

        #endregion

        #region BulkActionAsync

        /// <summary>
        /// An IDbTransaction extension method that bulk action in async.
        /// </summary>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="asyncAction">The async action delegate.</param>
        /// <param name="cancellationToken">Used to propagate notification that operation should be canceled.</param>
        /// <returns>An asynchronous result.</returns>
        public static Task BulkActionAsync(this IDbTransaction transaction,
            DapperPlusContext context,
            Action<DapperPlusActionSet<object>> asyncAction,
            CancellationToken cancellationToken = default)
        {
            // The action set is built before Task.Run, on the calling thread. An exception from
            // this constructor is therefore thrown to the caller directly and does not fault the
            // returned task. The token is handed to the set, so every operation queued on it can
            // see the same cancellation as the task.
            var action = new DapperPlusActionSet<object>(context, transaction, cancellationToken);
            // The delegate runs on a thread-pool thread, not the caller's. The token given to
            // Task.Run only stops the delegate from starting if it is already cancelled when the
            // task is scheduled. Once the delegate is running, cancelling depends on the action
            // set, which received the same token when it was built. An exception thrown by the
            // delegate is not raised here. It faults the returned task, so the caller must await
            // or observe that task to see it.
            return Task.Run(() =>
            {
                // The delegate works on the caller's transaction from another thread. The caller
                // should issue no other command on that transaction or its connection until the
                // returned task completes, because ADO.NET connections and transactions are not
                // built for concurrent use.
                asyncAction(action);
            }, cancellationToken);
        }

        #endregion

        #region BulkDeleteAsync

        /// <summary>
        /// An IDbTransaction extension method that bulk delete in async using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            params T[] items)
        {
            // The named argument sends null to mapperKey, so the call reaches the overload that
            // takes a mapping key and passes no key. A bare null here could bind to another
            // overload instead.
            return BulkDeleteAsync(transaction, context, mapperKey: null, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk delete in async using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            T item, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key. With no selectors, the params array is empty, not
            // null.
            return BulkDeleteAsync(transaction, context, mapperKey: null, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk delete in async using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key, keeping the given context.
            return BulkDeleteAsync(transaction, context, mapperKey: null, items, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk delete in async the entities of the specified context
        /// using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, params T[] items)
        {
            // The empty builder adds no option. It only serves to reach the UseBulkOptions
            // overload that carries the given context, since the builder-only overload always uses
            // the default context.
            return transaction.UseBulkOptions(context, b => { }).BulkDeleteAsync(mapperKey, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk delete in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, T item, params Func<T, object>[] selectors)
        {
            // Same empty builder as above, used so that the given context, not the default one,
            // reaches the delete.
            return transaction.UseBulkOptions(context, b => { }).BulkDeleteAsync(mapperKey, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk delete in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // The given context reaches the delete through the context-taking root. The builder
            // adds nothing.
            return transaction.UseBulkOptions(context, b => { }).BulkDeleteAsync(mapperKey, items, selectors);
        }

        #endregion

        #region BulkDelete

        /// <summary>
        /// An IDbTransaction extension method that executes the delete operation.
        /// The delete is executed using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this IDbTransaction transaction, DapperPlusContext context,
            params T[] items)
        {
            // The named argument keeps null on mapperKey, so the delete uses the given context
            // with no mapping key.
            return BulkDelete(transaction, context, mapperKey: null, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the delete operation.
        /// The delete is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this IDbTransaction transaction, DapperPlusContext context, T item, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key. Selectors pass through unchanged.
            return BulkDelete(transaction, context, mapperKey: null, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the delete operation.
        /// The delete is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this IDbTransaction transaction, DapperPlusContext context,
            IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key. The sequence is passed as is, not enumerated.
            return BulkDelete(transaction, context, mapperKey: null, items, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the delete operation.
        /// The delete is executed using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, params T[] items)
        {
            // The sync delete builds the action set directly, with no root. The async delete goes
            // through UseBulkOptions. Changes to how the context or mapping key is passed must be
            // made on both paths. The array binds to the collection constructor.
            return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Delete, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the delete operation.
        /// The delete is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, T item, params Func<T, object>[] selectors)
        {
            // The context is passed on as given; it is not checked for null here.
            return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Delete, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the delete operation.
        /// The delete is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // The items are not copied or enumerated here.
            return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Delete, items, selectors);
        }

        #endregion

        #region BulkInsertAsync

        /// <summary>
        /// An IDbTransaction extension method that bulk insert in async the entities of the specified context
        /// using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            params T[] items)
        {
            // The named argument sends null to mapperKey, so the insert gets no mapping key.
            return BulkInsertAsync(transaction, context, mapperKey: null, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk insert in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            T item, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key.
            return BulkInsertAsync(transaction, context, mapperKey: null, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk insert in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key, keeping the given context.
            return BulkInsertAsync(transaction, context, mapperKey: null, items, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk insert in async the entities of the specified context
        /// using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, params T[] items)
        {
            // The empty builder is only the way to get a root that carries the given context; it
            // sets no option.
            return transaction.UseBulkOptions(context, b => { }).BulkInsertAsync(mapperKey, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk insert in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, T item, params Func<T, object>[] selectors)
        {
            // The same context-carrying root with no options, used for a single item with
            // selectors.
            return transaction.UseBulkOptions(context, b => { }).BulkInsertAsync(mapperKey, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk insert in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // The given context reaches the insert; the builder adds nothing.
            return transaction.UseBulkOptions(context, b => { }).BulkInsertAsync(mapperKey, items, selectors);
        }

        #endregion

        #region BulkInsert

        /// <summary>
        /// An IDbTransaction extension method that executes the insert operation.
        /// The insert is executed using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbTransaction transaction, DapperPlusContext context,
            params T[] items)
        {
            // The named argument keeps null on mapperKey.
            return BulkInsert(transaction, context, mapperKey: null, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the insert operation.
        /// The insert is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbTransaction transaction, DapperPlusContext context,
            T item, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key.
            return BulkInsert(transaction, context, mapperKey: null, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the insert operation.
        /// The insert is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbTransaction transaction, DapperPlusContext context,
            IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key.
            return BulkInsert(transaction, context, mapperKey: null, items, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the insert operation.
        /// The insert is executed using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, params T[] items)
        {
            // The array binds to the collection constructor. An empty params call
            // yields zero items, not null.
            return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Insert, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the insert operation.
        /// The insert is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, T item, params Func<T, object>[] selectors)
        {
            // With no selectors given, the array is empty, not null.
            return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Insert, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the insert operation.
        /// The insert is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // The items are not copied here; changes to the source before the set reads it are
            // seen.
            return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Insert, items, selectors);
        }

        #endregion

        #region BulkMergeAsync

        /// <summary>
        /// An IDbTransaction extension method that bulk merge in async the entities of the specified context
        /// using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            params T[] items)
        {
            // The named argument keeps null on mapperKey.
            return BulkMergeAsync(transaction, context, mapperKey: null, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk merge in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            T item, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key.
            return BulkMergeAsync(transaction, context, mapperKey: null, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk merge in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key.
            return BulkMergeAsync(transaction, context, mapperKey: null, items, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk merge in async the entities of the specified context
        /// using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, params T[] items)
        {
            // The root carries the given context. The empty builder adds no option.
            return transaction.UseBulkOptions(context, b => { }).BulkMergeAsync(mapperKey, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk merge in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, T item, params Func<T, object>[] selectors)
        {
            // Same context-carrying root, used for a single item with selectors.
            return transaction.UseBulkOptions(context, b => { }).BulkMergeAsync(mapperKey, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk merge in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // Same context-carrying root, used for a sequence with selectors.
            return transaction.UseBulkOptions(context, b => { }).BulkMergeAsync(mapperKey, items, selectors);
        }

        #endregion

        #region BulkMerge

        /// <summary>
        /// An IDbTransaction extension method that executes the merge operation.
        /// The merge is executed using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbTransaction transaction, DapperPlusContext context,
            params T[] items)
        {
            // The named argument keeps null on mapperKey.
            return BulkMerge(transaction, context, mapperKey: null, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the merge operation.
        /// The merge is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbTransaction transaction, DapperPlusContext context,
            T item, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key.
            return BulkMerge(transaction, context, mapperKey: null, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the merge operation.
        /// The merge is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbTransaction transaction, DapperPlusContext context,
            IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key.
            return BulkMerge(transaction, context, mapperKey: null, items, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the merge operation.
        /// The merge is executed using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, params T[] items)
        {
            // The array binds to the collection constructor.
            return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Merge, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the merge operation.
        /// The merge is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, T item, params Func<T, object>[] selectors)
        {
            // Selectors pass through as given; an empty array means none were supplied.
            return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Merge, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that executes the merge operation.
        /// The merge is executed using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // The items are passed without copying.
            return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Merge, items, selectors);
        }

        #endregion

        #region BulkSynchronizeAsync

        /// <summary>
        /// An IDbTransaction extension method that bulk synchronize in async the entities of the specified context
        /// using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            params T[] items)
        {
            // The named argument keeps null on mapperKey.
            return BulkSynchronizeAsync(transaction, context, mapperKey: null, items);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk synchronize in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="item">The entity item.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            T item, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key.
            return BulkSynchronizeAsync(transaction, context, mapperKey: null, item, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk synchronize in async the entities of the specified context
        /// using the selectors properties.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <param name="selectors">A variable-length parameters list containing selectors.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            // Forwards with no mapping key.
            return BulkSynchronizeAsync(transaction, context, mapperKey: null, items, selectors);
        }

        /// <summary>
        /// An IDbTransaction extension method that bulk synchronize in async the entities of the specified context
        /// using a primary key.
        /// </summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="transaction">The transaction to act on.</param>
        /// <param name="context">The context.</param>
        /// <param name="mapperKey">The mapper key.</param>
        /// <param name="items">A variable-length parameters list containing items.</param>
        /// <returns>A DapperPlusActionSetForAsync.</returns>
        public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbTransaction transaction, DapperPlusContext context,
            string mapperKey, params T[] items)
        {
            // The root carries the given context. The empty builder sets no option.
            return transaction.UseBulkOptions(context, b => { }).BulkSynchronizeAsync(mapperKey, items);
        }
        #endregion
    }
}
