using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.Accessors;

/// <summary>
/// Builds compiled delegates over a path of members. Each delegate takes the instance as object and
/// casts it to the given instance type, so passing an instance of another type throws
/// InvalidCastException when the delegate runs.
/// </summary>
internal static class ExpressionBuilder
{
    /// <summary>Returns a compiled lambda.</summary>
    /// <param name="instanceType">Type of the instance.</param>
    /// <param name="memberNames">The path of the member.</param>
    /// <returns>The compiled lamda.</returns>
    public static Func<object, object> BuildGetter(
        Type instanceType,
        PropertyPath memberNames)
    {
        // Getter whose result is typed as object, so value-type members come back boxed.
        return BuildGetter2<object>(instanceType, memberNames);
    }

    /// <summary>Returns a compiled lambda.</summary>
    /// <param name="instanceType">Type of the instance.</param>
    /// <param name="memberNames">The members to access.</param>
    /// <returns>The compiled lamda.</returns>
    public static Func<object, object> BuildGetterForMembers(
        Type instanceType,
        params MemberInfo[] memberNames)
    {
        return BuildGetterForMembers2<object>(instanceType, memberNames);
    }

    /// <summary>Returns a compiled lambda.</summary>
    /// <param name="instanceType">Type of the instance.</param>
    /// <param name="memberNames">The path of the member.</param>
    /// <returns>The compiled lamda.</returns>
    public static Func<object, T0> BuildGetter2<T0>(
        Type instanceType,
        PropertyPath memberNames)
    {
        // Convert object to type
        var obj = Expression.Parameter(typeof(object), "obj");
        // This cast happens each time the delegate is called, not when it is built.
        Expression body = Expression.Convert(obj, instanceType);

        // Simple member
        body = ResolveSegments(body, memberNames);

        // Convert
#pragma warning disable 618   // Disable obsolete method warning
        if (BulkOperationManager.ValueConverters != null && BulkOperationManager.ValueConverters.TryGetValue(body.Type, out var converter))
#pragma warning restore 618
        {
            var convertMethod = typeof(IBulkValueConverter).GetMethod("ConvertToProvider");
            // The member value is boxed to object before it is passed to ConvertToProvider.
            body = Expression.Call(Expression.Constant(converter), convertMethod, Expression.Convert(body, typeof(object)));
        }

        // Compile
        return Expression.Lambda<Func<object, T0>>(Expression.Convert(body, typeof(T0)), obj).Compile();
    }

    /// <summary>Returns a compiled lambda.</summary>
    /// <param name="instanceType">Type of the instance.</param>
    /// <param name="memberNames">The members to access.</param>
    /// <returns>The compiled lamda.</returns>
    public static Func<object, T0> BuildGetterForMembers2<T0>(
        Type instanceType,
        params MemberInfo[] memberNames)
    {
        // Convert object to type
        var obj = Expression.Parameter(typeof(object), "obj");
        Expression body = Expression.Convert(obj, instanceType);

        // An empty member list is rejected here. Otherwise the delegate would just return the
        // instance itself.
        if (memberNames.Length == 0)
            throw new InvalidOperationException("Atleast one members must be declared.");

        // Simple member
        for (var i = 0; i < memberNames.Length; i++)
        {
            var member = memberNames[i];

            // Property
            if (member is PropertyInfo)
            {
                body = Expression.Property(body, (PropertyInfo)member);
            }
            // Field
            else
            {
                // Any member that is not a PropertyInfo is cast to FieldInfo, so a MethodInfo or
                // other member type throws InvalidCastException here.
                body = Expression.Field(body, (FieldInfo)member);
            }
        }

        // Convert
#pragma warning disable 618   // Disable obsolete method warning
        if (BulkOperationManager.ValueConverters != null && BulkOperationManager.ValueConverters.TryGetValue(body.Type, out var converter))
#pragma warning restore 618
        {
            var convertMethod = typeof(IBulkValueConverter).GetMethod("ConvertToProvider");
            body = Expression.Call(Expression.Constant(converter), convertMethod, Expression.Convert(body, typeof(object)));
        }

        // Compile
        return Expression.Lambda<Func<object, T0>>(Expression.Convert(body, typeof(T0)), obj).Compile();
    }


