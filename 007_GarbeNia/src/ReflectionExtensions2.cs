/*
 * Reads instance properties and fields and calls methods by name through reflection, looking up
 * members on the object's runtime type whether they are public or non-public. The Get methods
 * throw a plain Exception when the name is not found, while HasProperty and HasField return false
 * in that case. All lookups go through FindProperty and FindField, so they share the same binding
 * rules and are case-sensitive.
 */
using System;
using System.Linq;
using System.Reflection;

static class ReflectionExtensions2
{
    /// <summary>
    /// Returns the value of the specified property name as an object.
    /// </summary>
    internal static object GetPropertyValue(this object @this, string propertyName)
    {
        var propertyInfo = @this.FindProperty(propertyName);
        // A missing name throws rather than returning null, so use HasProperty first when absence
        // is expected.
        if (propertyInfo == null) throw new Exception($"Oops! The property name '{propertyName}' doesn't exist for the type '{@this.GetType()}'.");
        return propertyInfo.GetValue(@this, null);
    }

    internal static object GetPropertyOrFieldValue(this object @this, string propertyFieldName)
    {
        // When a property and a field share the name, the property wins and the field is never
        // read.
        var propertyInfo = @this.FindProperty(propertyFieldName);
        if (propertyInfo == null)
        {
            var fieldInfo = @this.FindField(propertyFieldName);
            if (fieldInfo == null) throw new Exception($"Oops! The property or field name '{propertyFieldName}' doesn't exist for the type '{@this.GetType()}'.");
            return fieldInfo.GetValue(@this);
        }

        return propertyInfo.GetValue(@this, null);
    }

    /// <summary>
    /// Returns the value of the specified property name as T.
    /// </summary>
    internal static T GetPropertyValue2<T>(this object @this, string propertyName)
    {
        var propertyInfo = @this.FindProperty(propertyName);
        if (propertyInfo == null) throw new Exception($"Oops! The property name '{propertyName}' doesn't exist for the type '{@this.GetType()}'.");
        // The cast unboxes or converts by reference, so a T that does not match the stored type
        // throws InvalidCastException.
        return (T) propertyInfo.GetValue(@this, null);
    }

    /// <summary>
    /// Returns the value of the specified Field name as an object.
    /// </summary>
    internal static object GetFieldValue(this object @this, string fieldName)
    {
        var fieldInfo = @this.FindField(fieldName);
        if (fieldInfo == null) throw new Exception($"Oops! The field name '{fieldName}' doesn't exist for the type '{@this.GetType()}'.");
        return fieldInfo.GetValue(@this);
    }

    /// <summary>
    /// Returns the value of the specified Field name as T.
    /// </summary>
    internal static T GetFieldValue2<T>(this object @this, string fieldName)
    {
        var fieldInfo = @this.FindField(fieldName);
        if (fieldInfo == null) throw new Exception($"Oops! The field name '{fieldName}' doesn't exist for the type '{@this.GetType()}'.");
        return (T) fieldInfo.GetValue(@this);
    }

    internal static bool IsAnonymousType(this Type @this)
    {
        // The check looks only at the type-name prefix, so generic anonymous types such as
        // "<>f__AnonymousType0`2" also match.
        return @this.Name.StartsWith("<>f__AnonymousType");
    }

    internal static bool IsAnonymousType(this object @this)
    {
        return @this.GetType().Name.StartsWith("<>f__AnonymousType");
    }

    internal static object InvokeMethod(this object @this, string methodName, object[] @params)
    {
        // The method is chosen by name and parameter count only, not by parameter types; if two
        // overloads have the same count, SingleOrDefault throws InvalidOperationException. Private
        // methods declared on base types are not returned by GetMethods and cannot be invoked this
        // way.
        return @this.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .OrderBy(x => x.Name)
            .ToList()
            .SingleOrDefault(x => x.Name == methodName && x.GetParameters().Length == @params.Length)
            .Invoke(@this, @params);
    }

    internal static object GetIndexedValue(this object @this, int index)
    {
        // The dynamic binder resolves the indexer at run time, so this works for arrays, lists or
        // any type with an int indexer, and throws RuntimeBinderException otherwise.
        dynamic converted = @this;
        return converted[index];
    }

    internal static bool HasProperty(this object @this, string propertyName)
    {
        return @this.FindProperty(propertyName) != null;
    }

    internal static bool HasField(this object @this, string fieldName)
    {
        return @this.FindField(fieldName) != null;
    }

    internal static PropertyInfo FindProperty(this object @this, string propertyName)
    {
        // GetProperty throws AmbiguousMatchException when more than one property matches the name,
        // for example overloaded indexers or a property hidden with new. Private properties of
        // base types are not found.
        return @this.GetType()
            .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }

    internal static FieldInfo FindField(this object @this, string fieldName)
    {
        // Private fields declared on base types are not visible through this lookup, so a field
        // that exists only there comes back as null.
        return @this.GetType()
            .GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }
}
