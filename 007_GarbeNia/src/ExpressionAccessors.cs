/*
 * Compiles delegates that read or write a member reached from a loosely typed object, or call a
 * method on it. Every builder casts the object parameter to the given type, walks a member path,
 * and then compiles the result into a delegate. A path can come from a ProjectionPathBuilder
 * (through ApplyMemberMap), an explicit MemberInfo chain, or a dot-separated string (through
 * BuildPropertyPath). Getters and setters consult the shared
 * BulkOperationManager.TypesConverterStore, keyed by the final member's type, to translate values
 * to and from a provider representation. Each call builds and compiles a new expression tree, so
 * callers that reuse accessors need to keep the returned delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.Accessors;
using GarbeNia;

/// <summary>
/// Stateless builders, apart from reading the shared converter store each time a delegate is built.
/// </summary>
internal static class ExpressionAccessors
{
    /// <summary>
    /// Object-typed shortcut over CreateGetter, for callers that handle values as boxed objects.
    /// </summary>
    public static Func<object, object> CreateObjectGetter(Type type, ProjectionPathBuilder path)
    {
        return CreateGetter<object>(type, path);
    }

    public static Func<object, object> CreateObjectMemberGetter(Type type, params System.Reflection.MemberInfo[] members)
    {
        return CreateMemberGetter<object>(type, members);
    }

    /// <summary>
    /// Builds obj =&gt; (TResult)[converted]((type)obj).path. The converter lookup uses the type of
    /// the member at the end of the path, not TResult.
    /// </summary>
    public static Func<object, TResult> CreateGetter<TResult>(Type type, ProjectionPathBuilder path)
    {
        #region Object
        Expression expressionBody = null;
        var expressionParameterObject = Expression.Parameter(typeof(object), "obj");
        #endregion

        // The cast comes first so that member lookups along the path resolve against the concrete
        // type and not object.
        expressionBody = Expression.Convert(expressionParameterObject, type);
        // Only Dynamic descriptors in the path add member accesses; ApplyMemberMap skips the other
        // kinds.
        expressionBody = ApplyMemberMap(expressionBody, path);

        #region Handling Convertable Type
        // With no converter store, the raw member value is only cast to TResult.
        if (BulkOperationManager.TypesConverterStore != null)
        {
            GarbeNia.IBulkValueConverter bulkValueConverter;
            if (BulkOperationManager.TypesConverterStore.TryGetValue(expressionBody.Type, out bulkValueConverter))
            {
                var convertToProviderMethodInfo = typeof(GarbeNia.IBulkValueConverter).GetMethod("ConvertToProvider");
                // ConvertToProvider takes the member value boxed as object, so value-type members
                // are boxed before the call.
                expressionBody = Expression.Call(Expression.Constant(bulkValueConverter), convertToProviderMethodInfo, Expression.Convert(expressionBody, typeof(object)));
            }
        }
        #endregion

        // The final Convert to TResult unboxes or casts; it throws at call time if the value does
        // not match TResult.
        Expression<Func<object, TResult>> expression = Expression.Lambda<Func<object, TResult>>(Expression.Convert(expressionBody, typeof(TResult)), expressionParameterObject);
        return expression.Compile();
    }

    /// <summary>
    /// Same as CreateGetter, but the path is a MemberInfo chain applied in array order, each member
    /// read from the previous one's result.
    /// </summary>
    public static Func<object, TResult> CreateMemberGetter<TResult>(Type type, params System.Reflection.MemberInfo[] members)
    {
        #region Checks
        // An empty chain is rejected, so the delegate always reads at least one member.
        if (members.Length == 0)
        {
            throw new InvalidOperationException("Atleast one members must be declared.");
        }
        #endregion

        #region object
        Expression expressionBody = null;
        var expressionParameterObject = Expression.Parameter(typeof(object), "obj");
        #endregion

        expressionBody = Expression.Convert(expressionParameterObject, type);

        #region Path
        for (int memberIndex = 0; memberIndex < members.Length; memberIndex++)
        {
            MemberInfo memberInfo = members[memberIndex];
            // Any member that is not a PropertyInfo is cast to FieldInfo, so the chain is expected
            // to contain only properties and fields.
            expressionBody = memberInfo is PropertyInfo ? Expression.Property(expressionBody, (PropertyInfo)memberInfo) : Expression.Field(expressionBody, (FieldInfo)memberInfo);
        }
        #endregion

        #region Handling Convertable Type
        // Same converter rule as CreateGetter: the lookup key is the type of the last member in
        // the chain.
        if (BulkOperationManager.TypesConverterStore != null)
        {
            GarbeNia.IBulkValueConverter bulkValueConverter;
            if (BulkOperationManager.TypesConverterStore.TryGetValue(expressionBody.Type, out bulkValueConverter))
            {
                var convertToProviderMethodInfo = typeof(GarbeNia.IBulkValueConverter).GetMethod("ConvertToProvider");
                expressionBody = Expression.Call(Expression.Constant(bulkValueConverter), convertToProviderMethodInfo, Expression.Convert(expressionBody, typeof(object)));
            }
        }
        #endregion

        #region Expression Compile
        // The compiled delegate performs no null checks along the chain; a null intermediate value
        // fails when the delegate is called.
        Expression<Func<object, TResult>> expression = Expression.Lambda<Func<object, TResult>>(Expression.Convert(expressionBody, typeof(TResult)), expressionParameterObject);
        return expression.Compile();
        #endregion
    }

    /// <summary>
    /// Object-typed shortcut over CreateSetter, where value arrives boxed and is converted inside
    /// the delegate.
    /// </summary>
    public static Action<object, object> CreateObjectSetter(Type type, ProjectionPathBuilder path)
    {
        return CreateSetter<object>(type, path);
    }

    public static Action<object, object> CreateObjectMemberSetter(Type type, params System.Reflection.MemberInfo[] members)
    {
        return CreateMemberSetter<object>(type, members);
    }

    /// <summary>
    /// Builds (obj, value) =&gt; (type)obj.path = converted(value). Conversion only happens when
    /// TValue differs from the member type.
    /// </summary>
    public static Action<object, TValue> CreateSetter<TValue>(Type type, ProjectionPathBuilder path)
    {
        #region Object
        Expression expressionBody = null;
        var expressionParameterObject = Expression.Parameter(typeof(object), "obj");
        #endregion

        // The path expression built here later becomes the left side of the assignment, so it must
        // end on a writable property or field.
        expressionBody = Expression.Convert(expressionParameterObject, type);
        expressionBody = ApplyMemberMap(expressionBody, path);

        #region Value
        var expressionParameterValue = Expression.Parameter(typeof(TValue), "value");
        Expression expressionValue = expressionParameterValue;
        #endregion

        #region Handling Convertable Type
        // When TValue already equals the member type, value is assigned unchanged and the
        // converter store is not consulted.
        if (typeof(TValue) != expressionBody.Type)
        {
            GarbeNia.IBulkValueConverter bulkValueConverter;
            if (BulkOperationManager.TypesConverterStore != null && BulkOperationManager.TypesConverterStore.TryGetValue(expressionBody.Type, out bulkValueConverter))
            {
                var convertToProviderMethodInfo = typeof(GarbeNia.IBulkValueConverter).GetMethod("ConvertFromProvider");
                // ConvertFromProvider receives the target member type and the incoming value; its
                // result is cast back to that member type. A registered converter takes precedence
                // over the integer branches below.
                expressionValue = Expression.Convert(Expression.Call(Expression.Constant(bulkValueConverter), convertToProviderMethodInfo, Expression.Constant(expressionBody.Type), expressionValue), expressionBody.Type);
            }
            else if (expressionBody.Type == typeof(int) || expressionBody.Type == typeof(int?))
            {
                // Convert.ToInt32(object) handles boxed values of other numeric types, for example
                // a boxed long 5 becomes int 5, where a plain unboxing cast would throw. The same
                // holds for the three branches below.
                expressionValue = Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new[] { typeof(object) }), expressionValue);
            }
            else if (expressionBody.Type == typeof(uint) || expressionBody.Type == typeof(uint?))
            {
                expressionValue = Expression.Call(typeof(System.Convert).GetMethod("ToUInt32", new[] { typeof(object) }), expressionValue);
            }
            else if (expressionBody.Type == typeof(long) || expressionBody.Type == typeof(long?))
            {
                expressionValue = Expression.Call(typeof(System.Convert).GetMethod("ToInt64", new[] { typeof(object) }), expressionValue);
            }
            else if (expressionBody.Type == typeof(ulong) || expressionBody.Type == typeof(ulong?))
            {
                expressionValue = Expression.Call(typeof(System.Convert).GetMethod("ToUInt64", new[] { typeof(object) }), expressionValue);
            }
            else
            {
                // For any other type a plain cast or unbox is used, which requires value to
                // already be of a compatible runtime type.
                expressionValue = Expression.Convert(expressionParameterValue, expressionBody.Type);
            }
        }
        #endregion

        #region NullableValue
        // Nullable integer members need a separate null branch, because the Convert.ToXxx calls
        // above return 0 for a null argument instead of null.
        if (typeof(TValue) != expressionBody.Type && (expressionBody.Type == typeof(int?) || expressionBody.Type == typeof(uint?) || expressionBody.Type == typeof(long?) || expressionBody.Type == typeof(ulong?)))
        {
            // Compares the raw parameter to null, before any conversion has run.
            var expressionCompareNullableValue = Expression.Equal(expressionParameterValue, Expression.Constant(null));

            // The null path casts the parameter straight to the nullable type, so a null value
            // stores null on an int? member rather than 0.
            var expressionTrueNullableValue = Expression.Assign(expressionBody, Expression.Convert(expressionParameterValue, expressionBody.Type));
            // The non-null path uses the converted value, for example a boxed long 7 becomes 7
            // through ToInt32 and is then wrapped as int? 7.
            var expressionFalseNullableValue = Expression.Assign(expressionBody, Expression.Convert(expressionValue, expressionBody.Type));

            expressionBody = Expression.IfThenElse(expressionCompareNullableValue, expressionTrueNullableValue, expressionFalseNullableValue);
        }
        else
        {
            // Non-nullable members, and members whose type equals TValue, get a direct assignment.
            expressionBody = Expression.Assign(expressionBody, expressionValue);
        }
        #endregion

        Expression<Action<object, TValue>> expression = Expression.Lambda<Action<object, TValue>>(expressionBody, expressionParameterObject, expressionParameterValue);
        return expression.Compile();
    }

    /// <summary>
    /// Setter counterpart of CreateMemberGetter. It has no special handling for integer types or
    /// nulls, only the converter or a plain cast.
    /// </summary>
    public static Action<object, TValue> CreateMemberSetter<TValue>(Type type, params System.Reflection.MemberInfo[] members)
    {
        #region Checks
        if (members.Length == 0)
        {
            throw new InvalidOperationException("Atleast one members must be declared.");
        }
        #endregion

        #region object
        Expression expressionBody = null;
        var expressionParameterObject = Expression.Parameter(typeof(object), "obj");
        #endregion

        expressionBody = Expression.Convert(expressionParameterObject, type);

        #region Path
        for (int memberIndex = 0; memberIndex < members.Length; memberIndex++)
        {
            MemberInfo memberInfo = members[memberIndex];
            expressionBody = memberInfo is PropertyInfo ? Expression.Property(expressionBody, (PropertyInfo)memberInfo) : Expression.Field(expressionBody, (FieldInfo)memberInfo);
        }
        #endregion

        #region value

        var expressionParameterValue = Expression.Parameter(typeof(TValue), "value");
        Expression expressionValue = expressionParameterValue;

        #region Handling Convertable Type
        // When TValue differs from the member type, the value goes through a registered converter
        // if there is one; otherwise it is a plain cast or unbox.
        if (typeof(TValue) != expressionBody.Type)
        {
            if (BulkOperationManager.TypesConverterStore != null)
            {
                GarbeNia.IBulkValueConverter bulkValueConverter;
                if (BulkOperationManager.TypesConverterStore.TryGetValue(expressionBody.Type, out bulkValueConverter))
                {
                    var convertToProviderMethodInfo = typeof(GarbeNia.IBulkValueConverter).GetMethod("ConvertFromProvider");
                    // Same ConvertFromProvider call as in CreateSetter: it passes the member type
                    // along with the raw value.
                    expressionValue = Expression.Convert(Expression.Call(Expression.Constant(bulkValueConverter), convertToProviderMethodInfo, Expression.Constant(expressionBody.Type), expressionValue), expressionBody.Type);
                }
                else
                {
                    expressionValue = Expression.Convert(expressionParameterValue, expressionBody.Type);
                }
            }
            else
            {
                expressionValue = Expression.Convert(expressionParameterValue, expressionBody.Type);
            }
        }
        #endregion
        #endregion

        // The last member in the chain is the assignment target; the earlier members are only read
        // to reach it.
        expressionBody = Expression.Assign(expressionBody, expressionValue);
        Expression<Action<object, TValue>> expression = Expression.Lambda<Action<object, TValue>>(expressionBody, expressionParameterObject, expressionParameterValue);
        return expression.Compile();
    }
    /// <summary>
    /// Builds (obj, params) =&gt; ((type)obj).Name((T0)params[0]). Only the first entry of
    /// parameters and the first array element are used.
    /// </summary>
    public static Func<object, object[], TResult> CreateMethodCallGetter<TResult>(Type type, string functionCall, params Type[] parameters)
    {
        #region Assert
        if (string.IsNullOrEmpty(functionCall))
        {
            throw new InvalidOperationException("Invalid path, at least one member must be declared");
        }
        #endregion

        // The method name is the text before "(" in the first dot-separated segment, for example
        // "Format(x).Length" gives "Format"; the rest of the string is ignored.
        string functionName = functionCall.Split('.')[0].Substring(0, functionCall.Split('.')[0].IndexOf_InvariantCulture_Core("("));

        ParameterExpression pExpressionParameters = Expression.Parameter(typeof(object[]), "params");
        // The delegate reads params[0] at call time and casts it to parameters[0], so the array
        // passed in must have at least one element of that type.
        UnaryExpression pExpressionParameterUnary = Expression.Convert(Expression.ArrayIndex(pExpressionParameters, Expression.Constant(0)), parameters[0]);

        ParameterExpression pExpressionObject = Expression.Parameter(typeof(object), "obj");
        Expression pExpression = Expression.Convert(pExpressionObject, type);

        var @params = new List<Expression> { pExpressionParameterUnary };
        // Expression.Call resolves an instance method on type by this name and the argument type,
        // and throws while building if there is no match.
        pExpression = Expression.Call(pExpression, functionName, null, @params.ToArray());

        // When TResult is object, the call result is boxed, and a void call yields null.
        if (typeof(TResult) == typeof(object))
            return Expression.Lambda<Func<object, object[], TResult>>(pExpression.Type == typeof(void) ? Expression.Block(pExpression, Expression.Constant(null)) : Expression.Convert(pExpression, typeof(object)), pExpressionObject, pExpressionParameters).Compile();
        else
            return Expression.Lambda<Func<object, object[], TResult>>(Expression.Convert(pExpression, typeof(TResult)), pExpressionObject, pExpressionParameters).Compile();
    }

    /// <summary>
    /// Parses a dot-separated path string (see BuildPropertyPath for the indexer and
    /// alternative-name syntax) and returns a setter for the member it reaches.
    /// </summary>
    public static Action<object, object> CreatePathSetter(Type type, string path)
    {

        #region Assert
        if (string.IsNullOrEmpty(path))
        {
            throw new InvalidOperationException("Invalid path, at least one member must be declared");
        }
        #endregion

        // A plain Split means every dot starts a new segment, so an indexer has to be its own
        // segment, as in "Items.[0]".
        string[] paths = path.Split('.');

        ParameterExpression pExpressionObject = Expression.Parameter(typeof(object), "obj");
        Expression pExpression1 = Expression.Convert(pExpressionObject, type);
        Expression pExpression2 = BuildPropertyPath(pExpression1, paths);

        ParameterExpression valueParam = Expression.Parameter(typeof(object), "value");
        // The value is only cast to the final member type; no converter store or numeric
        // conversion applies here.
        Expression valueParamParsed = Expression.Convert(valueParam, pExpression2.Type);

        var e3 = Expression.Assign(pExpression2, valueParamParsed);
        return Expression.Lambda<Action<object, object>>(e3, new ParameterExpression[] { pExpressionObject, valueParam }).Compile();
    }

    /// <summary>
    /// Appends the path's member accesses to expression and returns the extended expression;
    /// descriptors of other kinds add nothing.
    /// </summary>
    public static Expression ApplyMemberMap(Expression expression, ProjectionPathBuilder accessorPath)
    {
        #region Path
        foreach (FunctionDescriptor accessorPathMember in accessorPath.Descriptors)
        {
            #region Dynamic
            if (accessorPathMember.Kind == ArgumentKind.Dynamic)
            {
                // Objects that implement IDictionary<string, object> are read through their string
                // indexer, so a name such as "Total" becomes dict["Total"] and not a member
                // lookup.
                if (typeof(IDictionary<string, object>).IsAssignableFrom(expression.Type))
                {
                    expression = Expression.Convert(expression, typeof(IDictionary<string, object>));
                    // "Item" is the indexer property name of IDictionary<string, object>; the key
                    // is the descriptor's Name.
                    expression = Expression.Property(expression, "Item", Expression.Constant(accessorPathMember.Name, typeof(string)));
                    continue;
                }

                // Other types use ordinary member access by name through
                // AccessorHelper.PropertyOrField.
                expression = AccessorHelper.PropertyOrField(expression, accessorPathMember.Name);
            }
            #endregion
        }
        #endregion

        return expression;
    }

    /// <summary>
    /// Applies each segment in order to the running expression. It supports indexers such as [0] or
    /// ["key"], and alternative names such as A|B.
    /// </summary>
    public static Expression BuildPropertyPath(Expression expression, string[] paths)
    {
        #region Path
        for (int pathsIndex = 0; pathsIndex < paths.Length; pathsIndex++)
        {
            string memberName = paths[pathsIndex];

            // Any segment containing "[" is treated as a whole indexer segment.
            if (memberName.Contains("["))
            {
                #region Array Access
                string name = null;
                // The first indexed property found on the current type, whether public,
                // non-public, instance or static, is used as the indexer.
                PropertyInfo[] propertyInfos = expression.Type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                for (int index = 0; index < propertyInfos.Length; index++)
                {
                    PropertyInfo propertyInfo = propertyInfos[index];
                    if (propertyInfo.GetIndexParameters().Length != 0)
                    {
                        name = propertyInfo.Name;
                        break;
                    }
                }

                // Drops the first and last characters, so "[3]" gives "3" and "['id']" gives
                // "'id'".
                string propertyGetterSetterSyntax = memberName.Substring(1, memberName.Length - 2);
                // A quote anywhere marks a string key; the quotes are trimmed, so "'id'" becomes
                // "id".
                if (propertyGetterSetterSyntax.Contains("\"") || propertyGetterSetterSyntax.Contains("'"))
                {
                    ConstantExpression constantExpression = Expression.Constant(propertyGetterSetterSyntax.Trim('"', '\''), typeof(string));
                    expression = Expression.Property(expression, name, new System.Linq.Expressions.Expression[] { constantExpression });
                }
                else
                {
                    // Otherwise the key must parse as an int; "3" gives indexer argument 3.
                    ConstantExpression constantExpression = Expression.Constant(Convert.ToInt32(propertyGetterSetterSyntax), typeof(int));
                    expression = Expression.Property(expression, name, new System.Linq.Expressions.Expression[] { constantExpression });
                }
                #endregion
            }
            else
            {
                #region Support Multiple Properties Name
                string originalMemberName = memberName;
                // For "A|B", the first name that exists on the current type wins, checking for a
                // property before a field.
                if (memberName.Contains("|"))
                {
                    string[] names = memberName.Split('|');

                    for (int namesIndex = 0; namesIndex < names.Length; namesIndex++)
                    {
                        memberName = names[namesIndex];

                        // If no alternative matches, the loop ends without a break and the segment
                        // leaves the expression unchanged.
                        if (expression.Type.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static) != null)
                        {
                            expression = Expression.Property(expression, memberName);
                            break;
                        }
                        else if (expression.Type.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static) != null)
                        {
                            expression = Expression.Field(expression, memberName);
                            break;
                        }
                    }
                }
                else
                {
                    // A segment without "|" is looked up by name through
                    // AccessorHelper.PropertyOrField.
                    expression = AccessorHelper.PropertyOrField(expression, originalMemberName);
                }
                #endregion
            }
        }
        #endregion

        return expression;
    }
}
