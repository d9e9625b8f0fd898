/*
 * Chooses which method or indexer an expression call binds to, using reflection over candidate
 * members. GetApplicableMethods and GetApplicableIndexers gather candidates. ResolveMethod,
 * ResolveIndexer and SelectBestMatch send each one through TryCreateCandidate, which matches
 * arguments to parameters, infers generic arguments, converts values and scores each argument with
 * a conversion power. Survivors are compared pairwise by PreferBetterMatch inside
 * PickBestCandidate, and ResolveCandidateTie retries when a tie remains. Each ApplicableMember is
 * mutated in place, so its parameter lists and flags depend on those stages running in that order.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using ApplicableMember = Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember;
using ApplicableMemberGenericArgument = Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument;
using ApplicableMemberKind = Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberKind;
using ApplicableMemberParameter = Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter;

/// <summary>
/// Every member is static; resolution state lives in the ApplicableMember instances and in
/// scope.globalScope, not in this class.
/// </summary>
internal class OverloadResolver2
{
    /// <summary>
    /// Returns one candidate per public indexed property of the type, with Method left null so
    /// MatchArguments later reads the property's index parameters instead of method parameters.
    /// Properties without index parameters are filtered out, so ordinary properties do not become
    /// candidates. An empty list comes back when the type has no indexer.
    /// </summary>
    internal static List<ApplicableMember> GetApplicableIndexers(ExpressionScope scope, Type type, bool isStatic)
    {
        var properties = new List<PropertyInfo>();

        // Reflection on an interface type does not report members inherited from its base
        // interfaces, so each interface returned by GetTransitiveInterfaces is scanned for
        // indexers instead.
        if (type.IsInterface)
        {
            foreach (var @interface in TypeExtensions.GetTransitiveInterfaces(type))
            {
                properties.AddRange(@interface
                    .GetProperties()
                    .Where(p => p.GetIndexParameters().Length > 0)
                    .ToList());
            }
        }
        else
        {
            properties = type
                .GetProperties()
                .Where(p => p.GetIndexParameters().Length > 0)
                .ToList();
        }

        var appliableMembers = new List<ApplicableMember>();

        foreach (var item in properties)
        {
            // Each candidate records the scope so that lambda building in ComputeArgumentPowers
            // and InferLambdaArguments can later resolve names against it.
            ApplicableMember? appliableMember = new ApplicableMember
            {
                Member = item,
                Method = null,
                Property = item,
                Scope = scope
            };

            appliableMembers.Add(appliableMember);
        }

        return appliableMembers;
    }

    /// <summary>
    /// Collects every method called name that a call could bind to, without checking arguments yet.
    /// A null type means an unqualified call, looked up among registered alias static members;
    /// otherwise the type's own static or instance methods plus registered extension methods are
    /// taken. Names are compared case-insensitively only when the global binding flags contain
    /// IgnoreCase. For static lookups, global method variables registered under the name are
    /// appended last together with their bound expression.
    /// </summary>
    internal static List<ApplicableMember> GetApplicableMethods(ExpressionScope scope, Type? type, string name, bool isStatic, List<Type>? elementTypes)
    {
        // For example, with IgnoreCase set in the global flags a call written as "tostring" still
        // matches ToString; without it the ordinal comparison needs the exact case.
        var methodNameStringComparison = (scope.globalScope.BindingFlags & BindingFlags.IgnoreCase) == BindingFlags.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var methodInfos = new List<MethodInfo>();

        if (type == null)
        {
            // Both alias dictionaries are keyed by name and hold members as the keys of an inner
            // dictionary; the keys of every matching entry are flattened and cast to MethodInfo.
            methodInfos = scope.globalScope.AliasStaticMembers.Where(m => string.Equals(m.Key, name, methodNameStringComparison)).SelectMany(m => m.Value.Keys).Cast<MethodInfo>().ToList();
            methodInfos.AddRange(scope.globalScope.AliasStaticMembersScope.Where(m => string.Equals(m.Key, name, methodNameStringComparison)).SelectMany(m => m.Value.Keys).Cast<MethodInfo>().ToList());

            if (methodInfos.Count == 0)
            {
                // When no static alias matched, the name may itself be an alias for another name;
                // only AliasStaticMembers is searched for that second name.
                if (scope.globalScope.AliasNames.TryGetValue(name, out var aliasName))
                {
                    methodInfos = scope.globalScope.AliasStaticMembers.Where(m => string.Equals(m.Key, aliasName, methodNameStringComparison)).SelectMany(m => m.Value.Keys).Cast<MethodInfo>().ToList();
                }
            }
        }
        else
        {
            // Interface instance calls scan the interfaces from GetTransitiveInterfaces, since
            // GetMethods on an interface leaves out methods declared on its base interfaces.
            // Static calls on an interface take the else branch.
            if (type.IsInterface && !isStatic)
            {
                foreach (var @interface in TypeExtensions.GetTransitiveInterfaces(type))
                {
                    methodInfos.AddRange(@interface
                        .GetMethods(BindingFlags.Instance | scope.globalScope.BindingFlags)
                        .Where(f => string.Equals(f.Name, name, methodNameStringComparison))
                        .ToList());
                }
            }
            else
            {
                // The static or instance flag is combined with the global binding flags, so the
                // remaining lookup options come from the global scope.
                methodInfos = isStatic ?
                    type.GetMethods(BindingFlags.Static | scope.globalScope.BindingFlags).Where(f => string.Equals(f.Name, name, methodNameStringComparison)).ToList() :
                    type.GetMethods(BindingFlags.Instance | scope.globalScope.BindingFlags).Where(f => string.Equals(f.Name, name, methodNameStringComparison)).ToList();
            }

            // Extension methods are added whatever isStatic is; TryCreateCandidate treats one as
            // an extension call only when a receiver expression is present, and otherwise it has
            // to match the arguments as an ordinary static method.
            methodInfos.AddRange(scope.globalScope.AliasExtensionMethods.Where(m => string.Equals(m.Key, name, methodNameStringComparison)).SelectMany(m => m.Value.Keys).Cast<MethodInfo>().ToList());
            methodInfos.AddRange(scope.globalScope.AliasExtensionMethodsScope.Where(m => string.Equals(m.Key, name, methodNameStringComparison)).SelectMany(m => m.Value.Keys).Cast<MethodInfo>().ToList());
        }

        // A virtual method is replaced by its base definition, the MethodInfo of the slot's first
        // declaration, so an override found on a derived type is represented by the method it
        // overrides.
        methodInfos = methodInfos.Select(m =>
        {
            if (m.IsVirtual)
            {
                return m.GetBaseDefinition();
            }

            return m;
        }).ToList();

        // Explicit type arguments from the call keep only generic methods with the same number of
        // type parameters and close them. For example, with elementTypes [int], Foo<T>(T) becomes
        // Foo<int>, while Foo<T, U> and any non-generic Foo are dropped.
        if (elementTypes != null)
        {
            methodInfos = methodInfos
                .Where(m => m.IsGenericMethod)
                .Where(m => m.GetGenericArguments().Count() == elementTypes.Count)
                .Select(m => m.MakeGenericMethod(elementTypes.ToArray()))
                .ToList();
        }

        // When nothing was found on a non-null type, the methods of object are tried, which lets
        // an interface-typed receiver still reach members like ToString or GetHashCode that
        // GetMethods on the interface does not return.
        if (methodInfos.Count == 0 && type != null)
        {
            if (typeof(object).IsAssignableFrom(type))
            {
                methodInfos.AddRange(typeof(object)
                    .GetMethods(BindingFlags.Instance | scope.globalScope.BindingFlags)
                    .Where(f => string.Equals(f.Name, name, methodNameStringComparison))
                    .ToList());
            }
        }

        var appliableMembers = new List<ApplicableMember>();

        foreach (var item in methodInfos)
        {
            ApplicableMember? appliableMember = new ApplicableMember
            {
                Member = item,
                Method = item,
                Property = null,
                Scope = scope
            };

            appliableMembers.Add(appliableMember);
        }

        // Only static lookups see global method variables; each MethodInfo in Item1 becomes a
        // candidate carrying Item2 as its BoundExpression.
        if (isStatic)
        {
            if (scope.globalScope.AliasGlobalMethodVariables.TryGetValue(name, out var values))
            {
                foreach (var value in values.Item1)
                {
                    ApplicableMember appliableMember = new ApplicableMember
                    {
                        Member = value,
                        Method = value,
                        Property = null,
                        Scope = scope,
                        BoundExpression = values.Item2
                    };

                    appliableMembers.Add(appliableMember);
                }
            }
        }

        return appliableMembers;
    }

    /// <summary>
    /// Binds an indexer access: every indexer of the type is tested by TryCreateCandidate against
    /// the arguments, failing ones are dropped, a single survivor wins outright and several go to
    /// PickBestCandidate with tie resolution on. With no survivor, PickBestCandidate yields null
    /// and no exception is raised here, unlike in SelectBestMatch.
    /// </summary>
    internal static ApplicableMember ResolveIndexer(ExpressionScope scope, Expression? variable, Type type, List<ParameterExpressionInfo> parameters, bool isStatic, SyntaxNode? node)
    {
        var appliableMembers = GetApplicableIndexers(scope, type, isStatic);
        ApplicableMember? applicableMethod = null;
        var appliableMembersFiltered = new List<ApplicableMember>();

        foreach (var appliableMember in appliableMembers)
        {
            // A null result means the arguments did not fit this indexer at some stage of
            // matching, inference or scoring.
            var appliableMemberCheck = TryCreateCandidate(scope, variable, appliableMember, parameters);
            if (appliableMemberCheck == null)
            {
                continue;
            }
            if (!appliableMemberCheck.IsAccessible)
            {
                continue;
            }
            appliableMembersFiltered.Add(appliableMemberCheck);
        }

        // A single surviving candidate is taken without PreferBetterMatch, so no tie flag is set
        // on it here.
        if (appliableMembersFiltered.Count == 1)
        {
            applicableMethod = appliableMembersFiltered.First();
        }
        else
        {
            // With several survivors, PickBestCandidate also runs ResolveCandidateTie because
            // hideError is false.
            applicableMethod = PickBestCandidate(appliableMembersFiltered, false);
        }

        return applicableMethod;
    }

    /// <summary>
    /// Binds a method call by name. Candidates come from GetApplicableMethods; when a static or
    /// unqualified lookup finds none, it falls back to instance methods registered in the global
    /// scope and to extension methods whose first parameter accepts an ambient value, and then
    /// swaps the receiver. The new receiver is reported through valueExpressionAfterChanging so the
    /// caller can build the call on it; it stays null unless the fallback found methods. The final
    /// choice is made by SelectBestMatch with errors enabled.
    /// </summary>
    internal static ApplicableMember ResolveMethod(ExpressionScope scope, Expression? variable, Type? type, string name, List<ParameterExpressionInfo> parameters, bool isStatic, List<Type>? elementTypes, SyntaxNode? node, out Expression? valueExpressionAfterChanging)
    {
        valueExpressionAfterChanging = null;

        var appliableMembers = GetApplicableMethods(scope, type, name, isStatic, elementTypes);

        if (appliableMembers.Count == 0 && isStatic)
        {
            var methodNameStringComparison = (scope.globalScope.BindingFlags & BindingFlags.IgnoreCase) == BindingFlags.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            // InstanceMethods maps a MethodInfo to the name of the variable that owns it, as the
            // receiver lookup further down shows; here only the keys whose method name matches are
            // kept.
            var methodInfos = scope.globalScope.InstanceMethods.Where(m => string.Equals(m.Key.Name, name, methodNameStringComparison)).Select(m => m.Key).ToList();
            var variableNames = new HashSet<string>();
            ParameterExpression? foundParameter = null;

            // Extension methods are tried as a fallback only for an unqualified call with no
            // registered instance method of that name.
            if (methodInfos.Count == 0 && type == null)
            {
                var extensionMethodInfos = scope.globalScope.AliasExtensionMethods.Where(m => string.Equals(m.Key, name, methodNameStringComparison)).SelectMany(m => m.Value.Keys).ToList();
                extensionMethodInfos.AddRange(scope.globalScope.AliasExtensionMethodsScope.Where(m => string.Equals(m.Key, name, methodNameStringComparison)).SelectMany(m => m.Value.Keys).ToList());

                if (extensionMethodInfos.Count > 0)
                {
                    // Walks up from the current scope and stops at the first lazy scope or at the
                    // scope whose parent is the global scope, whichever comes first; currentScope
                    // is then a lazy scope only if one was met on the way.
                    var currentScope = scope;

                    while (currentScope != null && !currentScope.isLazyScope && (object)currentScope.parentScope != (object)scope.globalScope)
                    {
                        currentScope = currentScope.parentScope;
                    }

                    foreach (var extensionMethodInfo in extensionMethodInfos)
                    {
                        var parameterInfos = extensionMethodInfo.GetParameters();

                        // The lazy scope's parameter becomes the receiver when the extension
                        // method's first parameter type accepts its type; for example, an
                        // extension on IEnumerable<int> is accepted for a scope parameter of type
                        // List<int>.
                        if (currentScope != null && currentScope.isLazyScope && parameterInfos.Length != 0 && parameterInfos[0].ParameterType.IsAssignableFrom(currentScope.scopeParameter.Type))
                        {
                            foundParameter = currentScope.scopeParameter;
                            methodInfos.Add(extensionMethodInfo);

                            if (!variableNames.Contains(currentScope.scopeParameter.Name))
                            {
                                variableNames.Add(currentScope.scopeParameter.Name);
                            }

                            // variableNames holds the distinct receivers found so far; once two
                            // different ones could serve as the this argument, the call cannot
                            // pick between them and an error is raised.
                            if (variableNames.Count > 1)
                            {
                                throw ExpressionErrors.CreateException("Oops! An ambiguous extension method has been found. We cannot resolve the current expression.", node);
                            }
                        }
                        else
                        {
                            // Without a usable lazy scope, global lazy variables whose key starts
                            // with "{" are tested as receivers in the same way, by the type of
                            // their expression.
                            foreach (var scopeVariable in scope.globalScope.lazyVariables)
                            {
                                if (scopeVariable.Key.StartsWith("{"))
                                {
                                    var variableExpression = scopeVariable.Value.Value;

                                    if (variableExpression != null && parameterInfos.Length != 0 && parameterInfos[0].ParameterType.IsAssignableFrom(variableExpression.Type))
                                    {
                                        methodInfos.Add(extensionMethodInfo);

                                        if (!variableNames.Contains(scopeVariable.Key))
                                        {
                                            variableNames.Add(scopeVariable.Key);
                                        }

                                        if (variableNames.Count > 1)
                                        {
                                            throw ExpressionErrors.CreateException("Oops! An ambiguous extension method has been found. We cannot resolve the current expression.", node);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Explicit type arguments close the fallback methods the same way GetApplicableMethods
            // does, keeping only generic methods of matching arity.
            var isGenericCall = false;

            if (elementTypes != null && elementTypes.Count > 0)
            {
                isGenericCall = true;

                methodInfos = methodInfos
                    .Where(m => m.IsGenericMethod && m.GetGenericArguments().Count() == elementTypes.Count)
                    .Select(m => m.MakeGenericMethod(elementTypes.ToArray()))
                    .ToList();
            }

            foreach (var methodInfo in methodInfos)
            {
                ApplicableMember appliableMember = new ApplicableMember
                {
                    Member = methodInfo,
                    Method = methodInfo,
                    Property = null,
                    Scope = scope
                };

                appliableMembers.Add(appliableMember);
            }

            if (methodInfos.Count > 0)
            {
                // The receiver name comes from the single variable found by extension matching,
                // otherwise from InstanceMethods for the first method. For a generic call the
                // lookup uses GetGenericMethodDefinition because the dictionary holds the open
                // method, not the one closed above.
                var variableName = variableNames.Count == 1 ? variableNames.First() : isGenericCall ? scope.globalScope.InstanceMethods[methodInfos[0].GetGenericMethodDefinition()] : scope.globalScope.InstanceMethods[methodInfos[0]];
                var valueExpression = scope.globalScope.GetValueExpressionOrNull(scope, variableName, false);

                // When the name does not resolve to a value in scope, the lazy scope parameter
                // found during extension matching is used as the receiver instead.
                if (valueExpression == null && foundParameter != null)
                {
                    valueExpression = foundParameter;
                }

                // Replacing variable makes TryCreateCandidate, inside SelectBestMatch, treat
                // extension candidates as extension calls with this value inserted as their first
                // argument.
                variable = valueExpression;
                valueExpressionAfterChanging = valueExpression;
            }
        }

        return SelectBestMatch(scope, variable, type, name, parameters, node, appliableMembers, false);
    }

    /// <summary>
    /// Filters candidates through TryCreateCandidate, picks one and checks the result. With no
    /// match it returns null for object and ExpandoObject receivers, and otherwise throws unless
    /// hideError is set. A chosen member still flagged IsApplicable and not an exact match is an
    /// unresolved tie: it is marked IsExpanded when a dynamic argument is present and every
    /// survivor shares one declaring type, marked dynamic when an object-typed argument targets a
    /// more specific parameter and dynamic resolution is enabled, and otherwise reported as
    /// ambiguous.
    /// </summary>
    internal static ApplicableMember SelectBestMatch(ExpressionScope scope, Expression? variable, Type? type, string name, List<ParameterExpressionInfo> parameters, SyntaxNode? node, List<ApplicableMember> appliableMembers, bool hideError = false)
    {
        ApplicableMember? applicableMethod = null;
        var appliableMembersFiltered = new List<ApplicableMember>();

        foreach (var appliableMember in appliableMembers)
        {
            var appliableMemberCheck = TryCreateCandidate(scope, variable, appliableMember, parameters);

            if (appliableMemberCheck == null)
            {
                continue;
            }

            if (!appliableMemberCheck.IsAccessible)
            {
                continue;
            }

            appliableMembersFiltered.Add(appliableMemberCheck);
        }

        if (appliableMembersFiltered.Count == 1)
        {
            applicableMethod = appliableMembersFiltered.First();
        }
        else
        {
            applicableMethod = PickBestCandidate(appliableMembersFiltered, false);
        }

        if (applicableMethod == null)
        {
            if (type == typeof(object) || type == typeof(ExpandoObject))
            {
                return null!;
            }

            if (!hideError)
            {
                throw ExpressionErrors.CreateException("Oops! No applicable member has been found for the expression", node);
            }
        }

        if (applicableMethod!.IsApplicable && !applicableMethod.IsExactMatch && !hideError)
        {
            var declaringType = applicableMethod.Method != null ? applicableMethod.Method.DeclaringType : null;

            if (parameters.Any(m => m.Value != null && ExpressionBuilder.IsDynamicValue(m.Value)) && appliableMembersFiltered.All(m => m.Method != null && m.Method.DeclaringType == declaringType))
            {
                applicableMethod.IsExpanded = true;
            }
            else if (!scope.globalScope.DisableDynamicResolution && applicableMethod.Parameters.Any(m => m.ValueType != null
                && m.MethodParameter != null
                && m.MethodParameter.ParameterType != null
                && (m.ValueType == typeof(object) || m.ValueType == typeof(ExpandoObject))
                && m.MethodParameter.ParameterType != typeof(object)
                && m.MethodParameter.ParameterType != typeof(ExpandoObject)))
            {
                applicableMethod.IsExactMatch = true;
                applicableMethod.IsDynamic = true;
            }
            else
            {
                throw ExpressionErrors.CreateException(string.Format("Oops! Ambiguous match found for: '{0}'", name), node);
            }
        }

        return applicableMethod;
    }

    /// <summary>
    /// Reduces candidates to one. An empty list gives null. When some candidates lack IsExactMatch,
    /// the marked ones are discarded first; ComputeArgumentPowers sets that mark when it had to
    /// cast an object value to the parameter type. The rest are folded left through
    /// PreferBetterMatch, so with A, B and C the result is PreferBetterMatch(PreferBetterMatch(A,
    /// B), C), and tie resolution runs unless hideError is set.
    /// </summary>
    internal static ApplicableMember PickBestCandidate(List<ApplicableMember> appliableMembers, bool hideError = false)
    {
        if (appliableMembers.Count == 0)
        {
            return null!;
        }

        if (appliableMembers.Any(m => !m.IsExactMatch))
        {
            appliableMembers = appliableMembers.Where(m => !m.IsExactMatch).ToList();
        }

        var best = appliableMembers[0];
        for (int i = 1; i < appliableMembers.Count; i++)
        {
            best = PreferBetterMatch(best, appliableMembers[i]);
        }

        if (!hideError)
        {
            best = ResolveCandidateTie(appliableMembers, best);
        }

        return best;
    }

    /// <summary>
    /// Breaks a tie left by PreferBetterMatch when some argument matches one candidate's parameter
    /// type exactly while another candidate also scores zero power at that position through a
    /// different type. It returns best unchanged unless best is flagged IsApplicable without
    /// IsExactMatch and such a parameter exists.
    /// </summary>
    internal static ApplicableMember ResolveCandidateTie(List<ApplicableMember> appliableMembers, ApplicableMember best)
    {
        var allParameters = appliableMembers.SelectMany(m => m.Parameters).ToList();

        if (!best.IsApplicable || best.IsExactMatch)
        {
            return best;
        }

        // GetConversionPower scores an Expression<T> parameter as zero for a T argument, so for
        // M(Func<int> f) and M(Expression<Func<int>> e) with a Func<int> argument both positions
        // score zero, but only the first has identical types, which is what this test detects.
        var hasAmbiguousParameter = allParameters.Any(p => p.Power == 0
            && p.ValueType == p.MethodParameter.ParameterType
            && allParameters.Any(o => o.Power == 0 && o.ValueType == p.ValueType && p.MethodParameter.ParameterType != o.MethodParameter.ParameterType));

        if (!hasAmbiguousParameter)
        {
            return best;
        }

        var selectedMembers = new List<ApplicableMember>();
        var groups = appliableMembers.Select(m => (Member: m, Parameters: m.Parameters)).ToList();
        // Positions are scanned only up to the smallest parameter count, so every candidate has an
        // entry at each index examined.
        var minParameterCount = groups.Min(g => g.Parameters.Count);

        for (var index = 0; index < minParameterCount; index++)
        {
            // At each position, value types are collected that equal some candidate's parameter
            // type while another candidate has a zero-power parameter of a different type there;
            // the candidates whose parameter equals that value type exactly are then selected.
            var valueTypes = groups
                .Where(g => g.Parameters[index].Power == 0
                    && groups.Any(o => o.Parameters[index].MethodParameter.ParameterType == g.Parameters[index].ValueType)
                    && groups.Any(o => o.Parameters[index].Power == 0 && o.Parameters[index].MethodParameter.ParameterType != g.Parameters[index].ValueType))
                .Select(g => g.Parameters[index].ValueType)
                .Distinct()
                .ToList();

            foreach (var valueType in valueTypes)
            {
                selectedMembers.AddRange(groups
                    .Where(g => g.Parameters[index].Power == 0 && g.Parameters[index].MethodParameter.ParameterType == valueType && g.Parameters[index].ValueType == valueType)
                    .Select(g => g.Member)
                    .ToList());
            }
        }

        if (!selectedMembers.Any())
        {
            return best;
        }

        // Filtering appliableMembers rather than using selectedMembers directly keeps the original
        // order and drops the duplicates that several positions can add.
        var remainingMembers = appliableMembers.Where(m => selectedMembers.Contains(m)).ToList();

        // Only a proper subset is re-resolved: its tie flags are cleared and PickBestCandidate
        // runs again with hideError set, so this method is not entered again. If every candidate
        // was selected, best is kept as it is.
        if (appliableMembers.Count() != remainingMembers.Count())
        {
            remainingMembers.ForEach(m => m.IsApplicable = false);
            best = PickBestCandidate(remainingMembers, true);
        }

        return best;
    }

    /// <summary>
    /// Compares two candidates and returns the preferred one; when it cannot decide, or the
    /// evidence points both ways, it returns a candidate with IsApplicable set, which the callers
    /// read as a tie. Positional parameters are compared first, then named ones, then member kind,
    /// params form, parameter count and declaring types, and for indexers the declaring-type
    /// hierarchy.
    /// </summary>
    internal static ApplicableMember PreferBetterMatch(ApplicableMember first, ApplicableMember second)
    {
        // Only positions both candidates filled positionally are compared; the surplus on the
        // longer list is ignored here and weighed later by count.
        var count = Math.Min(first.ExtraParameters.Count, second.ExtraParameters.Count);
        ApplicableMember? better = null;
        var isOppositeMatch = false;

        for (int i = 0; i < count; i++)
        {
            var firstParameter = first.ExtraParameters[i];
            var secondParameter = second.ExtraParameters[i];

            // A zero power (identical types) wins a position outright; otherwise the lower power
            // wins. For example, 0 against -2 prefers the first, -2 against 100 prefers the first,
            // and 100 against 0 prefers the second.
            if (firstParameter.Power != secondParameter.Power)
            {
                // isOppositeMatch records whether the latest differing position was a 0 against
                // 100 pair; the equal-power branch below reads it to avoid deciding on mutually
                // assignable types after such a pair.
                isOppositeMatch = firstParameter.Power == 0 && secondParameter.Power == 100 || firstParameter.Power == 100 && secondParameter.Power == 0;

                var candidate = firstParameter.Power == 0 ? first : secondParameter.Power == 0 ? second : firstParameter.Power < secondParameter.Power ? first : second;

                // A later position favouring the other candidate contradicts the earlier one, so
                // the earlier winner is returned with its tie flag set.
                if (better != null)
                {
                    if (!ReferenceEquals(better, candidate))
                    {
                        better.IsApplicable = true;
                        return better;
                    }
                }
                else
                {
                    better = candidate;
                }
            }
            else if (firstParameter.Power == 100 && secondParameter.Power == 100)
            {
                var preferUserType = false;

                // When the two parameter types are assignable both ways, the first is preferred if
                // its declaring assembly name does not start with "System." while the second's
                // starts with "System".
                if ((secondParameter.FormExpandableValueExpressions == null || firstParameter.FormNormalValueExpression == null)
                    && firstParameter.MethodParameter.ParameterType.IsAssignableFrom(secondParameter.MethodParameter.ParameterType)
                    && (firstParameter.FormExpandableValueExpressions == null || secondParameter.FormNormalValueExpression == null)
                    && secondParameter.MethodParameter.ParameterType.IsAssignableFrom(firstParameter.MethodParameter.ParameterType)
                    && first.Method != null && first.Method.DeclaringType != null
                    && second.Method != null && second.Method.DeclaringType != null)
                {
                    preferUserType = !first.Method.DeclaringType.Assembly.FullName!.StartsWith("System.") && second.Method.DeclaringType.Assembly.FullName!.StartsWith("System");
                }

                // The form checks leave out the case where the second parameter was filled in
                // expanded params form and the first in normal form; secondIsWider mirrors this
                // with the roles swapped.
                var firstIsWider = !preferUserType
                    && (secondParameter.FormExpandableValueExpressions == null || firstParameter.FormNormalValueExpression == null)
                    && firstParameter.MethodParameter.ParameterType.IsAssignableFrom(secondParameter.MethodParameter.ParameterType);
                var secondIsWider = (firstParameter.FormExpandableValueExpressions == null || secondParameter.FormNormalValueExpression == null)
                    && secondParameter.MethodParameter.ParameterType.IsAssignableFrom(firstParameter.MethodParameter.ParameterType);

                // Identical types after a 0 against 100 difference elsewhere decide nothing here;
                // otherwise, with identical types, firstIsWider takes the branch and the second
                // candidate is preferred unless preferUserType cleared it.
                if (!(secondIsWider && firstIsWider && isOppositeMatch))
                {
                    if (firstIsWider)
                    {
                        if (better != null && !ReferenceEquals(better, second))
                        {
                            better.IsApplicable = true;
                            return better;
                        }

                        better = second;
                    }
                    else if (secondIsWider)
                    {
                        if (better != null && !ReferenceEquals(better, first))
                        {
                            better.IsApplicable = true;
                            return better;
                        }

                        better = first;
                    }
                }
            }
        }

        // Named arguments are paired by parameter name and compared by power alone, lower winning;
        // a contradiction with an earlier preference again returns a tie.
        foreach (var firstParameter in first.MatchedParameters)
        {
            var secondParameter = second.MatchedParameters.Find(m => m.MethodParameter.Name == firstParameter.MethodParameter.Name);

            if (firstParameter.Power != secondParameter!.Power)
            {
                var candidate = firstParameter.Power < secondParameter.Power ? first : second;

                if (better != null)
                {
                    if (ReferenceEquals(better, candidate))
                    {
                        continue;
                    }

                    better.IsApplicable = true;
                    return better;
                }

                better = candidate;
            }
        }

        // Argument scores did not separate the candidates, so structural rules apply in order: the
        // lower ApplicableMemberKind value, then a normal-form last argument over an expanded
        // params form, then more positionally filled parameters, then, for methods from different
        // declaring types with identical parameter types, the first.
        if (better == null)
        {
            if (first.Kind != second.Kind)
            {
                better = first.Kind < second.Kind ? first : second;
            }
            else if (first.Parameters.Count > 0 && first.Parameters.Last().FormExpandableValueExpressions != null && second.Parameters.Count > 0 && second.Parameters.Last().FormNormalValueExpression != null)
            {
                better = second;
            }
            else if (second.Parameters.Count > 0 && second.Parameters.Last().FormExpandableValueExpressions != null && first.Parameters.Count > 0 && first.Parameters.Last().FormNormalValueExpression != null)
            {
                better = first;
            }
            else
            {
                var firstCount = first.ExtraParameters.Count;
                var secondCount = second.ExtraParameters.Count;

                if (firstCount != secondCount)
                {
                    better = firstCount > secondCount ? first : second;
                }
                else if (first.Method != null && first.Method.DeclaringType != second.Method!.DeclaringType)
                {
                    var firstParameters = first.Method.GetParameters();
                    var secondParameters = second.Method.GetParameters();

                    if (firstParameters.Length == secondParameters.Length)
                    {
                        var sameParameters = true;

                        for (int i = 0; i < firstParameters.Length; i++)
                        {
                            if (firstParameters[i].ParameterType != secondParameters[i].ParameterType)
                            {
                                sameParameters = false;
                                break;
                            }
                        }

                        if (sameParameters)
                        {
                            better = first;
                        }
                    }
                }
            }
        }

        if (better != null)
        {
            return better;
        }

        // Still undecided: a method whose every parameter received an argument beats one that
        // relies on defaults. For example, M(int x) called with one argument gives 1 = 1 + 0,
        // while M(int x, int y = 0) gives 2 > 1, so M(int x) is returned.
        if (first.Method != null && first.Method.GetParameters().Length == first.ExtraParameters.Count + first.MatchedParameters.Count && second.Method!.GetParameters().Length > second.ExtraParameters.Count + second.MatchedParameters.Count)
        {
            return first;
        }

        if (first.Method != null && first.Method.GetParameters().Length > first.ExtraParameters.Count + first.MatchedParameters.Count && second.Method!.GetParameters().Length == second.ExtraParameters.Count + second.MatchedParameters.Count)
        {
            return second;
        }

        // For indexers with identical index parameter types but different property types, the one
        // whose declaring type derives from the other's wins; here first's declaring type is the
        // base, so second is returned.
        if (first.Property != null
            && first.Property.DeclaringType!.IsAssignableFrom(second.Property!.DeclaringType)
            && first.Property.GetIndexParameters().Length == second.Property.GetIndexParameters().Length
            && Enumerable.Range(0, first.Property.GetIndexParameters().Length).ToList().All(i => first.Property.GetIndexParameters()[i].ParameterType == second.Property.GetIndexParameters()[i].ParameterType)
            && first.Property.PropertyType != second.Property.PropertyType)
        {
            return second;
        }

        // Mirror case: second's declaring type is the base, so first is returned.
        if (first.Property != null
            && second.Property!.DeclaringType!.IsAssignableFrom(first.Property.DeclaringType)
            && first.Property.GetIndexParameters().Length == second.Property.GetIndexParameters().Length
            && Enumerable.Range(0, first.Property.GetIndexParameters().Length).ToList().All(i => first.Property.GetIndexParameters()[i].ParameterType == second.Property.GetIndexParameters()[i].ParameterType)
            && first.Property.PropertyType != second.Property.PropertyType)
        {
            return first;
        }

        // No rule separated them, so first is returned flagged as a tie.
        first.IsApplicable = true;
        return first;
    }

    /// <summary>
    /// Scores how well a value of type2 fits a parameter of type1, lower being closer. Identical
    /// types, and an Expression&lt;T&gt; parameter with a T value, score 0; either side with type
    /// code Object, or an enum against a non-enum, scores 100. Otherwise the result is the value's
    /// type code minus the parameter's: for an int parameter (Int32 = 9) and a short value (Int16 =
    /// 7) it is 7 - 9 = -2, and for a long value (Int64 = 11) it is 2.
    /// </summary>
    internal static int GetConversionPower(Type type1, Type type2)
    {
        var sameObject = type1 == type2;
        if (sameObject)
        {
            return 0;
        }

        var isGeneric = TypeExtensions.HasGenericArguments(type1);
        if (isGeneric)
        {
            var isExpression = type1.Name.StartsWith("Expression`");

            if (isExpression)
            {
                if (TypeExtensions.GetGenericTypeArguments(type1)[0] == type2)
                {
                    return 0;
                }
            }
        }

        var typeCode1 = TypeExtensions.GetTypeCode(type1);
        var typeCode2 = TypeExtensions.GetTypeCode(type2);

        if (typeCode1 == TypeCode.Object || typeCode2 == TypeCode.Object)
        {
            return 100;
        }

        if (TypeExtensions.IsEnumType(type1) != TypeExtensions.IsEnumType(type2))
        {
            return 100;
        }

        return typeCode2 - typeCode1;
    }

    /// <summary>
    /// Turns a raw candidate into a checked one for the given arguments, returning the same
    /// instance on success and null when it does not fit. Kind records whether it is an extension
    /// call, an open generic method, both or neither, which PreferBetterMatch uses as a tiebreaker.
    /// Arguments are matched first because generic inference reads the matched values, and powers
    /// are computed last because they need the closed parameter types.
    /// </summary>
    public static ApplicableMember TryCreateCandidate(ExpressionScope scope, Expression? variable, ApplicableMember applicableMember, List<ParameterExpressionInfo> parameters)
    {
        var isExtensionMethod = variable != null && applicableMember.Member.IsDefined(typeof(ExtensionAttribute), false);
        // Only open generic definitions are inferred; methods already closed with explicit type
        // arguments skip inference.
        var isGenericMethod = applicableMember.Method != null && applicableMember.Method.IsGenericMethod && applicableMember.Method.IsGenericMethodDefinition;

        applicableMember.Kind = isExtensionMethod && isGenericMethod ? ApplicableMemberKind.GenericExtension
            : isExtensionMethod ? ApplicableMemberKind.Extension
            : isGenericMethod ? ApplicableMemberKind.Generic
            : ApplicableMemberKind.None;

        // The receiver is inserted as the first argument of a copy of the list, so the caller's
        // argument list stays unchanged for the other candidates.
        if (isExtensionMethod)
        {
            parameters = new List<ParameterExpressionInfo>(parameters);
            parameters.Insert(0, new ParameterExpressionInfo { Value = variable });
        }

        if (!MatchArguments(applicableMember, parameters))
        {
            return null!;
        }

        if (isGenericMethod)
        {
            if (!TryInstantiateGenericMethod(applicableMember, false))
            {
                return null!;
            }
        }

        if (!ComputeArgumentPowers(applicableMember, false))
        {
            return null!;
        }

        return applicableMember;
    }

    /// <summary>
    /// Infers the type arguments of an open generic candidate from its matched argument values,
    /// closes the method and points each matched parameter at its closed counterpart. Returns
    /// false, with IsAccessible cleared, when a type argument stays unknown or MakeGenericMethod
    /// rejects the types. methodNameEnding is passed on to lambda inference, where true forbids
    /// building lambdas.
    /// </summary>
    public static bool TryInstantiateGenericMethod(ApplicableMember applicableMember, bool methodNameEnding)
    {
        var genericArguments = applicableMember.Method!.GetGenericArguments().Select(m => new ApplicableMemberGenericArgument(m.Name)).ToList();
        var constraintTypes = applicableMember.Method!.GetParameters().Select(m => m.ParameterType).ToArray();
        // Argument types are taken per matched parameter: an expanded params list contributes an
        // array of its first value's type, so params T[] with 1 and 2 gives int[]; an optional
        // placeholder or a null literal contributes null, which inference skips.
        var parameterTypes = applicableMember.Parameters.Select(m =>
        {
            if (m.FormExpandableValueExpressions != null)
            {
                return m.FormExpandableValueExpressions[0].Type.MakeArrayType();
            }

            if (m.FormNormalValueExpression == null)
            {
                return null;
            }

            var constantExpression = m.FormNormalValueExpression as ConstantExpression;

            if (constantExpression != null && constantExpression.Value == null)
            {
                return null;
            }

            return m.FormNormalValueExpression.Type;
        }).ToArray();

        // Non-lambda arguments are inferred first; lambda arguments still arrive as constants
        // holding a SyntaxNode and are typed afterwards by InferLambdaArguments, which needs the
        // input type arguments bound here.
        InferGenericArguments(applicableMember, constraintTypes, parameterTypes!, genericArguments);

        if (!applicableMember.IsAccessible)
        {
            return false;
        }

        if (genericArguments.Any(m => m.Type == null))
        {
            if (applicableMember.Parameters.Any(m => m.MethodParameter.ParameterType.Name.StartsWith("Func`") || m.MethodParameter.ParameterType.Name.StartsWith("Expression`")))
            {
                InferLambdaArguments(applicableMember, constraintTypes, applicableMember.Parameters, genericArguments, methodNameEnding);

                if (!applicableMember.IsAccessible)
                {
                    return false;
                }
            }
        }

        if (genericArguments.Any(m => m.Type == null))
        {
            applicableMember.IsAccessible = false;

            return applicableMember.IsAccessible;
        }

        var types = genericArguments.Select(m => m.Type).ToArray();

        // MakeGenericMethod throws when the inferred types break the method's constraints; the
        // catch turns that into an inaccessible candidate.
        try
        {
            applicableMember.Method = ((MethodInfo)applicableMember.Method!).MakeGenericMethod(types);

            var parameterTypesAfterGeneric = applicableMember.Method!.GetParameters();

            // Parameters lines up with the method's parameters by index, so each entry's
            // MethodParameter is replaced with the closed version that ComputeArgumentPowers
            // scores against.
            for (int i = 0; i < parameterTypesAfterGeneric.Length; i++)
            {
                applicableMember.Parameters[i].MethodParameter = parameterTypesAfterGeneric[i];
            }
        }
        catch
        {
            applicableMember.IsAccessible = false;
        }

        return applicableMember.IsAccessible;
    }

    /// <summary>
    /// Binds generic parameters by walking each declared parameter type alongside its argument type
    /// and recursing into type arguments. A name seen for the first time binds directly; a later
    /// different type widens the binding to the promoted common type, or, if only object is common,
    /// to whichever side the other implicitly converts to, and otherwise the candidate is made
    /// inaccessible. A length mismatch between the two arrays fails at once.
    /// </summary>
    internal static void InferGenericArguments(
        ApplicableMember applicableMember,
        Type[] constraintTypes,
        Type[] parameterTypes,
        List<ApplicableMemberGenericArgument> genericArguments)
    {
        var constraintCount = constraintTypes.Length;
        var parameterCount = parameterTypes.Length;

        if (constraintCount != parameterCount)
        {
            applicableMember.IsAccessible = false;

            return;
        }

        for (var i = 0; i < constraintTypes.Length; i++)
        {
            if (!applicableMember.IsAccessible)
            {
                return;
            }

            if (i >= parameterTypes.Length)
            {
                return;
            }

            var constraintType = constraintTypes[i];
            var parameterType = parameterTypes[i];

            // A null argument type, from an optional placeholder or a null literal, gives no
            // information and is skipped.
            if (parameterType == null)
            {
                continue;
            }

            // ref and out parameters need a by-ref argument type; both sides are unwrapped to
            // their element types before comparing.
            if (constraintType.IsByRef)
            {
                if (!parameterType.IsByRef)
                {
                    applicableMember.IsAccessible = false;
                    return;
                }

                constraintType = constraintType.GetElementType()!;
                parameterType = parameterType.GetElementType()!;
            }

            // Array ranks are peeled from both sides in step, so T[][] needs an argument that is
            // an array of arrays; a shallower argument fails.
            if (constraintType.IsArray)
            {
                while (constraintType.IsArray)
                {
                    if (!parameterType.IsArray)
                    {
                        applicableMember.IsAccessible = false;
                        return;
                    }

                    constraintType = constraintType.GetElementType()!;
                    parameterType = parameterType.GetElementType()!;
                }
            }

            // A one-argument generic parameter against an array argument compares element types,
            // so IEnumerable<T> with int[] binds T to int.
            if (TypeExtensions.HasGenericArguments(constraintType) && TypeExtensions.GetGenericTypeArguments(constraintType).Length == 1 && parameterType.IsArray)
            {
                constraintType = TypeExtensions.GetGenericTypeArguments(constraintType)[0];
                parameterType = parameterType.GetElementType()!;
            }

            // A constructed generic parameter type such as IEnumerable<T> is matched through a
            // generic interface of the argument type with the same simple name, for example
            // IEnumerable`1 on List<int>, and inference recurses into its type arguments.
            if (TypeExtensions.HasGenericArguments(constraintType))
            {
                // Lambda syntax is typed later, so it contributes nothing here.
                if (parameterType == typeof(SyntaxNode))
                {
                    continue;
                }

                var @interface = parameterType.GetInterfaces().FirstOrDefault(t => TypeExtensions.HasGenericArguments(t) && t.Name == constraintType.Name);

                if (@interface == null)
                {
                    // A char argument borrows string's interfaces, so IEnumerable<T> with a char
                    // argument binds T as it would for a string, to char.
                    if (parameterType == typeof(char))
                    {
                        @interface = typeof(string).GetInterfaces().FirstOrDefault(t => TypeExtensions.HasGenericArguments(t) && t.Name == constraintType.Name);
                    }
                }

                if (@interface != null)
                {
                    var constraintTypeArguments = TypeExtensions.GetGenericTypeArguments(constraintType);
                    var interfaceArguments = @interface.GetGenericArguments();

                    InferGenericArguments(applicableMember, constraintTypeArguments, interfaceArguments, genericArguments);

                    continue;
                }

                // Without a matching interface, a generic argument type is compared by its own
                // type arguments. For the named iterator and grouping types, the second type
                // argument binds a single-argument parameter, so IEnumerable<T> against
                // IGrouping<string, int> binds T to int.
                if (TypeExtensions.HasGenericArguments(parameterType))
                {
                    var constraintTypeArguments = TypeExtensions.GetGenericTypeArguments(constraintType);
                    var parameterTypeArguments = TypeExtensions.GetGenericTypeArguments(parameterType);

                    if (constraintTypeArguments.Length == 1)
                    {
                        var constraintArgument = genericArguments.FirstOrDefault(m => m.Name == constraintTypeArguments[0].Name);

                        if (constraintArgument != null)
                        {
                            if (parameterType.Name == "WhereSelectListIterator`2" || parameterType.Name == "SelectListIterator`2" || parameterType.Name == "IGrouping`2")
                            {
                                constraintArgument.Type = parameterTypeArguments[1];

                                continue;
                            }
                        }
                    }

                    InferGenericArguments(applicableMember, constraintTypeArguments, parameterTypeArguments, genericArguments);

                    continue;
                }

                // A generic parameter type that neither an interface nor the argument's own type
                // arguments can match rules the candidate out.
                applicableMember.IsAccessible = false;

                return;
            }

            // A bare generic parameter such as T is looked up by name; a non-generic parameter
            // type like int matches no name and is skipped.
            var genericArgumentName = constraintType.Name;
            var genericArgument = genericArguments.Find(m => m.Name == genericArgumentName);

            if (genericArgument == null)
            {
                continue;
            }

            if (genericArgument.Type == null)
            {
                genericArgument.Type = parameterType;
                continue;
            }

            // Repeated bindings that agree leave the current binding as it is.
            if (genericArgument.Type == constraintType || constraintType.IsGenericParameter && genericArgument.Type == parameterType)
            {
                continue;
            }

            // Conflicting bindings widen to the promoted type: for Max<T>(T a, T b) called with
            // int and long, T is first int and then becomes what GetPromotedType returns for int
            // and long, provided that is neither null nor object.
            var common = ExpressionBuilder.GetPromotedType(genericArgument.Type, parameterType);

            if (common == null)
            {
                // The candidate is marked inaccessible but the loop moves to the next position,
                // where the check at its top returns.
                applicableMember.IsAccessible = false;
                continue;
            }

            if (common == typeof(object))
            {
                if (TypeExtensions.HasImplicitConversionTo(parameterType, genericArgument.Type))
                {
                    genericArgument.Type = parameterType;
                    continue;
                }

                if (TypeExtensions.HasImplicitConversionTo(genericArgument.Type, parameterType))
                {
                    continue;
                }

                applicableMember.IsAccessible = false;

                return;
            }

            genericArgument.Type = common;
        }
    }

    /// <summary>
    /// Types the lambda arguments of a generic candidate. For each Func parameter, or Expression of
    /// Func, whose return type argument is unbound but whose input type arguments are all bound,
    /// the lambda syntax is compiled with those inputs and its delegate's last type argument binds
    /// the return type; the syntax constant is then replaced by the built lambda. Parameters are
    /// visited once, left to right, so a lambda whose inputs come from a later lambda's return type
    /// stays unresolved.
    /// </summary>
    internal static void InferLambdaArguments(
        ApplicableMember applicableMember,
        Type[] constraintTypes,
        List<ApplicableMemberParameter> parameters,
        List<ApplicableMemberGenericArgument> genericArguments,
        bool methodNameEnding)
    {
        foreach (var parameter in parameters)
        {
            var constraintType = parameter.MethodParameter.ParameterType;

            if (constraintType.Name.StartsWith("Expression`"))
            {
                // Expression<Func<...>> is unwrapped so the same Func handling covers both forms.
                constraintType = TypeExtensions.GetGenericTypeArguments(constraintType)[0];
            }

            if (!constraintType.Name.StartsWith("Func`"))
            {
                // Only Func delegates are inferred here; parameters of any other type are skipped.
                continue;
            }

            // For a params array of delegates only the first supplied lambda is built and typed;
            // the other elements are compiled later by ComputeArgumentPowers.
            if (parameter.FormExpandableValueExpressions != null)
            {
                var notRegisteredFirstValueArgument = parameter.FormExpandableValueExpressions.First();

                var notRegisteredConstraintArguments = TypeExtensions.GetGenericTypeArguments(constraintType);
                var notRegisteredConstraintArgument = notRegisteredConstraintArguments.Last();

                var matchedFunctionGenericArgument = genericArguments.Find(m => m.Name == notRegisteredConstraintArgument.Name);

                if (matchedFunctionGenericArgument == null)
                {
                    applicableMember.IsAccessible = false;

                    return;
                }

                // An already bound return type leaves the lambda for ComputeArgumentPowers to
                // compile.
                if (matchedFunctionGenericArgument.Type != null)
                {
                    continue;
                }

                var allResolved = true;

                var notRegisteredConstraintArgumentsOfArguments = new List<Type>();

                for (int i = 0; i < notRegisteredConstraintArguments.Length - 1; i++)
                {
                    var innerArgument = notRegisteredConstraintArguments[i];

                    var match = genericArguments.Find(m => m.Name == innerArgument.Name);

                    if (match == null)
                    {
                        applicableMember.IsAccessible = false;
                        break;
                    }

                    if (match.Type == null)
                    {
                        allResolved = false;
                    }

                    notRegisteredConstraintArgumentsOfArguments.Add(match.Type!);
                }

                // Some input types are still unknown, so the lambda cannot be built yet and this
                // parameter is left as it is.
                if (allResolved == false)
                {
                    continue;
                }

                var foundValueExpression = (ConstantExpression)notRegisteredFirstValueArgument;

                // With methodNameEnding set, a candidate that would need a lambda built is
                // rejected instead.
                if (methodNameEnding == true)
                {
                    applicableMember.IsAccessible = false;

                    return;
                }

                // A lambda body that fails to compile against the inferred inputs rules this
                // candidate out instead of failing the whole call.
                try
                {
                    var innerValue = ExpressionBuilder.BuildDelegateLambda(applicableMember.Scope, parameter, (SyntaxNode)foundValueExpression.Value!, notRegisteredConstraintArgumentsOfArguments);
                    // The return type of the built delegate binds the generic parameter, and the
                    // built lambda replaces the syntax as the first element.
                    matchedFunctionGenericArgument.Type = TypeExtensions.GetGenericTypeArguments(innerValue.Type).Last();
                    parameter.FormExpandableValueExpressions[0] = innerValue;
                }
                catch (Exception)
                {
                    applicableMember.IsAccessible = false;

                    return;
                }
            }

            // Expanded params parameters have no normal value, so they end here.
            if (parameter.FormNormalValueExpression == null)
            {
                continue;
            }

            // For example, Select<TSource, TResult>(IEnumerable<TSource>, Func<TSource, TResult>)
            // with a List<int> and x => x.ToString(): TSource is int from InferGenericArguments,
            // the lambda is built with an int input, and its type Func<int, string> binds TResult
            // to string.
            var constraintArguments = TypeExtensions.GetGenericTypeArguments(constraintType);
            var returnArgument = constraintArguments.Last();

            var isNestedReturn = false;

            var matchedGenericArgument = genericArguments.Find(m => m.Name == returnArgument.Name);

            // A return type that wraps a generic parameter, as IEnumerable<TResult> in
            // Func<TSource, IEnumerable<TResult>>, binds TResult through its first type argument
            // instead.
            if (matchedGenericArgument == null && TypeExtensions.HasGenericArguments(returnArgument))
            {
                matchedGenericArgument = genericArguments.Find(m => m.Name == TypeExtensions.GetGenericTypeArguments(returnArgument)[0].Name);
                isNestedReturn = true;
            }

            if (matchedGenericArgument == null)
            {
                applicableMember.IsAccessible = false;
                return;
            }

            if (matchedGenericArgument.Type != null)
            {
                continue;
            }

            var allArgumentsResolved = true;

            var argumentTypes = new List<Type>();

            for (int i = 0; i < constraintArguments.Length - 1; i++)
            {
                // Input types: a concrete type is used as written, a bare generic parameter takes
                // its binding, and a constructed one like IEnumerable<TSource> is rebuilt with
                // TSource's binding.
                var innerType = constraintArguments[i];

                var match = genericArguments.Find(m => m.Name == innerType.Name);

                if (match == null)
                {
                    if (!TypeExtensions.HasGenericArguments(innerType))
                    {
                        argumentTypes.Add(innerType);

                        continue;
                    }

                    var list = TypeExtensions.GetGenericTypeArguments(innerType);
                    match = genericArguments.Find(m => m.Name == list[0].Name);

                    if (match == null)
                    {
                        applicableMember.IsAccessible = false;
                        break;
                    }

                    var constructedArgument = new ApplicableMemberGenericArgument("")
                    {
                        Type = innerType.GetGenericTypeDefinition().MakeGenericType(new Type[] { match.Type! })
                    };

                    match = constructedArgument;
                }

                if (match.Type == null)
                {
                    allArgumentsResolved = false;
                }

                argumentTypes.Add(match.Type!);
            }

            if (allArgumentsResolved == false)
            {
                continue;
            }

            var normalValueExpression = (ConstantExpression)parameter.FormNormalValueExpression;

            if (methodNameEnding == true)
            {
                applicableMember.IsAccessible = false;

                return;
            }

            try
            {
                var innerValue = ExpressionBuilder.BuildDelegateLambda(applicableMember.Scope, parameter, (SyntaxNode)normalValueExpression.Value!, argumentTypes);
                // For a nested return, the return type's own first type argument is taken, so a
                // lambda returning IEnumerable<string> binds TResult to string.
                matchedGenericArgument.Type = isNestedReturn ? TypeExtensions.GetGenericTypeArguments(TypeExtensions.GetGenericTypeArguments(innerValue.Type).Last())[0] : TypeExtensions.GetGenericTypeArguments(innerValue.Type).Last();
                parameter.FormNormalValueExpression = innerValue;
            }
            catch (Exception)
            {
                applicableMember.IsAccessible = false;

                return;
            }
        }
    }

    /// <summary>
    /// Pairs call arguments with the member's parameters and stores the result in Parameters,
    /// replacing any earlier list. Arguments are taken positionally into ExtraParameters until one
    /// of three cases ends the walk: arguments run out and the remaining parameters must be
    /// optional, the last parameter is a params array, or a named argument appears, after which
    /// MatchNamedArguments places the rest into MatchedParameters. Returns IsAccessible.
    /// </summary>
    public static bool MatchArguments(ApplicableMember applicableMember, List<ParameterExpressionInfo> arguments)
    {
        var parameterInfos = applicableMember.Method != null ? applicableMember.Method.GetParameters() : applicableMember.Property!.GetIndexParameters();

        var parameters = new List<ApplicableMemberParameter>();
        applicableMember.Parameters = parameters;

        var argumentIndex = 0;

        // parameterIndex and argumentIndex advance together in this loop, so they differ only
        // after a helper returns its own count.
        for (var parameterIndex = 0; parameterIndex < parameterInfos.Length; parameterIndex++, argumentIndex++)
        {
            var parameterInfo = parameterInfos[parameterIndex];

            // Arguments exhausted: the remaining parameters become value-less placeholders, and
            // argumentIndex already equals arguments.Count.
            if (parameterIndex >= arguments.Count)
            {
                AddOptionalArguments(applicableMember, parameters, parameterInfos, parameterIndex);
                break;
            }

            // The params check comes before the named check, so a named argument at the params
            // position is handled by MatchParamsArray: accepted only when passed as the array
            // itself, rejected in expanded form.
            if (parameterIndex == parameterInfos.Length - 1 && parameterInfo.IsDefined(typeof(ParamArrayAttribute), false))
            {
                argumentIndex = MatchParamsArray(applicableMember, parameters, parameterInfos, arguments, parameterIndex);
                break;
            }

            if (arguments[parameterIndex].Name != null)
            {
                argumentIndex = MatchNamedArguments(applicableMember, parameters, parameterInfos, arguments, parameterIndex);
                break;
            }

            var parameter = new ApplicableMemberParameter
            {
                MethodParameter = parameterInfo,
                FormNormalParameterExpression = arguments[argumentIndex],
                FormNormalValueExpression = arguments[argumentIndex].Value
            };

            PrepareParameterValue(parameter);
            parameters.Add(parameter);
            applicableMember.ExtraParameters.Add(parameter);
        }

        // Every argument has to be consumed. Three arguments to M(int a) stop the loop after one
        // parameter with argumentIndex 1, so the candidate becomes inaccessible; no parameters and
        // no arguments give 0 = 0 and it stays accessible.
        if (argumentIndex != arguments.Count)
        {
            applicableMember.IsAccessible = false;
        }

        return applicableMember.IsAccessible;
    }

    /// <summary>
    /// Fills the parameters from index on with placeholders that carry only their ParameterInfo; a
    /// required parameter stops the fill and makes the candidate inaccessible. Placeholders go into
    /// Parameters but not ExtraParameters, so they take no part in power comparison, and
    /// PreferBetterMatch counts them as parameters left to defaults.
    /// </summary>
    public static void AddOptionalArguments(ApplicableMember applicableMember, List<ApplicableMemberParameter> parameters, ParameterInfo[] parameterInfos, int index)
    {
        for (; index < parameterInfos.Length; index++)
        {
            var parameterInfo = parameterInfos[index];

            if (!parameterInfo.IsOptional && !parameterInfo.IsDefined(typeof(ParamArrayAttribute), false))
            {
                applicableMember.IsAccessible = false;
                return;
            }

            parameters.Add(new ApplicableMemberParameter { MethodParameter = parameterInfo });
        }
    }

    /// <summary>
    /// Matches the trailing params parameter and returns arguments.Count. It is reached only with
    /// at least one argument left, because MatchArguments tests for exhausted arguments first. A
    /// single remaining argument is passed as the array itself when it is a null literal, has
    /// exactly the parameter's type, or is an array while the parameter's element type is a generic
    /// parameter or constructed generic type. Otherwise every remaining argument is gathered into
    /// expanded form, and all of them must be unnamed.
    /// </summary>
    public static int MatchParamsArray(ApplicableMember applicableMember, List<ApplicableMemberParameter> parameters, ParameterInfo[] parameterInfos, List<ParameterExpressionInfo> arguments, int index)
    {
        var argumentIndex = index;
        var parameterInfo = parameterInfos[index];

        if (arguments.Count - argumentIndex == 1)
        {
            var argument = arguments[argumentIndex];
            var constantExpression = argument.Value as ConstantExpression;

            if (constantExpression != null && constantExpression.Value == null
                || argument.Value.Type == parameterInfo.ParameterType
                || argument.Value.Type.IsArray && parameterInfo.ParameterType.IsArray && parameterInfo.ParameterType.GetElementType()!.IsGenericParameter
                || argument.Value.Type.IsArray && parameterInfo.ParameterType.IsArray && TypeExtensions.HasGenericArguments(parameterInfo.ParameterType.GetElementType()!))
            {
                var parameter = new ApplicableMemberParameter
                {
                    MethodParameter = parameterInfo,
                    FormNormalParameterExpression = arguments[argumentIndex],
                    FormNormalValueExpression = arguments[argumentIndex].Value
                };

                parameters.Add(parameter);
                applicableMember.ExtraParameters.Add(parameter);
                argumentIndex++;

                return argumentIndex;
            }
        }

        // For Format(string f, params object[] args) called with a string and two values, args is
        // filled here in expanded form with both values; called with an object[] it was filled
        // above in normal form.
        var expandableArguments = arguments.GetRange(index, arguments.Count - index).ToArray();
        applicableMember.IsAccessible = expandableArguments.All(m => m.Name == null);

        if (applicableMember.IsAccessible)
        {
            var parameter = new ApplicableMemberParameter
            {
                MethodParameter = parameterInfo,
                FormExpandableParameterExpressions = expandableArguments,
                FormExpandableValueExpressions = expandableArguments.Select(m => m.Value).ToArray()
            };

            parameters.Add(parameter);
            applicableMember.ExtraParameters.Add(parameter);
        }

        return arguments.Count;
    }

    /// <summary>
    /// Places the arguments from index on by name and returns arguments.Count. All of them must be
    /// named, so a positional argument after a named one rules the candidate out. Each remaining
    /// parameter takes the argument with its name, or becomes a placeholder if it is optional or
    /// params. Arguments left over, such as an unknown name or a name given twice, make the
    /// candidate inaccessible.
    /// </summary>
    public static int MatchNamedArguments(ApplicableMember applicableMember, List<ApplicableMemberParameter> parameters, ParameterInfo[] parameterInfos, List<ParameterExpressionInfo> arguments, int index)
    {
        var namedArguments = arguments.GetRange(index, arguments.Count - index).ToList();

        applicableMember.IsAccessible = namedArguments.All(m => m.Name != null);

        if (applicableMember.IsAccessible)
        {
            for (; index < parameterInfos.Length; index++)
            {
                var parameterInfo = parameterInfos[index];
                // Names are compared by ordinal string equality, so the case has to match the
                // parameter name.
                var argumentIndex = namedArguments.FindIndex(m => m.Name == parameterInfo.Name);

                if (argumentIndex == -1)
                {
                    if (!parameterInfo.IsOptional && !parameterInfo.IsDefined(typeof(ParamArrayAttribute), false))
                    {
                        applicableMember.IsAccessible = false;
                        break;
                    }

                    parameters.Add(new ApplicableMemberParameter { MethodParameter = parameterInfo });
                }
                else
                {
                    var parameter = new ApplicableMemberParameter
                    {
                        MethodParameter = parameterInfo,
                        FormNormalParameterExpression = namedArguments.ElementAt(argumentIndex),
                        FormNormalValueExpression = namedArguments.ElementAt(argumentIndex).Value
                    };

                    PrepareParameterValue(parameter);
                    parameters.Add(parameter);
                    applicableMember.MatchedParameters.Add(parameter);
                    // Removing the used argument lets a duplicate name show up as a leftover
                    // afterwards.
                    namedArguments.RemoveAt(argumentIndex);
                }
            }
        }

        if (applicableMember.IsAccessible && namedArguments.Count > 0)
        {
            applicableMember.IsAccessible = false;
        }

        return arguments.Count;
    }

    /// <summary>
    /// An out parameter given an argument entry without a value receives a fresh
    /// ParameterExpression of the parameter's type to hold the result.
    /// </summary>
    internal static void PrepareParameterValue(ApplicableMemberParameter parameter)
    {
        if (parameter.MethodParameter.IsOut
            && parameter.FormNormalParameterExpression != null
            && parameter.FormNormalValueExpression == null
            && parameter.FormExpandableValueExpressions == null)
        {
            parameter.FormNormalValueExpression = Expression.Parameter(parameter.MethodParameter.ParameterType);
        }
    }

    /// <summary>
    /// Scores and converts the matched arguments and returns IsAccessible. First each positional
    /// and named argument gets its ValueType and power. Then every parameter is checked: lambda
    /// syntax is compiled against the parameter type, char constants become strings where a string
    /// is expected, nullable and implicit conversions are wrapped in Convert, and values that
    /// cannot be converted rule the candidate out. Last, powers computed against SyntaxNode are
    /// recomputed from the compiled lambdas.
    /// </summary>
    public static bool ComputeArgumentPowers(ApplicableMember applicableMember, bool methodNameEnding)
    {
        foreach (var parameter in applicableMember.ExtraParameters)
        {
            // An expanded params parameter is scored by its first value's type against the array
            // parameter type; a lambda still held as syntax scores against SyntaxNode until the
            // final passes below.
            var parameterType = parameter.FormNormalValueExpression != null ? parameter.FormNormalValueExpression.Type : parameter.FormExpandableValueExpressions![0].Type;

            parameter.ValueType = parameterType;

            parameter.Power = GetConversionPower(parameter.MethodParameter.ParameterType, parameter.ValueType);
        }

        foreach (var parameterNamed in applicableMember.MatchedParameters)
        {
            parameterNamed.ValueType = parameterNamed.FormNormalValueExpression!.Type;
            parameterNamed.Power = GetConversionPower(parameterNamed.MethodParameter.ParameterType, parameterNamed.FormNormalValueExpression.Type);
        }

        foreach (var parameter in applicableMember.Parameters)
        {
            if (parameter.FormExpandableValueExpressions != null)
            {
                var parameterExpectedType = parameter.MethodParameter.ParameterType.GetElementType();

                for (int i = 0; i < parameter.FormExpandableValueExpressions.Length; i++)
                {
                    var parameterItemValueExpression = parameter.FormExpandableValueExpressions[i];

                    var parameterItemValueExpressionNull = (parameterItemValueExpression as ConstantExpression);

                    // A null literal element is left as it is when the parameter's type code is
                    // Object.
                    if (parameterItemValueExpressionNull != null && parameterItemValueExpressionNull.Value == null && TypeExtensions.GetTypeCode(parameter.MethodParameter.ParameterType) == TypeCode.Object)
                    {
                        continue;
                    }

                    if (methodNameEnding && parameterItemValueExpression.Type == typeof(SyntaxNode))
                    {
                        applicableMember.IsAccessible = false;

                        break;
                    }

                    // Lambda syntax inside a params list is compiled against the array's element
                    // type.
                    if (parameterItemValueExpression.Type == typeof(SyntaxNode))
                    {
                        var parameterItemValueExpressionElementType = parameter.MethodParameter.ParameterType.GetElementType();
                        var parameterItemValueExpressionCasting = (parameterItemValueExpression as ConstantExpression);

                        var innerValue = ExpressionBuilder.BuildLambda(applicableMember.Scope, parameterItemValueExpressionElementType!, (SyntaxNode)parameterItemValueExpressionCasting!.Value!, LambdaKind.Default, false);
                        parameter.FormExpandableValueExpressions[i] = innerValue;
                    }
                    else if (parameterItemValueExpression.Type != parameterExpectedType)
                    {
                        // A char constant where string elements are expected becomes a
                        // one-character string, so 'a' becomes "a".
                        if (parameterExpectedType == typeof(string) && parameterItemValueExpressionNull != null && parameterItemValueExpressionNull.Type == typeof(char))
                        {
                            parameter.FormExpandableValueExpressions[i] = Expression.Constant(parameterItemValueExpressionNull.Value!.ToString());
                        }
                        else
                        {
                            var canBeConverted = OverloadResolver.CanBeImplicitlyConverted(parameterItemValueExpression.Type, parameterExpectedType!) > -1;
                            applicableMember.IsAccessible = applicableMember.IsAccessible && canBeConverted;
                        }
                    }
                }
            }
            else if (parameter.FormNormalValueExpression != null)
            {
                var parameterItemValueExpressionCasting = (parameter.FormNormalValueExpression as ConstantExpression);

                // A ref or out parameter accepts only an argument marked by-ref, and no constant.
                if (parameter.MethodParameter.ParameterType.IsByRef && parameter.FormNormalParameterExpression!.IsByRef == false)
                {
                    applicableMember.IsAccessible = false;

                    break;
                }

                if (parameter.MethodParameter.ParameterType.IsByRef && parameterItemValueExpressionCasting != null)
                {
                    applicableMember.IsAccessible = false;

                    break;
                }

                // A null literal for a parameter whose type code is Object needs no conversion and
                // skips the checks below.
                if (parameterItemValueExpressionCasting == null || parameterItemValueExpressionCasting.Value != null || TypeExtensions.GetTypeCode(parameter.MethodParameter.ParameterType) != TypeCode.Object)
                {
                    if (parameter.FormNormalValueExpression.Type == typeof(SyntaxNode))
                    {
                        var parameterElementType = parameter.MethodParameter.ParameterType;

                        var parameterItemValueExpressionCasting2 = (parameter.FormNormalValueExpression as ConstantExpression);

                        if (methodNameEnding)
                        {
                            applicableMember.IsAccessible = false;

                            break;
                        }

                        // For an Expression<TDelegate> parameter the lambda is built against
                        // TDelegate; other parameter types are used as given.
                        if (TypeExtensions.HasGenericArguments(parameterElementType) && parameterElementType.GetGenericTypeDefinition() == typeof(Expression<>))
                        {
                            try
                            {
                                var innerValue = ExpressionBuilder.BuildLambda(applicableMember.Scope, TypeExtensions.GetGenericTypeArguments(parameterElementType)[0], (SyntaxNode)parameterItemValueExpressionCasting2!.Value!, LambdaKind.Default, false);
                                parameter.FormNormalValueExpression = innerValue;
                                continue;
                            }
                            catch (Exception)
                            {
                                applicableMember.IsAccessible = false;
                                break;
                            }
                        }

                        try
                        {
                            var innerValue = ExpressionBuilder.BuildLambda(applicableMember.Scope, parameterElementType, (SyntaxNode)parameterItemValueExpressionCasting2!.Value!, LambdaKind.Default, false);
                            parameter.FormNormalValueExpression = innerValue;
                            continue;
                        }
                        catch (Exception)
                        {
                            applicableMember.IsAccessible = false;
                            break;
                        }
                    }

                    // A by-ref argument is compared as a by-ref type, so an int passed with ref
                    // matches a ref int parameter, whose type is Int32&.
                    var innerValueExpressionTypeNew = parameter.FormNormalParameterExpression!.IsByRef ? parameter.FormNormalValueExpression.Type.MakeByRefType() : parameter.FormNormalValueExpression.Type;

                    // The two empty branches accept the value unchanged: an Expression<T>
                    // parameter given a T value, and an interface parameter that the value's type
                    // implements directly.
                    if (TypeExtensions.HasGenericArguments(parameter.MethodParameter.ParameterType) && parameter.MethodParameter.ParameterType.Name.StartsWith("Expression`") && TypeExtensions.GetGenericTypeArguments(parameter.MethodParameter.ParameterType)[0] == innerValueExpressionTypeNew)
                    {

                    }
                    else if (parameter.MethodParameter.ParameterType.IsInterface && TypeExtensions.GetDirectInterfaces(innerValueExpressionTypeNew).ToList().Contains(parameter.MethodParameter.ParameterType))
                    {

                    }
                    else if (parameter.MethodParameter.ParameterType.IsInterface && innerValueExpressionTypeNew == typeof(char) && TypeExtensions.GetDirectInterfaces(typeof(string)).ToList().Contains(parameter.MethodParameter.ParameterType) && parameterItemValueExpressionCasting != null && parameterItemValueExpressionCasting.Type == typeof(char))
                    {
                        parameter.FormNormalValueExpression = Expression.Constant(parameterItemValueExpressionCasting.Value!.ToString());
                        parameter.Power = GetConversionPower(parameter.MethodParameter.ParameterType, parameter.FormNormalValueExpression.Type);
                    }
                    else if (innerValueExpressionTypeNew != parameter.MethodParameter.ParameterType)
                    {
                        // A Nullable<T> parameter given a T value targets the nullable type
                        // directly instead of a promoted type; for an int? parameter and the int
                        // constant 5, the constant is rebuilt as 5 typed int?.
                        var expectedParameterType = (parameter.MethodParameter.ParameterType.IsGenericType && parameter.MethodParameter.ParameterType.GetGenericTypeDefinition() == typeof(Nullable<>)) && parameter.MethodParameter.ParameterType.GetGenericArguments()[0] == innerValueExpressionTypeNew ? parameter.MethodParameter.ParameterType : null;
                        var parameterInnerCommon = expectedParameterType ?? ExpressionBuilder.GetPromotedType(innerValueExpressionTypeNew, parameter.MethodParameter.ParameterType);

                        if (parameterInnerCommon == null)
                        {
                            applicableMember.IsAccessible = false;
                            break;
                        }

                        // Object as the only common type means no promotion applies; the value is
                        // cast when one of the listed cases fits, and the candidate is ruled out
                        // otherwise.
                        if (parameterInnerCommon == typeof(object))
                        {
                            var parameterInnerCasting = parameter.FormNormalValueExpression as ConstantExpression;

                            if (TypeExtensions.HasImplicitConversionTo(parameter.MethodParameter.ParameterType, parameter.FormNormalValueExpression.Type))
                            {
                                parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
                            }
                            else if (parameterInnerCasting != null && parameterInnerCasting.Value == null && DefaultInstanceFactory.IsNullableType(parameterInnerCommon))
                            {
                                parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
                            }
                            else if (innerValueExpressionTypeNew == typeof(object) && parameter.FormNormalValueExpression is System.Linq.Expressions.DynamicExpression)
                            {
                                parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
                            }
                            else if (innerValueExpressionTypeNew == typeof(object) && parameter.FormNormalValueExpression.Type == typeof(object) && parameter.MethodParameter.ParameterType == typeof(ExpandoObject))
                            {
                                parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, typeof(ExpandoObject));
                            }
                            else if (innerValueExpressionTypeNew == typeof(object) && parameter.FormNormalValueExpression.Type == typeof(object) && typeof(IDynamicMetaObjectProvider).IsAssignableFrom(parameter.MethodParameter.ParameterType))
                            {
                                parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
                            }
                            else if (innerValueExpressionTypeNew == typeof(object) && parameter.FormNormalValueExpression.Type == typeof(object))
                            {
                                parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
                                // A value typed object cast to a specific parameter type is marked
                                // IsExactMatch, which PickBestCandidate uses to drop such
                                // candidates when others remain.
                                applicableMember.IsExactMatch = true;
                            }
                            else
                            {
                                applicableMember.IsAccessible = false;
                                break;
                            }
                        }
                        else if (parameterInnerCommon == typeof(string))
                        {
                            if (parameterItemValueExpressionCasting != null && parameterItemValueExpressionCasting.Type == typeof(char))
                            {
                                parameter.FormNormalValueExpression = Expression.Constant(parameterItemValueExpressionCasting.Value!.ToString());
                                parameter.Power = GetConversionPower(parameter.MethodParameter.ParameterType, parameter.FormNormalValueExpression.Type);
                            }
                            else
                            {
                                applicableMember.IsAccessible = false;

                                break;
                            }
                        }
                        else if (expectedParameterType != null)
                        {
                            if (parameterItemValueExpressionCasting != null)
                            {
                                parameter.FormNormalValueExpression = Expression.Constant(parameterItemValueExpressionCasting.Value, expectedParameterType);
                                parameter.Power = GetConversionPower(parameter.MethodParameter.ParameterType, expectedParameterType);
                            }
                            else
                            {
                                parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, expectedParameterType);
                                parameter.Power = GetConversionPower(parameter.MethodParameter.ParameterType, expectedParameterType);
                            }
                        }
                        else
                        {
                            // Any other implicit conversion is wrapped in Convert; the power stays
                            // as computed in the first pass.
                            var canBeConverted = OverloadResolver.CanBeImplicitlyConverted(innerValueExpressionTypeNew, parameter.MethodParameter.ParameterType) != -1;
                            if (canBeConverted)
                            {
                                parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
                            }
                            else
                            {
                                applicableMember.IsAccessible = false;
                                break;
                            }
                        }
                    }
                }
            }
        }

        // Parameters that held lambda syntax are rescored with the type of the compiled lambda, so
        // PreferBetterMatch compares real delegate types.
        foreach (var parameter in applicableMember.ExtraParameters)
        {
            if (parameter.ValueType == typeof(SyntaxNode) && parameter.FormNormalValueExpression != null)
            {
                parameter.ValueType = parameter.FormNormalValueExpression.Type;
                parameter.Power = GetConversionPower(parameter.MethodParameter.ParameterType, parameter.ValueType);
            }
        }

        foreach (var parameterNamed in applicableMember.MatchedParameters)
        {
            if (parameterNamed.ValueType == typeof(SyntaxNode))
            {
                parameterNamed.ValueType = parameterNamed.FormNormalValueExpression!.Type;
                parameterNamed.Power = GetConversionPower(parameterNamed.MethodParameter.ParameterType, parameterNamed.FormNormalValueExpression.Type);
            }
        }

        return applicableMember.IsAccessible;
    }
}
