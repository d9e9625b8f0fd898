using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;

namespace SelnoRen.Plus;

public static partial class DapperPlusExtensions
{
    #region BulkSynchronizeAsync

    /// <summary>
    /// Bulk synchronizes asynchronously a list of items and insert/update based on the class property or attributes's  <c>Key</c>  .
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <typeparam name="T">The type of list to sync</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to be synchronized.</param>
    public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, params T[] items)
    {
        // The async forms go through a root built with an empty options builder, so the given
        // context is used and no bulk option is overridden. They return a task of
        // DapperPlusActionSetForAsync<T>, while the sync forms construct a DapperPlusActionSet<T>
        // directly.
        return connection.UseBulkOptions(context, bulkOperation => { }).BulkSynchronizeAsync<T>(mapperKey, items);
    }

    /// <summary>
    /// Bulk synchronizes asynchronously one item using the specified selectors.
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to synchronize</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item, params Func<T, object>[] selectors)
    {
        return connection.UseBulkOptions(context, bulkOperation => { }).BulkSynchronizeAsync<T>(mapperKey, item, selectors);
    }

    /// <summary>
    /// Bulk synchronizes asynchronously many items using the specified selectors
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to synchronize.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        return connection.UseBulkOptions(context, bulkOperation => { }).BulkSynchronizeAsync<T>(mapperKey, items, selectors);
    }

    #endregion



    #region BulkSynchronize with Context

    /// <summary>
    /// Bulk synchronizes a list of items and insert/update based on the class property or attributes's  <c>Key</c>  .
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <typeparam name="T">The type of list to sync</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="items">The items to be synchronized.</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, DapperPlusContext context, params T[] items)
    {
        // The null is passed by name to mapperKey, so the call reaches the mapperKey form.
        return BulkSynchronize(connection, context, mapperKey: null!, items);
    }

    /// <summary>
    /// Bulk synchronizes one item using the specified selectors.
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to synchronize</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, DapperPlusContext context, T item, params Func<T, object>[] selectors)
    {
        // Like the items overload above, this forwards a bare null and relies on overload
        // resolution to reach the mapper-key form.
        return BulkSynchronize(connection, context, null!, item, selectors);
    }

    /// <summary>
    /// Bulk synchronizes many items using the specified selectors.
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="items">The items to synchronize.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, DapperPlusContext context, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Forwards a bare null with the sequence and selectors; overload resolution selects the
        // mapper-key form.
        return BulkSynchronize(connection, context, null!, items, selectors);
    }

    /// <summary>
    /// Bulk synchronizes a list of items and insert/update based on the class property or attributes's  <c>Key</c>  .
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <typeparam name="T">The type of list to sync</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to be synchronized.</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, params T[] items)
    {
        // With a context, the action set is built directly with the caller's context and no
        // options builder.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Synchronize, items);
    }

    /// <summary>
    /// Bulk synchronizes one item using the specified selectors.
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to synchronize</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item, params Func<T, object>[] selectors)
    {
        // The caller's context, Synchronize kind, with one item and its optional selectors.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Synchronize, item, selectors);
    }

    /// <summary>
    /// Bulk synchronizes many items using the specified selectors.
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to synchronize.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // The caller's context, Synchronize kind, with the sequence passed on unchanged.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Synchronize, items, selectors);
    }

    #endregion



    #region BulkUpdateAsync

    /// <summary>
    /// Bulk Updates asynchronously a list of items
    /// </summary>
    /// <typeparam name="T">The type of list to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="items">The items to be updated.</param>
    public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, DapperPlusContext context, params T[] items)
    {
        // Forwards a bare null to the async mapper-key overload, which goes through an empty
        // options builder.
        return connection.BulkUpdateAsync(context, mapperKey: null!, items);
    }

    /// <summary>
    /// Bulk updates asynchronously one item using the specified selectors.
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to update</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, DapperPlusContext context, T item, params Func<T, object>[] selectors)
    {
        // Forwards a bare null with the item and selectors to the async mapper-key overload.
        return connection.BulkUpdateAsync(context, null!, item, selectors);
    }

    /// <summary>
    /// Bulk updates asynchronously many items using the specified selectors.
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="items">The items to update.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, DapperPlusContext context, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Forwards a bare null with the sequence and selectors to the async mapper-key overload.
        return connection.BulkUpdateAsync(context, null!, items, selectors);
    }

    /// <summary>
    /// Bulk Updates asynchronously a list of items
    /// </summary>
    /// <typeparam name="T">The type of list to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to be updated.</param>
    public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, params T[] items)
    {
        // The empty builder keeps the context's options unchanged, and the root then issues the
        // async update.
        return connection.UseBulkOptions(context, bulkOperation => { }).BulkUpdateAsync<T>(mapperKey, items);
    }

    /// <summary>
    /// Bulk updates asynchronously one item using the specified selectors.
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to update</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item, params Func<T, object>[] selectors)
    {
        return connection.UseBulkOptions(context, bulkOperation => { }).BulkUpdateAsync<T>(mapperKey, item, selectors);
    }

    /// <summary>
    /// Bulk updates asynchronously many items using the specified selectors.
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to update.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        return connection.UseBulkOptions(context, bulkOperation => { }).BulkUpdateAsync<T>(mapperKey, items, selectors);
    }

    #endregion



    #region BulkUpdate with Context

    /// <summary>
    /// Bulk Updates a list of items
    /// </summary>
    /// <typeparam name="T">The type of list to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="items">The items to be updated.</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, DapperPlusContext context, params T[] items)
    {
        // Forwards a bare null; overload resolution selects the mapper-key form below.
        return BulkUpdate(connection, context, mapperKey: null!, items);
    }

    /// <summary>
    /// Bulk updates one item using the specified selectors.
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to update</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, DapperPlusContext context, T item, params Func<T, object>[] selectors)
    {
        return BulkUpdate(connection, context, null!, item, selectors);
    }

    /// <summary>
    /// Bulk updates many items using the specified selectors.
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="items">The items to update.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, DapperPlusContext context, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        return BulkUpdate(connection, context, null!, items, selectors);
    }

    /// <summary>
    /// Bulk Updates a list of items
    /// </summary>
    /// <typeparam name="T">The type of list to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to be updated.</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, params T[] items)
    {
        // The caller's context, Update kind; a params call with no items passes an empty array.
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Update, items);
    }

    /// <summary>
    /// Bulk updates one item using the specified selectors.
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to update</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item, params Func<T, object>[] selectors)
    {
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Update, item, selectors);
    }

    /// <summary>
    /// Bulk updates many items using the specified selectors.
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to update.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        return new DapperPlusActionSet<T>(context, connection, mapperKey, DapperPlusActionKind.Update, items, selectors);
    }

    #endregion



    #region SingleDeleteAsync with Context

    /// <summary>
    /// Delete asynchronously a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to delete</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to delete.</param>
    public static Task SingleDeleteAsync<T>(this IDbConnection connection, DapperPlusContext context, T item)
    {
        // Forwards with a null mapper key, so no custom column mapping is named. The mapper-key
        // overload below does the real work.
        return connection.SingleDeleteAsync(context, null!, item);
    }

    /// <summary>
    /// Delete asynchronously a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to delete</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to delete.</param>
    public static Task SingleDeleteAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item)
    {
        // The empty lambda overrides no bulk option. It exists so the root has a builder for
        // ForSingleItem to wrap on the next line. The caller's context is passed through here, so
        // the single-item path uses that context and not the default one.
        var actionSetRoot = connection.UseBulkOptions(context, bulkOperation => { });
        // Order matters here. The root must exist before its builder can be wrapped, and the wrap
        // comes before the delete call so that call starts from the single-item builder.
        // ForSingleItem receives the current builder, which is the empty one above, so the only
        // change is what ForSingleItem itself adds.
        actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
        // The item is put in a one-element List<T> so the call binds to the IEnumerable<T>
        // overload rather than the single-item one. The empty selectors array gives no column
        // subset, and the delete overloads' docs say primary key columns are then used. A null
        // item is passed on unchanged, as a list that holds one null.
        return actionSetRoot.BulkDeleteAsync<T>(mapperKey, new List<T> { item }, []);
    }

    #endregion



    #region SingleDelete with Context

    /// <summary>
    /// Deletes a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to delete</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to delete.</param>
    public static void SingleDelete<T>(this IDbConnection connection, DapperPlusContext context, T item)
    {
        // Forwards with a null mapper key; the single-item steps all live in the mapper-key
        // overload.
        SingleDelete(connection, context, null!, item);
    }

    /// <summary>
    /// Deletes a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to delete</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to delete.</param>
    public static void SingleDelete<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item)
    {
        // Uses the given context, with an empty builder that overrides no option.
        var actionSetRoot = connection.UseBulkOptions(context, bulkOperation => { });
        // Same steps as SingleDeleteAsync: wrap the empty builder for a single item before the
        // operation is issued, never after it.
        actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
        // Same one-element list as in SingleDeleteAsync. The sync form returns nothing, so the
        // action set this call produces is not handed back to the caller.
        actionSetRoot.BulkDelete<T>(mapperKey, new List<T> { item }, []);
    }

    #endregion



    #region SingleInsertAsync with Context

    /// <summary>
    /// Insert asynchronously a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to insert.</param>
    public static Task SingleInsertAsync<T>(this IDbConnection connection, DapperPlusContext context, T item)
    {
        // Forwards with a null mapper key to the overload that wraps the builder for a single
        // item.
        return connection.SingleInsertAsync(context, null!, item);
    }

    /// <summary>
    /// Insert asynchronously a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to insert.</param>
    public static Task SingleInsertAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item)
    {
        // Uses the given context, with an empty builder that overrides no option.
        var actionSetRoot = connection.UseBulkOptions(context, bulkOperation => { });
        // Wrap before issuing the insert, so the insert starts from the single-item builder and
        // not the empty one.
        actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
        // A one-element list and no selectors, so per the insert overload docs all mapped columns
        // are included.
        return actionSetRoot.BulkInsertAsync<T>(mapperKey, new List<T> { item }, []);
    }

    #endregion



    #region SingleInsert with Context

    /// <summary>
    /// Inserts a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to insert.</param>
    public static void SingleInsert<T>(this IDbConnection connection, DapperPlusContext context, T item)
    {
        // Forwards with a null mapper key to the overload that wraps the builder for a single
        // item.
        SingleInsert(connection, context, null!, item);
    }

    /// <summary>
    /// Inserts a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to insert.</param>
    public static void SingleInsert<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item)
    {
        // Uses the given context, with an empty builder that overrides no option.
        var actionSetRoot = connection.UseBulkOptions(context, bulkOperation => { });
        // Same order as the async form: the builder is wrapped first and the insert is issued
        // after it.
        actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
        // The single item travels as a one-element list with an empty selectors array. The
        // resulting action set is discarded.
        actionSetRoot.BulkInsert<T>(mapperKey, new List<T> { item }, []);
    }

    #endregion



    #region SingleMergeAsync with Context

    /// <summary>
    /// Merge asynchronously a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to merge</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to merge.</param>
    public static Task SingleMergeAsync<T>(this IDbConnection connection, DapperPlusContext context, T item)
    {
        // Forwards with a null mapper key to the overload that wraps the builder for a single
        // item.
        return connection.SingleMergeAsync(context, null!, item);
    }

    /// <summary>
    /// Merge asynchronously a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to merge</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to merge.</param>
    public static Task SingleMergeAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item)
    {
        // Uses the given context, with an empty builder that overrides no option.
        var actionSetRoot = connection.UseBulkOptions(context, bulkOperation => { });
        // Wrap before issuing the merge; the wrapped builder keeps the empty builder from
        // UseBulkOptions inside it.
        actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
        // A one-element list and no selectors, so per the merge overload docs all mapped columns
        // are included.
        return actionSetRoot.BulkMergeAsync<T>(mapperKey, new List<T> { item }, []);
    }

    #endregion



    #region SingleSynchronizeAsync with Context

    /// <summary>
    /// Synchronize asynchronously a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to synchronize.</param>
    public static Task SingleSynchronizeAsync<T>(this IDbConnection connection, DapperPlusContext context, T item)
    {
        // Forwards with a null mapper key to the overload that wraps the builder for a single
        // item.
        return connection.SingleSynchronizeAsync(context, null!, item);
    }

    /// <summary>
    /// Synchronize asynchronously a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to synchronize.</param>
    public static Task SingleSynchronizeAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item)
    {
        // Uses the given context, with an empty builder that overrides no option.
        var actionSetRoot = connection.UseBulkOptions(context, bulkOperation => { });
        // Wrap before issuing the synchronize, in the same order as the other single-item methods.
        actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
        // A one-element list with no selectors. The synchronize still runs with only this one item
        // as its input list.
        return actionSetRoot.BulkSynchronizeAsync<T>(mapperKey, new List<T> { item }, []);
    }

    #endregion



    #region SingleUpdateAsync with Context

    /// <summary>
    /// Update asynchronously a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to update.</param>
    public static Task SingleUpdateAsync<T>(this IDbConnection connection, DapperPlusContext context, T item)
    {
        // Forwards with a null mapper key to the overload that wraps the builder for a single
        // item.
        return connection.SingleUpdateAsync(context, null!, item);
    }

    /// <summary>
    /// Update asynchronously a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to update.</param>
    public static Task SingleUpdateAsync<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item)
    {
        // Uses the given context, with an empty builder that overrides no option.
        var actionSetRoot = connection.UseBulkOptions(context, bulkOperation => { });
        // Wrap before issuing the update, so the update starts from the single-item builder.
        actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
        // A one-element list and no selectors, so per the update overload docs all mapped columns
        // are included.
        return actionSetRoot.BulkUpdateAsync<T>(mapperKey, new List<T> { item }, []);
    }

    #endregion



    #region SingleUpdate with Context

    /// <summary>
    /// Updates a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to update.</param>
    public static void SingleUpdate<T>(this IDbConnection connection, DapperPlusContext context, T item)
    {
        // Forwards with a null mapper key to the overload that wraps the builder for a single
        // item.
        SingleUpdate(connection, context, null!, item);
    }

    /// <summary>
    /// Updates a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to update.</param>
    public static void SingleUpdate<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item)
    {
        // Uses the given context, with an empty builder that overrides no option.
        var actionSetRoot = connection.UseBulkOptions(context, bulkOperation => { });
        // Same wrap-then-call order as SingleUpdateAsync.
        actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
        // The single item travels as a one-element list. The resulting action set is discarded.
        actionSetRoot.BulkUpdate<T>(mapperKey, new List<T> { item }, []);
    }

    #endregion



    #region SingleSynchronize with Context

    /// <summary>
    /// Synchronizes a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to synchronize.</param>
    public static void SingleSynchronize<T>(this IDbConnection connection, DapperPlusContext context, T item)
    {
        // Forwards with a null mapper key to the overload that wraps the builder for a single
        // item.
        SingleSynchronize(connection, context, null!, item);
    }

    /// <summary>
    /// Synchronizes a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to synchronize.</param>
    public static void SingleSynchronize<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item)
    {
        // Uses the given context, with an empty builder that overrides no option.
        var actionSetRoot = connection.UseBulkOptions(context, bulkOperation => { });
        // Same wrap-then-call order as SingleSynchronizeAsync.
        actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
        // A one-element list with an empty selectors array, and the action set is discarded.
        actionSetRoot.BulkSynchronize<T>(mapperKey, new List<T> { item }, []);
    }

    #endregion



    #region SingleMerge with Context

    /// <summary>
    /// Merges a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to merge</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="item">The item to merge.</param>
    public static void SingleMerge<T>(this IDbConnection connection, DapperPlusContext context, T item)
    {
        // Forwards with a null mapper key to the overload that wraps the builder for a single
        // item.
        SingleMerge(connection, context, null!, item);
    }

    /// <summary>
    /// Merges a single item
    /// </summary>
    /// <typeparam name="T">The type of the item to merge</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to merge.</param>
    public static void SingleMerge<T>(this IDbConnection connection, DapperPlusContext context, string mapperKey, T item)
    {
        // Uses the given context, with an empty builder that overrides no option.
        var actionSetRoot = connection.UseBulkOptions(context, bulkOperation => { });
        // Same wrap-then-call order as SingleMergeAsync.
        actionSetRoot.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(actionSetRoot.BulkOptionsBuilder);
        // A one-element list with an empty selectors array, and the action set is discarded.
        actionSetRoot.BulkMerge<T>(mapperKey, new List<T> { item }, []);
    }

    #endregion



    #region BulkActionAsync

    /// <summary>
    /// Performs asynchronously advanced bulk actions (insert, update, delete, merge, synchronize) in a single batch of operations.
    /// </summary>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="asyncAction">The action regrouping all bulk operations</param>
    /// <param name="cancellationToken">The token to cancel the operation.</param>
    public static Task BulkActionAsync(this IDbConnection connection, Action<DapperPlusActionSet<object>> asyncAction, CancellationToken cancellationToken = default)
    {
        // The action set is created on the calling thread before any work is scheduled, so an
        // exception from its constructor is thrown here, synchronously, and not through the
        // returned task. It always uses DapperPlusManager.DefaultContext, because no overload of
        // this method takes a context. The same token also goes into the action set, so the
        // grouped operations receive it.
        var actionSet = new DapperPlusActionSet<object>(DapperPlusManager.DefaultContext, connection, cancellationToken);

        // The callback runs on a thread-pool thread, so the connection is used away from the
        // calling thread. ADO.NET connections are not built for concurrent use, so the caller
        // should leave this connection alone until the returned task completes. The token only
        // stops the work from starting if it is already cancelled when the task is scheduled; once
        // asyncAction is running, Task.Run does not interrupt it. An exception thrown by
        // asyncAction faults the returned task and is not thrown to the caller of BulkActionAsync.
        return Task.Run(() =>
        {
            // Every operation the callback issues goes through this one shared action set and runs
            // inside this one task, so they share the connection, context and token.
            asyncAction(actionSet);
        }, cancellationToken);
    }

    #endregion



    #region BulkDelete with Connection

    /// <summary>
    /// Deletion of multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to delete</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="items">The item to delete.</param>
    public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, params T[] items)
    {
        // The argument name is what pins this call to the overload whose first parameter is
        // mapperKey. A bare null could also fit the item or items parameter of a sibling overload.
        // The `!` only silences the nullable warning, and nothing on this path checks the key.
        return connection.BulkDelete(mapperKey: null!, items);
    }

    /// <summary>
    /// Deletion of a single item of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to delete</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="item">The item to delete.</param>
    /// <param name="selectors">The columns to include in the query for point deletion. If no selectors columns are specified, primary key columns are included</param>
    public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
    {
        // Named mapperKey argument, so the call cannot bind null to the item parameter of a
        // sibling overload.
        return connection.BulkDelete(mapperKey: null!, item, selectors);
    }

    /// <summary>
    /// Deletion of multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to delete</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="items">The item to delete.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Named mapperKey argument, so the call cannot bind null to the items parameter of a
        // sibling overload.
        return connection.BulkDelete(mapperKey: null!, items, selectors);
    }

    /// <summary>
    /// Deletion of multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to delete</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The item to delete.</param>
    public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, string mapperKey, params T[] items)
    {
        // Connection-only operations always run against DapperPlusManager.DefaultContext. The
        // context overloads are the only way to pick another one.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Delete, items);
    }

    /// <summary>
    /// Deletion of a single item of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to delete</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to delete.</param>
    /// <param name="selectors">The columns to include in the query for point deletion. If no selectors columns are specified, primary key columns are included</param>
    public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, string mapperKey, T item, params Func<T, object>[] selectors)
    {
        // The single item and its selectors go to the action set as they are. With no selectors,
        // the docs above say primary key columns are used.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Delete, item, selectors);
    }

    /// <summary>
    /// Deletion of multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to delete</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The item to delete.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // The same default context and Delete kind as the other delete overloads. Only the items
        // and selectors differ.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Delete, items, selectors);
    }

    #endregion



    #region BulkInsert with Connection

    /// <summary>
    /// Insertion of multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="items">The item to insert.</param>
    public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, params T[] items)
    {
        // Named mapperKey argument, for the same overload pinning as in BulkDelete.
        return connection.BulkInsert(mapperKey: null!, items);
    }

    /// <summary>
    /// Insertion of a single item of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="item">The item to insert.</param>
    /// <param name="selectors">The columns to include in the query of insertion. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
    {
        // Named mapperKey argument, so null binds to the key and not to the item.
        return connection.BulkInsert(mapperKey: null!, item, selectors);
    }

    /// <summary>
    /// Insertion of multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="items">The item to insert.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Named mapperKey argument, so null binds to the key and not to the items.
        return connection.BulkInsert(mapperKey: null!, items, selectors);
    }

    /// <summary>
    /// Insertion of multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The item to insert.</param>
    public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, string mapperKey, params T[] items)
    {
        // Default context, Insert kind; a params call with no items passes an empty array.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Insert, items);
    }

    /// <summary>
    /// Insertion of a single item of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to insert.</param>
    /// <param name="selectors">The columns to include in the query of insertion. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, string mapperKey, T item, params Func<T, object>[] selectors)
    {
        // Default context, Insert kind, with one item and its optional selectors.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Insert, item, selectors);
    }

    /// <summary>
    /// Insertion of multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The item to insert.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Default context, Insert kind, with the sequence passed on unchanged.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Insert, items, selectors);
    }

    #endregion



    #region BulkMerge with Connection

    /// <summary>
    /// Merge multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to merge</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="items">The item to merge.</param>
    public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, params T[] items)
    {
        // Named mapperKey argument, for the same overload pinning as in BulkDelete.
        return connection.BulkMerge(mapperKey: null!, items);
    }

    /// <summary>
    /// Merge a single item of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to Merge</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="item">The item to merge.</param>
    /// <param name="selectors">The columns to include in the query for point merge. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
    {
        // Named mapperKey argument, so null binds to the key and not to the item.
        return connection.BulkMerge(mapperKey: null!, item, selectors);
    }

    /// <summary>
    /// Merge multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to merge</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="items">The item to merge.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Named mapperKey argument, so null binds to the key and not to the items.
        return connection.BulkMerge(mapperKey: null!, items, selectors);
    }

    /// <summary>
    /// Merge multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to merge</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The item to merge.</param>
    public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, string mapperKey, params T[] items)
    {
        // Default context, Merge kind; a params call with no items passes an empty array.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Merge, items);
    }

    /// <summary>
    /// Merge a single item of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to Merge</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to merge.</param>
    /// <param name="selectors">The columns to include in the query for point merge. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, string mapperKey, T item, params Func<T, object>[] selectors)
    {
        // Default context, Merge kind, with one item and its optional selectors.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Merge, item, selectors);
    }

    /// <summary>
    /// Merge multiple items of type <c>T</c> using DapperPlus
    /// </summary>
    /// <typeparam name="T">The type of the item to merge</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The item to merge.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Default context, Merge kind, with the sequence passed on unchanged.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Merge, items, selectors);
    }

    #endregion



    #region BulkSynchronize with Connection

    /// <summary>
    /// Bulk synchronizes a list of items and insert/update based on the class property or attributes's  <c>Key</c>  .
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <typeparam name="T">The type of list to sync</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="items">The items to be synchronized.</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, params T[] items)
    {
        // Named mapperKey argument, for the same overload pinning as in BulkDelete.
        return connection.BulkSynchronize(mapperKey: null!, items);
    }

    /// <summary>
    /// Synchronizes one item using the specified selectors.
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="item">The item to synchronize</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
    {
        // Named mapperKey argument, so null binds to the key and not to the item.
        return connection.BulkSynchronize(mapperKey: null!, item, selectors);
    }

    /// <summary>
    /// Synchronizes many items using the specified selectors.
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="items">The items to synchronize.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Named mapperKey argument, so null binds to the key and not to the items.
        return connection.BulkSynchronize(mapperKey: null!, items, selectors);
    }

    /// <summary>
    /// Bulk synchronizes a list of items and insert/update based on the class property or attributes's  <c>Key</c>  .
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <typeparam name="T">The type of list to sync</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to be synchronized.</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, string mapperKey, params T[] items)
    {
        // Default context, Synchronize kind; a params call with no items passes an empty array.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Synchronize, items);
    }

    /// <summary>
    /// Synchronizes one item using the specified selectors.
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to synchronize</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, string mapperKey, T item, params Func<T, object>[] selectors)
    {
        // Default context, Synchronize kind, with one item and its optional selectors.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Synchronize, item, selectors);
    }

    /// <summary>
    /// Synchronizes many items using the specified selectors.
    /// To synchronize an item:
    /// <para>- The item doesn't exist     : This will bulk insert the item. </para>
    /// <para>- The item exists            : This will bulk update the item.  </para>
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to synchronize</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to synchronize.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbConnection connection, string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Default context, Synchronize kind, with the sequence passed on unchanged.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Synchronize, items, selectors);
    }

    #endregion

    #region BulkOptions with Connection

    /// <summary>
    /// Initialize the <see cref="DapperPlusActionSetRoot{T}"/> builder class with a custom <see cref="IDbConnection"/>
    /// </summary>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="bulkOptionsBuilder">Allow to override the global bulk options</param>
    public static DapperPlusActionSetRoot<object> UseBulkOptions(this IDbConnection connection, Action<BulkOperation> bulkOptionsBuilder)
    {
        // Connection-only forms always use DapperPlusManager.DefaultContext. Use the context
        // overload to target another context.
        return new DapperPlusActionSetRoot<object>(DapperPlusManager.DefaultContext, connection, bulkOptionsBuilder);
    }

    /// <summary>
    /// Initialize the <see cref="DapperPlusActionSetRoot{T}"/> builder class with a custom <see cref="IDbConnection"/>
    /// </summary>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="options">Allow to override the global bulk options</param>
    public static DapperPlusActionSetRoot<object> UseBulkOptions(this IDbConnection connection, BulkOperationOptions options)
    {
        // The options object is turned into a builder action and then goes through the
        // default-context overload. The options are applied through that action rather than kept
        // as an object.
        return connection.UseBulkOptions(options.ToAction());
    }

    #endregion

    #region BulkUpdate with Connection

    /// <summary>
    /// Bulk Updates a list of items
    /// </summary>
    /// <typeparam name="T">The type of list to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="items">The items to be updated.</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, params T[] items)
    {
        // Named mapperKey argument, for the same overload pinning as in BulkDelete.
        return connection.BulkUpdate(mapperKey: null!, items);
    }

    /// <summary>
    /// Bulk updates one item using the specified selectors.
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="item">The item to update</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
    {
        // Named mapperKey argument, so null binds to the key and not to the item.
        return connection.BulkUpdate(mapperKey: null!, item, selectors);
    }

    /// <summary>
    /// Bulk updates many items using the specified selectors.
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="items">The items to update.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Named mapperKey argument, so null binds to the key and not to the items.
        return connection.BulkUpdate(mapperKey: null!, items, selectors);
    }

    /// <summary>
    /// Bulk Updates a list of items
    /// </summary>
    /// <typeparam name="T">The type of list to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to be updated.</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, string mapperKey, params T[] items)
    {
        // Default context, Update kind; a params call with no items passes an empty array.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Update, items);
    }

    /// <summary>
    /// Bulk updates one item using the specified selectors.
    /// </summary>
    /// <returns>The <see cref="DapperPlusActionSet{T}"/> builder class.</returns>
    /// <typeparam name="T">The type of item to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="item">The item to update</param>
    /// <param name="selectors">The columns to include in the update statement. If no selectors columns are specified, all mapped columns are included</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, string mapperKey, T item, params Func<T, object>[] selectors)
    {
        // Default context, Update kind, with one item and its optional selectors.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Update, item, selectors);
    }

    /// <summary>
    /// Bulk updates many items using the specified selectors.
    /// </summary>
    /// <returns>The builder class for chaining methods</returns>
    /// <typeparam name="T">The type of items to update</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="mapperKey">Specifies the mapping key used to define a custom column mapping for the target type item or items.</param>
    /// <param name="items">The items to update.</param>
    /// <param name="selectors">The member(s) into which the getter and setter should access with the value that corresponds to this instance.</param>
    public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, string mapperKey, IEnumerable<T> items, params Func<T, object>[] selectors)
    {
        // Default context, Update kind, with the sequence passed on unchanged.
        return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext, connection, mapperKey, DapperPlusActionKind.Update, items, selectors);
    }

    #endregion

    #region BulkOptions with Context

    /// <summary>
    /// Initialize the <see cref="DapperPlusActionSetRoot{T}"/> builder class with a custom <see cref="IDbConnection"/>
    /// </summary>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="bulkOptionsBuilder">Allow to override the global bulk options</param>
    public static DapperPlusActionSetRoot<object> UseBulkOptions(this IDbConnection connection, DapperPlusContext context, Action<BulkOperation> bulkOptionsBuilder)
    {
        // The root keeps the caller's context and builder. Every action started from this root
        // uses both.
        return new DapperPlusActionSetRoot<object>(context, connection, bulkOptionsBuilder);
    }

    /// <summary>
    /// Initialize the <see cref="DapperPlusActionSetRoot{T}"/> builder class with a custom <see cref="IDbConnection"/>
    /// </summary>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    /// <param name="context">The DapperPlus context</param>
    /// <param name="options">Allow to override the global bulk options</param>
    public static DapperPlusActionSetRoot<object> UseBulkOptions(this IDbConnection connection, DapperPlusContext context, BulkOperationOptions options)
    {
        // Same conversion as the connection-only form, but the caller's context is kept.
        return connection.UseBulkOptions(context, options.ToAction());
    }

    #endregion

    #region CreateTable with Connection

    /// <summary>
    /// This is the shared internal entry point. It keeps the class constraint so it can be called
    /// with the same T as the public overload.
    /// </summary>
    internal static string CreateTable<T>(IDbConnection connection, IEnumerable<T> items, string tableName, CreateTableType createTableType)
        where T : class
    {
        // The final argument is always null on this path. Whatever string the creator returns is
        // handed back unchanged.
        return SqlTableCreator.CreateTableAndInsert<T>(connection, items, tableName, createTableType, null);
    }

    /// <summary>
    /// Create a permanent table in the database or modify an existing one in order to bulk insert a list of items.
    /// </summary>
    /// <typeparam name="T">The type of items to insert</typeparam>
    /// <param name="connection">The connection to the database. This can either be open or closed.</param>
    public static string CreateTable<T>(this IDbConnection connection)
        where T : class
    {
        // Items and table name are both passed as null, so the only inputs are T and
        // CreateTableType.Permanent. The returned string comes straight from SqlTableCreator.
        return CreateTable<T>(connection, null!, null!, CreateTableType.Permanent);
    }

    #endregion
    
}
