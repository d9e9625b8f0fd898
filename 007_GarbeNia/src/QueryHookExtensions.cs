using System;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using Z.EntityFramework.Extensions;

/// <summary>
/// A class that represents entity framework QueryHook extensions.
/// </summary>
public static class QueryHookExtensions
{
    /// <summary>Adds the action to <see cref="T:System.Data.Entity.Database.Log" /> that can modify the IQueryable query executed.</summary>
    /// <returns>The result of the SQL query execute.</returns>
    /// <typeparam name="T">The type of entity returned by a query.</typeparam>
    /// <param name="action">The function to execute after query command is build and before to execute it</param>
    /// <param name="this">.</param>
    public static IQueryable<T> HookExecuting<T>(this IQueryable<T> @this, Action<DbCommand, DbContext> action)
    {
        // The action is wrapped in a QueryHookExecuting. The hook applies only through the query
        // this method returns, so callers must keep using that returned query.
        return QueryHookManager.AddOrAppendHook(@this, new QueryHookExecuting(action));
    }

    /// <summary>Adds the query hook to <see cref="T:System.Data.Entity.Database.Log" /> that can modify the IQueryable query executed</summary>
    /// <returns>The result of the SQL query execute.</returns>
    /// <typeparam name="T">The type of entity returned by a query.</typeparam>
    /// <param name="hook">The query hook</param>
    /// <param name="this">.</param>
    public static IQueryable<T> Hook<T>(this IQueryable<T> @this, IQueryHook hook)
    {
        // The hook is added, or appended to any hook already on the query. The returned query must
        // be used for the hook to take part.
        return QueryHookManager.AddOrAppendHook(@this, hook);
    }
}
