/*
 * Supplies default values for runtime types and tests whether a type can hold null; each
 * value-type default is built once through Activator and then cached per type in a shared
 * thread-safe dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

internal static class DefaultInstanceFactory
{
    private static readonly ConcurrentDictionary<Type, object> orRuntime = new ConcurrentDictionary<Type, object>();

    public static bool IsNullableType(this Type thisType)
    {
        // True for reference types and for Nullable<T>; for example int? passes but int does not.
        return !thisType.IsValueType || Nullable.GetUnderlyingType(thisType) != null;
    }

    public static object CreateDefaultValue(this Type thisType)
    {
        object value = null;

        if (!thisType.IsValueType)
            return value;

        if (orRuntime.TryGetValue(thisType, out value))
            return value;

        value = Activator.CreateInstance(thisType);

        orRuntime.TryAdd(thisType, value);

        return value;
    }
}
