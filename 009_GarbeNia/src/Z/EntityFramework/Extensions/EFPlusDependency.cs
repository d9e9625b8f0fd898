using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq.Expressions;
using System.Linq;
using System.Data.Entity.Validation;

using System.Data.SqlClient;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Provides a series of methods allowing to perform batch operations
    /// </summary>
    public class EFPlusDependency
    {
       
        #region TmpUpdateFromQuery

        /// <summary>
        /// Performs an <strong>UPDATE FROM QUERY</strong> SQL statement on all entities contained in the query after creating a temporary table for improving performance.
        /// </summary>
        /// <exception cref="System.Data.EntityCommandExecutionException">An error occurred while executing the command definition. See the inner exception for details.</exception>
        /// <returns>Returns the number of rows updated.</returns>
        /// <typeparam name="T">The entity type of the IQueryable.
        ///     The query are create using the current DbContext.</typeparam>
        /// <param name="query">The Query to optimize with a temporary table.</param>
        /// <param name="updateFactory">The Update Factory used to update entities. SQL Generated UPDATE ENTITY{T}SET {updateFactory}FROM TMPTABLE</param>
        public static int TmpUpdateFromQuery<T>(IQueryable<T> query, Expression<Func<T, T>> updateFactory)
            where T : class
        {
			// The final true selects the temporary-table path; the null leaves the remaining
			// option unset.
			return DbContextExtensions.ExecuteBatchUpdate<T>(query, updateFactory, null, true);
        }

        /// <summary>
        /// Performs an <strong>UPDATE FROM QUERY</strong> SQL statement on all entities contained in the query after creating a temporary table for improving performance.
        /// </summary>
        /// <exception cref="System.Data.EntityCommandExecutionException">An error occurred while executing the command definition. See the inner exception for details.</exception>
        /// <returns>Returns the number of rows updated.</returns>
        /// <typeparam name="T">The entity type of the IQueryable.
        ///     The query are create using the current DbContext.</typeparam>
        /// <param name="query">The Query to update.</param>
        /// <param name="updateFactory">The Update Factory used to update entities. SQL Generated UPDATE ENTITY{T}SET {updateFactory}FROM TMPTABLE</param>
        public static int TmpUpdateFromQuery<T>(IQueryable<T> query, Expression<Func<T, object>> updateFactory)
            where T : class
        {
			// This overload takes a factory returning object rather than T, so it goes through
			// BuildAndExecuteUpdate, which builds the update before running it.
			return DbContextExtensions.BuildAndExecuteUpdate<T>(query, updateFactory, null, true);
		}

        /// <summary>
        /// Asynchronously Performs an <strong>UPDATE FROM QUERY</strong> SQL statement on all entities contained in the query after creating a temporary table for improving performance.
        /// </summary>
        /// <exception cref="System.Data.EntityCommandExecutionException">An error occurred while executing the command definition. See the inner exception for details.</exception>
        /// <returns>Returns the number of rows updated.</returns>
        /// <typeparam name="T">The entity type of the IQueryable.
        ///     The query are create using the current DbContext.</typeparam>
        /// <param name="query">The Query to update.</param>
        /// <param name="updateFactory">The Update Factory used to update entities. SQL Generated UPDATE ENTITY{T}SET {updateFactory}FROM TMPTABLE</param>
        /// <param name="cancellationToken">Task cancellation token.</param>
        public static System.Threading.Tasks.Task<int> TmpUpdateFromQueryAsync<T>(IQueryable<T> query, Expression<Func<T, T>> updateFactory, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : class
        {
            // The work runs synchronously on a thread-pool thread. The token only stops the task
            // before it starts and cannot cancel a statement already running. The query and its
            // DbContext are then used off the calling thread, so the caller must not touch that
            // context until the task completes.
            return System.Threading.Tasks.Task.Run(() => TmpUpdateFromQuery(query, updateFactory), cancellationToken);
        }

        /// <summary>
        /// Asynchronously Performs an <strong>UPDATE FROM QUERY</strong> SQL statement on all entities contained in the query after creating a temporary table for improving performance.
        /// </summary>
        /// <exception cref="System.Data.EntityCommandExecutionException">An error occurred while executing the command definition. See the inner exception for details.</exception>
        /// <returns>Returns the number of rows updated.</returns>
        /// <typeparam name="T">The entity type of the IQueryable.
        ///     The query are create using the current DbContext.</typeparam>
        /// <param name="query">The Query to update.</param>
        /// <param name="updateFactory">The Update Factory used to update entities. SQL Generated UPDATE ENTITY{T}SET {updateFactory}FROM TMPTABLE</param>
        /// <param name="cancellationToken">Task cancellation token.</param>
        public static System.Threading.Tasks.Task<int> TmpUpdateFromQueryAsync<T>(IQueryable<T> query, Expression<Func<T, object>> updateFactory, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : class
        {
			// Calls the builder directly rather than the sync overload, with the same
			// temporary-table flag. The same rules about cancellation and context use as the
			// overload above apply here.
			return System.Threading.Tasks.Task.Run(() => DbContextExtensions.BuildAndExecuteUpdate<T>(query, updateFactory, null, true), cancellationToken);
		}

        #endregion
       
    }
}
