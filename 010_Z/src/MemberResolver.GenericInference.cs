internal partial class MemberResolver
{
    /// <summary>
    /// Ranks how close a conversion from fromType to toType is, where 0 means an exact match, 100
    /// is a flat penalty for object, non-primitive or enum/non-enum pairs, and any other pair ranks
    /// by the difference of their TypeCode values.
    /// </summary>
    internal static int ComputeConversionRank(System.Type fromType, System.Type toType)
    {
        if (fromType == toType)
        {
            return 0;
        }

        // An Expression`1 wrapper counts as an exact match for its own type argument, so an
        // Expression<T> argument ranks 0 against a parameter of type T.
        if (TypeHelper.IsGenericType(fromType))
        {
            if (fromType.Name.StartsWith("Expression`"))
            {
                if (TypeHelper.GetGenericArguments(fromType)[0] == toType)
                {
                    return 0;
                }
            }
        }

        System.TypeCode fromCode = TypeHelper.GetTypeCode(fromType);
        System.TypeCode toCode = TypeHelper.GetTypeCode(toType);
        // Either side having the Object type code means no numeric distance can be measured, so
        // the fixed 100 rank is used instead.
        if (fromCode == System.TypeCode.Object)
        {
            return 100;
        }

        if (toCode == System.TypeCode.Object)
        {
            return 100;
        }

        // Enum-ness must agree on both sides; an enum paired with a plain numeric type ranks 100
        // even when the two type codes would otherwise give a small gap.
        if (TypeHelper.IsEnumType(fromType) != TypeHelper.IsEnumType(toType))
        {
            return 100;
        }

        // For two numeric types on the same side of the enum check, the rank is the gap between
        // their type codes, so Int32 to Int64 ranks lower than Int32 to Double.
        return (int)fromCode - (int)toCode;
    }

    /// <summary>
    /// Classifies the member, matches it against the arguments, infers generic type arguments where
    /// needed and runs the final applicability check. It returns the same member object, mutated,
    /// or null as soon as any step rejects it.
    /// </summary>
    public static Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember TryBuildApplicableMember(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, System.Linq.Expressions.Expression instance, Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo> arguments)
    {
        // A member counts as an extension method only when there is an instance to act as its
        // receiver and the member carries ExtensionAttribute.
        bool isExtension = instance != null && member.Member.IsDefined(typeof(System.Runtime.CompilerServices.ExtensionAttribute), false);
        bool isGenericDefinition = member.Method != null && member.Method.IsGenericMethod && member.Method.IsGenericMethodDefinition;

        // The two flags give four kinds, with the generic extension case tested first so it is not
        // reported as a plain extension or generic method.
        member.Kind = isExtension && isGenericDefinition
            ? Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberKind.GenericExtensionMethod
            : isExtension
                ? Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberKind.ExtensionMethod
                : isGenericDefinition
                    ? Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberKind.GenericMethod
                    : Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberKind.Method;

        if (isExtension)
        {
            // The list is copied before the receiver is inserted, so the caller's argument list is
            // left unchanged. The instance then lines up with the extension method's first
            // parameter.
            arguments = new System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo>(arguments);
            arguments.Insert(0, new Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo() { Value = instance });
        }

        if (!MatchArguments(member, arguments))
        {
            return null;
        }

        // Only open generic method definitions need inference; closed or non-generic methods go
        // straight to the applicability check.
        if (isGenericDefinition)
        {
            if (!TryInferGenericArguments(member, false))
            {
                return null;
            }
        }

        // The false passed here and to TryInferGenericArguments selects the non-strict mode of
        // those checks.
        if (!CheckApplicable(member, false))
        {
            return null;
        }

        return member;
    }

    /// <summary>
    /// Infers one type for each generic parameter of member.Method, first from argument types and
    /// then from lambda arguments, and closes the method with MakeGenericMethod. On any failure it
    /// sets member.IsApplicable to false and returns it. The strict flag is used only by the lambda
    /// inference step.
    /// </summary>
    public static bool TryInferGenericArguments(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member, bool strict)
    {
        System.Type[] genericTypes = member.Method.GetGenericArguments();
        // Each delegate below is created once and stored in a static DelegateCache field, so later
        // calls reuse it instead of allocating a new one.
        System.Func<System.Type, Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument> toGenericArgument = DelegateCache.CreateGenericArgument;
        if (toGenericArgument == null)
        {
            toGenericArgument = new System.Func<System.Type, Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument>(DelegateCache.Instance.NewGenericArgument);
            DelegateCache.CreateGenericArgument = toGenericArgument;
        }

        // One entry per generic parameter of the definition, in declaration order; their Type
        // values are filled in by the matching steps below.
        System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument> genericArguments = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(genericTypes, toGenericArgument));
        System.Reflection.ParameterInfo[] methodParameters = member.Method.GetParameters();
        System.Func<System.Reflection.ParameterInfo, System.Type> toParameterType = DelegateCache.ParameterTypeSelector;
        if (toParameterType == null)
        {
            toParameterType = new System.Func<System.Reflection.ParameterInfo, System.Type>(DelegateCache.Instance.SelectParameterType);
            DelegateCache.ParameterTypeSelector = toParameterType;
        }

        System.Type[] parameterTypes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(methodParameters, toParameterType));
        System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter> memberParameters = member.Parameters;
        System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter, System.Type> toArgumentType = DelegateCache.ParameterTypeOf;
        if (toArgumentType == null)
        {
            toArgumentType = new System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter, System.Type>(DelegateCache.Instance.ArgumentTypeOf);
            DelegateCache.ParameterTypeOf = toArgumentType;
        }

        // Argument types come from member.Parameters, which MatchArguments fills in earlier, while
        // parameterTypes comes from the open method's declared parameters. MatchParameterTypes
        // requires both arrays to have the same length.
        System.Type[] argumentTypes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(memberParameters, toArgumentType));
        MatchParameterTypes(member, parameterTypes, argumentTypes, genericArguments);
        if (!member.IsApplicable)
        {
            return false;
        }

        System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument, bool> isUnresolved = DelegateCache.IsGenericArgumentUnresolved;
        if (isUnresolved == null)
        {
            isUnresolved = new System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument, bool>(DelegateCache.Instance.IsUnresolved);
            DelegateCache.IsGenericArgumentUnresolved = isUnresolved;
        }

        // Lambda inference runs only when something is still unbound and at least one argument is
        // a lambda. Lambdas need their parameter types supplied, so they are handled after the
        // plain arguments have bound what they can.
        if (System.Linq.Enumerable.Any(genericArguments, isUnresolved))
        {
            System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter> lambdaCandidates = member.Parameters;
            System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter, bool> isLambda = DelegateCache.IsParameterLambda;
            if (isLambda == null)
            {
                isLambda = new System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter, bool>(DelegateCache.Instance.IsLambdaParameter);
                DelegateCache.IsParameterLambda = isLambda;
            }

            if (System.Linq.Enumerable.Any(lambdaCandidates, isLambda))
            {
                InferLambdaGenericArguments(member, parameterTypes, member.Parameters, genericArguments, strict);
                if (!member.IsApplicable)
                {
                    return false;
                }
            }
        }

        System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument, bool> isMissing = DelegateCache.IsGenericArgumentUnbound;
        if (isMissing == null)
        {
            isMissing = new System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument, bool>(DelegateCache.Instance.IsUnresolved);
            DelegateCache.IsGenericArgumentUnbound = isMissing;
        }

        // Any generic parameter still without a type after both passes makes the method
        // inapplicable, because MakeGenericMethod needs every type argument.
        if (System.Linq.Enumerable.Any(genericArguments, isMissing))
        {
            member.IsApplicable = false;
            return member.IsApplicable;
        }

        System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument, System.Type> toResolvedType = DelegateCache.GenericArgumentType;
        if (toResolvedType == null)
        {
            toResolvedType = new System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument, System.Type>(DelegateCache.Instance.ResolvedType);
            DelegateCache.GenericArgumentType = toResolvedType;
        }

        System.Type[] resolvedTypes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(genericArguments, toResolvedType));
        // MakeGenericMethod throws when a resolved type breaks a generic constraint. Any exception
        // in this block marks the member inapplicable instead of propagating.
        try
        {
            member.Method = ((System.Reflection.MethodInfo)member.Method).MakeGenericMethod(resolvedTypes);
            System.Reflection.ParameterInfo[] parameters = member.Method.GetParameters();
            // Each argument slot is rebound to the closed method's ParameterInfo so later checks
            // see concrete types rather than the open generic parameters.
            for (int index = 0; index < parameters.Length; index++)
            {
                member.Parameters[index].MethodParameter = parameters[index];
            }
        }
        catch
        {
            member.IsApplicable = false;
        }

        return member.IsApplicable;
    }

    /// <summary>
    /// Walks parameter and argument types in parallel, peeling by-ref, array and generic layers and
    /// recursing into type arguments. When it reaches a bare generic parameter, it records or
    /// reconciles the matching entry in genericArguments. Failures set member.IsApplicable to false
    /// instead of throwing.
    /// </summary>
    internal static void MatchParameterTypes(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member, System.Type[] parameterTypes, System.Type[] argumentTypes, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument> genericArguments)
    {
        // Arrays of different lengths cannot be paired position by position. In a recursive call
        // this happens when, for example, a two-parameter generic type meets a one-parameter
        // argument type.
        if (parameterTypes.Length != argumentTypes.Length)
        {
            member.IsApplicable = false;
            return;
        }

        for (int index = 0; index < parameterTypes.Length; index++)
        {
            MemberResolver.ParameterClosure parameterClosure = new MemberResolver.ParameterClosure();
            // Checked at the top of each iteration so that a failure recorded by a recursive call,
            // or by the numeric branch below, stops the loop.
            if (!member.IsApplicable)
            {
                return;
            }

            if (index >= argumentTypes.Length)
            {
                return;
            }

            parameterClosure.ParameterType = parameterTypes[index];
            System.Type argumentType = argumentTypes[index];
            // An argument with no known type gives no information for inference, so it neither
            // binds nor rejects anything.
            if (argumentType == null)
            {
                continue;
            }

            // A ref or out parameter needs a by-ref argument; both are then reduced to their
            // element types so the rest of the matching works on the underlying types.
            if (parameterClosure.ParameterType.IsByRef)
            {
                if (!argumentType.IsByRef)
                {
                    member.IsApplicable = false;
                    return;
                }

                parameterClosure.ParameterType = parameterClosure.ParameterType.GetElementType();
                argumentType = argumentType.GetElementType();
            }

            if (parameterClosure.ParameterType.IsArray)
            {
                // Array ranks are peeled together, so a T[][] parameter needs an argument at least
                // two array levels deep; a shallower argument fails.
                while (parameterClosure.ParameterType.IsArray)
                {
                    if (!argumentType.IsArray)
                    {
                        member.IsApplicable = false;
                        return;
                    }

                    parameterClosure.ParameterType = parameterClosure.ParameterType.GetElementType();
                    argumentType = argumentType.GetElementType();
                }
            }

            if (TypeHelper.IsGenericType(parameterClosure.ParameterType) && TypeHelper.GetGenericArguments(parameterClosure.ParameterType).Length == 1)
            {
                // A one-argument generic parameter matched with an array pairs its type argument
                // with the element type. For example, a Foo<T> parameter against an int[] argument
                // compares T with int.
                if (argumentType.IsArray)
                {
                    parameterClosure.ParameterType = TypeHelper.GetGenericArguments(parameterClosure.ParameterType)[0];
                    argumentType = argumentType.GetElementType();
                }
            }

            if (TypeHelper.IsGenericType(parameterClosure.ParameterType))
            {
                // A SyntaxNode argument is skipped rather than rejected, so it leaves any generic
                // parameters here unbound.
                if (argumentType == typeof(Z.Expressions.CodeAnalysis.SyntaxNode))
                {
                    continue;
                }

                // Interfaces implemented by the argument are tried first, taking the first one
                // MatchesInterface accepts; a char argument falls back to the interfaces of
                // string.
                System.Type matchingInterface = System.Linq.Enumerable.FirstOrDefault(argumentType.GetInterfaces(), new System.Func<System.Type, bool>(parameterClosure.MatchesInterface));
                if (matchingInterface == null)
                {
                    if (argumentType == typeof(char))
                    {
                        matchingInterface = System.Linq.Enumerable.FirstOrDefault(typeof(string).GetInterfaces(), new System.Func<System.Type, bool>(parameterClosure.MatchesInterface));
                    }
                }

                if (matchingInterface != null)
                {
                    System.Type[] parameterGenericTypes = TypeHelper.GetGenericArguments(parameterClosure.ParameterType);
                    System.Type[] interfaceGenericTypes = matchingInterface.GetGenericArguments();
                    MatchParameterTypes(member, parameterGenericTypes, interfaceGenericTypes, genericArguments);
                    continue;
                }

                // With no matching interface, the argument must itself be generic so its type
                // arguments can be compared directly; otherwise the member is rejected.
                if (!TypeHelper.IsGenericType(argumentType))
                {
                    member.IsApplicable = false;
                    return;
                }

                MemberResolver.ArgumentClosure argumentClosure = new MemberResolver.ArgumentClosure();
                argumentClosure.ParameterTypeArguments = TypeHelper.GetGenericArguments(parameterClosure.ParameterType);
                System.Type[] argumentGenericTypes = TypeHelper.GetGenericArguments(argumentType);
                if (argumentClosure.ParameterTypeArguments.Length == 1)
                {
                    // For a single-argument parameter type, a known iterator name or IGrouping`2
                    // binds the generic argument to the second type argument. For IGrouping<TKey,
                    // TElement> that is TElement.
                    Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument singleArgument = System.Linq.Enumerable.FirstOrDefault(genericArguments, new System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument, bool>(argumentClosure.MatchesFirstArgument));
                    if (singleArgument != null)
                    {
                        if (argumentType.Name == "WhereSelectListIterator`2" || argumentType.Name == "SelectListIterator`2" || argumentType.Name == "IGrouping`2")
                        {
                            singleArgument.Type = argumentGenericTypes[1];
                            continue;
                        }
                    }
                }

                MatchParameterTypes(member, argumentClosure.ParameterTypeArguments, argumentGenericTypes, genericArguments);
            }
            else
            {
                // At this point the parameter type is not generic. It is either a bare generic
                // parameter such as T, found by name, or a concrete type with no entry, which is
                // skipped.
                MemberResolver.GenericParameterClosure genericClosure = new MemberResolver.GenericParameterClosure();
                genericClosure.Name = parameterClosure.ParameterType.Name;
                Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument genericArgument = genericArguments.Find(new System.Predicate<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument>(genericClosure.MatchesName));
                if (genericArgument == null)
                {
                    continue;
                }

                // The first argument that reaches a generic parameter fixes its type; later
                // arguments must agree with it or be reconciled below.
                if (genericArgument.Type == null)
                {
                    genericArgument.Type = argumentType;
                }
                else if (genericArgument.Type != parameterClosure.ParameterType)
                {
                    // Two arguments that agree exactly on a bare generic parameter leave the
                    // binding unchanged.
                    if (parameterClosure.ParameterType.IsGenericParameter && genericArgument.Type == argumentType)
                    {
                        continue;
                    }

                    // Conflicting bindings are first reconciled numerically. For example, T bound
                    // to Int32 and then met with Int64 takes whatever common type ConstantFolder
                    // returns, and a null result rejects the member.
                    System.Type commonType = ConstantFolder.GetCommonNumericType(genericArgument.Type, argumentType);
                    if (commonType == null)
                    {
                        member.IsApplicable = false;
                    }
                    else if (commonType == typeof(object))
                    {
                        // When the only common type is object, the binding moves to the argument
                        // type if TypeHelper reports the current type assignable to it. If neither
                        // direction is assignable, the member is rejected.
                        if (TypeHelper.IsAssignableFrom(argumentType, genericArgument.Type))
                        {
                            genericArgument.Type = argumentType;
                        }
                        else if (!TypeHelper.IsAssignableFrom(genericArgument.Type, argumentType))
                        {
                            member.IsApplicable = false;
                            return;
                        }
                    }
                    else
                    {
                        genericArgument.Type = commonType;
                    }
                }
            }
        }
    }
}
