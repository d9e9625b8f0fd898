/*
 * Turns parsed call arguments and member names into LINQ expression trees. BuildArguments lines up
 * argument expressions with a method's parameters. It inserts the extension target, fills missing
 * optional parameters with defaults, packs a params array and converts each argument to its
 * parameter type. ResolveMemberExpression maps an identifier to a property, field, event or nested
 * type, falling back to dynamic lookup, interfaces, base types and an object-typed retry, all
 * driven by settings on scope.TopScope. AddLoopGuard injects an iteration counter and a throw into
 * a loop's scope when the top scope sets a maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler;
using Z.Expressions.CodeCompiler.CSharp;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Builds the argument list for a call to methodInfo, one expression per parameter slot,
    /// converting each to the parameter's type when the types differ. For an extension method,
    /// parameter 0 is filled from target and the caller's arguments start at parameter 1. Example:
    /// for Sum(this IEnumerable&lt;int&gt; s, int a, params int[] r) with arguments x, y, z, the
    /// list becomes target, x as int, then new int[] { y, z }.
    /// </summary>
    internal static List<Expression>? BuildArguments(MethodInfo methodInfo, List<ParameterExpressionInfo> arguments, bool isExtensionMethod = false, Expression? target = null, Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember? applicableMember = null)
    {
        List<Expression> methodCallArguments = new();

        // With no arguments, no extension target and every candidate parameter being a params
        // array (or no applicableMember), there is nothing to line up, so an empty list is
        // returned.
        if (!arguments.Any() && !isExtensionMethod && (applicableMember == null || !applicableMember.Parameters.Any(p => !p.MethodParameter.IsDefined(typeof(ParamArrayAttribute), false))))
        {
            return methodCallArguments;
        }

        var expressions = arguments.Select(a => a.Value).ToList();

        List<ParameterInfo> parameters = methodInfo.GetParameters().ToList();
        var i = 0;

        while (i < parameters.Count)
        {
            // For extension methods the argument list lacks the target, so parameter i maps to
            // argument i - 1; for i == 0 the index is -1 and is never used to read an argument.
            var index = isExtensionMethod ? i - 1 : i;

            ParameterInfo parameter = parameters.ElementAt(i);

            if (parameter.IsDefined(typeof(ParamArrayAttribute), false))
            {
                Type elementType = parameter.ParameterType.GetElementType()!;
                // A params parameter absorbs every remaining argument from index onward, which may
                // be none, giving an empty array.
                List<Expression> elementTypeList = expressions.Skip(index).ToList();

                // A single argument that is already of the array type is passed through as the
                // array rather than wrapped as one element.
                if (elementTypeList.Count == 1 && elementTypeList[0].Type == parameter.ParameterType)
                {
                    methodCallArguments.Add(elementTypeList[0]);
                }
                else
                {
                    List<Expression> elementTypeExpressions = new();

                    foreach (Expression elementExpression in elementTypeList)
                    {
                        elementTypeExpressions.Add(elementType != elementExpression.Type
                            ? Expression.Convert(elementExpression, elementType)
                            : elementExpression);
                    }

                    methodCallArguments.Add(Expression.NewArrayInit(elementType, elementTypeExpressions));
                }

                // The params parameter ends the loop, so any parameter slots after it get no
                // argument.
                break;
            }

            // This is false only for the extension target slot, which is always taken from target;
            // every other slot may fall back to a default.
            if (!isExtensionMethod || i != 0 || expressions.Count < index + 1)
            {
                // A default is used only when an applicableMember was supplied, the parameter is
                // optional and the caller gave no argument for this slot.
                if (applicableMember != null && applicableMember.Parameters[i].MethodParameter.IsOptional && expressions.Count < index + 1)
                {
                    // The parameter's DefaultValue is cast to an Expression and converted to the
                    // parameter type if needed.
                    Expression argument = (Expression)applicableMember.Parameters[i].MethodParameter.DefaultValue!;
                    Type type = applicableMember.Parameters[i].MethodParameter.ParameterType;

                    methodCallArguments.Add(type != argument.Type ? Expression.Convert(argument, type) : argument);
                    i++;

                    continue;
                }
            }

            // If too few arguments were given and no default applied, ElementAt throws
            // ArgumentOutOfRangeException.
            Expression expression = isExtensionMethod && i == 0 ? target! : expressions.ElementAt(index);
            Type type2 = parameter.ParameterType;

            methodCallArguments.Add(type2 != expression.Type ? Expression.Convert(expression, type2) : expression);
            i++;
        }

        return methodCallArguments;
    }

    /// <summary>
    /// Resolves identifierName on type, trying properties, then fields, then events, then nested
    /// types, with the exact name winning at each step over the name with a "Get" prefix ("On" for
    /// events; for nested types, any name that begins with it). Falls back to dynamic member
    /// access, inherited interfaces, the base type and finally an object-typed instance.
    /// </summary>
    internal static Expression? ResolveMemberExpression(ExpressionScope scope, SyntaxNode node, Type type, Expression? instance, bool checkInterface = false)
    {
        Expression? newExpression = null;
        string identifierName = node.Token.Value!.ToString()!;
        BindingFlags bindingFlags = instance != null ? BindingFlags.Instance : BindingFlags.Static;

        // Members of a FakeAnonymousType are read through its generic GetValue, closed over the
        // type recorded for this name in the top scope's LocalTypes.
        if (instance != null && instance.Type == typeof(FakeAnonymousType))
        {
            Type getTypeValue = scope.TopScope.LocalTypes[identifierName];
            MethodInfo getValueMethodInfo = typeof(FakeAnonymousType).GetMethod("GetValue")!;

            newExpression = Expression.Call(instance, getValueMethodInfo.MakeGenericMethod(getTypeValue), Expression.Constant(node.Token.Value));

            return newExpression;
        }

        // The top scope's IgnoreCase flag switches every name comparison below to case-insensitive
        // ordinal.
        StringComparison comparison = (scope.TopScope.BindingFlags & BindingFlags.IgnoreCase) == BindingFlags.IgnoreCase
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // Static members are searched when there is no instance, instance members otherwise,
        // always combined with the scope's own binding flags.
        PropertyInfo[] propertyInfos = type.GetProperties(bindingFlags | scope.TopScope.BindingFlags);
        PropertyInfo? propertyInfo = propertyInfos.FirstOrDefault(item => item.GetTokenValue().Equals(identifierName, comparison));

        // The name with a "Get" prefix is accepted when no exact name matches, so "Name" can
        // resolve to "GetName".
        propertyInfo ??= propertyInfos.FirstOrDefault(item => item.GetTokenValue().Equals("Get" + identifierName, comparison));

        if (propertyInfo != null)
        {
            EnsureMemberRegistered(scope, propertyInfo, node);

            newExpression = Expression.Property(instance, propertyInfo);
        }
        else
        {
            FieldInfo[] fieldInfos = type.GetFields(bindingFlags | scope.TopScope.BindingFlags);
            FieldInfo? fieldInfo = fieldInfos.FirstOrDefault(item => item.GetTokenValue().Equals(identifierName, comparison));

            fieldInfo ??= fieldInfos.FirstOrDefault(item => item.GetTokenValue().Equals("Get" + identifierName, comparison));

            if (fieldInfo != null)
            {
                EnsureMemberRegistered(scope, fieldInfo, node);

                // Ordinary fields become field accesses, except fields declared on decimal, whose
                // current value is captured as a constant. Const fields become constants; those on
                // enum types are rebuilt with Enum.ToObject so the constant carries the field's
                // type.
                newExpression = !fieldInfo.IsLiteral
                    ? type != typeof(decimal) ? Expression.Field(instance, fieldInfo) : Expression.Constant(fieldInfo.GetValue(instance))
                    : TypeHelper.IsEnumType(type)
                        ? Expression.Constant(Enum.ToObject(fieldInfo.FieldType, fieldInfo.GetValue(instance)!))
                        : Expression.Constant(fieldInfo.GetValue(instance));
            }
            else
            {
                EventInfo[] eventInfos = type.GetEvents(bindingFlags | scope.TopScope.BindingFlags);
                EventInfo? eventInfo = eventInfos.FirstOrDefault(item => item.GetTokenValue().Equals(identifierName, comparison));

                eventInfo ??= eventInfos.FirstOrDefault(item => item.GetTokenValue().Equals("On" + identifierName, comparison));

                if (eventInfo != null)
                {
                    EnsureMemberRegistered(scope, eventInfo, node);

                    // An event resolves to a constant holding its EventInfo, not to an access of
                    // the event.
                    newExpression = Expression.Constant(eventInfo);
                }
                else
                {
                    Type[] nestedTypes = type.GetNestedTypes(bindingFlags | scope.TopScope.BindingFlags);
                    Type? nestedType = nestedTypes.FirstOrDefault(item => item.GetTokenValue().Equals(identifierName, comparison));

                    // The fallback accepts the first nested type whose name merely begins with the
                    // identifier.
                    nestedType ??= nestedTypes.FirstOrDefault(item => item.GetTokenValue().StartsWith(identifierName, comparison));

                    if (nestedType != null)
                    {
                        newExpression = Expression.Constant(nestedType);
                    }
                    else if (instance != null)
                    {
                        // Only for object, dynamic or marshal-by-reference instances is a dynamic
                        // member get built; other instance types end here with no result.
                        if (instance.Type == typeof(object) || IsDynamicType(instance.Type) || instance.Type.IsMarshalByRef)
                        {
                            newExpression = BuildGetMember(scope, node, instance);

                            // A preferred type is looked up under a key of owner name +
                            // PreferedTypePrefixForFind + member name. The owner name comes from a
                            // constant single index argument, a dynamic binder's Name, a parameter
                            // name or a member name. Since instance matches at most one of these
                            // shapes, at most one conversion is applied.
                            if (newExpression != null && instance is UnaryExpression { Operand: IndexExpression { Arguments.Count: 1 } indexExpression } && indexExpression.Arguments.First() != null)
                            {
                                if (indexExpression.Arguments.First() is ConstantExpression constantExpression)
                                {
                                    if (scope.TopScope.DynamicPreferedType.TryGetValue((string)constantExpression.Value! + ExpressionScope.PreferedTypePrefixForFind + node.Token.Value, out Type? dynamicPreferedType))
                                    {
                                        newExpression = Expression.Convert(newExpression, dynamicPreferedType);
                                    }
                                }
                            }

                            if (newExpression != null && instance is UnaryExpression { Operand: DynamicExpression { Arguments.Count: 1 } dynamicExpression })
                            {
                                PropertyInfo? propertyIndex = dynamicExpression.Binder.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);

                                if (propertyIndex != null && scope.TopScope.DynamicPreferedType.TryGetValue((string)propertyIndex.GetValue(dynamicExpression.Binder, null)! + ExpressionScope.PreferedTypePrefixForFind + node.Token.Value, out Type? dynamicPreferedType))
                                {
                                    newExpression = Expression.Convert(newExpression, dynamicPreferedType);
                                }
                            }

                            if (newExpression != null && instance is ParameterExpression parameterExpression)
                            {
                                if (scope.TopScope.DynamicPreferedType.TryGetValue(parameterExpression.Name + ExpressionScope.PreferedTypePrefixForFind + node.Token.Value, out Type? dynamicPreferedType))
                                {
                                    newExpression = Expression.Convert(newExpression, dynamicPreferedType);
                                }
                            }

                            if (newExpression != null && instance is MemberExpression memberExpression)
                            {
                                if (scope.TopScope.DynamicPreferedType.TryGetValue(memberExpression.Member.Name + ExpressionScope.PreferedTypePrefixForFind + node.Token.Value, out Type? dynamicPreferedType))
                                {
                                    newExpression = Expression.Convert(newExpression, dynamicPreferedType);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Inherited interfaces are searched one level only: the recursive calls pass
        // checkInterface = true so they do not fan out again. The first hit in the set's iteration
        // order wins.
        if (newExpression == null && !checkInterface && type.IsInterface)
        {
            HashSet<Type> interfaces = TypeHelper.GetAllInterfaces(type);

            interfaces.Remove(type);

            foreach (Type interfaceType in interfaces)
            {
                newExpression = ResolveMemberExpression(scope, node, interfaceType, instance, true);

                if (newExpression != null)
                {
                    break;
                }
            }
        }

        if (newExpression == null && type.BaseType != null && type.BaseType != typeof(object))
        {
            Expression? result = null;

            // Failures while searching the base type are swallowed, so a thrown lookup counts as
            // not found.
            try
            {
                result = ResolveMemberExpression(scope, node, type.BaseType, instance);
            }
            catch
            {
                // ignored
            }

            // A member found on the base type but not on this type is reported as inaccessible.
            // The exception is when a missing-value factory is configured and the base result is a
            // method-call node.
            if (result != null && (scope.TopScope.DynamicGetMemberMissingValueFactory == null || result.NodeType != ExpressionType.Call))
            {
                throw ErrorMessages.CreateErrorWithContext("{0} is inaccessible due to its protection level. At position {1} near \"{2}\"", node);
            }
        }

        // The last fallback retries with the instance cast to object, which routes the lookup into
        // the dynamic branch above. Inside that retry this condition is false because the instance
        // type is object, so recursion stops after one level.
        if (newExpression == null && instance != null && instance.Type != null && instance.Type != typeof(object) && (instance.Type.IsClass || instance.Type.IsInterface) && instance.Type != typeof(FakeAnonymousType) && !scope.TopScope.DisableDynamicResolution)
        {
            newExpression = ResolveMemberExpression(scope, node, type, Expression.Convert(instance, typeof(object)), checkInterface);
        }

        return newExpression;
    }

    internal static void AddLoopGuard(ExpressionScope parentScope, ExpressionScope loopScope)
    {
        // Without a configured MaxLoopIteration, loops get no guard.
        if (!parentScope.TopScope.MaxLoopIteration.HasValue)
        {
            return;
        }

        ParameterExpression parameterIndex = parentScope.CreateVariable(typeof(int));

        // The counter is reset in the parent scope, before the loop, so every entry into the loop
        // starts again from zero.
        parentScope.Expressions.Add(Expression.Assign(parameterIndex, Expression.Constant(0)));
        // The counter is bumped each time the loop body runs, at the point in the body where the
        // guard is added.
        loopScope.Expressions.Add(Expression.PostIncrementAssign(parameterIndex));

        // The thrown type is System.Exception, found through its single-string constructor.
        ConstructorInfo argumentExceptionConstructorInfo = typeof(Exception).GetConstructors().Single(x => x.GetParameters().Length == 1 && x.GetParameters().Single().ParameterType == typeof(string));
        NewExpression argumentExceptionNewExceptionExpression = Expression.New(argumentExceptionConstructorInfo, Expression.Constant($"Oops! The maximum loop iteration allowed (Max = {parentScope.TopScope.MaxLoopIteration.Value}) in the context has been reached. To increase the maximum number of iteration allowed, increase the `MaxLoopIteration` value."));

        // The throw fires once the counter exceeds the maximum. With Max = 3, the first three
        // passes leave the counter at 1, 2 and 3; the fourth raises it to 4 and throws.
        loopScope.Expressions.Add(Expression.IfThen(Expression.GreaterThan(parameterIndex, Expression.Constant(parentScope.TopScope.MaxLoopIteration.Value)), Expression.Throw(argumentExceptionNewExceptionExpression)));
    }
}
