/*
 * Reads and probes members of arbitrary objects by name through reflection, searching instance
 * members of both public and non-public visibility on the runtime type. The value getters throw a
 * plain Exception naming the member and type when nothing matches. HasProperty, HasField,
 * GetPropertyInfo and GetFieldInfo return false or null instead, so a caller can probe before
 * reading.
 */
using System;
using System.Linq;
using System.Reflection;

internal static class ReflectionExtensions
{
    /// <summary>
    /// Because the lookup starts from the runtime type, private properties declared on a base class
    /// are not found. A name shared by several properties, such as one hidden with new, makes
    /// GetProperty throw an ambiguity error.
    /// </summary>
    internal static object GetPropertyValue(this object @this, string name)
    {
        var property = @this.GetType().GetProperty(name,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        if (property == null)
            throw new Exception(string.Format(
                "Oops! The property name '{0}' doesn't exist for the type '{1}'.",
                name, @this.GetType()));

        return property.GetValue(@this, null);
    }

    /// <summary>
    /// Properties take precedence, so a property and a field with the same name resolve to the
    /// property. The field is consulted only when no property matches.
    /// </summary>
    internal static object GetMemberValue(this object @this, string name)
    {
        var property = @this.GetType().GetProperty(name,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        if (property == null)
        {
            var field = @this.GetType().GetField(name,
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic);

            if (field == null)
                throw new Exception(string.Format(
                    "Oops! The property or field name '{0}' doesn't exist for the type '{1}'.",
                    name, @this.GetType()));

            return field.GetValue(@this);
        }

        return property.GetValue(@this, null);
    }

    internal static T1 GetPropertyValue2<T1>(this object @this, string name)
    {
        var property = @this.GetType().GetProperty(name,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        if (property == null)
            throw new Exception(string.Format(
                "Oops! The property name '{0}' doesn't exist for the type '{1}'.",
                name, @this.GetType()));

        // The cast throws InvalidCastException when the value's type doesn't match T1, and a null
        // value fails when T1 is a non-nullable value type.
        return (T1) property.GetValue(@this, null);
    }

    internal static object GetFieldValue(this object @this, string name)
    {
        var field = @this.GetType().GetField(name,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        if (field == null)
            throw new Exception(string.Format(
                "Oops! The field name '{0}' doesn't exist for the type '{1}'.",
                name, @this.GetType()));

        return field.GetValue(@this);
    }

    internal static T1 GetFieldValue2<T1>(this object @this, string name)
    {
        var field = @this.GetType().GetField(name,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        if (field == null)
            throw new Exception(string.Format(
                "Oops! The field name '{0}' doesn't exist for the type '{1}'.",
                name, @this.GetType()));

        return (T1) field.GetValue(@this);
    }

    /// <summary>
    /// Detection uses the type-name prefix alone, so a type named under another anonymous-type
    /// scheme returns false.
    /// </summary>
    internal static bool IsAnonymousType(this Type @this)
    {
        return @this.Name.StartsWith("<>f__AnonymousType");
    }

    internal static bool IsAnonymousType(this object @this)
    {
        return @this.GetType().Name.StartsWith("<>f__AnonymousType");
    }

    internal static object InvokeMethod(this object @this, string name, object[] @params)
    {
        // Overloads are matched on name and parameter count only, not on parameter types. Two
        // overloads with equal counts make SingleOrDefault throw, and no match leaves method null,
        // so Invoke then throws.
        var method = @this.GetType()
            .GetMethods(BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic)
            .OrderBy(q => q.Name)
            .ToList()
            .SingleOrDefault(q => q.Name == name && q.GetParameters().Length == @params.Length);

        return method.Invoke(@this, @params);
    }

    internal static object GetIndexedValue(this object @this, int index)
    {
        // The indexer is bound at run time through dynamic, so this works for arrays, lists or any
        // type with an int-compatible indexer, and raises a binder exception otherwise.
        return ((dynamic) @this)[index];
    }

    /// <summary>
    /// Uses the same flags as the getters, so true here means GetPropertyValue will find this name.
    /// </summary>
    internal static bool HasProperty(this object @this, string name)
    {
        return @this.GetType().GetProperty(name,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic) != null;
    }

    internal static bool HasField(this object @this, string name)
    {
        return @this.GetType().GetField(name,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic) != null;
    }

    internal static PropertyInfo GetPropertyInfo(this object @this, string name)
    {
        return @this.GetType().GetProperty(name,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);
    }

    internal static FieldInfo GetFieldInfo(this object @this, string name)
    {
        return @this.GetType().GetField(name,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);
    }
}
