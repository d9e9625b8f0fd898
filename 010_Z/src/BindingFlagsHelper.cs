using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// Type and member checks that depend on the binding flags of a context, and the C# spelling of a
/// type for error messages.
/// </summary>
internal static class BindingFlagsHelper
{
    /// <summary>
    /// Whether a registered type can be used as a type under these flags: public types always,
    /// other types only when NonPublic is set.
    /// </summary>
    internal static bool IsImportedType(Type type, BindingFlags bindingFlags)
    {
        return type.IsPublic || type.IsNestedPublic || (bindingFlags & BindingFlags.NonPublic) == BindingFlags.NonPublic;
    }

    /// <summary>
    /// Whether a name resolved to this type can be used as a static receiver: the type must be
    /// usable and have a static member (an enum value, a static method...) under these flags.
    /// </summary>
    internal static bool IsResolvable(Type type, BindingFlags bindingFlags)
    {
        return IsImportedType(type, bindingFlags) && type.GetMembers(BindingFlags.Static | (bindingFlags & ~BindingFlags.Instance)).Length > 0;
    }

    /// <summary>The type of a field, property, event or method result.</summary>
    internal static Type GetMemberType(MemberInfo member)
    {
        switch (member)
        {
            case FieldInfo field:
                return field.FieldType;
            case PropertyInfo property:
                return property.PropertyType;
            case MethodInfo method:
                return method.ReturnType;
            case EventInfo eventInfo:
                return eventInfo.EventHandlerType;
            default:
                return member as Type;
        }
    }

    /// <summary>A type as C# writes it: "int", "string?"... , "List&lt;int&gt;".</summary>
    internal static string FormatCode(Type type)
    {
        if (type == null)
            return "null";

        var underlyingType = Nullable.GetUnderlyingType(type);
        if (underlyingType != null)
            return FormatCode(underlyingType) + "?";

        if (type.IsArray)
            return FormatCode(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";

        if (type == typeof(object))
            return "object";

        if (!type.IsEnum)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return "bool";
                case TypeCode.Byte: return "byte";
                case TypeCode.Char: return "char";
                case TypeCode.Decimal: return "decimal";
                case TypeCode.Double: return "double";
                case TypeCode.Int16: return "short";
                case TypeCode.Int32: return "int";
                case TypeCode.Int64: return "long";
                case TypeCode.SByte: return "sbyte";
                case TypeCode.Single: return "float";
                case TypeCode.String: return "string";
                case TypeCode.UInt16: return "ushort";
                case TypeCode.UInt32: return "uint";
                case TypeCode.UInt64: return "ulong";
            }
        }

        if (type.IsGenericType)
            return type.Name.Substring(0, type.Name.IndexOf('`')) + "<" + string.Join(", ", type.GetGenericArguments().Select(FormatCode)) + ">";

        return type.Name;
    }
}
