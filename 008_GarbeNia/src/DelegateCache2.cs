/*
 * Holds process-wide delegate caches keyed by string, one dictionary per delegate signature:
 * instance getters and setters, callers with and without return values, parameterless factories,
 * and argument-only callers. ConcurrentDictionary lets threads share the caches without extra
 * locking. ClearCaches empties all eight.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

internal class DelegateCache2
{
    /// <summary>
    /// Each dictionary is named by the shape of its delegate, so a key holds meaning only within
    /// its own dictionary.
    /// </summary>
    public static ConcurrentDictionary<string, Func<object, object>> getters;
    public static ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>> methodCallers;
    public static ConcurrentDictionary<string, Func<object>> constructors;
    public static ConcurrentDictionary<string, Func<IEnumerable<object>, object>> staticCallers;
    public static ConcurrentDictionary<string, Action<object, object>> setters;
    public static ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>> methodInvokers;
    public static ConcurrentDictionary<string, Action<object>> instanceActions;
    public static ConcurrentDictionary<string, Action<object, IEnumerable<object>>> methodActions;

    static DelegateCache2()
    {
        getters = new ConcurrentDictionary<string, Func<object, object>>();
        methodCallers = new ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>>();
        constructors = new ConcurrentDictionary<string, Func<object>>();
        staticCallers = new ConcurrentDictionary<string, Func<IEnumerable<object>, object>>();
        setters = new ConcurrentDictionary<string, Action<object, object>>();
        methodInvokers = new ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>>();
        instanceActions = new ConcurrentDictionary<string, Action<object>>();
        methodActions = new ConcurrentDictionary<string, Action<object, IEnumerable<object>>>();
    }

    /// <summary>
    /// Clearing is not atomic across the eight dictionaries, so concurrent readers may find some
    /// caches emptied before others.
    /// </summary>
    public static void ClearCaches()
    {
        getters.Clear();
        methodCallers.Clear();
        constructors.Clear();
        staticCallers.Clear();
        setters.Clear();
        methodInvokers.Clear();
        instanceActions.Clear();
        methodActions.Clear();
    }
}
