#if !NET35

using System;
using System.Data.Entity;
using System.Reflection;

internal static class ReflectionExtensions
{
    /// <summary>
    /// Search a field recursively (include parent class)
    /// </summary>
    /// <param name="type">The type (class)</param>
    /// <param name="name">The field name</param>
    /// <param name="bindingAttr">The Flags use to find the field</param>
    /// <param name="recursif">Search recursively the field into all parent class</param>
    internal static FieldInfo GetField(this Type type, string name, BindingFlags bindingAttr, bool recursif)
    {
        if (recursif == false)
            return type.GetField(name, bindingAttr);

        var field = type.GetField(name, bindingAttr);

        if (field == null)
            if (type != typeof(object))
                field = GetField(type.BaseType, name, bindingAttr, true);

        return field;
    }

    /// <summary>
    /// Search a property recursively (include parent class)
    /// </summary>
    internal static PropertyInfo GetProperty(this Type type, string name, BindingFlags bindingAttr, bool recursif)
    {
        var property = type.GetProperty(name, bindingAttr);

        if (property == null && recursif && type != typeof(object) && type.BaseType != null)
            property = GetProperty(type.BaseType, name, bindingAttr, true);

        return property;
    }
}
#endif
