using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// Extension methods to find a property or field by name when hidden members make the lookup ambiguous
/// </summary>
internal static class TypeReflectionExtensions
{
    #region Functions

    #region PropertyEqualityExtended

    /// <summary>
    /// With removeHidden, an ambiguous name resolves to the member declared nearest the given type,
    /// so a "new" property in a derived class wins over the one it hides.
    /// </summary>
    internal static PropertyInfo GetProperty(this Type type, string name, BindingFlags bindingAttr, bool removeHidden)
    {
        PropertyInfo expected = null;

        // Returns null, not an exception, when no property matches, or when the walk never reaches
        // a declaring type.
        try
        {
            // try to get the property
            expected = type.GetProperty(name, bindingAttr);
        }
        catch (AmbiguousMatchException)
        {
            // if not removing hidden, rethrow
            if (!removeHidden)
                throw;

            // get matching properties
            var properties = type.GetProperties(bindingAttr).Where(i => i.Name.Equals(name)).ToList();

            // get matching types
            var declaringTypeList = properties.Select(i => i.DeclaringType).ToList();

            // default value
            var declaringType = type;

            // loop by parent class
            while (declaringType != typeof(object) && declaringType != null)
            {
                // Walks from the type itself up the base chain; the first type that declares the
                // name is the most derived, so hidden members further up are skipped.
                if (declaringTypeList.Any(i => i == declaringType))
                {
                    // set the current type
                    expected = properties.Single(i => i.DeclaringType == declaringType);
                    // Single throws if one type declares two matches, for example indexers or
                    // properties differing only by case under IgnoreCase.
                    break;
                }

                declaringType = declaringType.BaseType;
            }
        }

        // return
        return expected;
    }
    /// <summary>
    /// Same rules as the property lookup above: with removeHidden, the nearest declaring type wins;
    /// otherwise the ambiguity is rethrown.
    /// </summary>
    internal static FieldInfo GetField(this Type type, string name, BindingFlags bindingAttr, bool removeHidden)
    {
        FieldInfo expected = null;

        try
        {
            // try to get the field
            expected = type.GetField(name, bindingAttr);
        }
        catch (AmbiguousMatchException)
        {
            // if not removing hidden, rethrow
            if (!removeHidden)
                throw;

            // get matching fields
            var properties = type.GetFields(bindingAttr).Where(i => i.Name.Equals(name)).ToList();

            // get matching types
            var declaringTypeList = properties.Select(i => i.DeclaringType).ToList();

            // default value
            var declaringType = type;

            // loop by parent class
            while (declaringType != typeof(object) && declaringType != null)
            {
                // A field hidden with "new" in a derived type is found here before the base field
                // with the same name.
                if (declaringTypeList.Any(i => i == declaringType))
                {
                    // set the current type
                    expected = properties.Single(i => i.DeclaringType == declaringType);
                    break;
                }

                declaringType = declaringType.BaseType;
            }
        }

        // return
        return expected;
    }

    #endregion

    #endregion
}
