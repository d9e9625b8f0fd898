using System.Reflection;

/// <summary>Member lookups used to build accessors.</summary>
internal static class ReflectionHelper
{
    /// <summary>
    /// With mostDerived, a name that a derived class hides (several matches up the hierarchy)
    /// gives the member declared nearest to the type instead of an AmbiguousMatchException.
    /// </summary>
    internal static PropertyInfo GetProperty(Type type, string name, BindingFlags flags, bool mostDerived)
    {
        try
        {
            return type.GetProperty(name, flags);
        }
        catch (AmbiguousMatchException) when (mostDerived)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                var property = current.GetProperty(name, flags | BindingFlags.DeclaredOnly);
                if (property != null)
                    return property;
            }

            throw;
        }
    }

    internal static FieldInfo GetField(Type type, string name, BindingFlags flags, bool mostDerived)
    {
        try
        {
            return type.GetField(name, flags);
        }
        catch (AmbiguousMatchException) when (mostDerived)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                var field = current.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
            }

            throw;
        }
    }
}
