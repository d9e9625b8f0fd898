using System;
using System.Collections.Generic;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Manager for BatchUpdate.
    /// </summary>
    public class BatchUpdateManager
    {
        /// <summary>
        /// Gets or sets the batch update builder action.
        /// </summary>
        /// <value>The batch update builder.</value>
        public static Action<BatchUpdate> BatchUpdateBuilder { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the SQL server schema should handle MySql. Must be set before any query.
        /// </summary>
        /// <value><c>true</c> if [use mySql schema]; otherwise, <c>false</c>.</value>
        public static bool UseMySqlSchema { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether to use memory query by default.
        /// </summary>
        /// <value><c>true</c> if [is in memory query]; otherwise, <c>false</c>.</value>
        public static bool IsInMemoryQuery { get; set; }

        /// <summary>
        /// Internal hooks containing type and expression.
        /// </summary>
        public static List<Tuple<Type, System.Linq.Expressions.Expression>> InternalHooks = new List<Tuple<Type, System.Linq.Expressions.Expression>>();

        /// <summary>
        /// Hooks the expression for the type.
        /// </summary>
        /// <typeparam name="T">The type of the entity.</typeparam>
        /// <param name="hook">The hook expression.</param>
        public static void Hook<T>(System.Linq.Expressions.Expression<Func<T, T>> hook)
        {
            // The list is static and unsynchronized, so hooks are shared across all contexts and
            // registering from several threads at once is not guarded; the same hook added twice
            // is stored twice.
            InternalHooks.Add(new Tuple<Type, System.Linq.Expressions.Expression>(typeof(T), hook));
        }

        /// <summary>
        /// Hooks the expression for the type.
        /// </summary>
        /// <typeparam name="T">The type of the entity.</typeparam>
        /// <param name="hook">The hook expression.</param>
        public static void Hook<T>(System.Linq.Expressions.Expression<Func<object>> hook)
        {
            // This overload stores an expression that takes no entity parameter, keyed by T only,
            // in the same list as the entity-to-entity hooks.
            InternalHooks.Add(new Tuple<Type, System.Linq.Expressions.Expression>(typeof(T), hook));
        }
    }
}
