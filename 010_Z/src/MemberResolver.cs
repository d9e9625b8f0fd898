using System.Collections.Generic;
using System.Linq;

internal partial class MemberResolver
{
	/// <summary>
	/// Builds one candidate per property of the type; isStatic is not used to filter here, so
	/// static and instance properties both come back.
	/// </summary>
	internal static List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember> CollectPropertyCandidates(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, System.Type type, bool isStatic)
	{
		List<System.Reflection.PropertyInfo> properties = new List<System.Reflection.PropertyInfo>();

		// Interface properties are gathered from every type TypeHelper.zh yields, since
		// GetProperties on an interface does not return members of its base interfaces.
		if (type.IsInterface)
			foreach (var interfaceType in TypeHelper.zh(type))
				properties.AddRange(interfaceType.GetProperties().Where(DelegateCache.bex.bgk).ToList());
		else properties = type.GetProperties().Where(DelegateCache.bex.bgl).ToList();

		var members = new List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember>();

		foreach (var property in properties)
		{
			// Properties carry no method, so bdm stays null and bdn holds the property.
			var member = new Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember { bdl = property, bdm = null, bdn = property, bdr = scope };

			members.Add(member);
		}

		return members;
	}


	internal static List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember> FindMethodCandidates(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, System.Type type, string name, bool isStatic, List<System.Type> typeArguments)
	{
		var state = new LookupState();

		state.bis = typeArguments;
		var methods = new List<System.Reflection.MethodInfo>();
		state.biq = name;
		// Name matching follows the scope's IgnoreCase flag, so lookups are case-insensitive only
		// when that flag is set.
		state.bir = (scope.avh.BindingFlags & System.Reflection.BindingFlags.IgnoreCase) == System.Reflection.BindingFlags.IgnoreCase ? System.StringComparison.OrdinalIgnoreCase : System.StringComparison.Ordinal;

		// A null type means an unqualified call; only alias static members are searched.
		if (type is null)
		{
			methods.AddRange(scope.avh.AliasStaticMembers.Where(state.biu).Select(DelegateCache.bex.bgm).SelectMany(DelegateCache.bex.bgn).ToList());
			methods.AddRange(scope.avh.AliasStaticMembersScope.Where(state.biv).Select(DelegateCache.bex.bgo).SelectMany(DelegateCache.bex.bgp).ToList());

			// Alias names are tried only when no static member matched the name directly.
			if (methods.Count is 0)
			{
				var alias = new AliasLookup();
				alias.bjf = state;

				if (scope.avh.AliasNames.TryGetValue(alias.bjf.biq, out alias.bje))
					methods = scope.avh.AliasStaticMembers.Where(alias.bjg).Select(DelegateCache.bex.bgq).SelectMany(DelegateCache.bex.bgr).ToList();
			}
		}
		else
		{
			// Interface instance methods are collected from each type zh yields, mirroring the
			// property lookup.
			if (type.IsInterface && isStatic is false) foreach (var interfaceType in TypeHelper.zh(type)) methods.AddRange(interfaceType.GetMethods(System.Reflection.BindingFlags.Instance | scope.avh.BindingFlags).Where(state.biw).ToList());
			else methods = isStatic ? type.GetMethods(System.Reflection.BindingFlags.Static | scope.avh.BindingFlags).Where(state.bix).ToList() : type.GetMethods(System.Reflection.BindingFlags.Instance | scope.avh.BindingFlags).Where(state.biy).ToList();

			methods.AddRange(scope.avh.AliasExtensionMethods.Where(state.biz).Select(DelegateCache.bex.bgs).SelectMany(DelegateCache.bex.bgt).ToList());
			methods.AddRange(scope.avh.AliasExtensionMethodsScope.Where(state.bja).Select(DelegateCache.bex.bgu).SelectMany(DelegateCache.bex.bgv).ToList());
		}

		methods = methods.Select(DelegateCache.bex.bgw).ToList();

		// With explicit type arguments, methods are filtered and then projected through bjc.
		if (state.bis is not null) methods = methods.Where(state.bjb).Select(state.bjc).ToList();

		// Object's instance methods are a fallback used only when nothing else matched.
		if (methods.Count == 0 && type is not null && typeof(object).IsAssignableFrom(type)) methods.AddRange(typeof(object).GetMethods(System.Reflection.BindingFlags.Instance | scope.avh.BindingFlags).Where(state.bjd).ToList());

		var members = new List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember>();

		// Distinct drops a method reached through both an interface and an alias.
		methods = methods.Distinct().ToList();

		foreach (var method in methods)
		{
			var member = new Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember { bdl = method, bdm = method, bdn = null, bdr = scope };

			members.Add(member);
		}

		// Global method variables are added only for static lookups and carry their extra value in
		// bdv.
		if (isStatic && scope.avh.AliasGlobalMethodVariables.TryGetValue(state.biq, out var globalMethods))
			foreach (var globalMethod in globalMethods.Item1)
			{
				var globalMember = new Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember { bdl = globalMethod, bdm = globalMethod, bdn = null, bdr = scope, bdv = globalMethods.Item2 };

				members.Add(globalMember);
			}

		return members;
	}


	internal static Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember ResolveBestMember(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, System.Linq.Expressions.Expression instance, System.Type type, List<Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo> arguments, bool isStatic, Z.Expressions.CodeAnalysis.SyntaxNode node)
	{
		List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember> candidates = CollectPropertyCandidates(scope, type, isStatic);
		Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember result = null;
		var applicable = new List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember>();

		foreach (var candidate in candidates)
		{
			var applicableMember = TryBuildApplicableMember(scope, instance, candidate, arguments);

			if (applicableMember is not null && applicableMember.bdj) applicable.Add(applicableMember);
		}

		// A single applicable property is returned without ranking; an empty list still goes to
		// ChooseBestCandidate.
		if (applicable.Count == 1) result = applicable[0];
		else result = ChooseBestCandidate(applicable, false);

		return result;
	}
}
