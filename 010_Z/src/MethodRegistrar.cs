/*
 * Registers a lambda as a named method alias in the top-level scope, either as a static member or
 * as an extension method. It records the alias signature under the scope's source code, then wraps
 * the lambda's Invoke method in a ZedMethodInfo. Finally it adds that wrapper to a per-name
 * concurrent set.
 */
using Z.Expressions.CodeAnalysis;


using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.Compiler.Shared;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp;

// ReSharper disable MergeIntoPattern

internal class MethodRegistrar
{
    internal static void RegisterMethodAlias(ExpressionScope scope, Expression item, bool isExtensionMethod, string name, Type type, List<ZedParameterInfo> parameters)
    {
        // Keyed by the source code, so registering again from the same code replaces the earlier
        // tuple.
        scope.TopScope.TemporaryMethodTest[scope.TopScope.OriginalCode] = new Tuple<Type, string, bool, List<ZedParameterInfo>>(type, name, isExtensionMethod, parameters);

        // The cast throws unless item is a LambdaExpression; the delegate's Invoke method supplies
        // the signature.
        MethodInfo mi = ((LambdaExpression)item).Type.GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public);
        ZedMethodInfo method;
        // The parameter details are passed only when at least one parameter is optional.
        if (parameters != null && parameters.Any(x => x.IsOptional))
        {
            method = new ZedMethodInfo(mi, isExtensionMethod, (LambdaExpression)item, parameters.ToArray());
        }
        else
        {
            method = new ZedMethodInfo(mi, isExtensionMethod, (LambdaExpression)item);
        }

        var nameKey = name;

        if (!isExtensionMethod)
        {
            // Each name maps to a dictionary used as a set, with a constant value of 1, so several
            // methods can share one alias name.
            scope.TopScope.AliasStaticMembersScope.AddOrUpdate(nameKey, (x) =>
            {
                var methods = new ConcurrentDictionary<MemberInfo, byte>();

                methods.TryAdd(method, 1);
                return methods;
            }, (x, t) =>
            {
                t.TryAdd(method, 1);
                return t;
            });
        }
        else
        {
            // Extension aliases go to their own map, keyed by name in the same way.
            scope.TopScope.AliasExtensionMethodsScope.AddOrUpdate(nameKey, (x) =>
            {
                var methods = new ConcurrentDictionary<MethodInfo, byte>();

                methods.TryAdd(method, 1);
                return methods;
            }, (x, t) =>
            {
                t.TryAdd(method, 1);
                return t;
            });
        }
    }
}
