/*
 * Wraps reflection and expression-tree calls as Type extension methods that map types to TypeCode
 * values, build dynamic expressions, collect interfaces and test assignability, including implicit
 * operators. A static table maps the built-in types to their TypeCode, and GetTypeCode falls back
 * to an enum's underlying type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

internal static class TypeHelper
{
    private static readonly Dictionary<Type, TypeCode> typeCodes = new Dictionary<Type, TypeCode>()
    {
        { typeof(bool), TypeCode.Boolean },
        { typeof(byte), TypeCode.Byte },
        { typeof(char), TypeCode.Char },
        { typeof(DateTime), TypeCode.DateTime },
        { typeof(decimal), TypeCode.Decimal },
        { typeof(double), TypeCode.Double },
        { typeof(short), TypeCode.Int16 },
        { typeof(int), TypeCode.Int32 },
        { typeof(long), TypeCode.Int64 },
        { typeof(object), TypeCode.Object },
        { typeof(sbyte), TypeCode.SByte },
        { typeof(float), TypeCode.Single },
        { typeof(string), TypeCode.String },
        { typeof(ushort), TypeCode.UInt16 },
        { typeof(uint), TypeCode.UInt32 },
        { typeof(ulong), TypeCode.UInt64 }
    };

    /// <summary>
    /// Both helpers forward to DynamicExpression.Dynamic with one or two arguments, which the
    /// binder resolves at run time.
    /// </summary>
    public static Expression MakeDynamicUnary(CallSiteBinder binder, Type returnType, Expression argument)
    {
        return DynamicExpression.Dynamic(binder, returnType, argument);
    }

    public static Expression MakeDynamicBinary(CallSiteBinder binder, Type returnType, Expression argument0, Expression argument1)
    {
        return DynamicExpression.Dynamic(binder, returnType, argument0, argument1);
    }

    /// <summary>
    /// Walks the interfaces breadth-first. Each round adds the current interfaces and gathers their
    /// own interfaces, keeping only unseen ones for the next round, and it stops when none remain.
    /// The result also contains thisType itself.
    /// </summary>
    public static HashSet<Type> GetAllInterfaces(this Type thisType)
    {
        HashSet<Type> allInterfaces = new HashSet<Type>();

        allInterfaces.Add(thisType);

        List<Type> interfaces = thisType.GetWideningTypes().ToList();

        do
        {
            var newInterfaces = new List<Type>();
            foreach (var currentInterface in interfaces)
            {
                allInterfaces.Add(currentInterface);
                newInterfaces.AddRange(currentInterface.GetWideningTypes().ToList());
            }
            interfaces = new List<Type>();
            foreach (var newInterface in newInterfaces)
            {
                if (!allInterfaces.Contains(newInterface))
                    interfaces.Add(newInterface);
            }
        } while (interfaces.Count() > 0);

        return allInterfaces;
    }

    public static Type BuildType(this TypeBuilder thisTypeBuilder)
    {
        return thisTypeBuilder.CreateTypeInfo().AsType();
    }

    public static Type[] GetGenericArguments(this Type thisType)
    {
        // GenericTypeArguments holds only closed arguments, so a generic type definition such as
        // List<> gives an empty array.
        return thisType.GetTypeInfo().GenericTypeArguments;
    }

    public static Type[] GetWideningTypes(this Type thisType)
    {
        return thisType.GetInterfaces();
    }

    /// <summary>
    /// Inside this method the instance Type.IsAssignableFrom is chosen over this extension, so
    /// there is no recursion. Failing that, a public static op_Implicit on convertToType that
    /// returns exactly thisType counts as assignable.
    /// </summary>
    public static bool IsAssignableFrom(this Type thisType, Type convertToType)
    {
        if (thisType.IsAssignableFrom(convertToType))
            return true;

        var methods = convertToType.GetMethods(BindingFlags.Static | BindingFlags.Public);
        return methods.Any(m => m.Name == "op_Implicit" && m.ReturnType == thisType);
    }

    public static bool IsEnumType(this Type thisType)
    {
        return thisType.GetTypeInfo().IsEnum;
    }

    public static bool IsGenericType(this Type thisType)
    {
        return thisType.GetTypeInfo().IsGenericType;
    }

    public static bool IsValueType(this Type thisType)
    {
        return thisType.GetTypeInfo().IsValueType;
    }

    public static bool IsPrimitiveType(this Type thisType)
    {
        return thisType.GetTypeInfo().IsPrimitive;
    }

    /// <summary>
    /// null gives Empty, and a type in the table gives its own code. An enum gives the code of its
    /// underlying type, so an int-based enum gives Int32, and anything else gives Object.
    /// </summary>
    public static TypeCode GetTypeCode(this Type thisType)
    {
        if (thisType == null)
            return TypeCode.Empty;

        if (typeCodes.TryGetValue(thisType, out TypeCode code))
            return code;

        if (thisType.GetTypeInfo().IsEnum)
        {
            thisType = Enum.GetUnderlyingType(thisType);

            if (typeCodes.TryGetValue(thisType, out code))
                return code;
        }

        return TypeCode.Object;
    }

    /// <summary>
    /// The instance ParameterInfo.IsDefined is picked over this extension, so the call goes
    /// straight to reflection.
    /// </summary>
    public static bool IsDefined(this ParameterInfo thisParameterInfo, Type attributeType, bool inherit)
    {
        return thisParameterInfo.IsDefined(attributeType, inherit);
    }
}
