/*
 * Holds process-wide caches of delegates keyed by string, with one thread-safe dictionary per
 * delegate shape, so all threads share the same entries. ClearCaches empties all of them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

internal class DelegateCache
{
    /// <summary>
    /// Functions take one object, an object plus a sequence, nothing, or only a sequence; actions
    /// below take two objects, two objects plus a sequence, one object, or one object plus a
    /// sequence.
    /// </summary>
    public static ConcurrentDictionary<string, Func<object, object>> SingleArgFunctions = new ConcurrentDictionary<string, Func<object, object>>();
    public static ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>> MultiArgFunctions = new ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>>();
    public static ConcurrentDictionary<string, Func<object>> NullaryFunctions = new ConcurrentDictionary<string, Func<object>>();
    public static ConcurrentDictionary<string, Func<IEnumerable<object>, object>> EnumerableFunctions = new ConcurrentDictionary<string, Func<IEnumerable<object>, object>>();
    public static ConcurrentDictionary<string, Action<object, object>> BinaryActions = new ConcurrentDictionary<string, Action<object, object>>();
    public static ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>> TernaryEnumerableActions = new ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>>();
    public static ConcurrentDictionary<string, Action<object>> SingleArgActions = new ConcurrentDictionary<string, Action<object>>();
    public static ConcurrentDictionary<string, Action<object, IEnumerable<object>>> EnumerableActions = new ConcurrentDictionary<string, Action<object, IEnumerable<object>>>();

    /// <summary>
    /// Each dictionary is cleared on its own, so the eight clears are not one atomic step; an entry
    /// added by another thread during the call can survive in a dictionary already cleared.
    /// </summary>
    public static void ClearCaches()
    {
        SingleArgFunctions.Clear();
        MultiArgFunctions.Clear();
        NullaryFunctions.Clear();
        EnumerableFunctions.Clear();
        BinaryActions.Clear();
        TernaryEnumerableActions.Clear();
        SingleArgActions.Clear();
        EnumerableActions.Clear();
    }
}
