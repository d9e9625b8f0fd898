using System;
using System.Linq;
using System.Reflection;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

namespace Z.Expressions;

internal partial class MemberResolver
{
    /// <summary>
    /// Returns the preferred of two applicable members. When rules disagree, or nothing decides, it
    /// returns one of them with bdi set to true; callers must check bdi before trusting the pick.
    /// </summary>
    internal static ApplicableMember PickBetterMember(ApplicableMember first, ApplicableMember second)
    {
        ApplicableMember? best = null;
        bool oppositePowers = false;
        // Only the positions both members share are compared pairwise; extra entries in the longer
        // bdq list are ignored here and only counted later as a tie-break.
        int count = Math.Min(first.bdq.Count, second.bdq.Count);
        for (int index = 0; index < count; ++index)
        {
            ApplicableMemberParameter firstParameter = first.bdq[index];
            ApplicableMemberParameter secondParameter = second.bdq[index];
            // A lower Power wins at a position, and 0 beats every other value. Nullable parameters
            // are left to the nullable rule below.
            if (firstParameter.Power != secondParameter.Power && !firstParameter.IsNullableParameter && !secondParameter.IsNullableParameter)
            {
                // Records that the last differing position had one side at 0 and the other at 100.
                // Each later differing position overwrites it.
                oppositePowers = firstParameter.Power == 0 && secondParameter.Power == 100 || firstParameter.Power == 100 && secondParameter.Power == 0;
                ApplicableMember candidate = firstParameter.Power == 0 ? first : secondParameter.Power == 0 ? second : firstParameter.Power < secondParameter.Power ? first : second;
                if (best is not null)
                {
                    // One position favours one member and another position favours the other, so
                    // neither is better and the current pick is flagged as ambiguous.
                    if (!ReferenceEquals(best, candidate))
                    {
                        best.bdi = true;
                        return best;
                    }
                }
                else
                {
                    best = candidate;
                }
                continue;
            }
            if (firstParameter.IsNullableParameter || secondParameter.IsNullableParameter)
            {
                // A null choice means this position cannot decide, so it neither sets nor
                // contradicts the current pick.
                var nullableChoice = ChooseBetterNullableCandidate(first, firstParameter, second, secondParameter);
                if (nullableChoice is not null)
                {
                    if (best is not null)
                    {
                        if (!ReferenceEquals(best, nullableChoice))
                        {
                            best.bdi = true;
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
            // Both conversions have equal strength, so the narrower parameter type is preferred.
            // The side whose type is assignable from the other is wider and loses.
            if (firstParameter.Power == 100 && secondParameter.Power == 100)
            {
                bool skipWidening = false;
                // Checks that both parameter types are assignable from each other and that neither
                // side is in the other's expanded form.
                if ((secondParameter.FormExpandableValueExpressions == null || firstParameter.FormNormalValueExpression == null)
                    && firstParameter.MethodParameter.ParameterType.IsAssignableFrom(secondParameter.MethodParameter.ParameterType)
                    && (firstParameter.FormExpandableValueExpressions == null || secondParameter.FormNormalValueExpression == null)
                    && secondParameter.MethodParameter.ParameterType.IsAssignableFrom(firstParameter.MethodParameter.ParameterType)
                    && first.bdm != null && first.bdm.DeclaringType != null && second.bdm != null && second.bdm.DeclaringType != null)
                {
                    // In that case the first member is not counted as wider when it comes from a
                    // non-"System." assembly and the second from a "System" one. This keeps the
                    // first member from losing outright on this position.
                    skipWidening = !first.bdm.DeclaringType.Assembly.FullName!.StartsWith("System.") && second.bdm.DeclaringType.Assembly.FullName!.StartsWith("System");
                }
                bool firstIsWider = !skipWidening && (secondParameter.FormExpandableValueExpressions == null || firstParameter.FormNormalValueExpression == null) && firstParameter.MethodParameter.ParameterType.IsAssignableFrom(secondParameter.MethodParameter.ParameterType);
                bool secondIsWider = (firstParameter.FormExpandableValueExpressions == null || secondParameter.FormNormalValueExpression == null) && secondParameter.MethodParameter.ParameterType.IsAssignableFrom(firstParameter.MethodParameter.ParameterType);
                // Mutually assignable types decide nothing, whatever oppositePowers holds.
                if (secondIsWider && firstIsWider && oppositePowers)
                    continue;
                if (secondIsWider && firstIsWider)
                    continue;
                if (firstIsWider)
                {
                    if (best is not null && !ReferenceEquals(best, second))
                    {
                        best.bdi = true;
                        return best;
                    }
                    best = second;
                    continue;
                }
                if (secondIsWider)
                {
                    if (best is not null && !ReferenceEquals(best, first))
                    {
                        best.bdi = true;
                        return best;
                    }
                    best = first;
                }
            }
        }
        // Every bdo entry of first is assumed to have a match in second by MethodParameter. With
        // no match, Find returns null and reading match.Power throws.
        foreach (var parameter in first.bdo)
        {
            ApplicableMemberParameter match = second.bdo.Find(p => p.MethodParameter == parameter.MethodParameter)!;
            if (parameter.Power == match.Power)
                continue;
            ApplicableMember choice = parameter.Power < match.Power ? first : second;
            if (best is not null)
            {
                if (!ReferenceEquals(best, choice))
                {
                    best.bdi = true;
                    return best;
                }
            }
            else
            {
                best = choice;
            }
        }
        // No argument position decided, so tie-breaks apply in order: member kind, then normal
        // over expanded params form, then argument count, then return and declaring types.
        if (best is null)
        {
            if (first.bdk != second.bdk)
            {
                // The lower ApplicableMemberKind value wins.
                best = first.bdk < second.bdk ? first : second;
            }
            else
            {
                // A member called in normal form beats one whose last argument is in expanded
                // params form.
                if (first.bdp.Count > 0 && first.bdp.Last().FormExpandableValueExpressions != null && second.bdp.Count > 0 && second.bdp.Last().FormNormalValueExpression != null)
                {
                    best = second;
                }
                else if (second.bdp.Count > 0 && second.bdp.Last().FormExpandableValueExpressions != null && first.bdp.Count > 0 && first.bdp.Last().FormNormalValueExpression != null)
                {
                    best = first;
                }
                else
                {
                    int firstCount = first.bdq.Count;
                    int secondCount = second.bdq.Count;
                    if (firstCount != secondCount)
                    {
                        // The member matching more arguments positionally wins, for example 3 over
                        // 2.
                        best = firstCount > secondCount ? first : second;
                    }
                    else
                    {
                        if (first.bdm != null && first.bdm.DeclaringType != second.bdm.DeclaringType)
                        {
                            if (first.bdm is MethodInfo firstMethod && second.bdm is MethodInfo secondMethod)
                            {
                                if (firstMethod.ReturnType != secondMethod.ReturnType)
                                {
                                    // Across declaring types, a concrete return type wins over an
                                    // abstract one it is assignable to.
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
                        // With identical parameter types in different declaring types, first is
                        // kept.
                        if (best == null && first.bdm != null && first.bdm.DeclaringType != second.bdm.DeclaringType)
                        {
                            var firstParameters = first.bdm.GetParameters();
                            var secondParameters = second.bdm.GetParameters();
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
            // A member whose every parameter received an argument beats one that still has
            // parameters left over, such as defaults.
            if (first.bdm != null && first.bdm.GetParameters().Length == first.bdq.Count + first.bdo.Count && second.bdm.GetParameters().Length > (second.bdq.Count + second.bdo.Count))
            {
                best = first;
            }
            else if (first.bdm != null && first.bdm.GetParameters().Length > (first.bdq.Count + first.bdo.Count) && second.bdm.GetParameters().Length == (second.bdq.Count + second.bdo.Count))
            {
                best = second;
            }
            else if (first.bdn != null
                && first.bdn.DeclaringType!.IsAssignableFrom(second.bdn!.DeclaringType)
                && first.bdn.GetIndexParameters().Length == second.bdn.GetIndexParameters().Length
                && Enumerable.Range(0, first.bdn.GetIndexParameters().Length).ToList().All(i => first.bdn.GetIndexParameters()[i].ParameterType == second.bdn.GetIndexParameters()[i].ParameterType)
                && first.bdn.PropertyType != second.bdn.PropertyType)
            {
                best = second;
            }
            else if (first.bdn != null
                && second.bdn!.DeclaringType!.IsAssignableFrom(first.bdn.DeclaringType)
                && first.bdn.GetIndexParameters().Length == second.bdn.GetIndexParameters().Length
                && Enumerable.Range(0, first.bdn.GetIndexParameters().Length).ToList().All(i => first.bdn.GetIndexParameters()[i].ParameterType == second.bdn.GetIndexParameters()[i].ParameterType)
                && first.bdn.PropertyType != second.bdn.PropertyType)
            {
                best = first;
            }
            else if ((first.bdk == ApplicableMemberKind.ExtensionGeneric || first.bdk == ApplicableMemberKind.Generic)
                && (second.bdk == ApplicableMemberKind.ExtensionGeneric || second.bdk == ApplicableMemberKind.Generic))
            {
                best = first.bdm.GetGenericArguments().Length > second.bdm.GetGenericArguments().Length ? second : first;
            }
            else
            {
                // No rule decided, so first is returned only as a placeholder and flagged as
                // ambiguous.
                best = first;
                best.bdi = true;
            }
        }
        return best;
    }
}
