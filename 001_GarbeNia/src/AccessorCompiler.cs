/*
 * Builds compiled delegates that read, write or call members on objects typed only as object, by
 * composing expression trees and compiling them once per builder call. Each builder casts the
 * object parameter to the given type, then walks a member chain taken from a column map's
 * segments, an explicit member array or a dotted path string. Getters pass the final value through
 * a bulk value converter registered for its type, and typed setters apply the reverse conversion,
 * so both depend on the shared BulkOperationManager.ValueConverts table. The object-typed getter
 * and setter entry points forward to their generic counterparts with T as object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.Accessors;

internal static class AccessorCompiler
{
    /// <summary>
    /// Forwards with T as object, so value-type results come back boxed.
    /// </summary>
    public static Func<object, object> CreateGetter(Type type, ColumnMap columnInfo)
    {
        return CreateTypedGetter<object>(type, columnInfo);
    }

    public static Func<object, object> CreateGetterFromMembers(Type type, params MemberInfo[] members)
    {
        return CreateTypedGetterFromMembers<object>(type, members);
    }

    public static Func<object, T> CreateTypedGetter<T>(Type type, ColumnMap columnInfo)
    {
        var obj = Expression.Parameter(typeof(object), "obj");

        // Member lookups below resolve against this cast type; an object of another type passed at
        // call time makes the compiled delegate throw InvalidCastException.
        var result = (Expression)Expression.Convert(obj, type);

        result = ApplyPropertyPath(result, columnInfo);

        // The converter lookup is keyed by the type at the end of the path. The value is boxed for
        // ConvertToProvider, and the provider's result is then cast to T.
        if (BulkOperationManager.ValueConverts != null)
        {
            if (BulkOperationManager.ValueConverts.TryGetValue(result.Type, out var converter))
            {
                var method = typeof(IBulkValueConverter).GetMethod(nameof(IBulkValueConverter.ConvertToProvider));
                result = Expression.Call(Expression.Constant(converter), method, Expression.Convert(result, typeof(object)));
            }
        }

        // The outer Convert boxes value types when T is object and casts or unboxes otherwise.
        // Compile runs here once, not on each invocation of the returned delegate.
        return Expression.Lambda<Func<object, T>>(Expression.Convert(result, typeof(T)), obj).Compile();
    }

    public static Func<object, T> CreateTypedGetterFromMembers<T>(Type type, params MemberInfo[] members)
    {
        // Rejects an empty chain before members[0] is read below.
        if (members.Length == 0)
        {
            throw new InvalidOperationException("Atleast one members must be declared.");
        }

        var obj = Expression.Parameter(typeof(object), "obj");

        var result = (Expression)Expression.Convert(obj, type);

        var i = 0;
        var item = members[0];
        // Each step reads from the previous step's result, so members {Address, City} build
        // ((Type)obj).Address.City. Any member that is not a PropertyInfo is cast to FieldInfo, so
        // other MemberInfo kinds throw InvalidCastException while the tree is built.
        for (; true;)
        {
            result = item is PropertyInfo ? Expression.Property(result, (PropertyInfo)item) : Expression.Field(result, (FieldInfo)item);

            i++;

            if (i >= members.Length)
            {
                break;
            }

            item = members[i];
        }

        // Same converter step as in CreateTypedGetter, keyed by the last member's type.
        if (BulkOperationManager.ValueConverts != null)
        {
            if (BulkOperationManager.ValueConverts.TryGetValue(result.Type, out var converter))
            {
                var method = typeof(IBulkValueConverter).GetMethod(nameof(IBulkValueConverter.ConvertToProvider));
                result = Expression.Call(Expression.Constant(converter), method, Expression.Convert(result, typeof(object)));
            }
        }

        return Expression.Lambda<Func<object, T>>(Expression.Convert(result, typeof(T)), obj).Compile();
    }

    public static Action<object, object> CreateSetter(Type type, ColumnMap columnInfo)
    {
        return CreateTypedSetter<object>(type, columnInfo);
    }

    public static Action<object, object> CreateSetterFromMembers(Type type, params MemberInfo[] members)
    {
        return CreateTypedSetterFromMembers<object>(type, members);
    }

    public static Action<object, T> CreateTypedSetter<T>(Type type, ColumnMap columnInfo)
    {
        var obj = Expression.Parameter(typeof(object), "obj");
        var result = (Expression)Expression.Convert(obj, type);
        // The end of the path becomes the assignment target, so its last member must be writable.
        result = ApplyPropertyPath(result, columnInfo);
        var value = Expression.Parameter(typeof(T), "value");
        Expression convertedValue = value;

        // When T already equals the target type, the value is assigned as is. Otherwise a
        // registered converter takes precedence, then the four integer families go through
        // Convert, and any other type falls back to a plain cast.
        if (typeof(T) != result.Type)
        {
            if (BulkOperationManager.ValueConverts != null && BulkOperationManager.ValueConverts.TryGetValue(result.Type, out var converter))
            {
                var method = typeof(IBulkValueConverter).GetMethod(nameof(IBulkValueConverter.ConvertFromProvider));
                // ConvertFromProvider receives the target type as a constant together with the raw
                // value, and its object result is cast to the target type.
                convertedValue = Expression.Convert(Expression.Call(Expression.Constant(converter), method, Expression.Constant(result.Type), convertedValue), result.Type);
            }
            else if (result.Type == typeof(int) || result.Type == typeof(int?))
            {
                // Convert.ToInt32(object) accepts any IConvertible, so a boxed 42L or the string
                // "42" becomes 42, where unboxing a boxed long straight to int would throw. For
                // int? targets the int result is lifted by the cast further down.
                convertedValue = Expression.Call(typeof (Convert).GetMethod(nameof(Convert.ToInt32), [typeof (object)]), convertedValue);
            }
            else if (result.Type == typeof(uint) || result.Type == typeof(uint?))
            {
                convertedValue = Expression.Call(typeof (Convert).GetMethod(nameof(Convert.ToUInt32), [typeof (object)]), convertedValue);
            }
            else if (result.Type == typeof(long) || result.Type == typeof(long?))
            {
                convertedValue = Expression.Call(typeof (Convert).GetMethod(nameof(Convert.ToInt64), [typeof (object)]), convertedValue);
            }
            else if (result.Type == typeof(ulong) || result.Type == typeof(ulong?))
            {
                convertedValue = Expression.Call(typeof (Convert).GetMethod(nameof(Convert.ToUInt64), [typeof (object)]), convertedValue);
            }
            else
            {
                convertedValue = Expression.Convert(value, result.Type);
            }
        }

        // Nullable integer targets reached through a different T branch on null. With T object and
        // an int? property, a null value is cast straight to int? and stored as null, while a
        // boxed 7L goes through Convert.ToInt32 and is stored as 7.
        if (typeof(T) != result.Type && (result.Type == typeof(int?) || result.Type == typeof(uint?) || result.Type == typeof(long?) || result.Type == typeof(ulong?)))
        {
            var isNull = Expression.Equal(value, Expression.Constant(null));
            var assignNull = Expression.Assign(result, Expression.Convert(value, result.Type));
            var assignValue = Expression.Assign(result, Expression.Convert(convertedValue, result.Type));
            result = Expression.IfThenElse(isNull, assignNull, assignValue);
        }
        else
        {
            // Targets that need no null branch, including any target whose type equals T, get a
            // single assignment.
            result = Expression.Assign(result, convertedValue);
        }

        return Expression.Lambda<Action<object, T>>(result, obj, value).Compile();
    }

    public static Action<object, T> CreateTypedSetterFromMembers<T>(Type type, params MemberInfo[] members)
    {
        if (members.Length == 0)
        {
            throw new InvalidOperationException("Atleast one members must be declared.");
        }

        var obj = Expression.Parameter(typeof(object), "obj");

        var target = (Expression)Expression.Convert(obj, type);

        var i = 0;
        var item = members[0];

        // Builds the target chain exactly as CreateTypedGetterFromMembers does.
        for (; true;)
        {
            target = item is PropertyInfo ? Expression.Property(target, (PropertyInfo)item) : Expression.Field(target, (FieldInfo)item);

            i++;

            if (i >= members.Length)
            {
                break;
            }

            item = members[i];
        }

        var value = Expression.Parameter(typeof(T), "value");
        Expression convertedValue = value;

        // This ladder has only the converter and a plain cast, with no Convert.ToInt32-style
        // widening, so with T object a boxed long assigned to an int member throws
        // InvalidCastException when unboxed.
        if (typeof(T) != target.Type)
        {
            if (BulkOperationManager.ValueConverts != null && BulkOperationManager.ValueConverts.TryGetValue(target.Type, out var converter))
            {
                var method = typeof(IBulkValueConverter).GetMethod(nameof(IBulkValueConverter.ConvertFromProvider));
                convertedValue = Expression.Convert(Expression.Call(Expression.Constant(converter), method, Expression.Constant(target.Type), convertedValue), target.Type);
            }
            else
            {
                convertedValue = Expression.Convert(value, target.Type);
            }
        }

        target = Expression.Assign(target, convertedValue);

        return Expression.Lambda<Action<object, T>>(target, obj, value).Compile();
    }

    public static Func<object, object[], T> CreateMethodCaller<T>(Type type, string name, params Type[] parameterTypes)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new InvalidOperationException("Invalid path, at least one member must be declared");
        }

        // Only the first dotted segment is used, and everything from "(" onward is cut off, so
        // "Add(x)" calls Add.
        var members = name.Split('.');

        var obj = Expression.Parameter(typeof(object), "obj");
        var param = Expression.Parameter(typeof(object[]), "params");

        var call = new List<Expression>();
        // The call always receives exactly one argument: params[0] cast to parameterTypes[0].
        // Further array entries and parameter types are not read.
        call.Add(Expression.Convert(Expression.ArrayIndex(param, Expression.Constant(0)), parameterTypes[0]));

        var target = Expression.Convert(obj, type);

        var method = members[0].Substring(0, CoreExtensions.IndexOf_InvariantCulture_Core(members[0], "("));
        // Passing the name with null type arguments makes Expression.Call pick the instance method
        // on the cast type by name and argument type; it throws while the tree is built if none or
        // more than one matches.
        var result = Expression.Call(target, method, null, call.ToArray());

        if (typeof(T) == typeof(object))
        {
            return Expression.Lambda<Func<object, object[], T>>(result, obj, param).Compile();
        }
        else
        {
            // For any T other than object, the method's result is explicitly cast or unboxed to T.
            return Expression.Lambda<Func<object, object[], T>>(Expression.Convert(result, typeof(T)), obj, param).Compile();
        }
    }

    public static Action<object, object> CreateSetterFromPath(Type type, string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new InvalidOperationException("Invalid path, at least one member must be declared");
        }

        var members = name.Split('.');

        var obj = Expression.Parameter(typeof(object), "obj");

        Expression result = Expression.Convert(obj, type);

        // Each dotted segment is resolved by ApplyPathParts, which also handles bracketed keys and
        // "|" alternatives.
        result = ApplyPathParts(result, members);

        var value = Expression.Parameter(typeof(object), "value");

        // No converter or numeric widening is applied here, so the boxed value must cast or unbox
        // exactly to the target type.
        var convertedValue = Expression.Convert(value, result.Type);

        return Expression.Lambda<Action<object, object>>(Expression.Assign(result, convertedValue), obj, value).Compile();
    }

    public static Expression ApplyPropertyPath(Expression result, ColumnMap columnInfo)
    {
        // Only segments of kind Member extend the expression; every other kind is skipped.
        foreach (var detail in columnInfo.NodeItems)
        {
            if (detail.Kind != SegmentKind.Member)
            {
                continue;
            }

            // On a dictionary of string to object, such as an ExpandoObject, the segment name
            // becomes a key lookup through the Item indexer instead of a member access. The
            // resulting expression has type object.
            if (typeof(IDictionary<string, object>).IsAssignableFrom(result.Type))
            {
                result = Expression.Convert(result, typeof(IDictionary<string, object>));

                ConstantExpression constantKey;

                constantKey = Expression.Constant(detail.Name, typeof(string));
                result = Expression.Property(result, "Item", constantKey);
            }
            else
            {
                result = AccessorHelper.PropertyOrField(result, detail.Name);
            }
        }

        return result;
    }

    public static Expression ApplyPathParts(Expression result, string[] members)
    {
        foreach (var member in members)
        {
            // The whole segment is treated as a bracketed key: its first and last characters are
            // dropped. [2] gives the int key 2, and ['Key'] gives the string "Key". The indexer is
            // the first property on the current type that has index parameters, for example Item
            // on List<T>.
            if (member.Contains("["))
            {
                string indexerName = null;

                var properties = result.Type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

                for (int m = 0; m < properties.Length; m++)
                {
                    var property = properties[m];

                    if (property.GetIndexParameters().Length != 0)
                    {
                        indexerName = property.Name;
                        break;
                    }
                }

                ConstantExpression constantKey;

                var keyValue = member.Substring(1, member.Length - 2);

                if (keyValue.Contains("\"") || keyValue.Contains("'"))
                {
                    constantKey = Expression.Constant(keyValue.Trim('"', '\''), typeof(string));
                }
                else
                {
                    constantKey = Expression.Constant(Convert.ToInt32(keyValue), typeof(int));
                }

                result = Expression.Property(result, indexerName, constantKey);
            }
            else if (member.Contains("|")) // multiple properties or field
            {
                var alternatives = member.Split('|');

                foreach (var multiple in alternatives)
                {
                    if (result.Type.GetProperty(multiple, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static) != null)
                    {
                        result = Expression.Property(result, multiple);
                        break;
                    }
                    else if (result.Type.GetField(multiple, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static) != null)
                    {
                        result = Expression.Field(result, multiple);
                        break;
                    }
                }
            }
            else
            {
                result = AccessorHelper.PropertyOrField(result, member);
            }
        }

        return result;
    }
}
