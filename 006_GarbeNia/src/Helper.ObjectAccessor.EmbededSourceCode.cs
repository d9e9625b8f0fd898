using System;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Builds compiled delegates that read or write values through member paths, indexers or member
/// lists on an object passed as object. Each call compiles a new delegate.
/// </summary>
internal static class AccessorFactory
{
    #region ValueGetterFactory

    /// <summary>
    /// Creates a getter function of the specified type and path.
    /// </summary>
    /// <param name="type">Specifies the type of the host object to which value getter function applied.</param>
    /// <param name="path">Indicates the path to the target value.</param>
    /// <returns>The getter function.</returns>
    /// <remarks>Creates a Func&lt;object,object&gt; delegate.</remarks>
    public static Func<object, object> CreateObjectGetter(Type type, MemberPath path)
    {
        return CreateGetter<object>(type, path);
    }
    /// <summary>
    /// Creates a getter function of the specified type and path.
    /// </summary>
    /// <param name="type">Specifies the type of the host object to which value getter function applied.</param>
    /// <param name="members">The path to the target value.</param>
    /// <returns>The getter function.</returns>
    /// <remarks>Creates a Func&lt;object,object&gt; delegate.</remarks>
    public static Func<object, object> CreateObjectGetterFromMembers(Type type, params MemberInfo[] members)
    {
        return CreateGetterFromMembers<object>(type, members);
    }
    /// <summary>
    /// Creates a getter function of the specified type and path.
    /// </summary>
    /// <typeparam name="T0">The type of the return of the value getter function.</typeparam>
    /// <param name="type">Specifies the type of the host object to which value getter function applied.</param>
    /// <param name="path">Indicates the path to the target value.</param>
    /// <returns>The getter function.</returns>
    /// <remarks>Creates a Func&lt;object,T0&gt; delegate.</remarks>
    public static Func<object, T0> CreateGetter<T0>(Type type, MemberPath path)
    {
        var @this = Expression.Parameter(typeof(object));
        // The host is cast to type before the path is applied and the result is cast to T0, so a
        // wrong host type or an incompatible value throws InvalidCastException when the delegate
        // runs.
        var body = Expression.Convert(ApplyPath(Expression.Convert(@this, type), path), typeof(T0));
        return Expression.Lambda<Func<object, T0>>(body, @this).Compile();
    }
    /// <summary>
    /// Creates a getter function of the specified type and path.
    /// </summary>
    /// <typeparam name="T0">The type of the return of the value getter function.</typeparam>
    /// <param name="type">Specifies the type of the host object to which value getter function applied.</param>
    /// <param name="members">The path to the target value.</param>
    /// <returns>The getter function.</returns>
    /// <remarks>Creates a Func&lt;object,T0&gt; delegate.</remarks>
    public static Func<object, T0> CreateGetterFromMembers<T0>(Type type, params MemberInfo[] members)
    {
        // An empty list would make the getter return the host itself, so at least one member is
        // required.
        if (members.Length == 0) throw new InvalidOperationException("Atleast one members must be declared.");

        var @this = Expression.Parameter(typeof(object));
        Expression body = Expression.Convert(@this, type);

        foreach (var member in members)
        {
            // Any member that is not a PropertyInfo is cast to FieldInfo, so passing some other
            // MemberInfo kind throws InvalidCastException here.
            body = member is PropertyInfo ? Expression.Property(body, (PropertyInfo)member) : Expression.Field(body, (FieldInfo)member);
        }

        body = Expression.Convert(body, typeof(T0));
        return Expression.Lambda<Func<object, T0>>(body, @this).Compile();
    }

    #endregion

    #region ObjectAccessorFactory

    /// <summary>
    /// Creates a setter action of the specified type and path.
    /// </summary>
    /// <param name="type">Specifies the type of the host object to which value setter action applied.</param>
    /// <param name="path">Indicates the path to the target value.</param>
    /// <returns>The setter action.</returns>
    /// <remarks>Creates a Action&lt;object,object&gt; delegate.</remarks>
    public static Action<object, object> CreateObjectSetter(Type type, MemberPath path)
    {
        return CreateSetter<object>(type, path);
    }

    /// <summary>
    /// Creates a setter action of the specified type and path.
    /// </summary>
    /// <param name="type">Specifies the type of the host object to which value setter action applied.</param>
    /// <param name="members">The path to the target value.</param>
    /// <returns>The setter action.</returns>
    /// <remarks>Creates a Action&lt;object,object&gt; delegate.</remarks>
    public static Action<object, object> CreateObjectSetterFromMembers(Type type, params MemberInfo[] members)
    {
        return CreateSetterFromMembers<object>(type, members);
    }

