using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;
using System.Linq.Expressions;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Ties hooks to a query: the query gets a condition on a tag of its own, which reaches the
    /// command as a parameter; QueryHookCommandInterceptor finds the tag among the parameters and
    /// runs the hooks kept under it.
    /// </summary>
    public class QueryHookManager
    {
        /// <summary>The start of every tag.</summary>
        internal static readonly string operations = "ZZZ_QueryHook_";

        internal static readonly ConcurrentDictionary<string, List<IQueryHook>> hookFindByKey = new ConcurrentDictionary<string, List<IQueryHook>>();

        private static readonly Lazy<bool> interceptorAdded = new Lazy<bool>(() =>
        {
            DbInterception.Add(new QueryHookCommandInterceptor());
            return true;
        });

        /// <summary>The tag of one query; the condition reads it from this instance.</summary>
        public string Tag;

        /// <summary>
        /// Adds the hook to the query: to the hooks already under its tag, or under a new tag with
        /// the condition that carries it.
        /// </summary>
        internal static IQueryable<T> AddOrAppendHook<T>(IQueryable<T> query, IQueryHook hook)
        {
            _ = interceptorAdded.Value;

            var visitor = new ConstantMemberVisitor();
            visitor.Visit(query.Expression);
            if (visitor.StringValue != null && hookFindByKey.TryGetValue(visitor.StringValue, out var hooks))
            {
                lock (hooks)
                {
                    hooks.Add(hook);
                }

                return query;
            }

            var manager = new QueryHookManager { Tag = operations + Guid.NewGuid().ToString("N") };
            hookFindByKey[manager.Tag] = new List<IQueryHook> { hook };

            // x => manager.Tag != null; Entity Framework sends the closure member manager.Tag as a parameter.
            var parameter = Expression.Parameter(typeof(T), "x");
            var tag = Expression.Field(Expression.Constant(manager), nameof(Tag));
            var condition = Expression.NotEqual(tag, Expression.Constant(null, typeof(string)));
            return query.Where(Expression.Lambda<Func<T, bool>>(condition, parameter));
        }
    }
}
