/*
 * Finds a field by name, optionally climbing the base-type chain until it finds the field or
 * reaches object.
 */
using System;
using System.Reflection;

namespace Z.EntityFramework.Extensions
{
    internal static class TypeReflectionExtensions
    {
        internal static FieldInfo GetField(this Type type, string name, BindingFlags bindingAttr, bool recursif)
        {
            if (!recursif)
            {
                return type.GetField(name, bindingAttr);
            }

            var typeFound = type.GetField(name, bindingAttr);
            // Recursion stops at object, whose BaseType is null; the result is null if no type in
            // the chain has the field.
            if (typeFound == null && type != typeof (object))
            {
                typeFound = type.BaseType.GetField(name, bindingAttr, true);
            }

            return typeFound;
        }
    }
}
