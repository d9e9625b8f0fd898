using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions
{
    public class BatchUpdateManager
    {
        public static Action<BatchUpdate> BatchUpdateBuilder { get; set; }
        public static Func<DbContext> InMemoryDbContextFactory { get; set; }

        /// <summary>Hooks the specified expression.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="hook">The expression.</param>
        public static void Hook<T>(Expression<Func<T, T>> hook)
        {
            InternalHooks.Add(new Tuple<Type, Expression>(typeof(T), hook));
        }

        /// <summary>Hooks the specified expression.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="hook">The expression.</param>
        public static void Hook<T>(Expression<Func<object>> hook)
        {
            // This expression takes no parameter; T only supplies the type key.
            InternalHooks.Add(new Tuple<Type, Expression>(typeof(T), hook));
        }

        /// <summary>
        /// Shared process-wide list keyed by entity type. Hook calls only append, so registering
        /// the same expression twice stores two entries.
        /// </summary>
        public static List<Tuple<Type, Expression>> InternalHooks = new List<Tuple<Type, Expression>>();
    }
}
