/*
 * Attaches a command hook to a query by wrapping it in a QueryHookAction tagged with the element
 * type and returning the query produced by QueryHookManager.Hook.
 */
using System;
using System.Linq;

using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Z.EntityFramework.Plus;

namespace Z.EntityFramework.Extensions
{
    public static class QueryHookExtensions
    {
        public static IQueryable<T> Hook<T>(this IQueryable<T> @this, IQueryHook hook)
        {
            // Only the hook's Execute method is kept, passed on as a delegate.
            return QueryHookManager.Hook(@this, new QueryHookAction(typeof(T), hook.Execute));
        }

        public static IQueryable<T> HookExecuting<T>(this IQueryable<T> @this, Action<DbCommand, DbContext> action)
        {
            // The action receives the context that executes the command.
            return QueryHookManager.Hook(@this, new QueryHookAction(typeof(T), action));
        }
    }
}
