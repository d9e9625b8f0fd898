/*
 * Resolves which method or indexer an expression call binds to, and builds the argument
 * expressions for it. CollectMethodsByName gathers methods of the target type plus aliased static
 * and extension methods from the top scope. CreateCandidates wraps each in an ArgumentBuilder,
 * closes generic methods through ResolveGenericCandidate and InferGenericMethod, drops the
 * extension receiver, and ranks every argument with GetConversionRank inside IsApplicable. A
 * caller then picks one candidate with SelectBestCandidate, which folds the list through
 * PickBetterCandidate, and turns it into call arguments with BuildArguments. Each candidate's
 * ArgumentBuilder carries state across these steps: CallKind, ExpandedParamsRank, IndexMap and,
 * where lambdas are bound, its own Arguments list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

internal static class ExpressionHelpers
{
    /// <summary>
    /// Get All Methods after considering aliases (if any).
    /// </summary>
    /// <param name="scope">Represents the compilation scope.</param>
    /// <param name="target">Represents the target object to search.</param>
    /// <param name="targetType">Represents the target object type to search.</param>
    /// <param name="memberName">Represents the method name to search.</param>
    /// <param name="isStatic">Represents whether the method is search as a static method or not.</param>
    /// <returns>All methods found.</returns>
    internal static List<MethodInfo> CollectMethodsByName(ExpressionScope scope, object target, Type targetType, string memberName, bool isStatic)
    {
        var findMemberName = memberName;

        // With no target type, only aliased static members whose key equals the name exactly are
        // searched, and the keys of each matching dictionary are cast to MethodInfo. The scope's
        // IgnoreCase flag plays no part in this branch.
        if (targetType == null)
        {
            var aliasStaticMembers = scope.TopScope.AliasStaticMembers.Where(kvp => kvp.Key == findMemberName);

            return
                aliasStaticMembers
                .Select(kvp => kvp.Value.Keys)
                .ToList()
                .SelectMany(keys => keys.Cast<MethodInfo>())
                .ToList();
        }

        // Name matching follows the scope's binding flags. For example, "tostring" finds ToString
        // only when IgnoreCase is set.
        var stringComparison = scope.TopScope.BindingFlags.HasFlag(BindingFlags.IgnoreCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        // The static or instance flag is combined with the scope's binding flags, so visibility
        // and flattening come from the scope while the call form picks the member kind.
        var methods = isStatic
            ? targetType.GetMethods(BindingFlags.Static | scope.TopScope.BindingFlags).Where(mi => string.Equals(mi.Name, findMemberName, stringComparison)).ToList()
            : targetType.GetMethods(BindingFlags.Instance | scope.TopScope.BindingFlags).Where(mi => string.Equals(mi.Name, findMemberName, stringComparison)).ToList();

        // Aliased extension methods are looked up by dictionary key and appended after the type's
        // own methods, from both the top scope and its extension scope, so one method can appear
        // once from each source.
        if (scope.TopScope.AliasExtensionMethods.TryGetValue(findMemberName, out var castArray))
            methods.AddRange(castArray.Keys);

        if (scope.TopScope.AliasExtensionMethodsScope.TryGetValue(findMemberName, out castArray))
            methods.AddRange(castArray.Keys);

        return methods;
    }

    /// <summary>
    /// Returns every property from GetProperties that has at least one index parameter. indexName
    /// plays no part in the selection.
    /// </summary>
    internal static PropertyInfo[] GetIndexerProperties(Type targetType, string indexName)
    {
        var propertyInfos = targetType.GetProperties();
        return propertyInfos.Where(pi => pi.GetIndexParameters().Length != 0).ToArray();
    }

    /// <summary>
    /// Find the applicable members.
    /// </summary>
    internal static List<ArgumentBuilder> CreateCandidates(Type type, Expression target, MethodInfo[] methods, Type[] types, List<Expression> args, ExpressionScope scope)
    {
        // Each method becomes its own ArgumentBuilder, so state set during filtering never leaks
        // between overloads.
        var applicable = new List<ArgumentBuilder>();
        foreach (var method in methods)
        {
            var applicableMember = new ArgumentBuilder
            {
                Scope = scope,
                Method = method,
                InvokeMethod = method,
                CallKind = 1
            };
            // When no type is given, as for an aliased static method, the method's declaring type
            // serves as the target type that extension receivers are checked against.
            applicableMember.TargetType = type ?? applicableMember.Method.DeclaringType;
            // TypeArguments holds the types of the supplied arguments, not explicit generic type
            // arguments. IsApplicable and ResolveGenericCandidate read it that way.
            applicableMember.TypeArguments = types;
            applicableMember.Instance = target;
            // The argument list is copied because IsApplicable may replace a syntax-node argument
            // with a bound lambda. Each candidate binds against its own parameter types without
            // changing the caller's list or the other candidates.
            applicableMember.Arguments = new List<Expression>(args);
            applicableMember.IsExtensionCall = method.IsDefined(typeof(ExtensionAttribute), false);

            var candidate = applicableMember;

            if (method.IsGenericMethod)
            {
                // The method is closed before GetEffectiveParameters reads InvokeMethod, so
                // parameter types are concrete. Method keeps the open definition.
                candidate.InvokeMethod = ResolveGenericCandidate(candidate);
                // A generic method whose type arguments cannot all be inferred is dropped silently
                // rather than reported.
                if (candidate.InvokeMethod == null)
                {
                    continue;
                }
            }

            candidate.Parameters = GetEffectiveParameters(candidate);
            // A null parameter list means the method is an extension whose receiver type does not
            // accept TargetType.
            if (candidate.Parameters == null)
            {
                continue;
            }

            // IsApplicable both filters and records the per-position ranks in IndexMap that
            // PickBetterCandidate later compares.
            if (!IsApplicable(candidate))
            {
                continue;
            }

            // ParameterCount holds the effective parameter count. PickBetterCandidate uses it to
            // limit the positions it compares and as a tie-breaker.
            candidate.ParameterCount = candidate.Parameters.Length;
            applicable.Add(candidate);
        }

        return applicable;
    }

    /// <summary>
    /// Gets the getter or setter methods of the properties that have one.
    /// </summary>
    internal static List<MethodInfo> GetPropertyAccessors(PropertyInfo[] properties, bool getMethod)
    {
        var methods = new List<MethodInfo>();
        for (var i = 0; i < properties.Length; i++)
        {
            var property = properties[i];
            // Properties without the requested accessor are skipped. The public GetGetMethod and
            // GetSetMethod overloads are used for the rest.
            if ((getMethod && !property.CanRead) ||
                (!getMethod && !property.CanWrite))
            {
                continue;
            }

            var method = getMethod ? property.GetGetMethod() : property.GetSetMethod();
            methods.Add(method);
        }

        return methods;
    }

    /// <summary>
    /// For an extension method, drops the receiver parameter, or returns null when the target type does not fit it.
    /// </summary>
    internal static ParameterInfo[] GetEffectiveParameters(ArgumentBuilder applicable)
    {
        var parameters = applicable.InvokeMethod.GetParameters();
        if (applicable.IsExtensionCall)
        {
            // After ResolveGenericCandidate, the receiver parameter is already closed. For
            // example, a receiver IEnumerable<int> accepts a target of List<int>, and the
            // remaining parameters are returned without the first.
            var lhs = parameters[0].ParameterType;
            var rhs = applicable.TargetType;

            // ResolveGenericCandidate runs first and has already set CallKind to 4 for a generic
            // extension. Only the plain value 1 is raised to 3 here, so the generic extension
            // keeps its higher tie-break cost.
            if (applicable.CallKind == 1)
            {
                applicable.CallKind = 3;
            }

            if (!lhs.IsAssignableFrom(rhs))
            {
                return null;
            }

            return parameters.ToList().Skip(1).ToArray();
        }

        return parameters;
    }

    internal static ArgumentBuilder CreateIndexerCandidate(Type type, Type[] types, List<Expression> args)
    {
        // The type is expected to have an indexer, and the first one GetIndexerProperties returns
        // is used. Arguments are kept as given because BuildArguments passes indexer arguments
        // through unchanged.
        var indexerProperties = GetIndexerProperties(type, "");
        var applicable = new ArgumentBuilder
        {
            Arguments = args,
            IndexerProperty = indexerProperties[0]
        };

        return applicable;
    }

    internal static ArgumentBuilder SelectBestCandidate(List<ArgumentBuilder> applicable, Type[] types, SyntaxNode node)
    {
        // No applicable candidate gives null rather than an error, leaving the caller to decide
        // how to report it.
        if (applicable.Count == 0)
        {
            return null;
        }

        var best = applicable[0];
        // Candidates are reduced left to right. With A, B and C the result is
        // PickBetterCandidate(PickBetterCandidate(A, B), C).
        for (var i = 1; i < applicable.Count; i++)
        {
            best = PickBetterCandidate(best, applicable[i]);
        }

        // IsAmbiguous is set by PickBetterCandidate only when neither candidate wins. A flagged
        // winner therefore means the call could not be decided.
        if (best.IsAmbiguous)
        {
            throw ErrorMessages.CreateError("Oops! An ambigious member has been found.Contact our support team for more information or if you believe it's an error on our part: info@vendor.example", node);
        }

        return best;
    }

    /// <summary>
    /// Compares two candidates by the rank each gave to the same parameter position, where a lower
    /// rank is better. If one candidate is better at one position and the other is better at
    /// another, the match is ambiguous. The winner of the first difference is flagged with
    /// IsAmbiguous and returned at once.
    /// </summary>
    internal static ArgumentBuilder PickBetterCandidate(ArgumentBuilder lhs, ArgumentBuilder rhs)
    {
        // Only positions both candidates have are compared, and positions absent from either
        // IndexMap, such as optional parameters left unsupplied, are skipped. For example, lhs
        // ranks {0:0, 1:3} and rhs ranks {0:1, 1:0}. Position 0 favours lhs and position 1 favours
        // rhs, so lhs is flagged ambiguous and returned.
        var count = Math.Min(lhs.ParameterCount, rhs.ParameterCount);
        ArgumentBuilder winner = null;
        for (var i = 0; i < count; i++)
        {
            if (!lhs.IndexMap.ContainsKey(i) || !rhs.IndexMap.ContainsKey(i) || lhs.IndexMap[i] == rhs.IndexMap[i])
            {
                continue;
            }

            var better = lhs.IndexMap[i] < rhs.IndexMap[i] ? lhs : rhs;

            if (winner == null)
            {
                winner = better;
            }
            else if (!ReferenceEquals(winner, better))
            {
                winner.IsAmbiguous = true;
                return winner;
            }
        }

        // The ranks are equal at every position, so tie-breakers apply in order. First a lower
        // CallKind wins: 1 for plain, 2 for generic, 3 for extension, 4 for generic extension.
        // Next a lower ExpandedParamsRank wins, so unexpanded beats expanded params. Then more
        // parameters wins. If all of these are equal, the pair is ambiguous.
        if (winner == null)
        {
            if (lhs.CallKind != rhs.CallKind)
            {
                winner = lhs.CallKind < rhs.CallKind ? lhs : rhs;
            }
            else if (lhs.ExpandedParamsRank != rhs.ExpandedParamsRank)
            {
                winner = lhs.ExpandedParamsRank < rhs.ExpandedParamsRank ? lhs : rhs;
            }
            else if (lhs.ParameterCount != rhs.ParameterCount)
            {
                // For example, with one int argument, Foo(int) and Foo(int, int = 0) both rank 0
                // at position 0 and match on CallKind and ExpandedParamsRank. The two-parameter
                // overload wins on ParameterCount 2 against 1.
                winner = lhs.ParameterCount > rhs.ParameterCount ? lhs : rhs;
            }
            else
            {
                winner = lhs;
                // The flag is set on the candidate object itself, so it stays set when
                // SelectBestCandidate compares that candidate with later ones.
                winner.IsAmbiguous = true;
            }
        }

        return winner;
    }

    /// <summary>
    /// It adjusts the arguments according to the Parameters declared. Params arrays and optional parameters are supported.
    /// </summary>
    internal static List<Expression> BuildArguments(ArgumentBuilder candidate)
    {
        // IndexerProperty is set only for indexer candidates, whose arguments are passed on
        // unchanged.
        if (candidate.IndexerProperty != null)
        {
            return candidate.Arguments;
        }

        // Arguments may already hold lambdas bound by IsApplicable in place of syntax-node
        // constants.
        var args = candidate.Arguments;
        var results = new List<Expression>();

        // ExpandedParamsRank 2 is set by IsApplicable only when the params parameter is used in
        // expanded form.
        var useParamsArray = candidate.ExpandedParamsRank == 2;
        // Each parameter produces exactly one expression, so the result lines up with the method
        // signature rather than with the supplied arguments.
        for (var i = 0; i < candidate.Parameters.Length; i++)
        {
            var param = candidate.Parameters[i];

            var lastArgument = i == candidate.Parameters.Length - 1;

            // CASE LAST ARG IS getting in the params
            if (useParamsArray && lastArgument)
            {
                // All arguments from this position on are packed into a new array of the element
                // type. For example, params object[] with an int and a string argument becomes new
                // object[] { (object)int, (object)string }. With no arguments left, Foo(int x,
                // params int[] rest) called with one argument gets an empty int[].
                var elementType = param.ParameterType.GetElementType();
                var lstExp = new List<Expression>();
                for (var a = i; a < args.Count; a++)
                {
                    var arg = args[a];

                    if (arg.Type != elementType)
                    {
                        lstExp.Add(Expression.Convert(arg, elementType));
                    }
                    else
                    {
                        lstExp.Add(arg);
                    }
                }

                results.Add(Expression.NewArrayInit(elementType, lstExp));
                // A params parameter is always last, so nothing follows it.
                break;
            }

            // A required parameter always has an argument here, because IsApplicable rejected
            // candidates where one was missing. When params is used unexpanded, the array argument
            // takes this path like any other.
            if (i < args.Count || !param.IsOptional)
            {
                if (param.ParameterType == args[i].Type)
                {
                    results.Add(args[i]);
                }
                else
                {
                    // A by-ref parameter receives the argument unconverted when its type is the
                    // element type, for example an int argument for a ref int parameter.
                    if (param.ParameterType.IsByRef && param.ParameterType.GetElementType() == args[i].Type)
                    {
                        results.Add(args[i]);
                    }
                    else
                    {
                        // Any other mismatch gets an explicit conversion, for example an int
                        // argument to a long parameter becomes Convert(arg, long).
                        results.Add(Expression.Convert(args[i], param.ParameterType));
                    }
                }
            }
            else
            {
                // An unsupplied optional parameter gets its declared default value as a constant,
                // converted to the parameter type so the call's argument types match exactly.
                results.Add(Expression.Convert(Expression.Constant(param.DefaultValue), param.ParameterType));
            }
        }

        return results;
    }

    /// <summary>
    /// Gets a comparable representation of how well an argument type maps to a parameter type.
    /// The greater the difference, the worse the match.
    /// </summary>
    internal static int GetConversionRank(Type arg, Type param)
    {
        // Ranks are 0 for identity, a small positive number for a numeric widening, 99 for a
        // reference or boxing assignment, and -1 for no conversion. Lower is better. For example,
        // a byte argument ranks 1 against short and 3 against int, so a short overload is
        // preferred.
        if (param == arg)
        {
            return 0;
        }

        var paramType = TypeHelper.GetTypeCode(param);
        switch (TypeHelper.GetTypeCode(arg))
        {
            case TypeCode.Object:
                // Non-primitive argument types, such as List<int> passed to IEnumerable<int>, only
                // ever rank 99 or -1, so they never beat an exact match.
                return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;

            case TypeCode.SByte:
                switch (paramType)
                {
                    case TypeCode.SByte:
                        return 0;
                    case TypeCode.Int16:
                        return 1;
                    case TypeCode.Int32:
                        return 2;
                    case TypeCode.Int64:
                        return 3;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 4;
                    case TypeCode.Object:
                        // A numeric argument passed to an object-coded parameter, such as int to
                        // object, ranks 99. This is worse than any numeric widening, so int
                        // prefers a long overload (rank 1) over an object one.
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            case TypeCode.Byte:
                switch (paramType)
                {
                    case TypeCode.Byte:
                        return 0;
                    case TypeCode.Int16:
                        return 1;
                    case TypeCode.UInt16:
                        return 2;
                    case TypeCode.Int32:
                        return 3;
                    case TypeCode.UInt32:
                        return 4;
                    case TypeCode.Int64:
                        return 5;
                    case TypeCode.UInt64:
                        return 6;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 7;
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            case TypeCode.Int16:
                switch (paramType)
                {
                    case TypeCode.Int16:
                        return 0;
                    case TypeCode.Int32:
                        return 1;
                    case TypeCode.Int64:
                        return 2;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 3;
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            case TypeCode.UInt16:
                switch (paramType)
                {
                    case TypeCode.UInt16:
                        return 0;
                    case TypeCode.Int32:
                        return 1;
                    case TypeCode.UInt32:
                        return 2;
                    case TypeCode.Int64:
                        return 3;
                    case TypeCode.UInt64:
                        return 4;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 5;
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            // Int32 has no rank 2. Widening to long ranks 1, and every floating or decimal target
            // ranks 3.
            case TypeCode.Int32:
                switch (paramType)
                {
                    case TypeCode.Int32:
                        return 0;
                    case TypeCode.Int64:
                        return 1;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 3;
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            case TypeCode.UInt32:
                switch (paramType)
                {
                    case TypeCode.UInt32:
                        return 0;
                    case TypeCode.Int64:
                        return 1;
                    case TypeCode.UInt64:
                        return 2;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 3;
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            case TypeCode.Int64:
                switch (paramType)
                {
                    case TypeCode.Int64:
                        return 0;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 1;
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            case TypeCode.UInt64:
                switch (paramType)
                {
                    case TypeCode.UInt64:
                        return 0;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return 1;
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            // float widens only to double. decimal does not accept it, and neither do integer
            // types.
            case TypeCode.Single:
                switch (paramType)
                {
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    case TypeCode.Double:
                        return 1;
                    default:
                        return -1;
                }

            case TypeCode.Double:
                switch (paramType)
                {
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            case TypeCode.Decimal:
                switch (paramType)
                {
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            case TypeCode.DateTime:
                switch (paramType)
                {
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }

            // Type codes not listed here, such as Char, reach the final return and get -1 unless
            // the types are identical.
            case TypeCode.String:
                switch (paramType)
                {
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    case TypeCode.String:
                        return 0;
                    default:
                        return -1;
                }

            case TypeCode.Boolean:
                switch (paramType)
                {
                    case TypeCode.Object:
                        return TypeHelper.IsAssignableFrom(param, arg) ? 99 : -1;
                    default:
                        return -1;
                }
        }

        return -1;
    }

    /// <summary>
    /// Infers the type arguments of a generic method from the argument types and closes the method with them.
    /// </summary>
    /// <returns>The closed method, or null when a type argument cannot be inferred.</returns>
    internal static MethodInfo InferGenericMethod(ArgumentBuilder member, Type[] types)
    {
        // There is one StateValues per generic type parameter, in declaration order. That order is
        // what MakeGenericMethod needs.
        var inferred = new List<StateValues>();
        var genericArguments = member.InvokeMethod.GetGenericArguments();

        foreach (var genericArgument in genericArguments)
        {
            var info = new StateValues
            {
                Candidate = member,
                TypeParameterName = genericArgument.Name,
                ArgumentTypes = types
            };

            InferTypeArgument(member.InvokeMethod, info);
            inferred.Add(info);

            // Inference stops at once when a type parameter has neither a directly inferred type
            // nor a lambda whose return type could supply it.
            if (info.InferredType == null && info.SyntaxArguments.Count == 0)
            {
                return null;
            }
        }

        if (inferred.Any(info => info.InferredType == null && info.SyntaxArguments.Count > 0))
        {
            // Lambda return types are resolved only after every directly inferable type parameter
            // is known, because lambda inputs may depend on them.
            InferLambdaReturnTypes(inferred);
        }

        if (inferred.Any(info => info.InferredType == null))
        {
            return null;
        }

        var typeArguments = inferred.Select(info => info.InferredType).ToArray();
        // The type arguments are passed in declaration order. MakeGenericMethod throws if an
        // inferred type breaks a constraint.
        return member.InvokeMethod.MakeGenericMethod(typeArguments);
    }

    internal static void InferTypeArgument(MethodInfo method, StateValues info)
    {
        // The first pass matches parameters whose type is the type parameter itself, or that
        // parameter by-ref or as an array.
        var parameters = method.GetParameters();

        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            var parameterType = parameter.ParameterType;
            // Trailing markers are stripped from the parameter type name, so "T&" and "T[]" both
            // compare as "T" against the type parameter name.
            var name = parameterType.IsByRef
                ? parameterType.Name.Substring(0, parameterType.Name.Length - 1)
                : parameterType.IsArray
                    ? parameterType.Name.Substring(0, parameterType.Name.Length - 2)
                    : parameterType.Name;

            // For an extension, ArgumentTypes starts with the target type, so index 0 lines up
            // with the receiver parameter.
            if (name != info.TypeParameterName || i >= info.ArgumentTypes.Length)
            {
                continue;
            }

            if (parameterType.IsByRef)
            {
                info.InferredType = info.ArgumentTypes[i].IsByRef ? info.ArgumentTypes[i].GetElementType() : info.ArgumentTypes[i];
            }
            else if (parameterType.IsArray)
            {
                // For example, M<T>(T[] items) with an int[] argument gives T = int. params T[]
                // with a single int argument also gives int.
                if (info.ArgumentTypes[i].IsArray)
                {
                    info.InferredType = info.ArgumentTypes[i].GetElementType();
                }
                else if (parameter.IsDefined(typeof(ParamArrayAttribute), false))
                {
                    info.InferredType = info.ArgumentTypes[i];
                }
            }
            else
            {
                info.InferredType = info.ArgumentTypes[i];
            }

            // The first matching parameter settles the outcome even when it left InferredType
            // null, for example an array parameter without params given a non-array argument.
            return;
        }

        // The second pass looks inside constructed parameter types such as IEnumerable<T> or
        // Func<T, TResult>, stopping at the first parameter that yields a type.
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            if (TypeHelper.IsGenericType(parameter.ParameterType) && i < info.ArgumentTypes.Length)
            {
                // ArgumentIndex tells InferFromGenericType which argument type to read.
                info.ArgumentIndex = i;
                InferFromGenericType(parameter.ParameterType, info);
            }

            if (info.InferredType != null)
            {
                return;
            }
        }
    }

    internal static void InferFromGenericType(Type signature, StateValues info)
    {
        // These are the open type arguments of the parameter type, so their names are type
        // parameter names that can match TypeParameterName.
        var genargs = signature.GetGenericArguments();

        // For each formal type argument in the method signature...
        for (var i = 0; i < genargs.Length; i++)
        {
            // If we find a reference to the known generic parameter we are looking for...
            if (genargs[i].Name != info.TypeParameterName)
            {
                continue;
            }

            var t = info.ArgumentTypes[info.ArgumentIndex];
            // An argument still typed SyntaxNode is an unbound lambda. When the sought parameter
            // is the last type argument of a Func, the return type, the lambda is queued for
            // InferLambdaReturnTypes instead.
            if (t == typeof(SyntaxNode) && signature.Name.StartsWith("Func") && i == genargs.Length - 1)
            {
                // For an extension, ArgumentTypes has the receiver prepended, so the matching
                // entry in Arguments sits one position earlier.
                var node = info.Candidate.IsExtensionCall
                    ? (SyntaxNode)((ConstantExpression)info.Candidate.Arguments[info.ArgumentIndex - 1]).Value
                    : (SyntaxNode)((ConstantExpression)info.Candidate.Arguments[info.ArgumentIndex]).Value;

                info.SyntaxArguments.Add(node);
                // CollectedTypes and SyntaxParameterIndexes stay parallel to SyntaxArguments.
                // Entry j of each describes the same lambda.
                info.CollectedTypes.Add(signature);
                info.SyntaxParameterIndexes.Add(info.ArgumentIndex);
                continue;
            }

            // Handle array cases if any
            if (t.IsArray && i == 0)
            {
                // For example, IEnumerable<T> with an int[] argument gives T = int.
                info.InferredType = t.GetElementType();
                return;
            }

            // Generic arguments are matched by position. Dictionary<TKey, TValue> with a
            // Dictionary<string, int> argument gives TValue = int at index 1.
            var typeArgs = t.GetGenericArguments();
            if (i < typeArgs.Length)
            {
                info.InferredType = typeArgs[i];
                return;
            }
        }
    }

    internal static void InferLambdaReturnTypes(List<StateValues> unassigned)
    {
        try
        {
            // This repeats passes until one assigns nothing, so a lambda whose input depends on
            // another lambda's result is resolved in a later pass.
            var somethingAssigned = true;
            while (somethingAssigned)
            {
                somethingAssigned = false;
                foreach (var info in unassigned.Where(x => x.InferredType == null && x.SyntaxArguments.Count > 0))
                {
                    for (var j = 0; j < info.SyntaxArguments.Count; j++)
                    {
                        var node = info.SyntaxArguments[j];

                        // The lambda can only be compiled once all of its input types are known
                        var typeArgs = info.CollectedTypes[j].GetGenericArguments();
                        var canInfer = true;

                        // Every type argument except the last is a lambda input. Any input naming
                        // a still-unknown type parameter defers this lambda.
                        for (var i = 0; i < typeArgs.Length - 1; i++)
                        {
                            var typeArg = typeArgs[i];
                            if (unassigned.Exists(k => k.TypeParameterName == typeArg.Name && k.InferredType == null))
                            {
                                canInfer = false;
                            }
                        }

                        if (!canInfer)
                        {
                            continue;
                        }

                        // The method is closed temporarily, with object standing for each type
                        // parameter not yet known, only so the lambda can be compiled against the
                        // parameter. The order of unassigned matches the method's generic
                        // arguments. For example, Select<TSource, TResult> with List<int> and x =>
                        // x.ToString() closes as (int, object), and the lambda's ReturnType string
                        // becomes TResult.
                        var tArgs = unassigned.Select(k => k.InferredType ?? typeof(object)).ToArray();
                        var mInfo = info.Candidate.InvokeMethod.MakeGenericMethod(tArgs);
                        var expression = (LambdaExpression)ConstantFolder.CreateNestedLambda(info.Candidate.Scope, node, mInfo, mInfo.GetParameters()[info.SyntaxParameterIndexes[j]]);

                        if (expression != null)
                        {
                            info.InferredType = expression.ReturnType;
                            // The first lambda that compiles decides the type, and other lambdas
                            // for the same type parameter are not tried.
                            break;
                        }
                    }

                    if (info.InferredType == null)
                    {
                        continue;
                    }

                    somethingAssigned = true;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Closes a generic candidate; for an extension method the target type is added in front of the argument types.
    /// </summary>
    internal static MethodInfo ResolveGenericCandidate(ArgumentBuilder applicable)
    {
        if (applicable.IsExtensionCall)
        {
            // CallKind 4 is set here and kept by GetEffectiveParameters, so a generic extension
            // ranks last in the tie-break.
            applicable.CallKind = 4;

            // The target type is prepended so that argument position 0 matches the receiver
            // parameter during inference.
            var typeList = new List<Type> { applicable.TargetType };
            typeList.AddRange(applicable.TypeArguments.ToList());

            return InferGenericMethod(applicable, typeList.ToArray());
        }

        applicable.CallKind = 2;
        return InferGenericMethod(applicable, applicable.TypeArguments);
    }

    /// <summary>
    /// Ranks each argument against its parameter, with support for optional parameters and params arrays.
    /// </summary>
    /// <returns>If the element is valid or not.</returns>
    internal static bool IsApplicable(ArgumentBuilder candidate)
    {
        // Parameters are already effective ones, without the extension receiver, and are closed
        // for a generic method.
        var parameters = candidate.Parameters;
        // argumentTypes holds the argument types, one per supplied argument.
        var argumentTypes = candidate.TypeArguments;
        var isApplicable = true;

        for (var i = 0; i < parameters.Length; i++)
        {
            var param = parameters[i];
            var isLast = i == parameters.Length - 1;

            // A parameter beyond the supplied arguments is accepted only if it is optional or
            // params. Missing params means an empty expanded array, so ExpandedParamsRank is 2.
            if (param.IsOptional || TypeHelper.IsDefined(param, typeof(ParamArrayAttribute), false))
            {
                // A missing optional or params argument adds no IndexMap entry, so
                // PickBetterCandidate skips that position.
                if (i >= argumentTypes.Length)
                {
                    if (TypeHelper.IsDefined(param, typeof(ParamArrayAttribute), false))
                    {
                        candidate.ExpandedParamsRank = 2;
                    }

                    continue;
                }
            }

            // A required parameter with no argument rejects the candidate.
            if (i >= argumentTypes.Length)
            {
                return false;
            }

            if (isLast && TypeHelper.IsDefined(param, typeof(ParamArrayAttribute), false))
            {
                var cmp = 0;

                // When exactly one argument falls on the params position, it is first tried as the
                // array itself. For example, an int[] argument for params int[] ranks 0 in
                // unexpanded form and returns at once. A single int argument ranks -1 there and
                // falls through to expanded form.
                if (i == argumentTypes.Length - 1)
                {
                    var constant = candidate.Arguments[i] as ConstantExpression;
                    cmp = constant != null && constant.Value == null && TypeHelper.GetTypeCode(param.ParameterType) == TypeCode.Object
                        ? 1
                        : GetConversionRank(argumentTypes[i], param.ParameterType);

                    if (cmp != -1)
                    {
                        candidate.IndexMap.Add(i, cmp);
                        return isApplicable;
                    }
                }

                // a params array exists, hence compare the array element type with each argument type
                var elementType = param.ParameterType.GetElementType();
                // The recorded rank is the worst element rank. For example, params long[] with int
                // and long arguments ranks 1 and 0, so 1 is stored.
                for (var j = i; j < argumentTypes.Length; j++)
                {
                    var elementCmp = GetConversionRank(argumentTypes[j], elementType);
                    if (elementCmp == -1)
                    {
                        // The candidate is marked inapplicable, but since params is last, the loop
                        // ends right after and false is returned.
                        isApplicable = false;
                        break;
                    }

                    cmp = Math.Max(cmp, elementCmp);
                }

                candidate.ExpandedParamsRank = 2;
                candidate.IndexMap.Add(i, cmp);
                continue;
            }

            // A last non-params parameter with extra arguments still unmatched rejects the
            // candidate.
            if (isLast && i < argumentTypes.Length - 1)
            {
                return false;
            }

            var argumentType = argumentTypes[i];
            var argument = candidate.Arguments[i];

            // A SyntaxNode argument is a lambda not yet bound. It is compiled against this
            // parameter's type, and the result replaces the argument in this candidate's own list,
            // so BuildArguments sees the typed lambda.
            if (argumentType == typeof(SyntaxNode))
            {
                var node = (SyntaxNode)((ConstantExpression)candidate.Arguments[i]).Value;
                var newArg = ConstantFolder.CreateNestedLambda(candidate.Scope, node, candidate.InvokeMethod, param);

                if (newArg == null)
                {
                    return false;
                }

                candidate.Arguments[i] = newArg;
                argumentType = newArg.Type;
            }

            // null literals are a special case - a null literal converts to any reference type
            var constantArgument = argument as ConstantExpression;
            // A null literal ranks 1 against a parameter whose type code is Object, ahead of the
            // 99 a reference conversion would get.
            var rank = constantArgument != null && constantArgument.Value == null && TypeHelper.GetTypeCode(param.ParameterType) == TypeCode.Object
                ? 1
                : GetConversionRank(argumentType, param.ParameterType);

            if (rank == -1)
            {
                return false;
            }

            candidate.IndexMap.Add(i, rank);
        }

        return isApplicable;
    }

    /// <summary>
    /// Holds the working state for inferring one generic type parameter, shared by
    /// InferGenericMethod, InferTypeArgument, InferFromGenericType and InferLambdaReturnTypes.
    /// </summary>
    internal class StateValues
    {
        internal ArgumentBuilder Candidate;
        internal string TypeParameterName;
        /// <summary>
        /// For an extension, this includes the target type as the first entry, so it aligns with
        /// the full parameter list.
        /// </summary>
        internal Type[] ArgumentTypes;
        /// <summary>
        /// This is the parameter position currently being inspected by InferFromGenericType.
        /// </summary>
        internal int ArgumentIndex;
        internal Type InferredType;
        /// <summary>
        /// These are lambdas whose compiled return type can supply this type parameter. They are
        /// paired by index with CollectedTypes (the Func type) and SyntaxParameterIndexes (the
        /// parameter position).
        /// </summary>
        internal List<SyntaxNode> SyntaxArguments = new List<SyntaxNode>();
        internal List<Type> CollectedTypes = new List<Type>();
        internal List<int> SyntaxParameterIndexes = new List<int>();
    }
}
