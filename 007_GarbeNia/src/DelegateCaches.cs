/*
 * Holds eight static, thread-safe dictionaries, keyed by string, of compiled delegates that read
 * values, write values or produce objects. They are split by whether the delegate takes an
 * instance and whether it takes an extra enumerable of arguments. Every caller in the process
 * shares the same dictionaries, and ClearCaches empties each one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

/// <summary>Caches of compiled getter and setter delegates.</summary>
internal class DelegateCaches
{
    #region Properties

    /// <summary>Getter cache</summary>
    public static ConcurrentDictionary<string, Func<object, object>> GetterCache = new ConcurrentDictionary<string, Func<object, object>>();
    /// <summary>Getter cache with parameter</summary>
    public static ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>> MultiArgGetterCache = new ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>>();

    /// <summary>Static getter cache</summary>
    public static ConcurrentDictionary<string, Func<object>> NoArgFactoryCache = new ConcurrentDictionary<string, Func<object>>();
    /// <summary>Static getter cache with parameter</summary>
    public static ConcurrentDictionary<string, Func<IEnumerable<object>, object>> EnumerableFactoryCache = new ConcurrentDictionary<string, Func<IEnumerable<object>, object>>();

    /// <summary>Setter cache</summary>
    public static ConcurrentDictionary<string, Action<object, object>> SetterCache = new ConcurrentDictionary<string, Action<object, object>>();
    /// <summary>Setter cache with parameter</summary>
    public static ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>> MultiArgSetterCache = new ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>>();

    /// <summary>Static setter cache</summary>
    public static ConcurrentDictionary<string, Action<object>> UnarySetterCache = new ConcurrentDictionary<string, Action<object>>();
    /// <summary>Static setter cache with parameter</summary>
    public static ConcurrentDictionary<string, Action<object, IEnumerable<object>>> EnumerableSetterCache = new ConcurrentDictionary<string, Action<object, IEnumerable<object>>>();

    #endregion

    #region Methods
    
    /// <summary>Clears all caches.</summary>
    public static void ClearCaches()
    {
        // The Clear calls run one after another rather than as one step, so another thread may see
        // some dictionaries already empty while others still hold entries, or may add entries
        // during the sequence.
        GetterCache.Clear();
        SetterCache.Clear();

        // This pair holds delegates with no instance argument.
        NoArgFactoryCache.Clear();
        UnarySetterCache.Clear();

        // This pair takes an IEnumerable<object> of arguments beside the instance.
        MultiArgSetterCache.Clear();
        MultiArgGetterCache.Clear();

        // This pair takes only the argument enumerable.
        EnumerableFactoryCache.Clear();
        EnumerableSetterCache.Clear();
    }
    #endregion

}
