using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <typeparam name="T">The type being updated.</typeparam>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static void BulkUpdate<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        IEnumerable<object> entities, Action<BulkOperation<T>> options) where T : class
    {
        // The operation is disposed when either path ends, including the early return below.
        using (var bulkOperation = new BulkOperation<T>())
        {
            // The caller's options run before UseStream is read, so only the callback can select
            // the stream path. With null options the defaults stay and the whole list is sent.
            options?.Invoke(bulkOperation);

            if (bulkOperation.UseStream)
            {
                // On the stream path the pre and post hooks go to ExecuteInBatches and are not
                // called here.
                BulkOperationExtensions2.ExecuteInBatches<T>(@this, entities, bulkOperation, options,
                    (context, batch, operation, action) => BulkOperationDispatcher.BulkUpdate<T>(context, batch, operation, action, false),
                    EFCoreConfig.PreBulkUpdate,
                    EFCoreConfig.PostBulkUpdate,
                    true);
            }
            else
            {
                // The items are materialized once, so the type check, both hooks and the
                // dispatcher all see the same list and the source is enumerated a single time.
                var list = entities.Cast<object>().ToList();

                // This is an exact type match, so a subclass of T fails it and takes the mixed
                // path. An empty list passes, because All is true when there are no items.
                if (list.All(x => x.GetType() == typeof(T)))
                {
                    @this.BulkUpdate(list.Cast<T>(),
                        options);
                    // Returning here keeps the hook calls below from running for this path.
                    return;
                }

                if (EFCoreConfig.PreBulkUpdate != null)
                    EFCoreConfig.PreBulkUpdate(@this, list);

                // This is set after the options callback has run, so it overrides any value the
                // callback gave it.
                bulkOperation.UseExternalEntityType = true;

                // The lambda passes the caller's options on to the operation the dispatcher
                // supplies. With null options it does nothing.
                BulkOperationDispatcher.BulkUpdate<T>(@this, list, bulkOperation, bulkOperation1 => { options?.Invoke(bulkOperation1); }, false);

                // There is no try/finally, so if the dispatch throws, the post hook is not called.
                if (EFCoreConfig.PostBulkUpdate != null)
                    EFCoreConfig.PostBulkUpdate(@this, list);
            }
        }
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="type"></param>
    /// <param name="entities">The list of entities to bulk update.</param>
    public static void BulkUpdate(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        IEnumerable<object> entities)
    {
        // The cast picks the Action overload, because a bare null would be ambiguous with the
        // BulkOperationOptions overload.
        BulkUpdate(@this, type, entities, (Action<BulkOperation>)null);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entities">The list of entities to bulk update.</param>
    public static void BulkUpdate(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        IEnumerable<object> entities, Action<BulkOperation> options)
    {
        // The entity type is taken at run time from type, not from a generic argument.
        BulkOperationInvoker.ExecuteBulkOperation(@this, type, entities, options, BulkOperationActionType.Update);
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <typeparam name="T">The type being updated.</typeparam>
    /// <param name="this">The context of the operation.</param>
    /// <param name="entities">The list of entities to bulk update.</param>
    /// <param name="options">The options to further configure the operation.</param>
    public static void BulkUpdate<T>(this Microsoft.EntityFrameworkCore.DbContext @this,
        IEnumerable<object> entities, BulkOperationOptions<T> options) where T : class

    {
        // The cast makes the call bind to the Action overload.
        BulkUpdate<T>(@this, entities, options.CreateCoreCallback());
    }

    /// <summary>
    /// <para>Executes a bulk update action. On database, this convert to a single SQL statement.</para>
    /// Important, the Foreign Keys infos are not loaded by default and must be manually specified.
    /// </summary>
    /// <param name="this">The context of the operation.</param>
    /// <param name="options">The options to further configure the operation.</param>
    /// <param name="type"></param>
    /// <param name="entities">The list of entities to bulk update.</param>
    public static void BulkUpdate(this Microsoft.EntityFrameworkCore.DbContext @this, Type type,
        IEnumerable<object> entities, BulkOperationOptions options)
    {
        // The options are checked before CreateCoreCallback builds the callback.
        options.EnsureNonGenericOptions();
        BulkUpdate(@this, type, entities, options.CreateCoreCallback());
    }
}
