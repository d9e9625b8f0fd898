/*
 * Turns parsed index, method-call and member-access syntax nodes into LINQ expression trees. Each
 * Build method first tries to bind statically, through overload resolution or reflection. Unless
 * the global scope disables dynamic resolution, it can instead emit a call to a runtime helper
 * looked up by name on ExpressionBuilder, which binds when the compiled expression runs. Methods
 * carrying ZedMethodInfoAttribute go through BuildDelegateInvoke, and both that path and the
 * delegate-variable path use BuildArguments to fit arguments to the target signature.
 * BuildMemberAccess searches properties, fields, events and nested types in that order, then
 * retries through inherited interfaces, base types and an object-typed root.
 */
using System;
using System.Text;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Z.Expressions.Compiler.Shared;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal static partial class ExpressionBuilder
{
    /// <summary>
    /// Builds an indexer access such as root[a, b]. The indexer is chosen by overload resolution on
    /// the root's static type, and the dynamic fallback is used only when no indexer matched and at
    /// least one argument exists.
    /// </summary>
    internal static Expression BuildIndex(ExpressionScope scope, SyntaxNode node, Expression rootExpression)
    {
        // Argument infos are built first because both the indexer resolver and the dynamic
        // fallback consume them.
        var parameters = GetParameterInfos(scope, node.Arguments);
        ExpressionErrors.CheckNullReference(rootExpression, node);

        var applicableIndex = OverloadResolver2.ResolveIndexer(scope, rootExpression, rootExpression.Type, parameters, rootExpression == null, node);

        if (!scope.globalScope.DisableDynamicResolution && applicableIndex == null && parameters.Count != 0)
        {
            // The dynamic path is taken when the root is typed object or every argument is typed
            // object. Example: obj["key"] with obj typed object resolves no indexer on object, so
            // the lookup is deferred to DynamicIndex at run time.
            if (rootExpression.Type == typeof(object) || parameters.All(p => p.Type == typeof(object)))
            {
                var method = typeof(ExpressionBuilder).GetMethod("DynamicIndex", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                var arguments = parameters.Select(p => p.Expression.ToExpression()).ToList();
                // Expression.NewArrayInit of object rejects value-typed elements, so ints, structs
                // and the like are boxed with Convert before the array is built.
                arguments = arguments.Select(p => p.Type.IsValueType ? Expression.Convert(p, typeof(object)) : p).ToList();
                var arrayInit = Expression.NewArrayInit(typeof(object), arguments);
                return Expression.Call(method, rootExpression, arrayInit);
            }
        }

        if (applicableIndex == null)
        {
            throw ExpressionErrors.CreateInvalidOperationExpression(string.Format(@"Oops! No applicable member has been found for the expression"), node);
        }

        if (applicableIndex.IsApplicable)
        {
            throw ExpressionErrors.CreateInvalidOperationExpression(string.Format(@"Oops! Ambiguous match found for: '{0}'", "Indexer"), node);
        }

        ValidateSafeModeMember(scope, applicableIndex.Property, node);

        // MakeIndex uses the resolved indexer property, with the arguments already converted by
        // GetApplicableParameters to that indexer's parameter types.
        return Expression.MakeIndex(rootExpression, applicableIndex.Property, applicableIndex.GetApplicableParameters(node));
    }

    /// <summary>
    /// Builds a method call on an instance root, a static type (rootType with a null root) or a
    /// delegate held in a scope variable. When dynamic resolution is enabled, some cases become
    /// calls to runtime helpers instead of a direct Expression.Call.
    /// </summary>
    internal static Expression BuildMethodCall(ExpressionScope scope, SyntaxNode node, Type rootType, Expression rootExpression, List<Type> genericsTypes = null)
    {
        var constantRoot = rootExpression as ConstantExpression;
        // A constant whose runtime type is RuntimeType is a Type object, for example from
        // typeof(Math). The call is rebuilt as a static call on that type, with no root instance
        // and no generic arguments.
        if (constantRoot != null && rootExpression.Type.Name == "RuntimeType")
        {
            return BuildMethodCall(scope, node, (Type)constantRoot.Value, null, null);
        }

        var foundParameterExpressionInfoList = GetParameterInfos(scope, node.Arguments);

        // Explicit generic arguments are taken from the node only when none were passed in and
        // there is exactly one GenericTypeExpression. Each type node is resolved through the
        // scope, so Foo<int, string>(...) yields [int, string].
        if (genericsTypes == null && node.GroupOperator == null && node.Generics != null && node.Generics.Nodes != null && node.Generics.Nodes.Count == 1 && node.Generics.Nodes[0].Kind == SyntaxKind.GenericTypeExpression)
        {
            genericsTypes = node.Generics.Nodes[0].Arguments.Nodes.Select(typeNode => scope.ResolveType(typeNode)).ToList();
        }

        // For member-style calls (no operator, "." or "?."), the method name lives on the parent
        // group's operator. Otherwise the node's own operator value is the name.
        var name = node.GroupOperator == null || node.GroupOperator.Value == "." || node.GroupOperator.Value == "?." ? node.GroupParent_DEPRECATED.GroupOperator.Value : node.GroupOperator.Value;

        // Try variable as Action
        Expression variableAction;
        // A free call whose name matches a variable in scope with a non-object type is treated as
        // invoking that delegate. Its Invoke method supplies the parameter types that
        // BuildArguments converts to.
        if (rootType == null && node.GroupOperator != null && (variableAction = scope.GetValueExpressionOrNull(scope, node.GroupOperator.Value, false)) != null && variableAction.Type != typeof(object))
        {
            var invokeMethod = variableAction.Type.GetMethod(nameof(Action.Invoke), BindingFlags.Instance | BindingFlags.Public);
            var arguments = BuildArguments(invokeMethod, foundParameterExpressionInfoList, false, null);
            var invoke = Expression.Invoke(variableAction, arguments);
            return invoke;
        }

        Expression method;
        Expression? newRootExpression;
        // newRootExpression is an out value from the resolver. It replaces the root only after
        // safe-mode validation, further down.
        var applicableMethod = OverloadResolver2.ResolveMethod(scope, rootExpression, rootType, name, foundParameterExpressionInfoList, rootExpression == null, genericsTypes, node, out newRootExpression);
        if (applicableMethod != null && applicableMethod.BoundExpression != null)
        {
            rootExpression = applicableMethod.BoundExpression;
        }

        if (!scope.globalScope.DisableDynamicResolution)
        {
            // Defers to DynamicMethod when no overload was found on an object or ExpandoObject
            // root type, or when a resolved instance method is an exact match.
            if (applicableMethod == null && (rootType == typeof(object) || rootType == typeof(ExpandoObject)) ||
                (applicableMethod != null && rootExpression != null && applicableMethod.IsExactMatch))
            {
                var execMethod = typeof(ExpressionBuilder).GetMethod("DynamicMethod", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                var arguments = foundParameterExpressionInfoList.Select(p => p.Expression.ToExpression()).ToList();
                arguments = arguments.Select(p => p.Type.IsValueType ? Expression.Convert(p, typeof(object)) : p).ToList();
                var arrayInit = Expression.NewArrayInit(typeof(object), arguments);
                var methodsName = new List<MethodInfo>();
                // Alias extension methods are matched by name with the same case rule as the
                // global binding flags. Their method keys are handed to the runtime helper as
                // extra candidates.
                var comparer = scope.globalScope.BindingFlags.HasFlag(BindingFlags.IgnoreCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

                methodsName.AddRange(scope.globalScope.AliasExtensionMethods
                    .Where(p => p.Key.Equals(name, comparer))
                    .SelectMany(p => p.Value.Keys).ToList());

                object finalExpression = "1";
                var hasGenerics = false;

                if (applicableMethod != null)
                {
                    // hasGenerics is set only for a statically resolved, non-dynamic extension
                    // method. In that case the resolved MethodInfo is passed instead of the
                    // default constant.
                    hasGenerics = !applicableMethod.IsDynamic && applicableMethod.IsExtensionMethod;
                    finalExpression = applicableMethod.IsDynamic ? finalExpression : applicableMethod.Method;
                }

                // All inputs reach DynamicMethod as constants, including the original
                // ParameterExpressionInfo list, so the helper can redo binding with runtime
                // argument types.
                return Expression.Call(execMethod,
                    rootExpression,
                    Expression.Constant(hasGenerics),
                    Expression.Constant(finalExpression),
                    Expression.Constant(name),
                    arrayInit,
                    Expression.Constant(foundParameterExpressionInfoList),
                    Expression.Constant(methodsName));
            }
        }

        // Static methods with no root that resolved as exact or expanded matches are routed
        // through DynamicStaticMethod. It receives the MethodInfo and the boxed arguments as an
        // object array.
        if (!scope.globalScope.DisableDynamicResolution && rootExpression == null && applicableMethod != null && applicableMethod.Method.IsStatic)
        {
            if (applicableMethod.IsExpanded || applicableMethod.IsExactMatch)
            {
                var execMethod = typeof(ExpressionBuilder).GetMethod("DynamicStaticMethod", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                var arguments = foundParameterExpressionInfoList.Select(p => p.Expression.ToExpression()).ToList();
                arguments = arguments.Select(p => p.Type.IsValueType ? Expression.Convert(p, typeof(object)) : p).ToList();
                var arrayInit = Expression.NewArrayInit(typeof(object), arguments);

                return Expression.Call(execMethod, Expression.Constant(applicableMethod.Method), arrayInit);
            }
        }

        if (applicableMethod == null)
        {
            throw ExpressionErrors.CreateInvalidOperationExpression(string.Format(@"Oops! No applicable member has been found for the expression"), node);
        }

        // Safe-mode validation runs before any expression for the method is built, so a disallowed
        // method fails here rather than at execution.
        ValidateSafeModeMember(scope, applicableMethod.Method, node);

        if (newRootExpression != null)
        {
            rootExpression = newRootExpression;
        }

        applicableMethod.CreateOutAssignmentVariable();

        // Methods marked with ZedMethodInfoAttribute are not real reflection targets. They are
        // invoked as delegates or expressions through BuildDelegateInvoke.
        if (applicableMethod.Method.IsDefined(typeof(ZedMethodInfoAttribute), false))
        {
            method = BuildDelegateInvoke(applicableMethod, foundParameterExpressionInfoList, rootExpression);
            return method;
        }

        var parameters = applicableMethod.GetApplicableParameters(node);
        // Extension methods are static, so Expression.Call receives no instance for them.
        method = Expression.Call(applicableMethod.IsExtensionMethod ? null : rootExpression, (MethodInfo)applicableMethod.Method, parameters);
        return method;
    }

    /// <summary>
    /// Invokes a ZedMethodInfo. When it has an InvokeExpression object, that object's own Invoke
    /// method defines the argument shape and the object itself is embedded as a constant. Otherwise
    /// its MethodInfo and ExpressionToCall are used.
    /// </summary>
    internal static Expression BuildDelegateInvoke(ApplicableMember applicableMethod, List<ParameterExpressionInfo> foundParameterExpressionInfoList, Expression rootExpression)
    {
        var zedMethod = applicableMethod.Method as ZedMethodInfo;
        var invokeMethodInfo = zedMethod.InvokeExpression != null
            ? zedMethod.InvokeExpression.GetType().GetMethod("Invoke")
            : zedMethod.MethodInfo;
        var isExtensionAttribute = zedMethod.IsExtensionAttribute;
        var arguments = BuildArguments(invokeMethodInfo, foundParameterExpressionInfoList, isExtensionAttribute, rootExpression);
        var expressionToCall = zedMethod.InvokeExpression != null ? Expression.Constant(zedMethod.InvokeExpression) : zedMethod.ExpressionToCall;
        var method = Expression.Invoke(expressionToCall, arguments);
        return method;
    }

    /// <summary>
    /// Converts found arguments to the parameter types of methodInfo. With isExtensionAttribute,
    /// parameter 0 receives rootExpression and the found arguments shift down by one. Returns an
    /// empty list when there are no arguments and no extension root. Every non-params parameter
    /// needs a matching argument, because ElementAt throws when one is missing.
    /// </summary>
    internal static List<Expression> BuildArguments(MethodInfo methodInfo, List<ParameterExpressionInfo> foundParameterExpressionInfoList, bool isExtensionAttribute = false, Expression rootExpression = null)
    {
        var list = new List<Expression>();
        var needConvert = foundParameterExpressionInfoList.Any() || isExtensionAttribute;
        if (!needConvert)
        {
            return list;
        }

        var arguments = foundParameterExpressionInfoList.Select(p => p.Expression.ToExpression()).ToList();
        var parameterInfoList = methodInfo.GetParameters().ToList();

        for (int i = 0; i < parameterInfoList.Count; i++)
        {
            // Example: with isExtensionAttribute and parameters (this T x, int a), i = 1 reads
            // found argument 0.
            int argumentIndex = isExtensionAttribute ? i - 1 : i;
            var argument = (isExtensionAttribute && i == 0) ? rootExpression : arguments.ElementAt(argumentIndex);
            var parameterInfo = parameterInfoList.ElementAt(i);

            // A params parameter is treated as the last one: it takes all remaining arguments, and
            // the loop stops after it.
            if (parameterInfo.IsDefined(typeof(ParamArrayAttribute), false))
            {
                var elementType = parameterInfo.ParameterType.GetElementType();
                var list2 = new List<Expression>();
                var other = arguments.Skip(argumentIndex).ToList();

                // A single remaining argument that already has the array type is passed through
                // unchanged rather than wrapped in a new array.
                if (other.Count == 1 && other[0].Type == parameterInfo.ParameterType)
                {
                    list.Add(other[0]);
                }
                else
                {
                    foreach (var item in other)
                    {
                        // Example: for params object[] with remaining arguments (1, "a"), the int
                        // is converted to object and the string is passed as is, giving new
                        // object[] { 1, "a" }. With no remaining arguments an empty array is
                        // built.
                        var item2 = (elementType != item.Type) ? Expression.Convert(item, elementType) : item;
                        list2.Add(item2);
                    }

                    list.Add(Expression.NewArrayInit(elementType, list2));
                }

                break;
            }

            var item3 = parameterInfo.ParameterType;
            // A non-params argument gets a Convert only when its type differs from the parameter
            // type.
            list.Add((item3 != argument.Type) ? Expression.Convert(argument, item3) : argument);
        }

        return list;
    }

    /// <summary>
    /// Resolves root.Name to a property, field, event or nested type of rootType. It returns null
    /// when nothing matches, so callers and the recursive calls below can try other lookups.
    /// ignoreBaseType stops the inherited-interface search from recursing again.
    /// </summary>
    internal static Expression? BuildMemberAccess(ExpressionScope scope, SyntaxNode node, Type rootType, Expression rootExpression, bool ignoreBaseType = false)
    {
        var clrType = rootType;
        // A present root means instance members are searched; a null root means a static access on
        // the type itself.
        var bindingFlags = rootExpression != null ? BindingFlags.Instance : BindingFlags.Static;
        var comparer = scope.globalScope.BindingFlags.HasFlag(BindingFlags.IgnoreCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var expression = (Expression?)null;

        if (rootExpression != null && rootExpression.Type == typeof(FakeAnonymousType))
        {
            // A FakeAnonymousType root has no real members. The member type comes from the global
            // scope's localTypes by name, and the value is read through the generic GetValue with
            // that name.
            var type = scope.globalScope.localTypes[node.GroupOperator.Value];
            var methodInfo = typeof(FakeAnonymousType).GetMethod("GetValue");
            expression = Expression.Call(rootExpression, methodInfo.MakeGenericMethod(type), Expression.Constant(node.GroupOperator.Value));
            return expression;
        }

        var properties = clrType.GetProperties(bindingFlags | scope.globalScope.BindingFlags);
        // The exact name is tried first, then the name prefixed with Get. Example: Name falls back
        // to a property called GetName.
        var info = properties.FirstOrDefault(p => p.Name.Equals(node.GroupOperator.Value, comparer))
                    ?? properties.FirstOrDefault(p => p.Name.Equals($"Get{node.GroupOperator.Value}", comparer));

        if (info != default(PropertyInfo))
        {
            ValidateSafeModeMember(scope, info, node);
            expression = Expression.Property(rootExpression, info);
        }
        else
        {
            var fields = clrType.GetFields(bindingFlags | scope.globalScope.BindingFlags);
            var field = fields.FirstOrDefault(p => p.Name.Equals(node.GroupOperator.Value, comparer))
                        ?? fields.FirstOrDefault(p => p.Name.Equals($"Get{node.GroupOperator.Value}", comparer));

            if (field != default(FieldInfo))
            {
                ValidateSafeModeMember(scope, field, node);

                Expression fieldExpression;
                // Literal (const) fields are folded into constants at build time. For a static or
                // const field, FieldInfo.GetValue ignores its instance argument.
                if (field.IsLiteral)
                {
                    if (!TypeExtensions.IsEnumType(clrType))
                    {
                        fieldExpression = Expression.Constant(field.GetValue(rootExpression));
                    }
                    else
                    {
                        // For enum types, the value is passed through Enum.ToObject with the field
                        // type, so the constant is typed as the enum.
                        fieldExpression = Expression.Constant(Enum.ToObject(field.FieldType, field.GetValue(rootExpression)));
                    }
                }
                else if (clrType == typeof(decimal))
                {
                    // Fields on decimal are read into constants here. C# decimal constants such as
                    // decimal.MaxValue are compiled as static readonly fields, not literals.
                    fieldExpression = Expression.Constant(field.GetValue(rootExpression));
                }
                else
                {
                    fieldExpression = Expression.Field(rootExpression, field);
                }

                expression = fieldExpression;
            }
            else
            {
                var events = clrType.GetEvents(bindingFlags | scope.globalScope.BindingFlags);
                // Events fall back to the name prefixed with On. A matched event becomes an
                // EventInfo constant rather than an access.
                var eventInfo = events.FirstOrDefault(p => !string.IsNullOrEmpty(node.GroupOperator?.Value) && p.Name.Equals(node.GroupOperator.Value, comparer))
                             ?? events.FirstOrDefault(p => p.Name.Equals($"On{node.GroupOperator.Value}", comparer));

                if (eventInfo != default(EventInfo))
                {
                    ValidateSafeModeMember(scope, eventInfo, node);
                    expression = Expression.Constant(eventInfo);
                }
                else
                {
                    var nestedTypes = clrType.GetNestedTypes(bindingFlags | scope.globalScope.BindingFlags);
                    // Nested types are matched by a "+Name" substring of the full name, the
                    // reflection separator for nested types. Prefixed Get names are tried next.
                    var nestedFirstType = nestedTypes.FirstOrDefault(p => p.FullName.Contains("+" + node.GroupOperator.Value)) ?? nestedTypes.FirstOrDefault(p => p.FullName.Contains("+Get" + node.GroupOperator.Value));

                    if (nestedFirstType != default(Type))
                    {
                        expression = Expression.Constant(nestedFirstType);
                    }
                    else if (rootExpression != null)
                    {
                        // A root typed object, a dynamic type or a MarshalByRef type gets a
                        // runtime member lookup instead of a reflection result.
                        if (rootExpression.Type == typeof(object) || IsDynamicType(rootExpression.Type) || rootExpression.Type.IsMarshalByRef)
                        {
                            expression = BuildDynamicGetMember(scope, node, rootExpression);

                            // The next four checks take a name from the root and look up root name
                            // + PreferedTypePrefixForFind + member name in DynamicPreferedType.
                            // When found, the dynamic result is converted to the registered type.
                            if (expression != null && rootExpression is UnaryExpression unary5 && unary5.Operand != null)
                            {
                                if (unary5.Operand is IndexExpression index && index.Arguments.Count == 1 && index.Arguments.First() != null)
                                {
                                    // Here the root name is the constant key of a single-argument
                                    // index under a conversion, for example the "user" in
                                    // bag["user"].Age.
                                    if (index.Arguments.First() is ConstantExpression constant && scope.globalScope.DynamicPreferedType.TryGetValue((string)constant.Value + ExpressionScope.PreferedTypePrefixForFind + node.GroupOperator.Value, out var type))
                                    {
                                        expression = Expression.Convert(expression, type);
                                    }
                                }
                            }

                            if (expression != null && rootExpression is UnaryExpression unary3 && unary3.Operand != null)
                            {
                                if (unary3.Operand is DynamicExpression dynamicExpression && dynamicExpression.Arguments.Count == 1)
                                {
                                    // Here the root name is read from the dynamic binder's public
                                    // Name property, when the binder has one.
                                    var propertyInfo = dynamicExpression.Binder.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);

                                    if (propertyInfo != null && scope.globalScope.DynamicPreferedType.TryGetValue((string)propertyInfo.GetValue(dynamicExpression.Binder) + ExpressionScope.PreferedTypePrefixForFind + node.GroupOperator.Value, out var type))
                                    {
                                        expression = Expression.Convert(expression, type);
                                    }
                                }
                            }

                            if (expression != null && rootExpression is ParameterExpression parameterExpression)
                            {
                                // Example: parameter x accessing Age looks up "x" + prefix +
                                // "Age".
                                if (scope.globalScope.DynamicPreferedType.TryGetValue(parameterExpression.Name + ExpressionScope.PreferedTypePrefixForFind + node.GroupOperator.Value, out var type))
                                {
                                    expression = Expression.Convert(expression, type);
                                }
                            }

                            if (expression != null && rootExpression is MemberExpression memberExpression)
                            {
                                if (scope.globalScope.DynamicPreferedType.TryGetValue(memberExpression.Member.Name + ExpressionScope.PreferedTypePrefixForFind + node.GroupOperator.Value, out var type))
                                {
                                    expression = Expression.Convert(expression, type);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Type.GetProperties on an interface does not return members declared on the interfaces it
        // inherits. Each transitive base interface is therefore tried, stopping at the first
        // match.
        if (expression == null && !ignoreBaseType && clrType.IsInterface)
        {
            var hashSet = TypeExtensions.GetTransitiveInterfaces(clrType);
            hashSet.Remove(clrType);

            foreach (var type in hashSet)
            {
                expression = BuildMemberAccess(scope, node, type, rootExpression, true);
                if (expression != null)
                {
                    break;
                }
            }
        }

        // Reflection on a derived type does not return private members of its base classes. If the
        // base type does expose the name, the member exists but cannot be reached from here, and
        // that is reported as an inaccessible-member error.
        if (expression == null && clrType.BaseType != null && clrType.BaseType != typeof(object))
        {
            Expression? inaccessibleExpression = null;

            try
            {
                inaccessibleExpression = BuildMemberAccess(scope, node, clrType.BaseType, rootExpression, false);
            }
            catch { }

            if (inaccessibleExpression != null)
            {
                throw ExpressionErrors.CreateRuntimeBinderInaccessibleException(@"{0} is inaccessible due to its protection level. At position {1} near ""{2}""", node);
            }
        }

        if (expression == null && rootExpression != null && rootExpression.Type != null && rootExpression.Type != typeof(object) && (rootExpression.Type.IsClass || rootExpression.Type.IsInterface))
        {
            if (rootExpression.Type != typeof(FakeAnonymousType) && !scope.globalScope.DisableDynamicResolution)
            {
                // Class and interface roots are retried as object, so the retry takes the dynamic
                // get-member path. The converted root is typed object, so this step cannot recurse
                // again.
                expression = BuildMemberAccess(scope, node, clrType, Expression.Convert(rootExpression, typeof(object)), ignoreBaseType);
            }
        }

        return expression;
    }
}
