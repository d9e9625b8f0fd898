/*
 * Resolves a method call to one applicable member and, for calls matched through registered
 * instance methods or wildcard alias extension methods, the expression the call is bound to.
 * ResolveMethodCall gathers candidates, first from FindMethodCandidates and then, when those are
 * empty or the top scope forces it, from the top scope's instance methods and alias extension
 * methods. SelectApplicableMember keeps the candidates that accept the arguments and reports
 * ambiguity, late binding or dynamic dispatch. ChooseBestCandidate ranks several survivors
 * pairwise with PickBetterMember.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class MemberResolver
{
  internal static ApplicableMember ResolveMethodCall(ExpressionScope scope, Expression source, Type instanceType, string methodName, List<ParameterExpressionInfo> checkParameters, bool isCheckParameters, List<Type> generics, SyntaxNode node, out Expression result)
  {
    // Stays null unless the chosen candidate carries a bound expression; the caller then uses it
    // as the call target.
    result = null;
    List<ApplicableMember> arrOutput = FindMethodCandidates(scope, instanceType, methodName, isCheckParameters, generics);

    // The fallback search only runs when arguments are checked, and either nothing was found or
    // the top scope forces instance methods from parameters in.
    if ((arrOutput.Count == 0 || scope.TopScope.ForceIncludeInstanceMethodFromParameter) && isCheckParameters)
    {
      // Find methods in
      StringComparison ignoreCase = (scope.TopScope.BindingFlags & BindingFlags.IgnoreCase) == BindingFlags.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

      // InstanceMethods maps each MethodInfo to the name it is called by, so entries are matched
      // on the value, using the case rule from the top scope's BindingFlags.
      List<MethodInfo> arrMethods = scope.TopScope.InstanceMethods
                                         .Where(i => i.Value.Equals(methodName, ignoreCase))
                                         .Select(i => i.Key)
                                         .ToList();

      // Collects the distinct variable names that alias extension methods bind to; a second
      // distinct name makes the call ambiguous.
      HashSet<string> parameterNames = new HashSet<string>();
      ParameterExpression extensionParameter = null;

      // Wildcard alias extension methods are tried only for a call with no instance type, after
      // both earlier searches found nothing.
      if (arrOutput.Count == 0 && arrMethods.Count == 0 && instanceType == null)
      {
        // Look alias extension methods 
        var aliasExtensionMethods = scope.TopScope.AliasExtensionMethods
                                         .Where(i => i.Key is "*" or "{*")
                                         .Select(i => i.Value.Keys)
                                         .SelectMany(i => i)
                                         .ToList();

        aliasExtensionMethods.AddRange(scope.TopScope.AliasExtensionMethodsScope
                                 .Where(i => i.Key is "*" or "{*")
                                 .Select(i => i.Value.Keys)
                                 .SelectMany(i => i)
                                 .ToList());

        if (aliasExtensionMethods.Count > 0)
        {
          ExpressionScope scopeValue = scope;
          // Walks up toward the top scope looking for a lazy scope, whose variable can serve as
          // the implicit first argument; the walk stops at a direct child of the top scope.
          while (!scopeValue.IsLazyScope)
          {
            if (null == scopeValue || ReferenceEquals(scopeValue.ParentScope, scope.TopScope))
              break;
            scopeValue = scopeValue.ParentScope;
          }

          foreach (MethodInfo method in aliasExtensionMethods)
          {
            ParameterInfo[] parameters = method.GetParameters();

            if (scopeValue.IsLazyScope)
            {
              if (parameters.Length > 0)
              {
                // The scope variable fits when it can be passed as the method's first parameter,
                // so it becomes the bound target and the lazy variables below are skipped for this
                // method.
                if (parameters[0].ParameterType.IsAssignableFrom(scopeValue.ScopeVariable.Type))
                {
                  extensionParameter = scopeValue.ScopeVariable;
                  arrMethods.Add(method);

                  if (!parameterNames.Contains(scopeValue.ScopeVariable.Name))
                    parameterNames.Add(scopeValue.ScopeVariable.Name);

                  if (parameterNames.Count > 1)
                    throw ErrorMessages.CreateError("Oops! An ambiguous extension method has been found. We cannot resolve the current expression.", node);

                  continue;
                }
              }
            }

            // Otherwise, every lazy variable whose key starts with "{" is tried as the first
            // argument; evaluating the Lazy happens here.
            foreach (KeyValuePair<string, Lazy<Expression>> parameterArg in scope.TopScope.LazyVariables)
            {
              if (!parameterArg.Key.StartsWith("{"))
                continue;

              Expression value = parameterArg.Value.Value;

              if (value is null)
                continue;
              if (parameters.Length == 0)
                continue;

              if (parameters[0].ParameterType.IsAssignableFrom(value.Type))
              {
                // A method may be added once per matching variable, but a second distinct variable
                // name throws before the list grows ambiguous.
                arrMethods.Add(method);

                if (!parameterNames.Contains(parameterArg.Key))
                  parameterNames.Add(parameterArg.Key);

                if (parameterNames.Count > 1)
                  throw ErrorMessages.CreateError("Oops! An ambiguous extension method has been found. We cannot resolve the current expression.", node);
              }
            }
          }
        }
      }

      // Generic methods
      bool isGenericMethod = false;
      if (generics != null && generics.Count > 0)
      {
        isGenericMethod = true;
        // With explicit type arguments, only generic definitions of the same arity survive, closed
        // over them; for one type argument, Foo<T> is kept and Foo<T, U> is dropped.
        arrMethods = arrMethods.Where(i => i.IsGenericMethodDefinition && i.GetGenericArguments().Length == generics.Count)
                               .Select(i => i.MakeGenericMethod(generics.ToArray()))
                               .ToList();
      }

      List<ApplicableMember> arrMethodApplicable = new List<ApplicableMember>();
      foreach (MethodInfo arrMethod in arrMethods)
      {
        ApplicableMember member = new ApplicableMember
        {
          Member = arrMethod,
          Method = arrMethod,
          Property = null,
          Scope = scope
        };
        arrMethodApplicable.Add(member);
      }

      if (arrMethods.Count > 0)
      {
        // One collected name wins outright; otherwise the target name is the registered name of
        // the first method, looked up by its generic definition when it was closed above.
        string valueName = parameterNames.Count == 1
         ? parameterNames.First()
         : isGenericMethod
           ? scope.TopScope.InstanceMethods[arrMethods[0].GetGenericMethodDefinition()]
           : scope.TopScope.InstanceMethods[arrMethods[0]];

        Expression target = scope.TopScope.GetValueExpressionOrNull(scope, valueName, false);
        if (target is null && extensionParameter != null)
          target = extensionParameter;

        // Every fallback candidate shares the same target, falling back to the lazy scope variable
        // when no value expression is found by name.
        arrMethodApplicable.ForEach(i => i.BoundExpression = target);
      }

      arrOutput.AddRange(arrMethodApplicable);
    }

    ApplicableMember member1 = SelectApplicableMember(scope, source, instanceType, methodName, checkParameters, node, arrOutput);
    if (member1 != null && member1.BoundExpression is not null)
      result = member1.BoundExpression;
    return member1;
  }

  internal static ApplicableMember SelectApplicableMember(ExpressionScope scope, Expression source, Type instanceType, string methodName, List<ParameterExpressionInfo> checkParameters, SyntaxNode node, List<ApplicableMember> outMembers, bool isSilent = false)
  {
    ApplicableMember member = null;
    List<ApplicableMember> applicableMembers = new List<ApplicableMember>();
    foreach (ApplicableMember outMember in outMembers)
    {
      // A candidate with its own bound expression is tested against that target instead of the
      // call's source.
      ApplicableMember applicable = TryBuildApplicableMember(scope, outMember.BoundExpression ?? source, outMember, checkParameters);
      if (applicable != null && applicable.IsApplicable)
        applicableMembers.Add(applicable);
    }

    // A single survivor is taken directly; any other count goes through ranking, which returns
    // null for none.
    member = applicableMembers.Count == 1 ? applicableMembers[0] : ChooseBestCandidate(applicableMembers);

    if (member is null)
    {
      // For object and ExpandoObject instance types a missing match returns null rather than
      // throwing.
      if (instanceType == typeof(object) || instanceType == typeof(ExpandoObject))
        return null;

      if (!isSilent)
        throw ErrorMessages.CreateError("Oops! No applicable member has been found for the expression", node);
    }

    if (member.IsAmbiguous && !member.IsDynamic && !isSilent)
    {
      Type declaringType = member.Method != null ? member.Method.DeclaringType : null;
      // With a dynamic argument and all survivors declared on one type, the choice is deferred to
      // run time by marking the member late bound.
      if (checkParameters.Any(p => p.IsDynamic)
          && applicableMembers.All(i => i.Method != null && i.Method.DeclaringType == declaringType))
      {
        member.IsLateBound = true;
        return member;
      }

      // Otherwise, if dynamic resolution is enabled and the winner has dynamic parameters, it is
      // dispatched dynamically instead of failing.
      if (!scope.TopScope.DisableDynamicResolution && member.Parameters.Any(p => p.IsDynamic))
      {
        member.IsDynamic = true;
        member.HasDynamicArguments = true;
        return member;
      }

      throw ErrorMessages.CreateError(string.Format("Oops! Ambiguous match found for: '{0}'", methodName), node);
    }

    return member;
  }

  internal static ApplicableMember ChooseBestCandidate(
     List<ApplicableMember> outMembers,
     bool IncludeAccess = false)
  {
    // Sorting by signature text gives the pairwise comparison a fixed order.
    outMembers = outMembers.OrderByDescending(p => p.Method?.ToString()).ToList();
    if (outMembers.Count == 0)
      return null;

    // Obsolete methods are removed only when at least one non-obsolete candidate remains.
    if (outMembers.Any(p => Attribute.GetCustomAttribute(p.Method, typeof(ObsoleteAttribute)) == null))
      outMembers = outMembers.Where(p => Attribute.GetCustomAttribute(p.Method, typeof(ObsoleteAttribute)) == null).ToList();

    ApplicableMember applicableMember = outMembers[0];
    // Each candidate challenges the running winner in turn, so the result is the survivor of all
    // pairwise comparisons.
    for (var index = 1; index < outMembers.Count; index++)
      applicableMember = PickBetterMember(applicableMember, outMembers[index]);

    if (!applicableMember.IsAmbiguous)
    {
      // A second pass compares the winner against every other candidate and copies the ambiguity
      // flag from any comparison that the winner does not come out of, stopping at the first
      // ambiguity.
      for (var index = 0; index < outMembers.Count; index++)
      {
        if (applicableMember == outMembers[index])
          continue;
        ApplicableMember member = PickBetterMember(applicableMember, outMembers[index]);
        if (applicableMember != member)
          applicableMember.IsAmbiguous = member.IsAmbiguous;
        if (applicableMember.IsAmbiguous)
          break;
      }
    }

    // Unless IncludeAccess is set, FindBestMember gets the final choice, given all candidates and
    // the winner.
    if (!IncludeAccess)
      applicableMember = FindBestMember(outMembers, applicableMember);
    return applicableMember;
  }
}