    /// <summary>
    ///     Compiles the specified instance type.
    /// </summary>
    /// <param name="instanceType">Type of the instance.</param>
    /// <param name="memberNames">The path of the member.</param>
    /// <returns></returns>
    public static Action<object, object> BuildSetter(Type instanceType, PropertyPath memberNames)
    {
        // Setter taking an untyped value. The conversion branches in BuildSetter2 decide how that
        // value is coerced to the member type.
        return BuildSetter2<object>(instanceType, memberNames);
    }

    /// <summary>
    ///     Compiles the specified instance type.
    /// </summary>
    /// <param name="instanceType">Type of the instance.</param>
    /// <param name="memberNames">List of names of the members.</param>
    /// <returns></returns>
    public static Action<object, object> BuildSetterForMembers(Type instanceType, params MemberInfo[] memberNames)
    {
        return BuildSetterForMembers2<object>(instanceType, memberNames);
    }

    /// <summary>
    ///     Compiles the specified instance type.
    /// </summary>
    /// <typeparam name="T0">The type of the 0.</typeparam>
    /// <param name="instanceType">Type of the instance.</param>
    /// <param name="memberNames">The path of the member.</param>
    /// <returns></returns>
    public static Action<object, T0> BuildSetter2<T0>(Type instanceType, PropertyPath memberNames)
    {
        // Convert object to type
        var obj = Expression.Parameter(typeof(object), "obj");
        Expression body = Expression.Convert(obj, instanceType);

        // Simple member
        body = ResolveSegments(body, memberNames);

        var newValue = Expression.Parameter(typeof(T0), "value");
        Expression valueExpression = newValue;

        // Convert type
        if (typeof(T0) != body.Type)
        {
#pragma warning disable 618   // Disable obsolete method warning
            if (BulkOperationManager.ValueConverters != null && BulkOperationManager.ValueConverters.TryGetValue(body.Type, out var converter))
#pragma warning restore 618
            {
                var convertMethod = typeof(IBulkValueConverter).GetMethod("ConvertFromProvider");

                // ConvertFromProvider receives the member type along with the value. Its result is
                // cast back to that type so the assignment compiles.
                valueExpression = Expression.Convert(
                    Expression.Call(Expression.Constant(converter), convertMethod, Expression.Constant(body.Type), valueExpression), body.Type);
            }
            else if (body.Type == typeof(int) || body.Type == typeof(int?))
            {
                // Convert.ToInt32 accepts any boxed numeric value. For example, a boxed long 5
                // becomes the int 5, where an unboxing cast would throw InvalidCastException. The
                // same reasoning applies to the uint, long and ulong branches below.
                valueExpression = Expression.Call(typeof(Convert).GetMethod("ToInt32", new[] { typeof(object) }), valueExpression);
            }
            else if (body.Type == typeof(uint) || body.Type == typeof(uint?))
            {
                valueExpression = Expression.Call(typeof(Convert).GetMethod("ToUInt32", new[] { typeof(object) }), valueExpression);
            }
            else if (body.Type == typeof(long) || body.Type == typeof(long?))
            {
                valueExpression = Expression.Call(typeof(Convert).GetMethod("ToInt64", new[] { typeof(object) }), valueExpression);
            }
            else if (body.Type == typeof(ulong) || body.Type == typeof(ulong?))
            {
                valueExpression = Expression.Call(typeof(Convert).GetMethod("ToUInt64", new[] { typeof(object) }), valueExpression);
            }
            else
            {
                // Every other type uses a plain cast, so the incoming value must already be the
                // member type, boxed or unboxed.
                valueExpression = Expression.Convert(newValue, body.Type);
            }
        }

        // Convert.ToInt32(null) and its siblings return 0. Without this null test, assigning null
        // to an int? member would store 0 instead. Null is therefore assigned directly and the
        // Convert call is used only for non-null values.
        if (typeof(T0) != body.Type &&
            (body.Type == typeof(int?) || body.Type == typeof(uint?) ||
             body.Type == typeof(long?) || body.Type == typeof(ulong?)))
        {
            // A null value is assigned as is to the nullable member
            var test = Expression.Equal(newValue, Expression.Constant(null));
            var ifTrue = Expression.Assign(body, Expression.Convert(newValue, body.Type));
            var ifFalse = Expression.Assign(body, Expression.Convert(valueExpression, body.Type));

            body = Expression.IfThenElse(test, ifTrue, ifFalse);
        }
        else
        {
            // Members reached through a dictionary entry are assigned through the indexer, which
            // adds or replaces the key.
            body = Expression.Assign(body, valueExpression);
        }

        return Expression.Lambda<Action<object, T0>>(body, obj, newValue).Compile();
    }

