using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Plus;

public static partial class DbContextExtensions
{
    #region Asynchronous

    /// <summary>
    ///     Asynchronously bulk dynamic deletes all objects/entities within the source query into the database using the
    ///     predicate as key.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="inlineQuery">An IQueryable to get inlineQuery data.</param>
    /// <param name="predicate">The predicate used to match the table used for deleting records.</param>
    /// <param name="options">Options to customize the behavior of the delete.</param>
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_SimpleKey']/*" />
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_CompositeKey']/*" />
    public static async Task<int> BulkDeleteAsync<T>(this IQueryable<T> inlineQuery, ExpandoObject predicate,
        Action<BulkOperation> options) where T : class
    {
        // The synchronous BulkDelete runs on a thread-pool thread so the caller is not blocked;
        // the work itself stays blocking and occupies that thread until the database returns.
        // ConfigureAwait(false) keeps the continuation off any captured synchronization context,
        // so callers that block on the result do not deadlock here.
        return await Task.Run(() => inlineQuery.BulkDelete(predicate, options)).ConfigureAwait(false);
    }

    /// <summary>
    ///     Asynchronously bulk dynamic deletes all objects/entities within the source query into the database using the
    ///     predicate as key.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="inlineQuery">An IQueryable to get inlineQuery data.</param>
    /// <param name="predicate">The predicate used to match the table used for deleting records.</param>
    /// <param name="options">Options to customize the behavior of the delete.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken" /> to observe while waiting for the task to complete.</param>
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_SimpleKey']/*" />
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_CompositeKey']/*" />
    public static async Task<int> BulkDeleteAsync<T>(this IQueryable<T> inlineQuery, ExpandoObject predicate,
        Action<BulkOperation> options,
        CancellationToken cancellationToken) where T : class
    {
        // The token is checked only before the delegate starts; once BulkDelete is running it is
        // not observed, so cancelling mid-delete does not stop the database work and the awaited
        // count still arrives. A token already cancelled makes the task cancelled without touching
        // the database.
        return await Task.Run(() => inlineQuery.BulkDelete(predicate, options), cancellationToken)
                   .ConfigureAwait(false);
    }

    /// <summary>
    ///     Asynchronously bulk dynamic deletes all objects/entities within the source query into the database using the
    ///     predicate as key.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="inlineQuery">An IQueryable to get inlineQuery data.</param>
    /// <param name="predicate">The predicate used to match the table used for deleting records.</param>
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_SimpleKey']/*" />
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_CompositeKey']/*" />
    public static async Task<int> BulkDeleteAsync<T>(this IQueryable<T> inlineQuery, IDictionary<string, object> predicate) where T : class
    {
        // The query and predicate are captured by the lambda and read on another thread, so the
        // caller must not change the dictionary or use the same context concurrently until the
        // task completes.
        return await Task.Run(() => inlineQuery.BulkDelete(predicate)).ConfigureAwait(false);
    }

    /// <summary>
    ///     Asynchronously bulk dynamic deletes all objects/entities within the source query into the database using the
    ///     predicate as key.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="inlineQuery">An IQueryable to get inlineQuery data.</param>
    /// <param name="predicate">The predicate used to match the table used for deleting records.</param>
    /// <param name="options">Options to customize the behavior of the delete.</param>
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_SimpleKey']/*" />
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_CompositeKey']/*" />
    public static async Task<int> BulkDeleteAsync<T>(this IQueryable<T> inlineQuery, IDictionary<string, object> predicate,
        Action<BulkOperation> options) where T : class
    {
        // Same as the ExpandoObject overload, but with a dictionary whose keys name the columns
        // used for matching.
        return await Task.Run(() => inlineQuery.BulkDelete(predicate, options)).ConfigureAwait(false);
    }

    /// <summary>
    ///     Asynchronously bulk dynamic deletes all objects/entities within the source query into the database using the
    ///     predicate as key.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="inlineQuery">An IQueryable to get inlineQuery data.</param>
    /// <param name="predicate">The predicate used to match the table used for deleting records.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken" /> to observe while waiting for the task to complete.</param>
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_SimpleKey']/*" />
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_CompositeKey']/*" />
    public static async Task<int> BulkDeleteAsync<T>(this IQueryable<T> inlineQuery, IDictionary<string, object> predicate,
        CancellationToken cancellationToken) where T : class
    {
        // Without options the library defaults apply; the returned count is whatever BulkDelete
        // reports, which may be zero when the predicate matches no rows.
        return await Task.Run(() => inlineQuery.BulkDelete(predicate), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Asynchronously bulk dynamic deletes all objects/entities within the source query into the database using the
    ///     predicate as key.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="inlineQuery">An IQueryable to get inlineQuery data.</param>
    /// <param name="predicate">The predicate used to match the table used for deleting records.</param>
    /// <param name="options">Options to customize the behavior of the delete.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken" /> to observe while waiting for the task to complete.</param>
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_SimpleKey']/*" />
    /// <include file="Documentation.xml" path="Documentation/Example[@name='BulkDelete_Predicate_CompositeKey']/*" />
    public static async Task<int> BulkDeleteAsync<T>(this IQueryable<T> inlineQuery, IDictionary<string, object> predicate,
        Action<BulkOperation> options,
        CancellationToken cancellationToken) where T : class
    {
        // Options run inside the background task, so the configuration delegate executes on a
        // thread-pool thread rather than the caller's thread.
        return await Task.Run(() => inlineQuery.BulkDelete(predicate, options), cancellationToken)
                   .ConfigureAwait(false);
    }

    /// <summary>
    ///     Asynchronously bulk updates all objects/entities within the source query into the database using the
    ///     update selector.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="inlineQuery">An IQueryable to get inlineQuery data.</param>
    /// <param name="updateSelector">The selector used to choose the updated values.</param>
    /// <returns>A task that represents the asynchronous save operation. The task result contains the number of objects updated.</returns>
    public static async Task<int> BulkUpdateAsync<T>(this IQueryable<T> inlineQuery,
        Expression<Func<T, object>> updateSelector) where T : class
    {
        // The selector is passed through unchanged; it is evaluated by BulkUpdate on the
        // background thread, and any exception it raises surfaces when the returned task is
        // awaited.
        return await Task.Run(() => inlineQuery.BulkUpdate(updateSelector)).ConfigureAwait(false);
    }

    /// <summary>
    ///     Asynchronously bulk updates all objects/entities within the source query into the database using the
    ///     update selector.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="inlineQuery">An IQueryable to get inlineQuery data.</param>
    /// <param name="updateSelector">The selector used to choose the updated values.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken" /> to observe while waiting for the task to complete.</param>
    /// <returns>A task that represents the asynchronous save operation. The task result contains the number of objects updated.</returns>
    public static async Task<int> BulkUpdateAsync<T>(this IQueryable<T> inlineQuery,
        Expression<Func<T, object>> updateSelector, CancellationToken cancellationToken) where T : class
    {
        // As with the deletes, the token only prevents the update from starting; a running
        // BulkUpdate has no way to see it, so the statement completes even if cancellation is
        // requested afterwards.
        return await Task.Run(() => inlineQuery.BulkUpdate(updateSelector), cancellationToken)
                   .ConfigureAwait(false);
    }

    #endregion
}
