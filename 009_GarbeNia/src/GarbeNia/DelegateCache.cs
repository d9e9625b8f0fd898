using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>
    /// A class that holds the compiled delegate caches.
    /// </summary>
    internal class DelegateCache
    {
        #region Static Member

        #region Static

        /// <summary>
        /// The static.
        /// </summary>
        public static ConcurrentDictionary<string, Func<object>> FactoryCache;

        /// <summary>
        /// The static func 1.
        /// </summary>
        public static ConcurrentDictionary<string, Func<object, object>> GetterCache;

        /// <summary>
        /// The static func with param.
        /// </summary>
        public static ConcurrentDictionary<string, Func<IEnumerable<object>, object>> AggregateCache;

        /// <summary>
        /// The static func 1 with param.
        /// </summary>
        public static ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>> AggregateFuncCache;

        #endregion

        #region Static Action

        /// <summary>
        /// The static action.
        /// </summary>
        public static ConcurrentDictionary<string, Action<object>> InitializerCache;

        /// <summary>
        /// The static action.
        /// </summary>
        public static ConcurrentDictionary<string, Action<object, object>> SetterCache;

        /// <summary>
        /// The static action with param.
        /// </summary>
        public static ConcurrentDictionary<string, Action<object, IEnumerable<object>>> InvokerCache;

        /// <summary>
        /// The static action 1 with param.
        /// </summary>
        public static ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>> ComplexSetterCache;
        #endregion

        #region Clear

        /// <summary>
        /// Clear the caches.
        /// </summary>
        public static void ClearCaches() {
            // Each cache is cleared separately, not as one atomic step. An entry added by another
            // thread during the call can remain in a cache already cleared.
            DelegateCache.FactoryCache.Clear();
            DelegateCache.AggregateFuncCache.Clear();
            DelegateCache.AggregateCache.Clear();
            DelegateCache.ComplexSetterCache.Clear();
            DelegateCache.SetterCache.Clear();

            DelegateCache.InvokerCache.Clear();
            DelegateCache.InitializerCache.Clear();
            DelegateCache.GetterCache.Clear();
        }
        #endregion

        /// <summary>
        /// Initializes the static caches of the DelegateCache class. 
        /// </summary>
        static DelegateCache()
        {
            // The static constructor runs before any member is used, so every cache exists before
            // ClearCaches or any lookup.
            GetterCache = new ConcurrentDictionary<string, Func<object, object>>();
            DelegateCache.AggregateCache = new ConcurrentDictionary<string, Func<IEnumerable<object>, object>>();
            FactoryCache = new ConcurrentDictionary<string, Func<object>>();
            DelegateCache.AggregateFuncCache = new ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>>();
            DelegateCache.SetterCache = new ConcurrentDictionary<string, Action<object, object>>();
            DelegateCache.InvokerCache = new ConcurrentDictionary<string, Action<object, IEnumerable<object>>>();
            DelegateCache.InitializerCache = new ConcurrentDictionary<string, Action<object>>();
            DelegateCache.ComplexSetterCache = new ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>>();
        }


        #endregion
    }
}
