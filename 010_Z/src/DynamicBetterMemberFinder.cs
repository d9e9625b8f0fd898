/*
 * Chooses which method overload to call on a runtime instance for a set of argument infos.
 * FindBetterMember wraps each method from both lists as an ApplicableMember and sends it through
 * PrepareApplicableMember, which sets its kind and checks its arguments. It then keeps the
 * applicable ones and picks a single winner, ranking them with MemberResolver when there is more
 * than one. When nothing is chosen, object and ExpandoObject instances get null, while other
 * instance types cause an exception.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal class DynamicBetterMemberFinder
{
    internal static ApplicableMember FindBetterMember(List<MethodInfo> methods, List<MethodInfo> instanceMethods, object instance, string memberName, List<ParameterExpressionInfo> arguments)
    {
        List<ApplicableMember> candidates, instanceCandidates;
        // GetType makes a null instance throw here, and the runtime type decides below whether a
        // failed lookup returns null or throws.
        var instanceType = instance.GetType();

        candidates = new List<ApplicableMember>();
        instanceCandidates = new List<ApplicableMember>();

        foreach (var method in methods)
        {
            var member = new ApplicableMember
            {
                Member = method,
                Method = method,
                Property = null,
            };

            candidates.Add(member);
        }

        foreach (var method in instanceMethods)
        {
            var member = new ApplicableMember
            {
                Member = method,
                Method = method,
                Property = null,
            };

            instanceCandidates.Add(member);
        }

        ApplicableMember betterMember = null;
        var applicableMembers = new List<ApplicableMember>();

        foreach (var candidate in candidates)
        {
            // Passing false lets a method marked as an extension receive the instance as its first
            // argument.
            var prepared = PrepareApplicableMember(false, candidate, arguments, instance);

            if (prepared != null && prepared.IsApplicable)
            {
                applicableMembers.Add(prepared);
            }
        }

        foreach (var candidate in instanceCandidates)
        {
            // Instance methods are matched against the arguments exactly as given, with no
            // receiver prepended.
            var prepared = PrepareApplicableMember(true, candidate, arguments, instance);

            if (prepared != null && prepared.IsApplicable)
            {
                applicableMembers.Add(prepared);
            }
        }

        // A lone applicable method is taken without ranking; the null check below covers the case
        // where no winner comes back.
        if (applicableMembers.Count == 1)
        {
            betterMember = applicableMembers[0];
        }
        else
        {
            betterMember = MemberResolver.ChooseBestCandidate(applicableMembers, false);
        }

        if (betterMember == null)
        {
            if (instanceType == typeof(object) || instanceType == typeof(ExpandoObject))
            {
                return null;
            }

            throw new Exception("Oops! A general error occurred in the DynamicBetterMember. No better member has been found.");
        }

        // Ambiguity is accepted only when the chosen member is dynamic, since its overload is
        // settled at run time.
        if (betterMember.IsAmbiguous && !betterMember.IsDynamic)
        {
            throw new Exception("Oops! A general error occurred in the DynamicBetterMember. The better member is ambiguous.");
        }

        return betterMember;
    }

    /// <summary>
    /// Sets Kind on the member and then runs argument matching, generic inference and the
    /// applicability check in that order, returning null at the first failure. It changes the given
    /// member in place.
    /// </summary>
    public static ApplicableMember PrepareApplicableMember(bool ignoreExtension, ApplicableMember member, List<ParameterExpressionInfo> arguments, object instance)
    {
        bool isExtension =
            ignoreExtension == false
            &&
                member.Member.IsDefined(typeof(ExtensionAttribute), false);

        // Only open generic method definitions need their type arguments inferred.
        bool isGeneric =
            member.Method != null
            &&
        member.Method.IsGenericMethod
            &&
            member.Method.IsGenericMethodDefinition;

        // Kind is a flag combination, and 0 means a plain method.
        member.Kind =
            isExtension && isGeneric
            ?
            ApplicableMemberKind.ExtensionMethod | ApplicableMemberKind.GenericMethod :
        isExtension ? ApplicableMemberKind.ExtensionMethod :
        isGeneric ? ApplicableMemberKind.GenericMethod :
        0;

        if (isExtension)
        {
            // The list is copied so that the candidates sharing it keep their own arguments; for
            // example, (a, b) becomes (instance, a, b) for this extension candidate only.
            arguments = new List<ParameterExpressionInfo>(arguments);

            arguments.Insert(0,
                new ParameterExpressionInfo
                {
                    Value = System.Linq.Expressions.Expression.Constant(instance)
                });
        }

        if (!MemberResolver.MatchArguments(member, arguments))
        {
            return null;
        }

        if (isGeneric)
        {
            if (!MemberResolver.TryInferGenericArguments(member, true))
            {
                return null;
            }
        }

        if (!MemberResolver.CheckApplicable(member, true))
        {
            return null;
        }

        return member;
    }
}