    /// <summary>
    ///     Compiles the specified instance type.
    /// </summary>
    /// <typeparam name="T0">The type of the 0.</typeparam>
    /// <param name="instanceType">Type of the instance.</param>
    /// <param name="memberNames">List of names of the members.</param>
    /// <returns></returns>
    public static Action<object, T0> BuildSetterForMembers2<T0>(Type instanceType, params MemberInfo[] memberNames)
    {
        // Convert object to type
        var obj = Expression.Parameter(typeof(object), "obj");
        // Unlike BuildSetter2, this setter has no Convert-based integer branch. A boxed long
        // assigned to an int member therefore throws InvalidCastException.
        Expression body = Expression.Convert(obj, instanceType);

        // An empty member list is rejected, because the instance parameter itself cannot be
        // assigned.
        if (memberNames.Length == 0)
            throw new InvalidOperationException("Atleast one members must be declared.");

        // Simple member
        for (var i = 0; i < memberNames.Length; i++)
        {
            var member = memberNames[i];

            // Property
            if (member is PropertyInfo)
            {
                body = Expression.Property(body, (PropertyInfo)member);
            }
            // Field
            else
            {
                body = Expression.Field(body, (FieldInfo)member);
            }
        }

        var newValue = Expression.Parameter(typeof(T0), "value");
        Expression valueExpression = newValue;

        // Convert type
        if (typeof(T0) != body.Type)
        {
#pragma warning disable 618   // Disable obsolete method warning
            if (BulkOperationManager.ValueConverters != null && BulkOperationManager.ValueConverters.TryGetValue(body.Type, out var converter))
#pragma warning restore 618
            {
                var convertMethod = typeof(IBulkValueConverter).GetMethod("ConvertFromProvider");

                valueExpression = Expression.Convert(
                    Expression.Call(Expression.Constant(converter), convertMethod, Expression.Constant(body.Type), valueExpression), body.Type);
            }
            else
            {
                valueExpression = Expression.Convert(newValue, body.Type);
            }
        }

        body = Expression.Assign(body, valueExpression);

        return Expression.Lambda<Action<object, T0>>(body, obj, newValue).Compile();
    }

    /// <summary>
    ///     Compiles the method to an expression
    /// </summary>
    /// <param name="instanceType">The instance type object.</param>
    /// <param name="methodPath">The method path to compile.</param>
    /// <param name="parameterTypes">The parameter types.</param>
    /// <returns>Expression of the method</returns>
    public static Func<object, object[], TReturn> BuildMethodCaller<TReturn>(Type instanceType, string methodPath, params Type[] parameterTypes)
    {
        if (string.IsNullOrEmpty(methodPath))
            throw new InvalidOperationException("Invalid path, at least one member must be declared");

        // Only the first segment of the path is used. The method name is the text before "(", so
        // "Add(x)" calls Add.
        var memberPaths = methodPath.Split('.');

        // Convert object to type
        var parameter = Expression.Parameter(typeof(object), "obj");
        Expression body = Expression.Convert(parameter, instanceType);

        var methodParameters = Expression.Parameter(typeof(object[]), "params");

        // If the first segment contains no "(", IndexOf returns -1 and Substring throws
        // ArgumentOutOfRangeException.
        var methodName = memberPaths[0].Substring(0, memberPaths[0].IndexOf_InvariantCulture_Core("("));

        var args = new List<Expression>();
        // Only the first parameter type and params[0] are passed to the call. A null or empty
        // parameterTypes array throws IndexOutOfRangeException here.
        var argument = Expression.Convert(Expression.ArrayIndex(methodParameters, Expression.Constant(0)), parameterTypes[0]);
        args.Add(argument);

        // The method is resolved by name and argument type when the delegate is built. A missing
        // or ambiguous method throws InvalidOperationException at this point.
        body = Expression.Call(body, methodName, null, args.ToArray());

        // The explicit conversion is needed whenever the method's return type differs from TReturn,
        // which also boxes value-type results when TReturn is object.
        if (body.Type != typeof(TReturn))
            return Expression.Lambda<Func<object, object[], TReturn>>(Expression.Convert(body, typeof(TReturn)), parameter, methodParameters).Compile();
        return Expression.Lambda<Func<object, object[], TReturn>>(body, parameter, methodParameters).Compile();

    }

