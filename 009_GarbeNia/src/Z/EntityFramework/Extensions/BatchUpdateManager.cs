/*
 * Holds process-wide static settings for batch updates plus a shared list of registered hooks.
 * Both Hook overloads append the entity type with the given expression, and nothing synchronizes
 * access.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using System.Data.SqlClient;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace Z.EntityFramework.Extensions
{
    public class BatchUpdateManager
    {
        /// <summary>
        /// Defaults to true until a caller sets it.
        /// </summary>
        private static bool _useMySqlSchema = true;
        private static bool _isInMemoryQuery;

        /// <summary>
        /// Public and mutable, so callers can change it directly; repeated registrations are kept
        /// as separate entries.
        /// </summary>
        public static List<Tuple<Type, Expression>> InternalHooks = new List<Tuple<Type, Expression>>();

        public static Action<BatchUpdate> BatchUpdateBuilder { get; set; }

        public static bool UseMySqlSchema
        {
            get { return _useMySqlSchema; }
            set { _useMySqlSchema = value; }
        }

        public static bool IsInMemoryQuery
        {
            get { return _isInMemoryQuery; }
            set { _isInMemoryQuery = value; }
        }

        public static void Hook<T>(Expression<Func<T, T>> hook)
        {
            InternalHooks.Add(new Tuple<Type, Expression>(typeof(T), hook));
        }

        /// <summary>
        /// This overload stores a parameterless Func&lt;object&gt; expression under typeof(T).
        /// </summary>
        public static void Hook<T>(Expression<Func<object>> hook)
        {
            InternalHooks.Add(new Tuple<Type, Expression>(typeof(T), hook));
        }
    }
}
