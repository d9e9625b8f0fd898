/*
 * Reads members of any object by name through reflection, finding instance properties and fields
 * whether public or not, and calls instance methods and indexers. FindProperty and FindField do
 * the lookups that the value getters and Has checks rely on. When nothing is found, a getter
 * throws a plain Exception naming the member and the runtime type. A null receiver fails with
 * NullReferenceException at GetType.
 */
using System;
using System.Linq;

internal static class ObjectReflectionExtensions
{
    internal static object GetPropertyValue(this object @this, string name)
    {
        var infoProperty = @this.FindProperty(name);
        if (infoProperty == null)
            throw new Exception(string.Format("Oops! The property name '{0}' doesn't exist for the type '{1}'.", name, @this.GetType()));

        return infoProperty.GetValue(@this, null);
    }

    /// <summary>
    /// The property is tried first, so when a property and a field share the name, the property's
    /// value is returned. The field is read only when no property matches.
    /// </summary>
    internal static object GetPropertyOrFieldValue(this object @this, string name)
    {
        var infoProperty = @this.FindProperty(name);
        if (infoProperty == null)
        {
            var infoField = @this.FindField(name);

            if (infoField == null)
                throw new Exception(string.Format("Oops! The property or field name '{0}' doesn't exist for the type '{1}'.", name, @this.GetType()));

            return infoField.GetValue(@this);
        }

        return infoProperty.GetValue(@this, null);
    }

    /// <summary>
    /// The boxed value is cast to T, so a mismatched type throws InvalidCastException. A null value
    /// with a value-type T throws NullReferenceException.
    /// </summary>
    internal static T GetPropertyValue2<T>(this object @this, string name)
    {
        var infoProperty = @this.FindProperty(name);
        if (infoProperty == null)
            throw new Exception(string.Format("Oops! The property name '{0}' doesn't exist for the type '{1}'.", name, @this.GetType()));

        return (T)infoProperty.GetValue(@this, null);
    }

    internal static object GetFieldValue(this object @this, string name)
    {
        var infoField = @this.FindField(name);
        if (infoField == null)
            throw new Exception(string.Format("Oops! The field name '{0}' doesn't exist for the type '{1}'.", name, @this.GetType()));

        return infoField.GetValue(@this);
    }

    internal static T GetFieldValue2<T>(this object @this, string name)
    {
        var infoField = @this.FindField(name);
        if (infoField == null)
            throw new Exception(string.Format("Oops! The field name '{0}' doesn't exist for the type '{1}'.", name, @this.GetType()));

        return (T)infoField.GetValue(@this);
    }

    /// <summary>
    /// Check if the current type is an anonymous type or not.
    /// </summary>
    /// <returns>True if the <paramref name="this"/> instance is an anonymous type.</returns>
    internal static bool IsAnonymousType(this Type @this)
    {
        // The check is by name only; C# anonymous types such as new { Id = 1 } carry this prefix.
        return @this.Name.StartsWith("<>f__AnonymousType");
    }

    /// <summary>
    /// Check if the <paramref name="this"/> instance is an anonymous type or not.
    /// </summary>
    /// <param name="this">The <paramref name="this"/> instance.</param>
    /// <returns>True if the <paramref name="this"/> instance is an anonymous type.</returns>
    internal static bool IsAnonymousType(this object @this)
    {
        return @this.GetType().Name.StartsWith("<>f__AnonymousType");
    }

    internal static object InvokeMethod(this object @this, string methodName, params object[] parameters)
    {
        // Methods match by name and parameter count, not by parameter types, and the ordering does
        // not change the result. Two overloads with equal counts make SingleOrDefault throw
        // InvalidOperationException. With no match, Invoke is called on null and throws
        // NullReferenceException. Static methods are never searched.
        return @this
            .GetType()
            .GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .OrderBy(item => item.Name)
            .ToList()
            .SingleOrDefault(item => item.Name == methodName && item.GetParameters().Length == parameters.Length)
            .Invoke(@this, parameters);
    }

    internal static object GetIndexedValue(this object @this, int index)
    {
        // The indexer is bound at run time through dynamic, so arrays and types with an int
        // indexer work; other types throw RuntimeBinderException.
        return ((dynamic)@this)[index];
    }

    internal static bool HasProperty(this object @this, string name)
    {
        return @this.FindProperty(name) != null;
    }

    internal static bool HasField(this object @this, string name)
    {
        return @this.FindField(name) != null;
    }
    internal static System.Reflection.PropertyInfo FindProperty(this object @this, string name)
    {
        // Matches instance members by exact, case-sensitive name. GetProperty throws
        // AmbiguousMatchException when several properties share the name, such as overloaded
        // indexers.
        return @this.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
    }
    internal static System.Reflection.FieldInfo FindField(this object @this, string name)
    {
        return @this.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
    }
}