    /// <summary>
    /// Creates a setter action of the specified type and path.
    /// </summary>
    /// <typeparam name="T0">The type of the value passed to the setter action.</typeparam>
    /// <param name="type">Specifies the type of the host object to which value setter action applied.</param>
    /// <param name="path">Indicates the path to the target value.</param>
    /// <returns>The setter action.</returns>
    /// <remarks>Creates a Action&lt;object,T0&gt; delegate.</remarks>
    public static Action<object, T0> CreateSetter<T0>(Type type, MemberPath path)
    {
        var @this = Expression.Parameter(typeof(object));
        var body = ApplyPath(Expression.Convert(@this, type), path);
        var value = Expression.Parameter(typeof(T0));
        var value1 = (Expression)value;

        // For int, uint, long and ulong targets the value goes through System.Convert rather than
        // a plain cast, so a boxed value of another numeric type or a numeric string is accepted.
        // A direct unbox of a boxed long into int would throw.
        if (typeof(T0) != body.Type)
        {
            value1 = Expression.Convert(value1, typeof(object));
            if (body.Type == typeof(int))
            {
                value1 = Expression.Call(typeof(Convert).GetMethod("ToInt32", new Type[] { typeof(object) }), value1);
            }
            else if (body.Type == typeof(uint))
            {
                value1 = Expression.Call(typeof(Convert).GetMethod("ToUInt32", new Type[] { typeof(object) }), value1);
            }
            else if (body.Type == typeof(long))
            {
                value1 = Expression.Call(typeof(Convert).GetMethod("ToInt64", new Type[] { typeof(object) }), value1);
            }
            else if (body.Type == typeof(ulong))
            {
                value1 = Expression.Call(typeof(Convert).GetMethod("ToUInt64", new Type[] { typeof(object) }), value1);
            }
            else
            {
                // Every other target type uses a plain cast, which for value types needs the boxed
                // value to be exactly that type, or its nullable form.
                value1 = Expression.Convert(value, body.Type);
            }
        }

        body = Expression.Assign(body, value1);
        return Expression.Lambda<Action<object, T0>>(body, @this, value).Compile();
    }

    /// <summary>
    /// Creates a setter action of the specified type and path.
    /// </summary>
    /// <typeparam name="T0">The type of the value passed to the setter action.</typeparam>
    /// <param name="type">Specifies the type of the host object to which value setter action applied.</param>
    /// <param name="members">The path to the target value.</param>
    /// <returns>The setter action.</returns>
    /// <remarks>Creates a Action&lt;object,T0&gt; delegate.</remarks>
    public static Action<object, T0> CreateSetterFromMembers<T0>(Type type, params MemberInfo[] members)
    {
        if (members.Length == 0) throw new InvalidOperationException("Atleast one members must be declared.");

        var @this = Expression.Parameter(typeof(object));
        Expression body = Expression.Convert(@this, type);

        foreach (var member in members)
        {
            body = member is PropertyInfo ? Expression.Property(body, (PropertyInfo)member) : Expression.Field(body, (FieldInfo)member);
        }

        var value = Expression.Parameter(typeof(T0));
        var value1 = (Expression)value;

        // Unlike CreateSetter, this path has no System.Convert handling, so the boxed value must
        // already match the member type.
        if (typeof(T0) != body.Type)
        {
            value1 = Expression.Convert(value, body.Type);
        }

        body = Expression.Assign(body, value1);
        return Expression.Lambda<Action<object, T0>>(body, @this, value).Compile();
    }

    /// <summary>
    /// Creates a function that calls the method named at the start of the specified path.
    /// </summary>
    /// <typeparam name="T0">The type of the return of the function.</typeparam>
    /// <param name="type">Specifies the type of the host object on which the method is called.</param>
    /// <param name="path">The path to the method.</param>
    /// <param name="parameterTypes">Types of the parameters in the given path.</param>
    /// <remarks>Creates a Func&lt;object,object[],T0&gt; delegate.</remarks>
    public static Func<object, object[], T0> CreateMethodCaller<T0>(Type type, string path, params Type[] parameterTypes)
    {
        if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("Invalid path, at least one member must be declared");

        var items = path.Split(new char[] { '.' });
        var obj = Expression.Parameter(typeof(object));
        Expression propertyAccess = Expression.Convert(obj, type);
        var m1 = items[0];
        // The first path part must contain "(", as in "Foo(x)". Without it IndexOf returns -1 and
        // Substring throws. Later path parts are not used.
        var methodName = m1.Substring(0, m1.IndexOf("(", StringComparison.InvariantCulture));

        var args = new List<Expression>();
        var parameters = Expression.Parameter(typeof(object[]), "params");
        // Only params[0] is passed to the method, cast to parameterTypes[0], so the target method
        // is resolved as taking exactly one argument.
        var test = Expression.ArrayIndex(parameters, Expression.Constant(0));
        var convertExpr = Expression.Convert(test, parameterTypes[0]);
        args.Add(convertExpr);

        propertyAccess = Expression.Call(propertyAccess, methodName, null, args.ToArray());

        // For an object result the call result is boxed to object, and a method returning nothing
        // yields null.
        if (typeof(T0) == typeof(object))
            return Expression.Lambda<Func<object, object[], T0>>(propertyAccess.Type == typeof(void) ? (Expression)Expression.Block(propertyAccess, Expression.Constant(null)) : Expression.Convert(propertyAccess, typeof(object)), obj, parameters).Compile();

        return Expression.Lambda<Func<object, object[], T0>>(Expression.Convert(propertyAccess, typeof(T0)), obj, parameters).Compile();
    }

