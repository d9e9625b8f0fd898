/*
 * Holds the compile-time state for one level of a C# snippet being turned into a LINQ expression
 * tree: statements, local variables, parameters, constants, labels, and alias tables for types and
 * members. Scopes form a chain. CreateChildScope shares RootScope and TopScope with its parent,
 * while CreateNestedScope makes the new scope its own RootScope for labels and returns.
 * GetValueExpressionOrNull resolves a name by walking up ParentScope, then falls back to alias
 * tables, the VariableFactory callback, and finally dynamic member access on ExpandoObject or
 * dynamic inputs. CreateBody folds the collected statements and locals into one body, coerced to a
 * requested result type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.Compiler.Shared;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;

namespace Z.Expressions.CodeCompiler.CSharp;

public class ExpressionScope
{
	/// <summary>
	/// Labels that a goto names before they are declared. They are kept on RootScope by
	/// GetNamedLabel and moved into ScopeLabels when DeclareLabel meets the declaration.
	/// </summary>
	internal Dictionary<string, LabelTarget> RootLabels = new Dictionary<string, LabelTarget>();

	/// <summary>
	/// Named constants. CreateVariable rejects a name already used here or in any enclosing scope.
	/// </summary>
	public Dictionary<string, ConstantExpression> Constants = new Dictionary<string, ConstantExpression>();

	/// <summary>
	/// Statements in emission order, which CreateBody turns into the body. Factory-supplied values
	/// append their assignments to TopScope's list.
	/// </summary>
	public List<Expression> Expressions = new List<Expression>();

	/// <summary>
	/// Labels declared in this scope. GetNamedLabel searches these from this scope up to and
	/// including RootScope.
	/// </summary>
	internal Dictionary<string, LabelTarget> ScopeLabels = new Dictionary<string, LabelTarget>();

	/// <summary>
	/// Becomes the variable list of the Block built by CreateBody.
	/// </summary>
	internal Dictionary<string, ParameterExpression> LocalVariables = new Dictionary<string, ParameterExpression>();

	/// <summary>
	/// Only consulted by lookup in the top scope, where ParentScope is null, or in a block scope.
	/// </summary>
	internal Dictionary<string, ParameterExpression> Parameters = new Dictionary<string, ParameterExpression>();

	internal Dictionary<string, ParameterExpression> InnerParameters = new Dictionary<string, ParameterExpression>();

	/// <summary>
	/// Expressions returned by VariableFactory, cached on TopScope so the factory is not asked
	/// again for the same name.
	/// </summary>
	internal Dictionary<string, Expression> ExpressionValues = new Dictionary<string, Expression>();

	/// <summary>
	/// Maps each method to the name of the parameter whose value is its instance. ResolzeLazyMember
	/// fills it.
	/// </summary>
	public Dictionary<MethodInfo, string?> InstanceMethods = new Dictionary<MethodInfo, string?>();

	internal Dictionary<string, System.Type> LocalTypes = new Dictionary<string, System.Type>();

	/// <summary>
	/// Meaningful on RootScope. It is created by GetReturnLabelForType or GetOrCreateReturnLabel,
	/// and CreateBody with isMain places its target at the end of the body.
	/// </summary>
	internal LabelTarget ReturnLabel = default;

	internal bool IsBlockScope = default;

	internal bool IsLazyScope = default;

	internal ParameterExpression ScopeVariable = default;

	public bool IsLinq = default;

	/// <summary>
	/// Checked/unchecked level. It is copied into child and nested scopes unless
	/// CreateScopeWithKind overrides it.
	/// </summary>
	internal Level Kind = default;

	internal System.Type ReturnType = default;

	internal bool IsCaptureScope = default;

	internal bool IsDeclarationScope = default;

	/// <summary>
	/// Owner of the return label and the forward labels. A child shares its parent's RootScope; a
	/// nested scope is its own RootScope.
	/// </summary>
	internal ExpressionScope RootScope = default;

	internal ExpressionScope ParentScope = default;

	/// <summary>
	/// Outermost scope, which holds options, alias tables and VariableFactory. The constructor
	/// points it at the scope itself until a factory method overwrites it.
	/// </summary>
	internal ExpressionScope TopScope = default;

	public bool SafeMode = default;

	/// <summary>
	/// Type given to a return label when no untyped pending label is waiting.
	/// </summary>
	internal System.Type LabelType = default;

	/// <summary>
	/// Pending flags are consumed by GetReturnLabelForType, which clears both after building a
	/// replacement label.
	/// </summary>
	internal bool HasPendingLabel = default;

	internal bool HasPendingTypedLabel = default;

	public string OriginalCode = default;

	public BindingFlags BindingFlags = default;

	public bool UseCaretForExponent = default;

	/// <summary>
	/// Inherited from the parent unless a child asks for its own. The Lazy wrapper means the label
	/// is only made when a break is compiled, which IsBreakLabelCreated reports.
	/// </summary>
	internal Lazy<LabelTarget> BreakLabel = default;

	private Lazy<LabelTarget> continueLabel = default;

	/// <summary>
	/// True for every Kind except Unchecked, including the default value.
	/// </summary>
	internal bool IsNotUnchecked => !(Kind == Level.Unchecked);

	internal bool IsChecked => Kind == Level.Checked;

	public ConcurrentDictionary<string, Tuple<System.Type, string, bool, List<Z.Expressions.Compiler.Shared.ZedParameterInfo>>>? TemporaryMethodTest { get; set; }

	public Action<VariableFactoryArgument>? VariableFactory { get; set; }

	public HashSet<System.Guid>? GlobalVariableGuids { get; set; }

	public bool UseNonGenericAnonymousType { get; set; }

	public bool DisableDynamicResolution { get; set; }

	public bool DisableMethodActionFuncCreation { get; set; }

	public bool AllowAddSubtractOperatorToCollection { get; set; }

	/// <summary>
	/// Static, so one value is shared by every scope. It joins an input key and a member name to
	/// form keys of DynamicPreferedType.
	/// </summary>
	public static string PreferedTypePrefixForFind { get; set; } = "DRALAVEL_expando_DRALAVEL";

	public ConcurrentDictionary<string, Expression> AliasGlobalExpressionVariables { get; set; } = new ConcurrentDictionary<string, Expression>();

	public ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> AliasGlobalMethodVariables { get; set; } = new ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>>();

	public ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> AliasExtensionMethods { get; set; }

	public ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> AliasExtensionMethodsScope { get; set; } = new ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>>();

	/// <summary>
	/// AliasNames, AliasStaticMembers and AliasTypes have no initializer, yet lookups call
	/// TryGetValue on them. They must be assigned on TopScope before TryResolveType or
	/// GetValueExpressionOrNull runs.
	/// </summary>
	public ConcurrentDictionary<string, string> AliasNames { get; set; }

	public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasStaticMembers { get; set; }

	public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasStaticMembersScope { get; set; } = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();

	public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasMembers { get; set; }

	public ConcurrentDictionary<string, System.Type> AliasTypes { get; set; }

	internal HashSet<System.Type> ResolvedTypes { get; set; } = new HashSet<System.Type>();

	/// <summary>
	/// When assigned, TryResolveType records every type it resolves here; when null, nothing is
	/// recorded.
	/// </summary>
	public HashSet<System.Type>? UsedTypes { get; set; }

	/// <summary>
	/// Number of dynamic-typed inputs counted by ResolveParameterDynamicCount. When more than one
	/// lazy variable exists, the dynamic member fallback still runs if this is exactly 1.
	/// </summary>
	internal int DynamicCount { get; set; }

	/// <summary>
	/// Counts an input only when its key starts with "{" and its type is ExpandoObject, a type
	/// ConstantFolder treats as dynamic, or a MarshalByRef type. A null type is ignored.
	/// </summary>
	public void ResolveParameterDynamicCount(string Key, System.Type memberType)
	{
		if (Key.StartsWith("{"))
		{
			if ((memberType is not null) && ((memberType == typeof(System.Dynamic.ExpandoObject)) || ConstantFolder.IsDynamicType(memberType) || memberType.IsMarshalByRef))
			{
				DynamicCount += 1;
			}
		}
	}

	/// <summary>
	/// Lets the dynamic member fallback scan every input instead of requiring a single one.
	/// </summary>
	public bool IncludeMemberFromAllParameters { get; set; }

	private List<string> dynamicMemberNames = null;

	/// <summary>
	/// Every name resolved through the runtime binder is appended here. It has no initializer, so
	/// it must be set on TopScope before a lookup reaches the dynamic fallback.
	/// </summary>
	public List<string>? DynamicMemberNames
	{
		get => this.dynamicMemberNames;
		set => this.dynamicMemberNames = value;
	}

	/// <summary>
	/// Members of an input exposed under their bare name; each expression is built on first read.
	/// </summary>
	internal Dictionary<string, Lazy<Expression>> LazyVariables = new Dictionary<string, Lazy<Expression>>();

	/// <summary>
	/// Filled by RegisterCompileType and checked last by TryResolveType.
	/// </summary>
	internal Dictionary<string, System.Type> CompileTypes = new Dictionary<string, System.Type>();

	/// <summary>
	/// When a key built as shown in GetValueExpressionOrNull is present, the dynamic member result
	/// is converted to the mapped type.
	/// </summary>
	public Dictionary<string, System.Type>? DynamicPreferedType = new Dictionary<string, System.Type>();

	public bool UseTypeBeforeDynamic { get; set; }

	public bool ForceObjectAsDynamic { get; set; }

	public bool ForceIncludeInstanceMethodFromParameter { get; set; }

	/// <summary>
	/// Lets TryResolveType retry with a "System." prefix, so "Int32" resolves through
	/// "System.Int32".
	/// </summary>
	public bool UseSmartTypeResolution { get; set; } = true;

	public Func<object, string, object>? DynamicGetMemberMissingValueFactory { get; set; }

	public DefaultNumberType DefaultNumberType { get; set; }

	public int? MaxLoopIteration { get; set; }

	public bool DisableConstantFolding { get; set; }

	/// <summary>
	/// The default flags cover public and non-public members and inherited statics. Setting
	/// TopScope to itself makes a scope created with new its own top.
	/// </summary>
	public ExpressionScope()
	{
		BindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
		this.TopScope = this;
	}

	/// <summary>
	/// With isMain, when the direct parent is the top scope, the parent's locals are copied in and
	/// its statements are placed first, so top-level setup such as factory assignments runs before
	/// this body. A local name present in both makes Dictionary.Add throw ArgumentException.
	/// </summary>
	public System.Linq.Expressions.Expression CreateBody(bool isMain = false, System.Type? tResult = null)
	{
		if (isMain)
		{
			if (ParentScope != null && ParentScope == this.TopScope)
			{
				if ((ParentScope.LocalVariables.Count > 0))
				{
					foreach (var i in ParentScope.LocalVariables)
					{
						LocalVariables.Add(i.Key, i.Value);
					}
				}

				if (ParentScope.Expressions.Count > 0)
				{
					Expressions.InsertRange(0, ParentScope.Expressions);
				}
			}

			// The return target goes last with a default value, so code that falls off the end
			// yields default(T) while return jumps carry their own value.
			if (ReturnLabel != null)
			{
				var local = ReturnLabel;
				Expressions.Add(Expression.Label(local, Expression.Default(local.Type)));
			}
		}

		Expression? body;
		// Any local forces a Block that declares it. No statements gives a void Empty, one
		// statement is used as is, and several form a Block typed by its last statement.
		if (LocalVariables != null && LocalVariables.Count > 0)
		{
			body = Expression.Block(LocalVariables.Values, Expressions);
		}
		else if (Expressions.Count == 0)
		{
			body = Expression.Empty();
		}
		else if (Expressions.Count == 1)
		{
			body = Expressions[0];
		}
		else
		{
			body = Expression.Block(Expressions);
		}

		// A void body that needs a result gets a default constant appended; for tResult int the
		// block ends with constant 0. A valued body with tResult void is wrapped in a void Block
		// that discards the value. Other mismatches go to ConstantFolder.CoerceExpression.
		if (tResult != null)
		{
			if (body.Type != tResult)
			{
				if (body.Type == typeof(void))
				{
					body = Expression.Block(body, Expression.Constant(TypeExtensions.GetDefaultInstance(tResult), tResult));
				}
				else if (tResult == typeof(void) && tResult != body.Type)
				{
					body = Expression.Block(typeof(void), new Expression[] { body });
				}
				else
				{
					body = ConstantFolder.CoerceExpression(body, tResult);
				}
			}
		}

		return body;
	}

	/// <summary>
	/// When the label is not found in this scope chain, the shared forward label in RootLabels is
	/// reused or created. That way a goto compiled before the declaration and the later
	/// DeclareLabel use the same target.
	/// </summary>
	internal LabelTarget GetNamedLabel(string name)
	{
		System.Linq.Expressions.LabelTarget? label = null;
		ExpressionScope? scope = this;
		while (scope != null)
		{
			if (scope.ScopeLabels.TryGetValue(name, out label))
			{
				break;
			}

#pragma warning disable S1121
			// The search stops after RootScope, so labels inside a nested root never bind to
			// labels of the enclosing one.
			scope = scope == this.RootScope ? null : scope.ParentScope;
#pragma warning restore S1121
		}

		if (label == null && this.RootScope.RootLabels.TryGetValue(name, out label) == false)
		{
			label = Expression.Label(name);
			this.RootScope.RootLabels.Add(name, label);
		}

		return label;
	}

	/// <summary>
	/// A forward-referenced label is moved from RootLabels into this scope, so gotos compiled
	/// earlier already point at it. A brand-new label is rejected if any scope up to RootScope
	/// declares the same name.
	/// </summary>
	internal LabelTarget DeclareLabel(string name, Z.Expressions.CodeAnalysis.SyntaxNode node)
	{
		if (this.ScopeLabels.TryGetValue(name, out var label) == false)
		{
			if (this.RootScope.RootLabels.TryGetValue(name, out label))
			{
				this.RootScope.RootLabels.Remove(name);
				this.ScopeLabels.Add(name, label);
			}
			else
			{
				label = System.Linq.Expressions.Expression.Label(name);

				var scope = this;
				while (scope != null)
				{
					if (scope.ScopeLabels.ContainsKey(name))
					{
						// label has already been defined
						throw ErrorMessages.CreateError(string.Format("The label '{0}' shadows another label by the same name in a contained scope", name), node);
					}

					scope = scope == this.RootScope ? null : scope.ParentScope;
				}

				this.ScopeLabels.Add(name, label);
			}
		}

		return label;
	}

	/// <summary>
	/// With no pending flag, the RootScope label is reused, or created with LabelType. With a flag
	/// set, the label is always replaced: an untyped pending label takes the argument type, so
	/// HasPendingLabel with type int gives an int label, while a typed pending one takes LabelType.
	/// Both flags are then cleared.
	/// </summary>
	internal LabelTarget GetReturnLabelForType(System.Type? type = null)
	{
		if (this.RootScope.HasPendingLabel == false && this.RootScope.HasPendingTypedLabel == false)
		{
			if (this.RootScope.ReturnLabel == null)
			{
				this.RootScope.ReturnLabel = System.Linq.Expressions.Expression.Label(this.RootScope.LabelType);
			}
		}
		else
		{
			if (this.RootScope.HasPendingLabel)
			{
				this.RootScope.ReturnLabel = System.Linq.Expressions.Expression.Label(type);
			}
			else
			{
				this.RootScope.ReturnLabel = System.Linq.Expressions.Expression.Label(this.RootScope.LabelType);
			}

			this.RootScope.HasPendingLabel = false;
			this.RootScope.HasPendingTypedLabel = false;
		}

		return this.RootScope.ReturnLabel;
	}

	/// <summary>
	/// When none exists, a void label is created (Expression.Label() has void type). An existing
	/// label is returned whatever its type.
	/// </summary>
	internal LabelTarget GetOrCreateReturnLabel()
	{
		var label = this.RootScope.ReturnLabel;
		if (label == null)
		{
			label = this.RootScope.ReturnLabel = System.Linq.Expressions.Expression.Label();
		}

		return label;
	}

	/// <summary>
	/// Writes the private _type field through reflection, so the same LabelTarget object, already
	/// referenced by built jumps, changes type in place. This depends on the runtime's private
	/// field name.
	/// </summary>
	internal void SetLabelType(LabelTarget label, System.Type type)
	{
#pragma warning disable S3011
		var fieldType = typeof(LabelTarget).GetField("_type", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		fieldType.SetValue(label, type);
#pragma warning restore S3011
	}

	/// <summary>
	/// A null BreakLabel means no enclosing scope created one. Reading Value creates the label on
	/// the first break.
	/// </summary>
	internal LabelTarget GetBreakLabel(Z.Expressions.CodeAnalysis.SyntaxNode node = null)
	{
		if (BreakLabel == null)
		{
			throw node is not null
				? ErrorMessages.CreateErrorWithContext("Unexpected unresolved jump for keyword or operator \"{0}\" at position {1} near \"{2}\".", node)
				: new Exception("Unexpected unresolved jump");
		}

		return BreakLabel.Value;
	}

	internal LabelTarget GetContinueLabel(Z.Expressions.CodeAnalysis.SyntaxNode node = null)
	{
		if (continueLabel == null)
		{
			throw node is not null
				? ErrorMessages.CreateErrorWithContext("Unexpected unresolved jump for keyword or operator \"{0}\" at position {1} near \"{2}\".", node)
				: new Exception("Unexpected unresolved jump");
		}

		return continueLabel.Value;
	}

	/// <summary>
	/// continueLabel is null when no enclosing scope created one, and this then throws.
	/// </summary>
	internal bool IsContinueLabelCreated() => continueLabel.IsValueCreated;

	internal bool IsBreakLabelCreated() => BreakLabel.IsValueCreated;

	/// <summary>
	/// Locals and labels of the child are new, but RootScope and TopScope are shared, so returns,
	/// forward labels and options reach the same owners. For example, a loop body made with both
	/// flags true gets fresh labels, and an if scope made inside it with defaults reuses them, so a
	/// break in the if jumps out of the loop.
	/// </summary>
	internal ExpressionScope CreateChildScope(bool createBreakLabel = false, bool createContinueLabel = false)
	{
		var scope = new ExpressionScope { Kind = Kind };
		scope.BreakLabel = createBreakLabel ? new(() => Expression.Label()) : this.BreakLabel;
		scope.continueLabel = createContinueLabel ? new(() => Expression.Label()) : this.continueLabel;

		scope.RootScope = this.RootScope;
		scope.ParentScope = this;
		scope.TopScope = this.TopScope;

		return scope;
	}

	/// <summary>
	/// Same as a plain child scope, but with a different checked/unchecked Kind, for checked or
	/// unchecked blocks.
	/// </summary>
	internal ExpressionScope CreateScopeWithKind(Level kind)
	{
		var scope = CreateChildScope();
		scope.Kind = kind;
		return scope;
	}

	/// <summary>
	/// The new scope is its own RootScope, so return and goto labels stay inside it. IsBlockScope
	/// makes lookup consult its Parameters, and the copied label-type flags shape its first return
	/// label. Break and continue labels stay null, so a jump out of it throws.
	/// </summary>
	internal ExpressionScope CreateNestedScope()
	{
		var scope = new ExpressionScope { Kind = Kind, IsBlockScope = true };
		scope.ParentScope = this;
		scope.TopScope = this.TopScope;
		scope.LabelType = LabelType;
		scope.HasPendingTypedLabel = HasPendingTypedLabel;
		scope.HasPendingLabel = HasPendingLabel;

		scope.RootScope = scope;

		return scope;
	}

	/// <summary>
	/// Resolution order: defer to TopScope, follow AliasNames recursively, check AliasTypes, try
	/// Type.GetType with case-insensitivity taken from BindingFlags.IgnoreCase, retry with
	/// "System.", then try CompileTypes.
	/// </summary>
	internal bool TryResolveType(string alias, out System.Type? type)
	{
		if (this.TopScope != this)
		{
			return this.TopScope.TryResolveType(alias, out type);
		}

		type = null;
		System.String aliasName = null;

		if (type == null)
		{
			if (AliasNames.TryGetValue(alias, out aliasName))
			{
				return TryResolveType(aliasName, out type);
			}
		}

		if (type == null)
		{
			if (AliasTypes.TryGetValue(alias, out type) == false)
			{
				var throwOnError = false;
				var ignoreCase = (this.TopScope.BindingFlags & System.Reflection.BindingFlags.IgnoreCase) == System.Reflection.BindingFlags.IgnoreCase;

				type = System.Type.GetType(alias, throwOnError, ignoreCase);

				if (type == null)
				{
					if (UseSmartTypeResolution)
					{
						type = System.Type.GetType("System." + alias, throwOnError, ignoreCase);
					}
				}
			}

			// still not found in runtime scope
			if (type == null)
			{
				this.CompileTypes.TryGetValue(alias, out type);
			}
		}

		if (type != null)
		{
			var type2 = type;
			if ((this.UsedTypes != null) && (this.UsedTypes.Contains(type2) == false))
			{
				this.UsedTypes.Add(type2);
			}
		}

		return type != null;
	}

	/// <summary>
	/// Parent calls pass disableAlias true, so an alias is applied only once. The scope argument is
	/// the requesting scope; factory variables are created in its TopScope.
	/// </summary>
	public Expression GetValueExpressionOrNull(ExpressionScope scope, string name, bool disableAlias = false)
	{
		if (!disableAlias)
		{
			if (this.TopScope.AliasNames.TryGetValue(name, out var aliasName))
			{
				name = aliasName;
			}
		}

		Expression? result;
		
		// Within one scope, locals win over constants, then inner parameters, then cached factory
		// expressions.
		if (LocalVariables.TryGetValue(name, out var variable))
		{
			result = variable;
		}
		else if (this.Constants.TryGetValue(name, out var constant))
		{
			result = constant;
		}
		else if (this.InnerParameters.TryGetValue(name, out var innerParameter))
		{
			result = innerParameter;
		}
		else if (this.ExpressionValues.TryGetValue(name, out result))
		{
			// result have already been affected
		}
		else if (this.ParentScope == null)
		{
			// At the top, after Parameters, come a static field alias, then a property alias only
			// when the alias holds exactly one member and it is a non-indexed property, then
			// global expression aliases, then lazy member variables. Single throws if an alias
			// holds several fields.
			if (this.Parameters.TryGetValue(name, out var parameter))
			{
				result = parameter;
			}
			else
			{
				if (this.AliasStaticMembers.TryGetValue(name, out var item) && item.Any(i => i.Key is FieldInfo))
				{
					result = Expression.Field(null, (FieldInfo)item.Single(i => i.Key is FieldInfo).Key);
				}
				else if ((item is not null) && item.Keys.Count == 1 && Enumerable.Any<KeyValuePair<MemberInfo, byte>>(item, i => (i.Key is PropertyInfo p && p.GetIndexParameters().Length == 0)))
				{
					result = Expression.Property(null, (PropertyInfo)item.Single(i => (i.Key is PropertyInfo p && p.GetIndexParameters().Length == 0)).Key);
				}
				else if (AliasGlobalExpressionVariables.TryGetValue(name, out result) == false)
				{
					result = LazyVariables.TryGetValue(name, out var lazy) ? lazy.Value : null;
				}
			}
		}
		else
		{
			// Below the top, a block scope checks its own Parameters and a lazy scope answers from
			// its LazyVariables without climbing further; otherwise the lookup moves to the
			// parent.
			if (this.IsBlockScope && this.Parameters.TryGetValue(name, out var parameter))
			{
				// searching in the scope parameter
				result = parameter;
			}
			else if (this.IsLazyScope)
			{
				result = LazyVariables.TryGetValue(name, out var lazy) ? lazy.Value : null;
			}
			else
			{
				result = this.ParentScope.GetValueExpressionOrNull(scope, name, true);
			}
		}

		// The factory is skipped for names that alias a type or static member. A plain value
		// becomes a top-level variable typed by the value's runtime type, with its assignment
		// appended to TopScope.Expressions. CreateVariable throws if that name already exists.
		if (result == null)
		{
			if (!(this.TopScope.AliasTypes.ContainsKey(name) || this.TopScope.AliasStaticMembers.ContainsKey(name)))
			{
				if (scope.TopScope.VariableFactory != null)
				{
					VariableFactoryArgument argument;
					argument = new VariableFactoryArgument { Name = name };

					scope.TopScope.VariableFactory(argument);

					if (argument.IsHandled)
					{
						if (argument.IsExpressionValue)
						{
							result = (System.Linq.Expressions.Expression)argument.Value;

							this.TopScope.ExpressionValues.Add(argument.Name, result);
						}
						else
						{
							var expAssign = scope.TopScope.CreateVariable(argument.Value.GetType(), name);

							var assign = System.Linq.Expressions.Expression.Assign(
								expAssign,
								System.Linq.Expressions.Expression.Constant(argument.Value));

							scope.TopScope.Expressions.Add(assign);
							result = expAssign;
						}
					}
				}
			}
		}

		// Dynamic fallback, skipped when UseTypeBeforeDynamic is set and the name is an imported
		// alias type. Only inputs keyed with "{" whose type is ExpandoObject, dynamic or
		// MarshalByRef qualify, and the first one found is bound through a C# runtime binder
		// GetMember call site.
		if (result == null)
		{
			System.Type? tType = null;
			System.Runtime.CompilerServices.CallSiteBinder? member = null;

			var isImportedType = this.TopScope.UseTypeBeforeDynamic && this.TopScope.AliasTypes.TryGetValue(name, out tType);
			isImportedType = isImportedType ? BindingFlagsHelper.IsImportedType(tType, scope.TopScope.BindingFlags) : isImportedType;

			if (!isImportedType)
			{
				if (this.TopScope.LazyVariables.Count == 1 || this.TopScope.IncludeMemberFromAllParameters || (this.TopScope.LazyVariables.Count > 1 && this.TopScope.DynamicCount == 1))
				{
					foreach (var item in this.TopScope.LazyVariables)
					{
						if (item.Key.StartsWith("{"))
						{
							var val = item.Value.Value;
							if (val != null)
							{
								if (!(val.Type == typeof(ExpandoObject) || ConstantFolder.IsDynamicType(val.Type) ||
									val.Type.IsMarshalByRef))
								{
									continue;
								}

								member = Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, name, typeof(object),
								[
									CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.
									CSharpArgumentInfoFlags.None, null)
								]);
								this.TopScope.DynamicMemberNames.Add(name);

								result = TypeHelper.MakeDynamicUnary(member, typeof(object), val);

								// The key is the input key, then PreferedTypePrefixForFind, then
								// the member name. For example, "{0}" with name "Age" gives
								// "{0}DRALAVEL_expando_DRALAVELAge".
								if (this.TopScope.DynamicPreferedType.TryGetValue(item.Key + PreferedTypePrefixForFind + name, out var preferedType))
								{
									result = Expression.Convert(result, preferedType);
								}

								break;
							}
						}
					}
				}
			}

			// A second pass over top-level Parameters uses the same rules but applies no
			// preferred-type conversion.
			if (result == null)
			{
				System.Type? aliasType = null;

				var isImportedAliasType = this.TopScope.UseTypeBeforeDynamic && this.TopScope.AliasTypes.TryGetValue(name, out aliasType);
				isImportedAliasType = isImportedAliasType ? BindingFlagsHelper.IsImportedType(aliasType, scope.TopScope.BindingFlags) : isImportedAliasType;

				if (!isImportedAliasType)
				{
					if (this.TopScope.Parameters.Count == 1 || this.TopScope.IncludeMemberFromAllParameters)
					{
						foreach (var item in this.TopScope.Parameters)
						{
							if (item.Key.StartsWith("{"))
							{
								var parameterValue = item.Value;
								if (parameterValue != null)
								{
									if (!(parameterValue.Type == typeof(ExpandoObject) || ConstantFolder.IsDynamicType(parameterValue.Type) ||
										parameterValue.Type.IsMarshalByRef))
									{
										continue;
									}

									member = Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, name, typeof(object),
									[
										CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null)
									]);
									this.TopScope.DynamicMemberNames.Add(name);

									result = TypeHelper.MakeDynamicUnary(member, typeof(object), parameterValue);

									break;
								}
							}
						}
					}
				}
			}
		}

		return result;
	}

	/// <summary>
	/// A duplicate name replaces the entry with a Lazy that throws when read. Registration
	/// succeeds, but any use of the ambiguous name fails.
	/// </summary>
	public void CreateLazyVariable(string name, Lazy<Expression> lazy)
	{
		if (!this.LazyVariables.ContainsKey(name))
		{
			this.LazyVariables.Add(name, lazy);
		}
		else
		{
			lazy = new Lazy<Expression>(() => throw new Exception("Oops! The following variable name has already been registered: '" + name + "'"));
			this.LazyVariables[name] = lazy;
		}
	}

	/// <summary>
	/// Both keys point at the type, so a type Foo in namespace A is found as "A.Foo" or "Foo". A
	/// later type with the same short name overwrites the "Foo" entry.
	/// </summary>
	public void RegisterCompileType(System.Type type)
	{
		this.CompileTypes[type.FullName] = type;
		this.CompileTypes[type.Name] = type;
	}

	/// <summary>
	/// The conflict walk climbs every ParentScope, across nested roots, checking locals and
	/// constants but not parameters. The variable is added only to this scope.
	/// </summary>
	public System.Linq.Expressions.ParameterExpression CreateVariable(System.Type type, string name)
	{
		System.Linq.Expressions.ParameterExpression item = System.Linq.Expressions.Expression.Variable(type, name);

		var scope = this;
		while (scope != null)
		{
			if (scope.LocalVariables.ContainsKey(name) || scope.Constants.ContainsKey(name))
			{
				// variable or constant conflict
				throw new Exception($"A local or parameter named '{name}' cannot be declared in this scope because that name is used in an enclosing local scope to define a local or parameter");
			}

			scope = scope.ParentScope;
		}

		this.LocalVariables.Add(name, item);
		return item;
	}

	/// <summary>
	/// A fresh Guid string serves as the name.
	/// </summary>
	public System.Linq.Expressions.ParameterExpression CreateVariable(System.Type type) => this.CreateVariable(type, Guid.NewGuid().ToString());

	/// <summary>
	/// No conflict walk is done; Dictionary.Add throws ArgumentException on a name already in this
	/// scope.
	/// </summary>
	public System.Linq.Expressions.ParameterExpression CreateParameter(System.Type type, string name)
	{
		System.Linq.Expressions.ParameterExpression item = System.Linq.Expressions.Expression.Variable(type, name);
		this.Parameters.Add(name, item);
		return item;
	}

	public System.Linq.Expressions.ParameterExpression CreateParameter(System.Type type) => this.CreateParameter(type, Guid.NewGuid().ToString());

	/// <summary>
	/// Like CreateParameter, a duplicate name makes Add throw.
	/// </summary>
	public System.Linq.Expressions.ParameterExpression CreateInnerParameter(System.Type type, string name)
	{
		System.Linq.Expressions.ParameterExpression item = System.Linq.Expressions.Expression.Variable(type, name);
		this.InnerParameters.Add(name, item);
		return item;
	}

	public System.Linq.Expressions.ParameterExpression CreateInnerParameter(System.Type type) => this.CreateInnerParameter(type, Guid.NewGuid().ToString());

	/// <summary>
	/// Only types whose TypeCode is Object have their public non-indexed properties and fields
	/// exposed as bare-name lazy variables, and their methods recorded in InstanceMethods.
	/// memberNames can be shared across calls, so the first input to claim a name keeps it. A
	/// filter list must hold exactly one entry for memberType, or Single throws. Item2 excludes
	/// properties and fields, and Item3 excludes methods.
	/// </summary>
	public static void ResolzeLazyMember(ExpressionScope scope, string parameterName, System.Type memberType,
HashSet<string>? memberNames = null, List<Tuple<System.Type, HashSet<string>, HashSet<string>>> typeMemberMethodFilterList = null)
	{
		if (memberNames == null)
		{
			memberNames = new HashSet<string>();
		}

		// CreateLazyVariables
		if (Type.GetTypeCode(memberType) == TypeCode.Object)
		{
			var properties = memberType.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).Where(i => i.GetIndexParameters().Count() == 0).ToArray();
			var fields = memberType.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
			var methods = memberType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);

			if (typeMemberMethodFilterList != null)
			{
				var memberHashSets = typeMemberMethodFilterList.Single(i => i.Item1 == memberType);
				// filter
				properties = properties.Where(i => memberHashSets.Item2.Contains(i.Name) == false).ToList().ToArray();

				var lisFieldInfos = new List<FieldInfo>();
				// filter
				foreach (var item in fields)
				{
					if (memberHashSets.Item2.Contains(item.Name) == false)
					{
						lisFieldInfos.Add(item);
					}
				}

				var listMethodInfos = new List<MethodInfo>();
				// filter
				foreach (var item in methods)
				{
					if (memberHashSets.Item3.Contains(item.Name) == false)
					{
						listMethodInfos.Add(item);
					}
				}

				properties = properties.ToArray();
				fields = lisFieldInfos.ToArray();
				methods = listMethodInfos.ToArray();
			}

			foreach (var item in properties)
			{
				if (memberNames.Contains(item.Name) == false)
				{
					// The lookup of parameterName is deferred until first read, so that parameter
					// only needs to be registered by then. The built member access is cached by
					// the Lazy.
					scope.CreateLazyVariable(item.Name, new Lazy<Expression>(() => Expression.Property(scope.GetValueExpressionOrNull(scope, parameterName, false), item)));
					memberNames.Add(item.Name);
				}
			}

			foreach (var item in fields)
			{
				if (memberNames.Contains(item.Name) == false)
				{
					scope.CreateLazyVariable(item.Name, new Lazy<Expression>(() => Expression.Field(scope.GetValueExpressionOrNull(scope, parameterName, false), item)));
					memberNames.Add(item.Name);
				}
			}

			foreach (var item in methods)
			{
				// Dictionary.Add throws if the same MethodInfo was already recorded by an earlier
				// call.
				scope.InstanceMethods.Add(item, parameterName);
			}
		}
	}
}
