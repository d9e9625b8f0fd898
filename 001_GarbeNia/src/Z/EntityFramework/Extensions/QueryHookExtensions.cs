using System;
using System.Linq;

using System.Data.Common;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions
{
    public static class QueryHookExtensions
    {
        public static IQueryable<T> Hook<T>(this IQueryable<T> @this, IQueryHook hook)
        {
            return QueryHookManager.AddOrAppendHook(@this, hook);
        }

        public static IQueryable<T> HookExecuting<T>(this IQueryable<T> @this, Action<DbCommand, DbContext> action)
        {
            // The context is looked up from the query when this method is called, before the hook
            // is created, not when the query executes.
            return QueryHookManager.AddOrAppendHook(@this, new QueryHookExecuting(QueryExtensions.GetContext<T>(@this), action));
        }
    }
}
