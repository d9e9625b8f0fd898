/*
 * Picks the better of two candidate members for one call by comparing, argument position by
 * argument position, how well each argument fits the matching parameter, where a lower Power is
 * better and Power 0 beats any other value. The running pick lives in best: each position or named
 * argument that prefers a member must agree with the earlier picks, or the earlier pick is flagged
 * IsAmbiguous and returned at once. When no position decides, a chain of tie-breaks runs: Kind,
 * normal versus expanded form, number of normal parameters, concrete return types, identical
 * signatures, unbound parameters, property declaring types and generic argument counts. If none
 * applies, first is returned flagged ambiguous. IsAmbiguous is written on the passed-in member
 * object itself, so the flag stays on that object after the call.
 */
using System;
using System.Linq;
using System.Reflection;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class MemberResolver
{
    /// <summary>
    /// Returns the preferred of two applicable members. When rules disagree, or nothing decides, it
    /// returns one of them with IsAmbiguous set to true; callers must check IsAmbiguous before trusting the pick.
    /// </summary>
    internal static ApplicableMember PickBetterMember(ApplicableMember first, ApplicableMember second)
    {
        // Holds the member favoured by every position decided so far; null means no position has
        // decided yet, which later routes the method into the tie-break chain.
        ApplicableMember? best = null;
        // Overwritten at each position whose Powers differ, so it only ever reflects the most
        // recent such position.
        bool oppositePowers = false;
        // Only the positions both members share are compared pairwise; extra entries in the longer
        // NormalParameters list are ignored here and only counted later as a tie-break.
        int count = Math.Min(first.NormalParameters.Count, second.NormalParameters.Count);
        for (int index = 0; index < count; ++index)
        {
            ApplicableMemberParameter firstParameter = first.NormalParameters[index];
            ApplicableMemberParameter secondParameter = second.NormalParameters[index];
            // This branch only runs when neither side reaches a Nullable parameter, so Nullable
            // positions always go through ChooseBetterNullableCandidate below instead.
            if (firstParameter.Power != secondParameter.Power && !firstParameter.IsNullableParameter && !secondParameter.IsNullableParameter)
            {
                oppositePowers = firstParameter.Power == 0 && secondParameter.Power == 100 || firstParameter.Power == 100 && secondParameter.Power == 0;
                // A Power of 0 on either side decides, with first checked before second; otherwise
                // the lower Power wins. For example, Powers 3 and 5 pick first, and Powers 100 and
                // 0 pick second.
                ApplicableMember candidate = firstParameter.Power == 0 ? first : secondParameter.Power == 0 ? second : firstParameter.Power < secondParameter.Power ? first : second;
                if (best is not null)
                {
                    // A later position that favours the other member contradicts an earlier one,
                    // so the earlier pick is returned flagged as ambiguous and the remaining
                    // positions are never examined.
                    if (!ReferenceEquals(best, candidate))
                    {
                        best.IsAmbiguous = true;
                        return best;
                    }
                }
                else
                {
                    best = candidate;
                }
                continue;
            }
            // A null result from the helper leaves this position undecided and keeps any earlier
            // pick unchanged.
            if (firstParameter.IsNullableParameter || secondParameter.IsNullableParameter)
            {
                var nullableChoice = ChooseBetterNullableCandidate(first, firstParameter, second, secondParameter);
                if (nullableChoice is not null)
                {
                    if (best is not null)
                    {
                        if (!ReferenceEquals(best, nullableChoice))
                        {
                            best.IsAmbiguous = true;
                            return best;
                        }
                    }
                    else
                    {
                        best = nullableChoice;
                    }
                }
                continue;
            }
            // When both Powers are 100, the parameter types themselves are compared: a type that
            // accepts the other type is the wider one, and the narrower parameter's member is
            // preferred.
            if (firstParameter.Power == 100 && secondParameter.Power == 100)
            {
                bool skipWidening = false;
                // The assignability test is skipped when one parameter takes the expanded form and
                // the other the normal form. skipWidening can only become true when each type
                // accepts the other and both members have declaring types.
                if ((secondParameter.FormExpandableValueExpressions == null || firstParameter.FormNormalValueExpression == null)
                    && firstParameter.MethodParameter.ParameterType.IsAssignableFrom(secondParameter.MethodParameter.ParameterType)
                    && (firstParameter.FormExpandableValueExpressions == null || secondParameter.FormNormalValueExpression == null)
                    && secondParameter.MethodParameter.ParameterType.IsAssignableFrom(firstParameter.MethodParameter.ParameterType)
                    && first.Method != null && first.Method.DeclaringType != null && second.Method != null && second.Method.DeclaringType != null)
                {
                    // With skipWidening true, firstIsWider is forced false, so mutually assignable
                    // types end with best = first. This prefers first when its declaring assembly
                    // name does not start with "System." and second's starts with "System".
                    skipWidening = !first.Method.DeclaringType.Assembly.FullName!.StartsWith("System.") && second.Method.DeclaringType.Assembly.FullName!.StartsWith("System");
                }
                bool firstIsWider = !skipWidening && (secondParameter.FormExpandableValueExpressions == null || firstParameter.FormNormalValueExpression == null) && firstParameter.MethodParameter.ParameterType.IsAssignableFrom(secondParameter.MethodParameter.ParameterType);
                bool secondIsWider = (firstParameter.FormExpandableValueExpressions == null || secondParameter.FormNormalValueExpression == null) && secondParameter.MethodParameter.ParameterType.IsAssignableFrom(firstParameter.MethodParameter.ParameterType);
                if (secondIsWider && firstIsWider && oppositePowers)
                    continue;
                // Each type accepts the other, for example the same type on both sides, so this
                // position decides nothing.
                if (secondIsWider && firstIsWider)
                    continue;
                // Example: first takes object and second takes string, so first is wider and
                // second becomes the pick for this position.
                if (firstIsWider)
                {
                    if (best is not null && !ReferenceEquals(best, second))
                    {
                        best.IsAmbiguous = true;
                        return best;
                    }
                    best = second;
                    continue;
                }
                if (secondIsWider)
                {
                    if (best is not null && !ReferenceEquals(best, first))
                    {
                        best.IsAmbiguous = true;
                        return best;
                    }
                    best = first;
                }
            }
        }
        // Each named argument binds a parameter of that name in both members, so every
        // NamedParameters entry of first has its match in second by parameter name.
        foreach (var parameter in first.NamedParameters)
        {
            // The "!" relies on the rule stated above; a missing match would make match null and
            // throw on the next line.
            ApplicableMemberParameter match = second.NamedParameters.Find(p => p.MethodParameter.Name == parameter.MethodParameter.Name)!;
            if (parameter.Power == match.Power)
                continue;
            // Named arguments use the same lower-Power-wins rule and the same conflict check as
            // the positional ones.
            ApplicableMember choice = parameter.Power < match.Power ? first : second;
            if (best is not null)
            {
                if (!ReferenceEquals(best, choice))
                {
                    best.IsAmbiguous = true;
                    return best;
                }
            }
            else
            {
                best = choice;
            }
        }
        if (best is null)
        {
            if (first.Kind != second.Kind)
            {
                // The member whose Kind has the smaller enum value wins, so the declaration order
                // of ApplicableMemberKind decides this tie.
                best = first.Kind < second.Kind ? first : second;
            }
            else
            {
                // A member whose last parameter binds in the normal form beats one whose last
                // parameter needs the expanded form.
                if (first.Parameters.Count > 0 && first.Parameters.Last().FormExpandableValueExpressions != null && second.Parameters.Count > 0 && second.Parameters.Last().FormNormalValueExpression != null)
                {
                    best = second;
                }
                else if (second.Parameters.Count > 0 && second.Parameters.Last().FormExpandableValueExpressions != null && first.Parameters.Count > 0 && first.Parameters.Last().FormNormalValueExpression != null)
                {
                    best = first;
                }
                else
                {
                    int firstCount = first.NormalParameters.Count;
                    int secondCount = second.NormalParameters.Count;
                    if (firstCount != secondCount)
                    {
                        // More normal parameters wins. For example, counts 3 and 2 pick first,
                        // because the longer list was ignored in the pairwise loop.
                        best = firstCount > secondCount ? first : second;
                    }
                    else
                    {
                        // This applies only between members of different declaring types: a
                        // concrete return type beats an abstract one it derives from, such as
                        // MemoryStream over Stream.
                        if (first.Method != null && first.Method.DeclaringType != second.Method.DeclaringType)
                        {
                            if (first.Method is MethodInfo firstMethod && second.Method is MethodInfo secondMethod)
                            {
                                if (firstMethod.ReturnType != secondMethod.ReturnType)
                                {
                                    if (firstMethod.ReturnType.IsAbstract && !secondMethod.ReturnType.IsAbstract && firstMethod.ReturnType.IsAssignableFrom(secondMethod.ReturnType))
                                    {
                                        best = second;
                                    }
                                    else if (!firstMethod.ReturnType.IsAbstract && secondMethod.ReturnType.IsAbstract && secondMethod.ReturnType.IsAssignableFrom(firstMethod.ReturnType))
                                    {
                                        best = first;
                                    }
                                }
                            }
                        }
                        // Identical parameter types in different declaring types, with the
                        // return-type rule undecided, settle on first.
                        if (best == null && first.Method != null && first.Method.DeclaringType != second.Method.DeclaringType)
                        {
                            var firstParameters = first.Method.GetParameters();
                            var secondParameters = second.Method.GetParameters();
                            if (firstParameters.Length == secondParameters.Length)
                            {
                                bool sameParameters = true;
                                for (int i = 0; i < firstParameters.Length; ++i)
                                {
                                    if (firstParameters[i].ParameterType != secondParameters[i].ParameterType)
                                    {
                                        sameParameters = false;
                                        break;
                                    }
                                }
                                if (sameParameters)
                                {
                                    best = first;
                                }
                            }
                        }
                    }
                }
            }
        }
        if (best == null)
        {
            // A method whose parameters are all bound by normal and named arguments beats one that
            // leaves some unbound. For example, 2 of 2 bound beats 2 of 3 bound.
            if (first.Method != null && first.Method.GetParameters().Length == first.NormalParameters.Count + first.NamedParameters.Count && second.Method.GetParameters().Length > (second.NormalParameters.Count + second.NamedParameters.Count))
            {
                best = first;
            }
            else if (first.Method != null && first.Method.GetParameters().Length > (first.NormalParameters.Count + first.NamedParameters.Count) && second.Method.GetParameters().Length == (second.NormalParameters.Count + second.NamedParameters.Count))
            {
                best = second;
            }
            else if (first.Property != null
                && first.Property.DeclaringType!.IsAssignableFrom(second.Property!.DeclaringType)
                && first.Property.GetIndexParameters().Length == second.Property.GetIndexParameters().Length
                && Enumerable.Range(0, first.Property.GetIndexParameters().Length).ToList().All(i => first.Property.GetIndexParameters()[i].ParameterType == second.Property.GetIndexParameters()[i].ParameterType)
                && first.Property.PropertyType != second.Property.PropertyType)
            {
                best = second;
            }
            else if (first.Property != null
                && second.Property!.DeclaringType!.IsAssignableFrom(first.Property.DeclaringType)
                && first.Property.GetIndexParameters().Length == second.Property.GetIndexParameters().Length
                && Enumerable.Range(0, first.Property.GetIndexParameters().Length).ToList().All(i => first.Property.GetIndexParameters()[i].ParameterType == second.Property.GetIndexParameters()[i].ParameterType)
                && first.Property.PropertyType != second.Property.PropertyType)
            {
                best = first;
            }
            else if ((first.Kind == ApplicableMemberKind.GenericExtensionMethod || first.Kind == ApplicableMemberKind.GenericMethod)
                && (second.Kind == ApplicableMemberKind.GenericExtensionMethod || second.Kind == ApplicableMemberKind.GenericMethod))
            {
                // Between two generic methods, fewer generic arguments wins, and a tie goes to
                // first.
                best = first.Method.GetGenericArguments().Length > second.Method.GetGenericArguments().Length ? second : first;
            }
            else
            {
                // All tie-breaks failed, so first is returned but flagged; callers must treat the
                // result as ambiguous.
                best = first;
                best.IsAmbiguous = true;
            }
        }
        return best;
    }

    /// <summary>
    /// Compares one argument position where an argument reaches a Nullable parameter by
    /// conversion. Between two such parameters the lower Power wins; against a plain parameter,
    /// an exact match (Power 0) wins. Anything else leaves the position undecided (null).
    /// </summary>
    internal static ApplicableMember ChooseBetterNullableCandidate(ApplicableMember first, ApplicableMemberParameter firstParameter, ApplicableMember second, ApplicableMemberParameter secondParameter)
    {
        if (firstParameter.IsNullableParameter && secondParameter.IsNullableParameter)
            return firstParameter.Power == secondParameter.Power ? null : firstParameter.Power < secondParameter.Power ? first : second;

        // Only first is Nullable here. The plain parameter on second wins only with Power 0; any
        // other Power leaves the position to neither member.
        if (firstParameter.IsNullableParameter)
            return secondParameter.Power == 0 ? second : null;

        return firstParameter.Power == 0 ? first : null;
    }
}
