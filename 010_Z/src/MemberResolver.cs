/*
 * Builds candidate lists of reflected members for overload resolution in an expression compiler
 * and picks the best one. CollectPropertyCandidates gathers a type's properties, and
 * FindMethodCandidates gathers methods by name from the type, the top scope's alias tables, a
 * fallback to object's methods and global method variables. Each reflected member is wrapped in an
 * ApplicableMember that holds the scope. ResolveBestMember passes property candidates through
 * TryBuildApplicableMember and returns the single applicable one or defers to ChooseBestCandidate.
 * The top scope's BindingFlags and alias tables are shared by every lookup.
 */
using System.Collections.Generic;
using System.Linq;

internal partial class MemberResolver
{
	/// <summary>
	/// The interface path and the class path filter through different DelegateCache predicates,
	/// HasIndexParameters and HasIndexParametersAlt.
	/// </summary>
	internal static List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember> CollectPropertyCandidates(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, System.Type type, bool isStatic)
	{
		List<System.Reflection.PropertyInfo> properties = new List<System.Reflection.PropertyInfo>();

		// Interface properties are gathered from every type TypeHelper.GetAllInterfaces yields, since
		// GetProperties on an interface does not return members of its base interfaces.
		if (type.IsInterface)
			foreach (var interfaceType in TypeHelper.GetAllInterfaces(type))
				properties.AddRange(interfaceType.GetProperties().Where(DelegateCache.Instance.HasIndexParameters).ToList());
		else properties = type.GetProperties().Where(DelegateCache.Instance.HasIndexParametersAlt).ToList();

		var members = new List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember>();

		foreach (var property in properties)
		{
			// Properties carry no method, so Method stays null and Property holds the property.
			var member = new Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember { Member = property, Method = null, Property = property, Scope = scope };

			members.Add(member);
		}

		return members;
	}


