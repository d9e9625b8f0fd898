/*
 * Property and field lookups that, when asked, settle ambiguity from member hiding by choosing the
 * member declared on the most derived type in the hierarchy.
 */
using System;
using System.Linq;
using System.Reflection;

static class ReflectionExtensions
{
    internal static PropertyInfo GetProperty(this Type type, string name, BindingFlags bindingAttr, bool removeHidden)
    {
        PropertyInfo property = null;

        try
        {
#pragma warning disable IDE1006 // Naming Styles
            property = type.GetProperty(name, bindingAttr);
#pragma warning restore IDE1006 // Naming Styles
        }
#pragma warning disable CA1031 // Do not catch general exception types
        catch (AmbiguousMatchException)
        {
            // Without removeHidden the ambiguity is passed to the caller unchanged.
            if (!removeHidden)
            {
                throw;
            }

            // All same-named members visible under the given flags, each tagged with the type that
            // declares it.
            var properties = type.GetProperties(bindingAttr).Where(i => i.Name.Equals(name)).ToList();
            var declaringTypes = properties.Select(i => i.DeclaringType).ToList();

            // Walks from the starting type toward its bases, so when Derived hides Base's Value,
            // Derived is met first and its member is chosen.
            while (type != typeof(object) && type != null)
            {
                if (declaringTypes.Any(i => i == type))
                {
                    // Single throws if this type itself declares more than one match.
                    property = properties.Single(i => i.DeclaringType == type);
                    break;
                }

                type = type.BaseType;
            }
        }
#pragma warning restore CA1031 // Do not catch general exception types

        // Stays null when the plain lookup finds nothing or the walk ends without a declaring
        // type.
        return property;
    }

    internal static FieldInfo GetField(this Type type, string name, BindingFlags bindingAttr, bool removeHidden)
    {
        FieldInfo field = null;

        try
        {
            field = type.GetField(name, bindingAttr);
        }
#pragma warning disable CA1031 // Do not catch general exception types
        catch (AmbiguousMatchException)
        {
            // As in GetProperty, the ambiguity is rethrown unless hidden members are to be
            // removed.
            if (!removeHidden)
            {
                throw;
            }

            var fields = type.GetFields(bindingAttr).Where(i => i.Name.Equals(name)).ToList();
            var declaringTypes = fields.Select(i => i.DeclaringType).ToList();

            // Picks the field from the most derived declaring type, so a field hidden with new in
            // a subclass wins over the base one.
            while (type != typeof(object) && type != null)
            {
                if (declaringTypes.Any(i => i == type))
                {
                    field = fields.Single(i => i.DeclaringType == type);
                    break;
                }

                type = type.BaseType;
            }
        }
#pragma warning restore CA1031 // Do not catch general exception types

        return field;
    }
}
