/*
 * Holds process-wide caches of delegates keyed by string, with one dictionary for each delegate
 * shape, such as getters, setters, factories and actions, with or without an argument sequence.
 * The dictionaries are static and concurrent, so every thread shares them and may read and add
 * entries at the same time. Entries stay until ClearCaches empties them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;

internal class DelegateCache
{
    public static ConcurrentDictionary<string, Func<object, object>> PropertyGetters = new ConcurrentDictionary<string, Func<object, object>>();
    public static ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>> ParameterizedGetters = new ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>>();
    public static ConcurrentDictionary<string, Func<object>> ParameterlessFactories = new ConcurrentDictionary<string, Func<object>>();
    public static ConcurrentDictionary<string, Func<IEnumerable<object>, object>> EnumerableGetters = new ConcurrentDictionary<string, Func<IEnumerable<object>, object>>();
    public static ConcurrentDictionary<string, Action<object, object>> PropertySetters = new ConcurrentDictionary<string, Action<object, object>>();
    public static ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>> ArgumentSetters = new ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>>();
    public static ConcurrentDictionary<string, Action<object>> ActionInvokers = new ConcurrentDictionary<string, Action<object>>();
    public static ConcurrentDictionary<string, Action<object, IEnumerable<object>>> EnumerableActions = new ConcurrentDictionary<string, Action<object, IEnumerable<object>>>();

    /// <summary>
    /// Clears the eight dictionaries one after another, not as one atomic step, so an entry that
    /// another thread adds during the call can remain in a dictionary that was already cleared.
    /// </summary>
    public static void ClearCaches()
    {
        DelegateCache.PropertyGetters.Clear();
        DelegateCache.ParameterizedGetters.Clear();
        DelegateCache.ParameterlessFactories.Clear();
        DelegateCache.EnumerableGetters.Clear();
        DelegateCache.PropertySetters.Clear();
        DelegateCache.ArgumentSetters.Clear();
        DelegateCache.ActionInvokers.Clear();
        DelegateCache.EnumerableActions.Clear();
    }
}
