/*
 * Builds compiled delegates that read, write or invoke members of objects whose type is known only
 * at run time, by assembling System.Linq.Expressions trees and compiling them. A member path
 * arrives in one of three forms: a MemberMapping walked by BuildExpression, an explicit MemberInfo
 * chain, or a dotted string walked by CompileMemberToMEmberExpression. Getters and setters consult
 * the shared BulkOperationManager.ValueConverters lookup, keyed by the final member type, so a
 * registered IBulkValueConverter can translate values on the way out (ConvertToProvider) or in
 * (ConvertFromProvider). Every delegate takes its target as object and casts it to the given type
 * first, so an instance of another type fails with an InvalidCastException at invocation.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.Accessors;

/// <summary>
/// Each public factory compiles a fresh delegate per call and nothing is cached here, so callers
/// that reuse a delegate must keep it themselves.
/// </summary>
internal static class AccessorFactory
{
    /// <summary>
    /// The untyped overloads here and below pass object as the generic argument, so the member
    /// value is boxed on return or accepted as object on assignment.
    /// </summary>
    public static Func<object, object> CreateGetter(Type type, MemberMapping members)
    {
        return CreateGetter<object>(type, members);
    }

    public static Func<object, object> CreateGetter(Type type, params MemberInfo[] members)
    {
        return CreateGetter<object>(type, members);
    }

    /// <summary>
    /// Builds obj =&gt; (TReturn)converter(((type)obj).seg1.seg2...), with the converter step
    /// present only when one is registered for the type of the last segment. For example, with a
    /// converter registered for DateTime and a path ending in a DateTime property, the delegate
    /// returns whatever ConvertToProvider produces, cast to TReturn.
    /// </summary>
    public static Func<object, TReturn> CreateGetter<TReturn>(Type type, MemberMapping members)
    {
        Expression expression;

        ParameterExpression p = Expression.Parameter(typeof(object), "obj");
        expression = Expression.Convert(p, type);

        expression = BuildExpression(expression, members);

        // A null ValueConverters table means no conversion. The lookup happens once while the tree
        // is built and the converter is captured as a constant, so converters registered after
        // compilation do not affect this delegate.
        if (BulkOperationManager.ValueConverters != null)
        {
            if (BulkOperationManager.ValueConverters.TryGetValue(expression.Type, out var converter))
            {
                MethodInfo genericHelper = typeof(IBulkValueConverter).GetMethod("ConvertToProvider");

                // ConvertToProvider receives the value boxed to object, so value-type members are
                // boxed before they reach the converter.
                expression = Expression.Call(Expression.Constant(converter), genericHelper,
                    Expression.Convert(expression, typeof(object)));
            }
        }

        return Expression.Lambda<Func<object, TReturn>>(Expression.Convert(expression, typeof(TReturn)), p).Compile();
    }

    /// <summary>
    /// Has the same shape as the MemberMapping overload, but the path is an explicit member chain.
    /// Any MemberInfo that is not a PropertyInfo is cast to FieldInfo, so passing a method or
    /// another member kind throws an InvalidCastException while the tree is built.
    /// </summary>
    public static Func<object, TReturn> CreateGetter<TReturn>(Type type, params MemberInfo[] members)
    {
        // An empty array is rejected because there would be no member to read.
        if( (members.Length > 0 ? 1 : 0) == 0)
        {
            throw new InvalidOperationException("Atleast one members must be declared.");
        }

        Expression expression;

        ParameterExpression p = Expression.Parameter(typeof(object), "obj");
        expression = Expression.Convert(p, type);

        for (int i = 0; i < members.Length; i++)
        {
            MemberInfo member = members[i];
            expression = member is PropertyInfo ? Expression.Property(expression, (PropertyInfo)member) : Expression.Field(expression, (FieldInfo)member);
        }

        if (BulkOperationManager.ValueConverters != null)
        {
            if (BulkOperationManager.ValueConverters.TryGetValue(expression.Type, out var converter))
            {
                MethodInfo genericHelper = typeof(IBulkValueConverter).GetMethod("ConvertToProvider");

                expression = Expression.Call(Expression.Constant(converter), genericHelper,
                    Expression.Convert(expression, typeof(object)));
            }
        }

        return Expression.Lambda<Func<object, TReturn>>(Expression.Convert(expression, typeof(TReturn)), p).Compile();
    }

    public static Action<object, object> CreateSetter(Type type, MemberMapping members)
    {
        return CreateSetter<object>(type, members);
    }

    public static Action<object, object> CreateSetter(Type type, params MemberInfo[] members)
    {
        return CreateSetter<object>(type, members);
    }

    /// <summary>
    /// Produces (obj, value) =&gt; ((type)obj).path = converted value. When TValue already equals
    /// the member type, the value is assigned as is and no converter is looked up, unlike the
    /// getters, which always look one up.
    /// </summary>
    public static Action<object, TValue> CreateSetter<TValue>(Type type, MemberMapping members)
    {
        Expression leftExpression;
        Expression rightExpression;

        ParameterExpression p = Expression.Parameter(typeof(object), "obj");
        MethodInfo method;

        // left expression ex: (x.AA.CC.PP)
        leftExpression = Expression.Convert(p, type);

        leftExpression = BuildExpression(leftExpression, members);

        ParameterExpression value = Expression.Parameter(typeof(TValue), "value");
        rightExpression = value;

        // A converter registered for the member type takes priority. Otherwise int, uint, long,
        // ulong and their nullable forms go through System.Convert, which accepts any
        // IConvertible, so a boxed long 5 stores 5 into an int member. Every other type gets a
        // plain cast.
        if (typeof(TValue) != leftExpression.Type)
        {
            if (BulkOperationManager.ValueConverters != null
                && BulkOperationManager.ValueConverters.TryGetValue(leftExpression.Type, out var converter))
            {
                // ConvertFromProvider receives the target member type as a constant together with
                // the incoming value, and its result is cast back to that type.
                method = typeof(IBulkValueConverter).GetMethod("ConvertFromProvider");

                rightExpression = Expression.Convert(Expression.Call(Expression.Constant(converter), method,
                            Expression.Constant(leftExpression.Type),
                            rightExpression),
                        leftExpression.Type);
            }
            else
            {
                if (leftExpression.Type == typeof(int) || leftExpression.Type == typeof(int?))
                {
                    // For an int? target this call yields an int, which is then cast to int?; a
                    // null value becomes 0, not null.
                    rightExpression = Expression.Convert(Expression.Call(typeof(Convert).GetMethod("ToInt32", [typeof(object)]), rightExpression), leftExpression.Type);
                }
                else if (leftExpression.Type == typeof(uint) || leftExpression.Type == typeof(uint?))
                {
                    rightExpression = Expression.Convert(Expression.Call(typeof(Convert).GetMethod("ToUInt32", [typeof(object)]), rightExpression), leftExpression.Type);
                }
                else
                if (leftExpression.Type == typeof(long) || leftExpression.Type == typeof(long?))
                {
                    rightExpression = Expression.Convert(Expression.Call(typeof(Convert).GetMethod("ToInt64", [typeof(object)]), rightExpression), leftExpression.Type);
                }
                else if (leftExpression.Type == typeof(ulong) || leftExpression.Type == typeof(ulong?))
                {
                    rightExpression = Expression.Convert(Expression.Call(typeof(Convert).GetMethod("ToUInt64", [typeof(object)]), rightExpression), leftExpression.Type);
                }
                else
                {
                    rightExpression = Expression.Convert(value, leftExpression.Type);
                }
            }
        }

        // For targets outside the nullable integer family, a null incoming value bypasses the
        // converter and numeric paths and is cast straight to the member type, so a reference-type
        // member is set to null without the converter being called. For int?, uint?, long? and
        // ulong?, the System.Convert path runs unconditionally.
        if (typeof(TValue) != leftExpression.Type
            && leftExpression.Type != typeof(int?)
            && leftExpression.Type != typeof(uint?)
            && leftExpression.Type != typeof(long?)
            && leftExpression.Type != typeof(ulong?)
        )
        {
            var condition = Expression.Equal(value, Expression.Constant(null));
            var convert1 = Expression.Assign(leftExpression, Expression.Convert(value, leftExpression.Type));
            var convert2 = Expression.Assign(leftExpression, Expression.Convert(rightExpression, leftExpression.Type));
            leftExpression = Expression.IfThenElse(condition, convert1, convert2);
        }
        else
        {
            leftExpression = Expression.Assign(leftExpression, rightExpression);
        }

        return Expression.Lambda<Action<object, TValue>>(leftExpression, p, value).Compile();
    }

    /// <summary>
    /// Unlike the MemberMapping overload, this one has no System.Convert numeric path and no null
    /// check. When TValue differs from the member type it uses a registered converter if there is
    /// one, otherwise a direct cast, so storing a boxed long into an int member throws
    /// InvalidCastException at invocation.
    /// </summary>
    public static Action<object, TValue> CreateSetter<TValue>(Type type, params MemberInfo[] members)
    {
        if ((members.Length > 0 ? 1 : 0) == 0)
        {
            throw new InvalidOperationException("Atleast one members must be declared.");
        }

        Expression leftExpression;
        Expression rightExpression;

        ParameterExpression p = Expression.Parameter(typeof(object), "obj");

        // left expression ex: (x.AA.CC.PP)
        leftExpression = Expression.Convert(p, type);
        for (int i = 0; i < members.Length; i++)
        {
            MemberInfo member = members[i];
            leftExpression = member is PropertyInfo ? Expression.Property(leftExpression, (PropertyInfo)member) : Expression.Field(leftExpression, (FieldInfo)member);
        }

        ParameterExpression value = Expression.Parameter(typeof(TValue), "value");
        rightExpression = value;

        if (typeof(TValue) != leftExpression.Type)
        {
            if (BulkOperationManager.ValueConverters != null
                && BulkOperationManager.ValueConverters.TryGetValue(leftExpression.Type, out var converter))
            {
                MethodInfo genericHelper = typeof(IBulkValueConverter).GetMethod("ConvertFromProvider");

                rightExpression = Expression.Convert(Expression.Call(Expression.Constant(converter), genericHelper,
                            Expression.Constant(leftExpression.Type),
                            rightExpression),
                        leftExpression.Type);
            }
            else
            {
                rightExpression = Expression.Convert(value, leftExpression.Type);
            }
        }

        leftExpression = Expression.Assign(leftExpression, rightExpression);

        return Expression.Lambda<Action<object, TValue>>(leftExpression, p, value).Compile();
    }

    /// <summary>
    /// CreateMethodCaller
    /// </summary>
    public static Func<object, object[], TReturn> CreateMethodCaller<TReturn>(Type type, string path, params Type[] paramTypes)
    {
        // Only the first dot-separated segment of path is used, and only the text before its first
        // '(' names the method, so "Fire(x).Other" calls Fire. The method is called with one
        // argument cast to paramTypes[0], so paramTypes must hold at least one entry and the array
        // passed at invocation must hold at least one element.
        if (string.IsNullOrEmpty(path))
        {
            throw new InvalidOperationException("Invalid path, at least one member must be declared");
        }

        var members = path.Split('.');
        string methodName;

        ParameterExpression targetObject, passedParameters;
        Expression exp;
        List<Expression> arguments;
        UnaryExpression convertedParameter;

        // convert target to (System.("YOUR_PATH_DECLARED") ('target')
        targetObject = Expression.Parameter(typeof(object), "obj");
        exp = Expression.Convert(targetObject, type);

        /* build an array containing the args passed to the trigger method.
		* Only the first argument los taken into account*/
        arguments = new List<Expression>();

        methodName = members[0].Substring(0, members[0].IndexOf_InvariantCulture_Core("("));

        passedParameters = Expression.Parameter(typeof(object[]), "params");
        convertedParameter = Expression.Convert(Expression.ArrayIndex(passedParameters, Expression.Constant(0)), paramTypes[0]);
        arguments.Add(convertedParameter);

        // Expression.Call with a method name searches type for a method that accepts the converted
        // argument. A missing or ambiguous match throws InvalidOperationException when the caller
        // is built, not when it is invoked.
        exp = Expression.Call(exp, methodName, null, arguments.ToArray());

        if (typeof(TReturn) != typeof(object))
        {
            exp = Expression.Convert(exp, typeof(TReturn));
        }

        return Expression.Lambda<Func<object, object[], TReturn>>(exp, targetObject, passedParameters).Compile();
    }

    /// <summary>
    /// Create a setter from a given member.
    /// <code>
    /// e.x.: Account.Name;
    /// Where: Account is the Object
    /// and Name is the Property
    /// </code>
    /// <exception cref="System.InvalidOperationException"><paramref name="memberString"/> cannot be <c>null</c> or empty</exception>
    /// </summary>
    public static Action<object, object> CreateSetMemberFromMemberExpression(Type objType, string memberString)
    {
        // A path such as "Order.Lines.[0].Price" is split on dots and each segment is walked in
        // turn, so the indexer and alternative-name syntax of CompileMemberToMEmberExpression
        // works in any segment. The incoming value is cast to the final member type with no
        // converter or numeric conversion.
        if (string.IsNullOrEmpty(memberString))
        {
            throw new InvalidOperationException("Invalid path, at least one member must be declared");
        }

        var parameters = memberString.Split('.');

        ParameterExpression obj = Expression.Parameter(typeof(object), "obj");
        Expression memberCalled = Expression.Convert(obj, objType);
        ParameterExpression value = Expression.Parameter(typeof(object), "value");

        memberCalled = CompileMemberToMEmberExpression(memberCalled, parameters);
        var valueCalled = Expression.Convert(value, memberCalled.Type);

        return Expression.Lambda<Action<object, object>>(Expression.Assign(memberCalled, valueCalled), obj, value).Compile();
    }

    /// <summary>
    /// Walks the mapping's SegmentList in order and applies only sections whose Kind is
    /// ExecutionPhase.Member; sections of other kinds leave the expression unchanged.
    /// </summary>
    public static Expression BuildExpression(Expression memberCalled, MemberMapping members)
    {
        foreach (ContentSection section in members.SegmentList)
        {
            if (section.Kind == ExecutionPhase.Member)
            {
                // When the current expression's static type implements IDictionary<string,
                // object>, the segment name is used as a key through the Item indexer instead of a
                // member lookup. The result is typed object, so the next segment is resolved
                // against object unless that type is itself such a dictionary.
                if (typeof(IDictionary<string, object>).IsAssignableFrom(memberCalled.Type))
                {
                    // The cast makes the Item lookup run against the interface, so the key goes
                    // through the IDictionary<string, object> indexer.
                    memberCalled = Expression.Convert(memberCalled, typeof(IDictionary<string, object>));
                    var key = Expression.Constant(section.Name, typeof(string));
                    memberCalled = Expression.Property(memberCalled, "Item", key);
                    continue;
                }

                memberCalled = AccessorHelper.PropertyOrField(memberCalled, section.Name);
            }
        }
        return memberCalled;
    }


    /// <summary>
    /// Each string is one segment: "[...]" reads an indexer, "A|B" picks the first of several names
    /// that exists, and anything else is a plain member name. An empty parameters array returns
    /// memberCalled unchanged.
    /// </summary>
    public static Expression CompileMemberToMEmberExpression(Expression memberCalled, params string[] parameters)
    {
        foreach (string parameter in parameters)
        {
            if (parameter.Contains("["))
            {
                // The indexer used is the first property with index parameters among those
                // reflection returns, public or not; the bracket contents do not choose between
                // several indexers.
                string indexerName = null;

                foreach (var prop in memberCalled.Type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (prop.GetIndexParameters().Length > 0)
                    {
                        indexerName = prop.Name;
                        break;
                    }
                }

                // The first and last characters of the segment are dropped, so "[2]" gives "2" and
                // "['id']" gives "'id'".
                var param = parameter.Substring(1, parameter.Length - 2);

                // If a quote is present the key is passed as a string with the surrounding quotes
                // removed, e.g. "a"; otherwise the text must parse as an int.
                if (param.Contains("\"") || param.Contains("'"))
                {
                    memberCalled = Expression.Property(memberCalled, indexerName, Expression.Constant(param.Trim('"', '\'')));
                }
                else
                {
                    // Convert.ToInt32 parses with the current culture and throws FormatException
                    // for non-numeric text such as "[x]".
                    memberCalled = Expression.Property(memberCalled, indexerName, Expression.Constant(Convert.ToInt32(param)));
                }
            }
            else if (parameter.Contains("|"))
            {
                // The alternatives are tried left to right, checking for a property before a field
                // for each name, so "Title|Name" uses Title when it exists. If no name matches,
                // the segment is skipped and the expression stays unchanged.
                foreach (var par in parameter.Split('|'))
                {
                    if (memberCalled.Type.GetProperty(par,
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static) != null)
                    {
                        memberCalled = Expression.Property(memberCalled, par);
                        break;
                    }
                    else if (memberCalled.Type.GetField(par,
                                 BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static) != null)
                    {
                        memberCalled = Expression.Field(memberCalled, par);
                        break;
                    }
                }
            }
            else
            {
                // Plain segments are resolved by AccessorHelper.PropertyOrField against the
                // current expression's type.
                memberCalled = AccessorHelper.PropertyOrField(memberCalled, parameter);
            }
        }
        return memberCalled;
    }

}