    public static Action<object, object> CreateSetterFromPath(Type type, string path)
    {
        if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("Invalid path, at least one member must be declared");

        var items = path.Split(new char[] { '.' });
        var obj = Expression.Parameter(typeof(object));
        Expression body = Expression.Convert(obj, type);
        body = ApplyPathStep(body, items);

        var value = Expression.Parameter(typeof(object));
        // The value is cast to the member type with no numeric conversion, unlike CreateSetter.
        var value1 = (Expression)Expression.Convert(value, body.Type);
        body = Expression.Assign(body, value1);
        return Expression.Lambda<Action<object, object>>(body, obj, value).Compile();
    }
    /// <summary>
    /// Gets expression object to access the member to which the specified path from the specified expression object to point to.
    /// </summary>
    /// <param name="expr">the expression object to access data object by point.</param>
    /// <param name="path">the path from the expression object to the member to be accessed.</param>
    /// <returns>The expression object to access the member to which the specified path from the specified expression object to point to.</returns>
    public static Expression ApplyPathStep(Expression expr, string[] path)
    {
        for (int i = 0; i < path.Length; ++i)
        {
            var item = path[i];
            string defaultMember = null;
            // A part holding "[" is read as an indexer with its brackets at both ends, such as [0]
            // or ["key"]. The first indexed property found on the type is used.
            if (item.Contains("["))
            {
                foreach (var prop in expr.Type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                {
                    if (prop.GetIndexParameters().Length != 0)
                    {
                        defaultMember = prop.Name;
                        break;
                    }
                }

                // Drops the first and last characters, so "[3]" gives "3" and "['a']" gives "'a'".
                var indicator = item.Substring(1, item.Length - 2);

                // Any quote character makes the index a string key with the outer quotes trimmed.
                // Otherwise the index must parse as an int or Convert.ToInt32 throws.
                if (indicator.Contains("\"") || indicator.Contains("'"))
                {
                    var args = Expression.Constant(indicator.Trim(new char[] { '\"', '\'' }), typeof(string));
                    expr = Expression.Property(expr, defaultMember, new Expression[] { args });
                }
                else
                {
                    var args = Expression.Constant(Convert.ToInt32(indicator), typeof(int));
                    expr = Expression.Property(expr, defaultMember, new Expression[] { args });
                }
            }
            else
            {
                var p = item;

                // "A|B" tries each name in order and takes the first property or field found. If
                // none matches, this part is skipped and the expression stays as it was.
                if (item.Contains("|"))
                {
                    var names = item.Split(new char[] { '|' });
                    foreach (var nameValue in names)
                    {
                        if (expr.Type.GetProperty(nameValue, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static) != null)
                        {
                            expr = Expression.Property(expr, nameValue);
                            break;
                        }
                        else if (expr.Type.GetField(nameValue, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static) != null)
                        {
                            expr = Expression.Field(expr, nameValue);
                            break;
                        }
                    }

                    continue;
                }

                expr = Expression.PropertyOrField(expr, p);
            }
        }

        return expr;
    }

    /// <summary>
    /// Creates an expression that follows the given path from the specified expression.
    /// </summary>
    /// <param name="this">Expression from which the path starts.</param>
    /// <param name="path">Path to target.</param>
    /// <returns>Expression to property.</returns>
    public static Expression ApplyPath(Expression @this, MemberPath path)
    {
        // Only ExactName segments are applied, and any other kind is passed over.
        foreach (var segment in path.segments)
        {
            if (segment.Kind == SourceKind.ExactName)
            {
                // ExpandoObject has no real members, so each name is read through its
                // IDictionary<string, object> indexer. The result has type object, so later
                // segments on the same path reach Expression.PropertyOrField on object and throw.
                var v = @this.Type == typeof(ExpandoObject);

                if (v)
                {
                    @this = Expression.Convert(@this, typeof(IDictionary<string, object>));
                    var templateKeyName = Expression.Constant(segment.Name, typeof(string));
                    // Reading through the indexer throws KeyNotFoundException at run time when the
                    // key is missing. Used as a setter target, it adds or replaces the entry.
                    @this = Expression.Property(@this, "Item", templateKeyName);
                    continue;
                }

                @this = Expression.PropertyOrField(@this, segment.Name);
            }
        }

        return @this;
    }

    #endregion
}
