using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Provide EF plus dependency methods.
    /// </summary>
    public class EFPlusDependency
    {
        /// <summary>
        /// Create a temporary update table(#tmp_entty_name), based on the query fields, to be use populated from SqlBulkCopy, perform a Update join and drop
        /// it after the call (query need to be on database side scope)
        /// </summary>
        /// <typeparam name="T">Entity type containd in the query.</typeparam>
        /// <param name="query">The query involve in temporary update generation.</param>
        /// <param name="updateFactory">Expression returning the data to update.</param>
        /// <returns>The number of rows effected.</returns>
        public static int TmpUpdateFromQuery<T>(IQueryable<T> query, Expression<System.Func<T, T>> updateFactory) where T : class
        {
            // This overload is used when the factory lambda returns T, such as x => new T { ... },
            // since C# prefers the exact return type over object.
            return global::DbContextExtensions.UpdateFromQuery(query, updateFactory);
        }

        /// <summary>
        /// Create a temporary update table(#tmp_entty_name), based on the query fields, to be use populated from SqlBulkCopy, perform a Update join and drop
        /// it after the call (query need to be on database side scope)
        /// </summary>
        /// <typeparam name="T">Entity type containd in the query.</typeparam>
        /// <param name="query">The query involve in temporary update generation.</param>
        /// <param name="updateFactory">Expression returning the data to update.</param>
        /// <returns>The number of rows effected.</returns>
        public static int TmpUpdateFromQuery<T>(IQueryable<T> query, Expression<System.Func<T, object>> updateFactory) where T : class
        {
            // This overload takes factory lambdas whose result is not typed as T, such as an
            // anonymous object, and passes the same trailing arguments as the T overload.
            return global::DbContextExtensions.UpdateFromQuery(query, updateFactory);
        }

        /// <summary>
        /// Asynchronously Update in the database all entities in the current query.<para/>
        /// Query has to be on database side (AsNoTracking).
        /// </summary>
        /// <typeparam name="T">Entity type involve in temporary update generation.</typeparam>
        /// <param name="query">The query involve in update generation.</param>
        /// <param name="updateFactory">Expression returning the data to update.</param>
        /// <param name="cancellationToken">Propagates notification that operations should be cancelled.</param>
        /// <returns>A Task representing the asynchronous operation that Updates all entities in the current query and returns the number of rows affected.</returns>
        public static Task<int> TmpUpdateFromQueryAsync<T>(IQueryable<T> query, Expression<System.Func<T, T>> updateFactory, CancellationToken cancellationToken = default(CancellationToken)) where T : class
        {
            // The token is only checked before the work starts. Once running, the synchronous
            // update finishes on a thread-pool thread and is not cancelled.
            return Task.Run(() => TmpUpdateFromQuery(query, updateFactory), cancellationToken);
        }

        /// <summary>
        /// Asynchronously Update in the database all entities in the current query.<para/>
        /// Query has to be on database side (AsNoTracking).
        /// </summary>
        /// <typeparam name="T">Entity type involve in temporary update generation.</typeparam>
        /// <param name="query">The query involve in update generation.</param>
        /// <param name="updateFactory">Expression returning the data to update.</param>
        /// <param name="cancellationToken">Propagates notification that operations should be cancelled.</param>
        /// <returns>A Task representing the asynchronous operation that Updates all entities in the current query and returns the number of rows affected.</returns>
        public static Task<int> TmpUpdateFromQueryAsync<T>(IQueryable<T> query, Expression<System.Func<T, object>> updateFactory, CancellationToken cancellationToken = default(CancellationToken)) where T : class
        {
            // This calls the same method as the synchronous object overload, so both paths behave
            // alike, and the token likewise only affects whether the work starts.
            return Task.Run(() => global::DbContextExtensions.UpdateFromQuery(query, updateFactory), cancellationToken);
        }
    }
}
