using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// A class used by the internal UpdateFromQueryAsync Method to run the update statement.
    /// </summary>
    public class EFPlusDependency
    {
        /// <summary>
        /// Update all entities matching with the queryable by creating a temporary table.
        /// </summary>
        /// <typeparam name="T">The type of entity being queried.</typeparam>
        /// <param name="query">The queryable for the entitie.</param>
        /// <param name="updateFactory">The expression update factory.</param>
        /// <returns>The number of rows updated.</returns>
        public static int TmpUpdateFromQuery<T>(IQueryable<T> query, Expression<System.Func<T, T>> updateFactory) where T : class
        {
            // The null and true arguments are passed unchanged to the shared update routine; this
            // overload takes an expression that builds a full entity.
            return DbContextExtensions.ExecuteUpdateFromExpression<T>(query, updateFactory, null, true);
        }

        /// <summary>
        /// Update all entities matching with the queryable by creating a temporary table.
        /// </summary>
        /// <typeparam name="T">The type of entity being queried.</typeparam>
        /// <param name="query">The queryable for the entitie.</param>
        /// <param name="updateFactory">The expression update factory.</param>
        /// <returns>The number of rows updated.</returns>
        public static int TmpUpdateFromQuery<T>(IQueryable<T> query, Expression<System.Func<T, object>> updateFactory) where T : class
        {
            // This overload takes an expression returning an anonymous object, handled by the
            // anonymous-type update path.
            return DbContextExtensions.ExecuteUpdateFromAnonymousType<T>(query, updateFactory, null, true);
        }

        /// <summary>
        /// Update asynchronously all entities matching with the queryable by creating a temporary table.
        /// </summary>
        /// <typeparam name="T">The type of entity being queried.</typeparam>
        /// <param name="query">The queryable for the entitie.</param>
        /// <param name="cancellationToken">A CancellationToken instance to return a cancelation request.</param>
        /// <param name="updateFactory">The expression update factory.</param>
        /// <returns>The number of rows updated.</returns>
        public static Task<int> TmpUpdateFromQueryAsync<T>(IQueryable<T> query, Expression<System.Func<T, T>> updateFactory, CancellationToken cancellationToken = default) where T : class
        {
            // The work runs synchronously on a thread-pool thread; the token only stops the task
            // if it is cancelled before the task starts and cannot interrupt a running update.
            return Task.Run<int>(() => EFPlusDependency.TmpUpdateFromQuery<T>(query, updateFactory), cancellationToken);
        }

        /// <summary>
        /// Update asynchronously all entities matching with the queryable by creating a temporary table.
        /// </summary>
        /// <typeparam name="T">The type of entity being queried.</typeparam>
        /// <param name="query">The queryable for the entitie.</param>
        /// <param name="cancellationToken">A CancellationToken instance to return a cancelation request.</param>
        /// <param name="updateFactory">The expression update factory.</param>
        /// <returns>The number of rows updated.</returns>
        public static Task<int> TmpUpdateFromQueryAsync<T>(IQueryable<T> query, Expression<System.Func<T, object>> updateFactory, CancellationToken cancellationToken = default) where T : class
        {
            // Calls the update routine directly instead of through the synchronous overload, with
            // the same arguments that overload would pass, so both paths behave the same.
            return Task.Run<int>(() => DbContextExtensions.ExecuteUpdateFromAnonymousType<T>(query, updateFactory, null, true), cancellationToken);
        }
    }
}
