/*
 * Decides whether one candidate method or indexer can take a call's argument list, and infers
 * generic type arguments from lambda arguments. MatchArguments walks the declared parameters in
 * order and pairs positional arguments one to one. It hands the rest to AddRemainingParameters
 * when arguments run out, to MatchExpandedParamsArray at a trailing params parameter, or to
 * MatchNamedArguments at the first named argument; each of these adds ApplicableMemberParameter
 * entries to applicableMember.Parameters and to its Normal or Named lists.
 * InferLambdaGenericArguments works over such entries, binding lambda syntax once a Func's input
 * types are known and storing the inferred return type in the shared generic argument list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

/// <summary>
/// Matches call arguments to the parameters of one candidate method or indexer and infers generic
/// arguments from lambda arguments. Failures clear applicableMember.IsApplicable rather than throw.
/// </summary>
internal partial class MemberResolver
{
    #region Methods

    #region Public Methods

    /// <summary>
    /// Makes one pass over the parameters. A Func whose input types are not all known yet is
    /// skipped and left unresolved rather than rejected. When tryCast is set, any lambda that would
    /// otherwise be bound rejects the member instead.
    /// </summary>
    internal static void InferLambdaGenericArguments(ApplicableMember applicableMember, Type[] splitType, List<ApplicableMemberParameter> applicableMemberParameters, List<ApplicableMemberGenericArgument> applicableMemberGenericArguments, bool tryCast)
    {
        foreach (var applicableMemberParameter in applicableMemberParameters)
        {
            var partTypeMethodParameter = applicableMemberParameter.MethodParameter.ParameterType;

            // Matching is by type name, so an Expression<Func<T, TResult>> is unwrapped to its
            // Func and then handled like a plain Func parameter.
            if (partTypeMethodParameter.Name.StartsWith("Expression`"))
            {
                partTypeMethodParameter = TypeHelper.GetGenericArguments(partTypeMethodParameter)[0];
            }

            if (partTypeMethodParameter.Name.StartsWith("Func`"))
            {
                // Expanded params form: only the first expanded value is bound, as the First call
                // and index 0 below show.
                if (applicableMemberParameter.FormExpandableValueExpressions != null)
                {
                    Expression last = applicableMemberParameter.FormExpandableValueExpressions.First();
                    var types = TypeHelper.GetGenericArguments(partTypeMethodParameter);
                    var tResult = types.Last();
                    // TResult is looked up by name among the member's generic arguments; a
                    // concrete return type such as bool finds no entry, so the member is rejected.
                    ApplicableMemberGenericArgument greturn = applicableMemberGenericArguments.Find(x => x.Name == tResult.Name);

                    if (greturn == null)
                    {
                        applicableMember.IsApplicable = false;
                        return;
                    }
                    // The return type was already inferred, for example by an earlier lambda, so
                    // this parameter needs no binding.
                    if (greturn.Type != null)
                        continue;

                    var parameterTypes = new List<Type>();
                    bool allParameterTypesAreAlreadyResolved = true;
                    // All generic arguments but the last are the lambda's inputs; for Func<T, int,
                    // TResult> the types length is 3 and i runs over 0 and 1.
                    for (var i = 0; i < types.Length - 1; i++)
                    {
                        var parameterType = types[i];
                        ApplicableMemberGenericArgument genericArgumentFromSplitType = applicableMemberGenericArguments.Find(x => x.Name == parameterType.Name);
                        if (genericArgumentFromSplitType == null)
                        {
                            applicableMember.IsApplicable = false;
                            // Breaking here, instead of returning, still lets the loop below run
                            // with a partial parameterTypes list. IsApplicable is already false, so the
                            // member is rejected whatever the binding does.
                            break;
                        }
                        if (genericArgumentFromSplitType.Type == null)
                            allParameterTypesAreAlreadyResolved = false;
                        parameterTypes.Add(genericArgumentFromSplitType.Type);
                    }
                    // Binding waits until every input type is known, because the lambda's
                    // parameters must be typed before its body can be bound.
                    if (allParameterTypesAreAlreadyResolved == false)
                        continue;

                    // Unbound lambdas are carried as constants that wrap their syntax node, which
                    // is why Value is cast to SyntaxNode below.
                    var constantExpressionToLambdaBinderFormMethod = (ConstantExpression)last;

                    if (tryCast)
                    {
                        applicableMember.IsApplicable = false;
                        return;
                    }

                    try
                    {
                        // The bound lambda's type is a Func whose last type argument is its return
                        // type; for a Func<Customer, string> result, TResult becomes string. The
                        // bound expression replaces the syntax constant.
                        var result = ConstantFolder.CSharpToLambdaCSharpBinder(applicableMember.Scope, applicableMemberParameter, (SyntaxNode)constantExpressionToLambdaBinderFormMethod.Value, parameterTypes);
                        greturn.Type = TypeHelper.GetGenericArguments(result.Type).Last();
                        applicableMemberParameter.FormExpandableValueExpressions[0] = result;
                    }
                    catch (Exception)
                    {
                        // Any exception while binding the lambda rejects this candidate instead of
                        // failing the whole resolution.
                        applicableMember.IsApplicable = false;
                        return;
                    }
                }

                // var x = func(Data);
                if (applicableMemberParameter.FormNormalValueExpression != null)
                {
                    // Normal form: the lambda is a single argument matched to this parameter.
                    var types = TypeHelper.GetGenericArguments(partTypeMethodParameter);
                    var tResult = types.Last();
                    ApplicableMemberGenericArgument funcReturnType = applicableMemberGenericArguments.Find(x => x.Name == tResult.Name);
                    bool isReturnElementType = false;

                    // Fallback for a constructed return type such as IEnumerable<TResult>: its
                    // first type argument is looked up instead, and isReturnElementType makes the
                    // step below peel one level off the bound type.
                    if (funcReturnType == null && TypeHelper.IsGenericType(tResult))
                    {
                        funcReturnType = applicableMemberGenericArguments.Find(x => x.Name == TypeHelper.GetGenericArguments(tResult)[0].Name);
                        isReturnElementType = true;
                    }

                    if (funcReturnType == null)
                    {
                        applicableMember.IsApplicable = false;
                        return;
                    }
                    // Only an unresolved return type needs the lambda to be bound.
                    if (funcReturnType.Type == null)
                    {
                        bool allParameterTypesAreAlreadyResolved = true;
                        var parameterTypes = new List<Type>();
                        for (var i = 0; i < types.Length - 1; i++)
                        {
                            var parameterType = types[i];
                            var parameterResolvedType = applicableMemberGenericArguments.Find(x => x.Name == parameterType.Name);

                            if (parameterResolvedType == null)
                            {
                                // A concrete non-generic input type such as int is passed to the
                                // binder as is.
                                if (!TypeHelper.IsGenericType(parameterType))
                                {
                                    parameterTypes.Add(parameterType);
                                    continue;
                                }

                                // A generic input such as IEnumerable<T> is resolved through its
                                // first type argument and rebuilt; with T known as int it becomes
                                // IEnumerable<int>, and it stays null while T is unknown.
                                var parameterTypeArguments = TypeHelper.GetGenericArguments(parameterType);
                                parameterResolvedType = applicableMemberGenericArguments.Find(x => x.Name == parameterTypeArguments[0].Name);

                                if (parameterResolvedType == null)
                                {
                                    applicableMember.IsApplicable = false;
                                    // IsApplicable is false from here on, so the member is
                                    // rejected whatever the rest of this pass does.
                                    break;
                                }

                                // A temporary holder for the rebuilt type; it is never added to
                                // applicableMemberGenericArguments.
                                var parameterTypeArgument = new ApplicableMemberGenericArgument("");
                                parameterTypeArgument.Type = parameterResolvedType.Type == null
                                    ? null
                                    : parameterType.GetGenericTypeDefinition().MakeGenericType(parameterResolvedType.Type);
                                parameterResolvedType = parameterTypeArgument;
                            }

                            if (parameterResolvedType.Type == null)
                                allParameterTypesAreAlreadyResolved = false;
                            parameterTypes.Add(parameterResolvedType.Type);
                        }
                        if (allParameterTypesAreAlreadyResolved == false)
                            continue;

                        var constantExpressionToLambdaBinderNormalForm = (ConstantExpression)applicableMemberParameter.FormNormalValueExpression;

                        if (tryCast)
                        {
                            applicableMember.IsApplicable = false;
                            return;
                        }

                        try
                        {
                            var result = ConstantFolder.CSharpToLambdaCSharpBinder(applicableMember.Scope, applicableMemberParameter, (SyntaxNode)constantExpressionToLambdaBinderNormalForm.Value, parameterTypes);
                            // With isReturnElementType, a bound Func<T, List<string>> gives
                            // List<string> as its last argument and string as that type's first
                            // argument, so the generic argument is set to string.
                            funcReturnType.Type = isReturnElementType
                                ? TypeHelper.GetGenericArguments(TypeHelper.GetGenericArguments(result.Type).Last())[0]
                                : TypeHelper.GetGenericArguments(result.Type).Last();
                            applicableMemberParameter.FormNormalValueExpression = result;
                        }
                        catch (Exception)
                        {
                            applicableMember.IsApplicable = false;
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns IsApplicable as it stands once matching ends, so a member already marked not
    /// applicable stays rejected. Parameters is replaced with a fresh list on every call.
    /// </summary>
    public static bool MatchArguments(ApplicableMember applicableMember, List<ParameterExpressionInfo> applicableMethodParameters)
    {
        var destinationMethodParameters = new List<ApplicableMemberParameter>();
        applicableMember.Parameters = destinationMethodParameters;

        // In the positional loop both indexes advance together; a helper's return value replaces
        // the argument index so the count check below can judge it.
        int applicableMethodParametersIndex = 0, methodParameterIndex = 0;
        // A null Method means the candidate is an indexer, whose parameters come from
        // GetIndexParameters.
        ParameterInfo[] applicableMethodParameters2 = (applicableMember.Method != null
            ? applicableMember.Method.GetParameters()
            : applicableMember.Property.GetIndexParameters());

        while (methodParameterIndex < applicableMethodParameters2.Length)
        {
            ParameterInfo applicableMethodParameter = applicableMethodParameters2[methodParameterIndex];

            // There are fewer arguments than parameters: for M(a, b, c = 1) called with two
            // arguments, this is reached at index 2, and the remaining parameters must be optional
            // or params.
            if (methodParameterIndex >= applicableMethodParameters.Count)
            {
                AddRemainingParameters(applicableMember, destinationMethodParameters, applicableMethodParameters2, methodParameterIndex);
                break;
            }

            // Only the last declared parameter can take the params path, and this check comes
            // before the named check, so a named argument in that position reaches
            // MatchExpandedParamsArray and is rejected there.
            if (methodParameterIndex == applicableMethodParameters2.Length - 1 && applicableMethodParameter.IsDefined(typeof(ParamArrayAttribute), false))
            {
                applicableMethodParametersIndex = MatchExpandedParamsArray(applicableMember, destinationMethodParameters, applicableMethodParameters2, applicableMethodParameters, methodParameterIndex);
                break;
            }

            // The first named argument switches to matching by name; the positional arguments
            // before it keep their matches.
            if (applicableMethodParameters[methodParameterIndex].Name != null)
            {
                applicableMethodParametersIndex = MatchNamedArguments(applicableMember, destinationMethodParameters, applicableMethodParameters2, applicableMethodParameters, methodParameterIndex);
                break;
            }

            var applicableMemberParameter = new ApplicableMemberParameter { MethodParameter = applicableMethodParameter, FormNormalParameterExpression = applicableMethodParameters[applicableMethodParametersIndex], FormNormalValueExpression = applicableMethodParameters[applicableMethodParametersIndex].Value };
            CreateDefaultParameterExpression(applicableMemberParameter);
            destinationMethodParameters.Add(applicableMemberParameter);
            applicableMember.NormalParameters.Add(applicableMemberParameter);
            methodParameterIndex++;
            applicableMethodParametersIndex++;
        }

        // This catches surplus arguments: three arguments for a two-parameter method without
        // params end the loop at index 2 against a count of 3, and the member is rejected.
        if (applicableMethodParametersIndex != applicableMethodParameters.Count)
            applicableMember.IsApplicable = false;

        return applicableMember.IsApplicable;
    }

    /// <summary>
    /// A missing argument is allowed only for an optional or params parameter; the first required
    /// one rejects the member and stops the scan.
    /// </summary>
    public static void AddRemainingParameters(ApplicableMember applicableMember, List<ApplicableMemberParameter> destinationMethodParameters, ParameterInfo[] applicableMethodParameters2, int methodParameterIndex)
    {
        for (; methodParameterIndex < applicableMethodParameters2.Length; methodParameterIndex++)
        {
            var applicableMethodParameter = applicableMethodParameters2[methodParameterIndex];
            if (!applicableMethodParameter.IsOptional && !applicableMethodParameter.IsDefined(typeof(ParamArrayAttribute), false))
            {
                applicableMember.IsApplicable = false;
                return;
            }

            // A placeholder entry holds only the parameter and no argument or value expression.
            destinationMethodParameters.Add(new ApplicableMemberParameter { MethodParameter = applicableMethodParameter });
        }
    }

    /// <summary>
    /// On entry the index names both the params parameter and the first argument still unmatched,
    /// because the positional loop advances both together.
    /// </summary>
    public static int MatchExpandedParamsArray(ApplicableMember applicableMember, List<ApplicableMemberParameter> destinationMethodParameters, ParameterInfo[] applicableMethodParameters2, List<ParameterExpressionInfo> applicableMethodParameters, int applicableMethodParametersIndex)
    {
        var applicableMethodParameter = applicableMethodParameters2[applicableMethodParametersIndex];

        // When exactly one argument is left it may be the array itself, not a single element, so
        // it is tested before the expanded form is tried.
        if (applicableMethodParameters.Count - applicableMethodParametersIndex == 1)
        {
            var argument = applicableMethodParameters[applicableMethodParametersIndex];
            var constantExpression = argument.Value as ConstantExpression;
            var parameterType = applicableMethodParameter.ParameterType;

            // There are three array cases: a null literal, which counts as the array and not as
            // one null element; an exact type match; or any array given for an array parameter
            // whose element type is generic, such as int[] for params T[].
            var isArrayArgument = (constantExpression != null && constantExpression.Value == null)
                || argument.Value.Type == parameterType
                || (argument.Value.Type.IsArray && parameterType.IsArray
                    && (parameterType.GetElementType().IsGenericParameter || TypeHelper.IsGenericType(parameterType.GetElementType())));

            if (isArrayArgument)
            {
                var arrayParameter = new ApplicableMemberParameter { MethodParameter = applicableMethodParameter, FormNormalParameterExpression = applicableMethodParameters[applicableMethodParametersIndex], FormNormalValueExpression = applicableMethodParameters[applicableMethodParametersIndex].Value };
                destinationMethodParameters.Add(arrayParameter);
                applicableMember.NormalParameters.Add(arrayParameter);
                return applicableMethodParametersIndex + 1;
            }
        }

        // The caller's count check guarantees that at least one argument is left, so the expanded
        // form always holds one or more elements.
        var applicableMethodParameters3 = applicableMethodParameters.GetRange(applicableMethodParametersIndex, applicableMethodParameters.Count - applicableMethodParametersIndex).ToArray();

        // Named arguments cannot be elements of an expanded params list, so any named one left
        // here rejects the member.
        applicableMember.IsApplicable = applicableMethodParameters3.All(x => x.Name == null);

        if (applicableMember.IsApplicable)
        {
            var expandedParameter = new ApplicableMemberParameter
            {
                MethodParameter = applicableMethodParameter,
                FormExpandableParameterExpressions = applicableMethodParameters3,
                FormExpandableValueExpressions = applicableMethodParameters3.Select(x => x.Value).ToArray()
            };
            destinationMethodParameters.Add(expandedParameter);
            applicableMember.NormalParameters.Add(expandedParameter);
        }

        // All remaining arguments are consumed here, so the caller's count check passes and
        // validity depends only on IsApplicable.
        return applicableMethodParameters.Count;
    }

    /// <summary>
    /// Once one argument is named, all later ones must be named too. Each remaining declared
    /// parameter is then looked up by name in a working copy of those arguments, and unmatched
    /// optional or params parameters get placeholders. For M(int a, int b, int c = 0) called as
    /// M(1, b: 2), a is positional, b is found by name and c gets a placeholder.
    /// </summary>
    public static int MatchNamedArguments(ApplicableMember applicableMember, List<ApplicableMemberParameter> destinationMethodParameters, ParameterInfo[] applicableMethodParameters2, List<ParameterExpressionInfo> applicableMethodParameters, int applicableMethodParametersIndex)
    {
        var applicableMethodParameters3 = applicableMethodParameters.GetRange(applicableMethodParametersIndex, applicableMethodParameters.Count - applicableMethodParametersIndex).ToList();

        applicableMember.IsApplicable = applicableMethodParameters3.All(x => x.Name != null);

        if (applicableMember.IsApplicable)
        {
            for (; applicableMethodParametersIndex < applicableMethodParameters2.Length; applicableMethodParametersIndex++)
            {
                var parameter = applicableMethodParameters2[applicableMethodParametersIndex];
                var index = applicableMethodParameters3.FindIndex(x => x.Name == parameter.Name);

                if (index == -1)
                {
                    if (!parameter.IsOptional && !parameter.IsDefined(typeof(ParamArrayAttribute), false))
                    {
                        applicableMember.IsApplicable = false;
                        break;
                    }

                    destinationMethodParameters.Add(new ApplicableMemberParameter { MethodParameter = parameter });
                    continue;
                }

                var applicableMethodParametera = new ApplicableMemberParameter { MethodParameter = parameter, FormNormalParameterExpression = applicableMethodParameters3.ElementAt(index), FormNormalValueExpression = applicableMethodParameters3.ElementAt(index).Value };
                CreateDefaultParameterExpression(applicableMethodParametera);
                destinationMethodParameters.Add(applicableMethodParametera);
                applicableMember.NamedParameters.Add(applicableMethodParametera);
                // Matched arguments are removed, so an argument left at the end has an unknown
                // name or repeats one; with two arguments named b, the second stays behind and
                // rejects the member.
                applicableMethodParameters3.RemoveAt(index);
            }
        }

        if (applicableMember.IsApplicable && applicableMethodParameters3.Count > 0)
            applicableMember.IsApplicable = false;

        // Every remaining argument is treated as consumed, so the caller's count check passes and
        // only IsApplicable decides the match.
        return applicableMethodParameters.Count;
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// This applies only to an out parameter that has an argument but no value expression yet. It
    /// gives the parameter an expression of its declared type, which for an out parameter is the
    /// by-ref type reported by reflection.
    /// </summary>
    internal static void CreateDefaultParameterExpression(ApplicableMemberParameter destinationMethodParameter)
    {
        if (destinationMethodParameter.MethodParameter.IsOut && destinationMethodParameter.FormNormalParameterExpression != null && destinationMethodParameter.FormNormalValueExpression == null && destinationMethodParameter.FormExpandableValueExpressions == null)
        {
            destinationMethodParameter.FormNormalValueExpression = Expression.Parameter(destinationMethodParameter.MethodParameter.ParameterType);
        }
    }

    #endregion

    #endregion
}