	internal static List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember> FindMethodCandidates(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, System.Type type, string name, bool isStatic, List<System.Type> typeArguments)
	{
		// LookupState carries the name, comparison mode and type arguments that its
		// MatchesMemberKey, MatchesMethod, HasTypeArgumentCount and MakeGeneric predicates read.
		var state = new LookupState();

		state.TypeArguments = typeArguments;
		var methods = new List<System.Reflection.MethodInfo>();
		state.Name = name;
		// The IgnoreCase bit in the top scope's BindingFlags switches every name match in this
		// lookup to OrdinalIgnoreCase; otherwise matching is exact Ordinal.
		state.Comparison = (scope.TopScope.BindingFlags & System.Reflection.BindingFlags.IgnoreCase) == System.Reflection.BindingFlags.IgnoreCase ? System.StringComparison.OrdinalIgnoreCase : System.StringComparison.Ordinal;

		// With no receiver type, the name is matched against static members registered in both
		// alias tables, AliasStaticMembers and AliasStaticMembersScope.
		if (type is null)
		{
			methods.AddRange(scope.TopScope.AliasStaticMembers.Where(state.MatchesMemberKey).Select(DelegateCache.Instance.SelectMemberKeys).SelectMany(DelegateCache.Instance.CastToMethods).ToList());
			methods.AddRange(scope.TopScope.AliasStaticMembersScope.Where(state.MatchesMemberKey).Select(DelegateCache.Instance.SelectMemberKeysAlt).SelectMany(DelegateCache.Instance.CastToMethodsAlt).ToList());

			// Only when neither table matched is the name treated as an alias, and the methods
			// found through AliasNames replace the empty list.
			if (methods.Count is 0)
			{
				var alias = new AliasLookup();
				alias.State = state;

				if (scope.TopScope.AliasNames.TryGetValue(alias.State.Name, out alias.AliasName))
					methods = scope.TopScope.AliasStaticMembers.Where(alias.MatchesAlias).Select(DelegateCache.Instance.SelectMemberKeys).SelectMany(DelegateCache.Instance.CastToMethods).ToList();
			}
		}
		else
		{
			// Interface instance methods are collected from each type GetAllInterfaces yields, mirroring the
			// property lookup.
			if (type.IsInterface && isStatic is false) foreach (var interfaceType in TypeHelper.GetAllInterfaces(type)) methods.AddRange(interfaceType.GetMethods(System.Reflection.BindingFlags.Instance | scope.TopScope.BindingFlags).Where(state.MatchesMethod).ToList());
			else methods = isStatic ? type.GetMethods(System.Reflection.BindingFlags.Static | scope.TopScope.BindingFlags).Where(state.MatchesMethod).ToList() : type.GetMethods(System.Reflection.BindingFlags.Instance | scope.TopScope.BindingFlags).Where(state.MatchesMethod).ToList();

			// For any receiver type, static or instance, matching extension methods from both
			// alias tables are appended.
			methods.AddRange(scope.TopScope.AliasExtensionMethods.Where(state.MatchesMethodKey).Select(DelegateCache.Instance.SelectMethodKeys).SelectMany(DelegateCache.Instance.AsMethods).ToList());
			methods.AddRange(scope.TopScope.AliasExtensionMethodsScope.Where(state.MatchesMethodKey).Select(DelegateCache.Instance.SelectMethodKeys).SelectMany(DelegateCache.Instance.AsMethods).ToList());
		}

		// This projection runs before Distinct, so duplicates are judged on the projected methods
		// rather than on the originals.
		methods = methods.Select(DelegateCache.Instance.BaseDefinition).ToList();

		// With explicit type arguments, methods are filtered and then projected through MakeGeneric.
		if (state.TypeArguments is not null) methods = methods.Where(state.HasTypeArgumentCount).Select(state.MakeGeneric).ToList();

		// The object fallback runs after the type-argument step, so the methods it adds are
		// neither filtered by HasTypeArgumentCount nor passed through MakeGeneric.
		if (methods.Count == 0 && type is not null && typeof(object).IsAssignableFrom(type)) methods.AddRange(typeof(object).GetMethods(System.Reflection.BindingFlags.Instance | scope.TopScope.BindingFlags).Where(state.MatchesMethod).ToList());

		var members = new List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember>();

		// Distinct drops methods found more than once, for example through overlapping interface
		// sets or both extension tables.
		methods = methods.Distinct().ToList();

		foreach (var method in methods)
		{
			var member = new Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember { Member = method, Method = method, Property = null, Scope = scope };

			members.Add(member);
		}

		// Global method variables are added only for static lookups and carry their extra value in
		// BoundExpression.
		if (isStatic && scope.TopScope.AliasGlobalMethodVariables.TryGetValue(state.Name, out var globalMethods))
			foreach (var globalMethod in globalMethods.Item1)
			{
				// These entries are added after Distinct, so they are not deduplicated; every
				// method in Item1 shares the same Item2 as its BoundExpression.
				var globalMember = new Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember { Member = globalMethod, Method = globalMethod, Property = null, Scope = scope, BoundExpression = globalMethods.Item2 };

				members.Add(globalMember);
			}

		return members;
	}


	internal static Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember ResolveBestMember(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, System.Linq.Expressions.Expression instance, System.Type type, List<Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo> arguments, bool isStatic, Z.Expressions.CodeAnalysis.SyntaxNode node)
	{
		// Only property candidates are resolved here; isStatic is passed on to
		// CollectPropertyCandidates.
		List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember> candidates = CollectPropertyCandidates(scope, type, isStatic);
		Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember result = null;
		var applicable = new List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember>();

		foreach (var candidate in candidates)
		{
			// A null result or one whose IsApplicable is false is dropped, so applicable may end
			// up empty.
			var applicableMember = TryBuildApplicableMember(scope, instance, candidate, arguments);

			if (applicableMember is not null && applicableMember.IsApplicable) applicable.Add(applicableMember);
		}

		// A single applicable member is returned without ranking; zero or several go to
		// ChooseBestCandidate with false.
		if (applicable.Count == 1) result = applicable[0];
		else result = ChooseBestCandidate(applicable, false);

		return result;
	}
}
