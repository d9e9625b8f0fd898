using System;
using System.Linq;
using System.Reflection;

/// <summary>An object extensions.</summary>
internal static class ObjectExtensions
{
    /// <summary>An Object extension method that gets the value.</summary>
    /// <param name="self">        .</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>The value.</returns>
    internal static object GetPropertyValue(this object self, string propertyName)
    {
        // Lookup covers public and non-public instance properties but not static ones; a null self
        // throws before the lookup.
        var propertyInfo = GetPropertyInfo(self, propertyName);
        if (propertyInfo == null)
        {
            throw new Exception($"Oops! The property name '{propertyName}' doesn't exist for the type '{self.GetType()}'.");
        }
        return propertyInfo.GetValue(self, null);
    }

    /// <summary>An Object extension method that gets the value.</summary>
    /// <param name="self">        .</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>The value.</returns>
    internal static object GetPropertyOrFieldValue(this object self, string propertyName)
    {
        // Properties win over fields of the same name; the field is tried only when no property is
        // found.
        var propertyInfo = GetPropertyInfo(self, propertyName);
        if (propertyInfo == null)
        {
            var fieldInfo = GetFieldInfo(self, propertyName);
            if (fieldInfo == null)
            {
                throw new Exception($"Oops! The property or field name '{propertyName}' doesn't exist for the type '{self.GetType()}'.");
            }
            return fieldInfo.GetValue(self);
        }
        return propertyInfo.GetValue(self, null);
    }

    /// <summary>An Object extension method that gets the value.</summary>
    /// <typeparam name="T0">Generic type parameter.</typeparam>
    /// <param name="self">        .</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>The value.</returns>
    internal static T0 GetPropertyValue2<T0>(this object self, string propertyName)
    {
        var propertyInfo = GetPropertyInfo(self, propertyName);
        if (propertyInfo == null)
        {
            throw new Exception($"Oops! The property name '{propertyName}' doesn't exist for the type '{self.GetType()}'.");
        }
        // A null value cast to a non-nullable value type T0 throws; a value of another type throws
        // on the cast.
        return (T0)propertyInfo.GetValue(self, null);
    }

    /// <summary>An Object extension method that gets the value of the field.</summary>
    /// <param name="self">        .</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>The value.</returns>
    internal static object GetFieldValue(this object self, string propertyName)
    {
        var fieldInfo = GetFieldInfo(self, propertyName);
        if (fieldInfo == null)
        {
            throw new Exception($"Oops! The field name '{propertyName}' doesn't exist for the type '{self.GetType()}'.");
        }
        return fieldInfo.GetValue(self);
    }

    /// <summary>An Object extension method that gets the value of the field.</summary>
    /// <typeparam name="T0">Generic type parameter.</typeparam>
    /// <param name="self">        .</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>The value.</returns>
    internal static T0 GetFieldValue2<T0>(this object self, string propertyName)
    {
        var fieldInfo = self.GetFieldInfo(propertyName);
        if (fieldInfo == null)
        {
            throw new Exception($"Oops! The field name '{propertyName}' doesn't exist for the type '{self.GetType()}'.");
        }
        return (T0)fieldInfo.GetValue(self);

    }

    /// <summary>An Object extension method that query if 'self' is anonymous type.</summary>
    /// <param name="self">Type to test.</param>
    /// <returns>true if anonymous type, false if not.</returns>
    internal static Boolean IsAnonymousType(this Type self)
    {
        // Matches the naming the C# compiler uses for anonymous types; a type from another
        // language or compiler may not match.
        return self.Name.StartsWith("<>f__AnonymousType");
    }

    /// <summary>An Object extension method that query if 'self' is anonymous type.</summary>
    /// <param name="self">The self to act on.</param>
    /// <returns>true if anonymous type, false if not.</returns>
    internal static Boolean IsAnonymousType(this Object self)
    {
        return self.GetType().Name.StartsWith("<>f__AnonymousType");
    }

    /// <summary>Executes the method operation.</summary>
    /// <param name="self"> The self to act on.</param>
    /// <param name="name"> The name.</param>
    /// <param name="param">The parameter.</param>
    internal static object InvokeMethod(this object self, string name, object[] param)
    {
        // SingleOrDefault throws when two overloads share the name and parameter count; when none
        // matches, the null result makes Invoke throw. Parameter types are never compared.
        return self.GetType()
            .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            .OrderBy(i => i.Name).ToList().SingleOrDefault(i => i.Name == name && i.GetParameters().Length == param.Length)
            .Invoke(self, param);
    }

    /// <summary>An object extension method that gets the index.</summary>
    /// <param name="self">The self to act on.</param>
    /// <param name="index">Zero-based index of the.</param>
    /// <returns>The index.</returns>
    internal static object GetIndexValue(this object self, int index)
    {
        // The indexer is bound at run time, so an object without an int indexer throws at this
        // call, not at compile time.
        return ((dynamic)self)[index];
    }

    /// <summary>An object extension method that query if 'self' has property.</summary>
    /// <param name="self">        .</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>true if property, false if not.</returns>
    internal static bool HasProperty(this object self, string propertyName)
    {
        return self.GetPropertyInfo(propertyName) != null;
    }

    /// <summary>An object extension method that query if 'self' has field.</summary>
    /// <param name="self">        .</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>true if field, false if not.</returns>
    internal static bool HasField(this object self, string propertyName)
    {
        return self.GetFieldInfo(propertyName) != null;
    }

    /// <summary>An object extension method that gets the property information.</summary>
    /// <param name="self">        .</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>A PropertyInfo.</returns>
    internal static PropertyInfo GetPropertyInfo(this object self, string propertyName)
    {
        // GetProperty throws AmbiguousMatchException when more than one property has the name,
        // such as indexers or a property hidden with new.
        return self.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }

    /// <summary>An object extension method that gets the field information.</summary>
    /// <param name="self">        .</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>A FieldInfo.</returns>
    internal static FieldInfo GetFieldInfo(this object self, string propertyName)
    {
        // Only fields declared on the runtime type or public inherited ones are found; private
        // fields of a base class are not.
        return self.GetType().GetField(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }
}