    /// <summary>
    ///     Compiles the system of the setter.
    /// </summary>
    /// <param name="instanceType">Type of the instance.</param>
    /// <param name="memberPath">The member path to compiled.</param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException">Invalid path, at least one member must be declared</exception>
    public static Action<object, object> BuildPathSetter(Type instanceType, string memberPath)
    {
        if (string.IsNullOrEmpty(memberPath))
            throw new InvalidOperationException("Invalid path, at least one member must be declared");

        var memberPaths = memberPath.Split('.');

        // Convert object to type
        var obj = Expression.Parameter(typeof(object), "obj");
        Expression body = Expression.Convert(obj, instanceType);

        body = ResolvePath(body, memberPaths);

        var parameter = Expression.Parameter(typeof(object), "value");

        // This is a plain cast, so the value must already be exactly the member type once unboxed.
        var valueExpression = Expression.Convert(parameter, body.Type);

        var assignExpression = Expression.Assign(body, valueExpression);

        return Expression.Lambda<Action<object, object>>(assignExpression, obj, parameter).Compile();
    }

    /// <summary>
    ///     Resolves each node of the path on the expression.
    /// </summary>
    /// <param name="body">The body.</param>
    /// <param name="path">The member path.</param>
    /// <returns>The expression of the member.</returns>
    public static Expression ResolveSegments(Expression body, PropertyPath path)
    {
        foreach (var node in path.RootNodes)
        {
            // Nodes of any kind other than Member are skipped and leave the expression unchanged.
            if (node.Kind == PathKind.Member)
            {
                // Dictionary entry
                if (typeof(IDictionary<string, object>).IsAssignableFrom(body.Type))
                {
                    body = Expression.Convert(body, typeof(IDictionary<string, object>));
                    var key = Expression.Constant(node.Name, typeof(string));
                    // A missing key makes the getter throw KeyNotFoundException when it runs.
                    body = Expression.Property(body, "Item", key);
                    continue;
                }

                body = AccessorHelper.PropertyOrField(body, node.Name);
            }
        }

        return body;
    }

    /// <summary>
    ///     Resolves each member name of the path on the expression.
    /// </summary>
    /// <param name="body">The body.</param>
    /// <param name="memberPaths">The member names.</param>
    /// <returns>The expression of the member.</returns>
    public static Expression ResolvePath(Expression body, string[] memberPaths)
    {
        for (var i = 0; i < memberPaths.Length; i++)
        {
            var memberPath = memberPaths[i];

            // Indexer
            if (memberPath.Contains("["))
            {
                string indexerName = null;

                // The first indexed property found is used. If the type has none, indexerName
                // stays null and building the Property expression throws.
                var properties = body.Type.GetProperties(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (var k = 0; k < properties.Length; k++)
                {
                    var property = properties[k];
                    if (property.GetIndexParameters().Length != 0)
                    {
                        indexerName = property.Name;
                        break;
                    }
                }

                // The first and last characters are removed, so "[3]" gives 3. Surrounding quotes
                // are then removed from a string key, so "['a']" looks up the key a.
                var pattern = memberPath.Substring(1, memberPath.Length - 2);

                if (pattern.Contains("\"") || pattern.Contains("'"))
                {
                    var constant = Expression.Constant(pattern.Trim('"', '\''), typeof(string));
                    body = Expression.Property(body, indexerName, constant);
                }
                else
                {
                    // Anything without a quote must parse as an int, or Convert.ToInt32 throws
                    // FormatException.
                    var constant = Expression.Constant(Convert.ToInt32(pattern), typeof(int));
                    body = Expression.Property(body, indexerName, constant);
                }
            }
            // Alternative member names
            else if (memberPath.Contains("|"))
            {
                // In "A|B", the first name that exists as a property or field wins, with
                // properties tried before fields. If none exists, the expression is left unchanged
                // and the next segment applies to the current type.
                var names = memberPath.Split('|');
                for (var k = 0; k < names.Length; k++)
                {
                    var name = names[k];

                    // Property
                    if (body.Type.GetProperty(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null)
                    {
                        body = Expression.Property(body, name);
                        break;
                    }

                    // Field
                    if (body.Type.GetField(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null)
                    {
                        body = Expression.Field(body, name);
                        break;
                    }
                }
            }
            else
            {
                body = AccessorHelper.PropertyOrField(body, memberPath);
            }
        }

        return body;
    }
}
