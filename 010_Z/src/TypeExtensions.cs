/*
 * Reflection helpers for three jobs: telling whether a type can hold null, giving a type's default
 * value with one cached instance per value type, and giving a member's declared name.
 */
using System;
using System.Collections.Concurrent;

internal static class TypeExtensions
{
    /// <summary>
    /// Nullable value types count too, so int? gives true because GetUnderlyingType returns int,
    /// while plain int gives false.
    /// </summary>
    public static bool IsReferenceOrNullable(this Type type)
    {
        return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
    }

    public static object GetDefaultInstance(this Type type)
    {
        object? instance = null;

        if (type.IsValueType)
        {
            // Reference types skip this block and return null; a value type's default is made once
            // with Activator.CreateInstance and then read from the cache.
            if (!DefaultInstances.TryGetValue(type, out instance))
            {
                instance = Activator.CreateInstance(type);
                DefaultInstances.TryAdd(type, instance);
            }
        }

        return instance!;
    }

    /// <summary>The name an expression uses for a member: its declared name.</summary>
    public static string GetTokenValue(this System.Reflection.MemberInfo member)
    {
        return member.Name;
    }

    /// <summary>
    /// Shared across threads; if two threads miss at once, both create an instance and TryAdd keeps
    /// the first one stored.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, object?> DefaultInstances = new();
}
