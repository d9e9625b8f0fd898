/*
 * Builds expression trees for array indexing, indexer access and method calls from parsed syntax
 * nodes. Each entry point first turns the node's arguments into expressions, then binds through
 * MemberResolver. If binding fails on object-typed receivers or arguments and dynamic resolution
 * is enabled, it instead emits a call to a runtime helper (DynamicIndex, DynamicMethod,
 * DynamicStaticMethod), with the arguments boxed into an object array. Statically bound members
 * pass through EnsureMemberRegistered before their expression is returned, and ZedMethodInfo
 * methods are handed to CreateInvocation, which uses Expression.Invoke rather than
 * Expression.Call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.Compiler.Shared;
using System.Linq.Expressions;
using System.Reflection;

// ReSharper disable ArrangeThisQualifier

/// <summary>
/// Binder Helpers
/// </summary>
internal static partial class ConstantFolder
{
    /// <summary>
    /// Coerces every non-int index to int, because Expression.ArrayAccess on an array needs int
    /// indexes whose count matches the array rank; a wrong count still makes Expression.ArrayAccess
    /// throw.
    /// </summary>
    internal static Expression CreateArrayAccess(ExpressionScope scope, SyntaxNode node, Expression instance)
    {
        var stackIndex = 0;
        var accessor = BuildArgumentExpressions(scope, node.Arguments);
        ErrorMessages.RequireNonNullExpression(instance, node);
        if (accessor.Values.Count > 0)
        {
            if (accessor.Values.Any(_ => _.Type != typeof(int)))
            {
                while (stackIndex < accessor.Values.Count)
                {
                    if (accessor.Values[stackIndex].Type != typeof(int))
                    {
                        // Replaces the entry in place, so indexes typed (int, long) become (int,
                        // Convert(long, int)) in the same list that is passed on.
                        accessor.Values[stackIndex] = Expression.Convert(accessor.Values[stackIndex], typeof(int));
                    }

                    stackIndex++;
                }
            }
        }

        return Expression.ArrayAccess(instance, accessor.Values);
    }

    internal static Expression CreateIndexAccess(ExpressionScope scope, SyntaxNode node, Expression instance)
    {
        var accessor = BuildParameterInfos(scope, node.Arguments);
        ErrorMessages.RequireNonNullExpression(instance, node);
        var overloadResolution = MemberResolver.ResolveBestMember(scope, instance, instance.Type, accessor, instance == null, node);

        // The dynamic fallback applies only when no indexer was found, at least one argument
        // exists, and either the receiver is object or every argument is object; e.g. an object
        // receiver with a string key becomes DynamicIndex(instance, new object[] { (object)key }).
        if (!scope.TopScope.DisableDynamicResolution && overloadResolution == null && accessor.Count > 0
            && (instance.Type == typeof(object) || accessor.All(_ => _.Value.Type == typeof(object))))
        {
            // The helper is found by name through reflection, so renaming it makes GetMethod
            // return null and the Expression.Call below throw.
            var dynamicIndexMethodInfo = typeof(ConstantFolder).GetMethod("DynamicIndex", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            var parameters = accessor.Select(_ => _.Value).Select(_ => (Expression)Expression.Convert(_, typeof(object))).ToList();
            var paramsInExpression = Expression.NewArrayInit(typeof(object), parameters);
            return Expression.Call(dynamicIndexMethodInfo, instance, paramsInExpression);
        }

        if (overloadResolution == null)
        {
            throw ErrorMessages.CreateError("Oops! No applicable member has been found for the expression", node);
        }

        if (overloadResolution.IsAmbiguous)
        {
            throw ErrorMessages.CreateError(string.Format("Oops! Ambiguous match found for: '{0}'", "Indexer"), node);
        }

        EnsureMemberRegistered(scope, overloadResolution.Property, node);
        // Arguments are adapted to the chosen indexer's parameters by GetApplicableParameters
        // before MakeIndex builds the access.
        return Expression.MakeIndex(instance, overloadResolution.Property, overloadResolution.GetApplicableParameters(node));
    }

    internal static Expression CreateMemberAccess(ExpressionScope scope, SyntaxNode node, Type type, Expression instance, List<Type>? genericTypes = null)
    {
        var constantExpression = instance as ConstantExpression;
        // A constant whose runtime type is RuntimeType holds a Type, so the call is rebuilt as a
        // static access on that type with no instance and no generic arguments.
        if (constantExpression != null && instance.Type.Name == "RuntimeType")
        {
            return CreateMemberAccess(scope, node, (Type)constantExpression.Value, null, null);
        }

        var accessor = BuildParameterInfos(scope, node.Arguments);
        // Explicit generic arguments are read only when none were passed in and the right node
        // holds exactly one GenericTypeExpression; e.g. Foo<int>(x) yields [typeof(int)].
        if (genericTypes == null && node.Token == null && node.Right != null && node.Right.Nodes != null
            && node.Right.Nodes.Count == 1 && node.Right.Nodes[0].Kind == SyntaxKind.GenericTypeExpression)
        {
            genericTypes = node.Right.Nodes[0].Arguments.Nodes.Select(_ => ResolveTypeWithLeft(scope, _, true)).ToList();
        }

        // The token is the member name unless it is a "." or "?." operator, in which case the name
        // comes from the body's token.
        var name = node.Token != null && node.Token.Value != "." && node.Token.Value != "?." ? node.Token.Value : node.Body.Token.Value;
        if (type == null && node.Token != null)
        {
            {
                // When no type is given and the token names a scope value whose type is not
                // object, the value is treated as a delegate and called through its public Invoke
                // method.
                var exp = scope.GetValueExpressionOrNull(scope, node.Token.Value, false);
                if (exp != null && exp.Type != typeof(object))
                {
                    var invokeMethod = exp.Type.GetMethod("Invoke", BindingFlags.Public | BindingFlags.Instance);
                    if (invokeMethod == null)
                    {
                        throw ErrorMessages.CreateError("The " + node.Token.Value + " is not a method/constructor", node);
                    }

                    var param = BuildArguments(invokeMethod, accessor, false, null, null);
                    return Expression.Invoke(exp, param);
                }
            }
        }

        // instance == null is passed as the static-call flag; otherValueToReturn may later replace
        // the receiver.
        var overloadResolution = MemberResolver.ResolveMethodCall(scope, instance, type, name, accessor, instance == null, genericTypes, node, out var otherValueToReturn);
        if (overloadResolution != null)
        {
            // A bound expression from the resolver replaces the receiver for all paths below.
            if (overloadResolution.BoundExpression != null)
            {
                instance = overloadResolution.BoundExpression;
            }
        }

        var dynamicType = scope.TopScope.DisableDynamicResolution;
        // Dynamic dispatch is chosen when nothing resolved on an object or ExpandoObject type, or
        // when the resolver marks a call on a real instance as dynamic.
        if (!dynamicType &&
            (overloadResolution == null && (type == typeof(object) || type == typeof(System.Dynamic.ExpandoObject))
             || overloadResolution != null && instance != null && overloadResolution.IsDynamic))
        {
            var dynamicMethodInfo = typeof(ConstantFolder).GetMethod("DynamicMethod", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            var parameters = accessor.Select(_ => _.Value).Select(_ => (Expression)Expression.Convert(_, typeof(object))).ToList();
            var paramsInExpression = Expression.NewArrayInit(typeof(object), parameters);

            var constantMethodInfos = new List<MethodInfo>();
            // Alias extension methods are matched by name, ignoring case only when the top scope's
            // binding flags include IgnoreCase.
            var stringComparison = scope.TopScope.BindingFlags.HasFlag(BindingFlags.IgnoreCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            constantMethodInfos.AddRange(scope.TopScope.AliasExtensionMethods
                .Where(_ => _.Key.Equals(name, stringComparison)).Select(_ => _.Value.Keys).SelectMany(_ => _).ToList());

            var isUserStatic = false;
            // Stays "1" when nothing resolved or the resolution has dynamic arguments; otherwise
            // it carries the resolved method.
            object resolvedMethod = "1";
            if (overloadResolution != null)
            {
                // True only for an extension method resolved without dynamic arguments.
                isUserStatic = !overloadResolution.HasDynamicArguments && overloadResolution.IsExtensionMethod;
                resolvedMethod = overloadResolution.HasDynamicArguments ? resolvedMethod : overloadResolution.Method;
            }

            // The argument infos and candidate alias methods are embedded as constants, so the
            // runtime helper sees what was known while the tree was built.
            return Expression.Call(dynamicMethodInfo,
                instance,
                Expression.Constant(isUserStatic),
                Expression.Constant(resolvedMethod),
                Expression.Constant(name, name.GetType()),
                paramsInExpression,
                Expression.Constant(accessor),
                Expression.Constant(constantMethodInfos));
        }


        // Static methods marked late-bound or dynamic are called through DynamicStaticMethod with
        // the method embedded as a constant and boxed arguments.
        if (!dynamicType && instance == null && overloadResolution != null && overloadResolution.Method.IsStatic && (overloadResolution.IsLateBound || overloadResolution.IsDynamic))
        {
            var dynamicMethodStaticInfo = typeof(ConstantFolder).GetMethod("DynamicStaticMethod", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            var parameters = accessor.Select(_ => _.Value).Select(_ => (Expression)Expression.Convert(_, typeof(object))).ToList();
            var paramsInExpression = Expression.NewArrayInit(typeof(object), parameters);

            EnsureMemberRegistered(scope, overloadResolution.Method, node);
            return Expression.Call(dynamicMethodStaticInfo,
                Expression.Constant(overloadResolution.Method),
                paramsInExpression);
        }

        // Nothing resolved on an object or ExpandoObject receiver with dynamic resolution off.
        if (overloadResolution == null)
        {
            throw ErrorMessages.CreateError("Oops! No applicable member has been found for the expression", node);
        }

        EnsureMemberRegistered(scope, overloadResolution.Method, node);

        if (otherValueToReturn != null)
        {
            // A value returned by the resolver takes the receiver's place just before the call is
            // built.
            instance = otherValueToReturn;
        }

        // Runs before GetApplicableParameters builds the argument list for the call.
        overloadResolution.CreateOutAssignmentVariable();
        // Extension methods get a null receiver in Expression.Call because they are static.
        return overloadResolution.Method.IsDefined(typeof(ZedMethodInfoAttribute), false) ? CreateInvocation(overloadResolution, accessor, instance) : Expression.Call(overloadResolution.IsExtensionMethod ? null : instance, (MethodInfo)overloadResolution.Method, overloadResolution.GetApplicableParameters(node));
    }

    internal static Expression CreateInvocation(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember overloadResolution, List<ParameterExpressionInfo> accessor, Expression instance)
    {
        var zedMethodInfo = (ZedMethodInfo)overloadResolution.Method;

        MethodInfo? method = null;
        // With an InvokeExpression, the parameters come from its runtime type's Invoke method and
        // the object itself is embedded as the invoked constant; otherwise the wrapped MethodInfo
        // and ExpressionToCall are used.
        if (zedMethodInfo.InvokeExpression != null)
        {
            method = zedMethodInfo.InvokeExpression.GetType().GetMethod("Invoke");
        }
        else
        {
            method = zedMethodInfo.MethodInfo;
        }

        var isExtension = zedMethodInfo.IsExtensionAttribute;
        var parameters = BuildArguments(method!, accessor, isExtension, instance, overloadResolution);

        return Expression.Invoke(zedMethodInfo.InvokeExpression != null ? Expression.Constant(zedMethodInfo.InvokeExpression) : zedMethodInfo.ExpressionToCall, parameters);
    }
}
