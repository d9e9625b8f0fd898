/*
 * Holds the compile-time state for one nesting level of a parsed script: variables, parameters,
 * constants, labels and the ordered statement list that CreateBody folds into a single expression.
 * Scopes form a tree. CreateChildScope shares the root's label tables and the parent's break and
 * continue labels, while CreateBlockScope starts a new root with its own labels.
 * GetValueExpressionOrNull resolves a name by walking from the current scope toward its parents.
 * It then falls back to global aliases, static members, the caller's variable factory and finally
 * a runtime-bound member read on a dynamic parameter. Alias tables and settings are read from the
 * global scope, so AliasNames, AliasTypes and AliasStaticMembers must be set there before any
 * lookup runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace Z.Expressions.CodeCompiler.CSharp;

/// <summary>
/// Class ExpressionScope.
/// </summary>
public class ExpressionScope
{
    #region Properties and Fields - Non-Public

    /// <summary>
    /// Target of return jumps. EnsureReturnLabel and GetReturnLabel always read and write
    /// rootScope.returnLabel, so this field is used on root scopes. On the main body, CreateBody
    /// places the label last.
    /// </summary>
    internal LabelTarget? returnLabel;
    /// <summary>
    /// Set by CreateBlockScope; lets GetValueExpressionOrNull find names in this scope's own
    /// parameters before falling through to the lazy or parent lookup.
    /// </summary>
    internal bool isBlockScope;
    /// <summary>
    /// When true, a name missing from the local tables is looked up only in this scope's
    /// lazyVariables, and the parent chain is never consulted.
    /// </summary>
    internal bool isLazyScope;
    internal ParameterExpression? scopeParameter;
    /// <summary>
    /// OverflowMode copied into every child and block scope; CreateScopeOfKind overrides it, and
    /// IsNotSecondKind and IsFirstKind test it.
    /// </summary>
    internal OverflowMode scopeKind;
    internal Type? scopeType;
    internal bool isLoopScope;
    internal bool isFunctionScope;
    /// <summary>
    /// Scope that owns the return label and the table of forward-referenced labels. Child scopes
    /// share their parent's root, and block scopes point to themselves. Label lookups stop climbing
    /// after checking this scope.
    /// </summary>
    internal ExpressionScope rootScope;
    internal ExpressionScope parentScope;
    /// <summary>
    /// Outermost scope: the constructor points it at the new instance itself, and every child and
    /// block scope copies it, so aliases, binding flags and options come from one object.
    /// </summary>
    internal ExpressionScope globalScope;
    /// <summary>
    /// These three fields steer EnsureReturnLabel. useTypedLabel builds the label from the caller's
    /// forced type, and forceNewLabel rebuilds it from labelType. Both flags are cleared after one
    /// use. Block scopes copy all three from their parent.
    /// </summary>
    internal Type? labelType;
    internal bool useTypedLabel;
    internal bool forceNewLabel;
    /// <summary>
    /// Lazy, so a label is only created when a break or continue actually asks for it. Children
    /// share the same Lazy instance unless CreateChildScope is told to make a fresh one.
    /// </summary>
    internal Lazy<LabelTarget>? breakLabel;
    private Lazy<LabelTarget>? continueLabel;

    /// <summary>
    /// Labels referenced by goto before their declaration, kept on the root; DeclareLabel moves an
    /// entry into localLabels so the earlier jumps and the declaration share one LabelTarget.
    /// </summary>
    internal Dictionary<string, LabelTarget> _labelsInParentScopes = new Dictionary<string, LabelTarget>();
    internal Dictionary<string, LabelTarget> localLabels = new Dictionary<string, LabelTarget>();
    /// <summary>
    /// Variables declared by this scope; CreateBody passes them to Expression.Block so they are in
    /// scope for every statement in Expressions.
    /// </summary>
    internal Dictionary<string, ParameterExpression> variables = new Dictionary<string, ParameterExpression>();
    /// <summary>
    /// Parameters are searched directly only on a scope without a parent and on block scopes; other
    /// scopes reach them through the parent chain.
    /// </summary>
    internal Dictionary<string, ParameterExpression> parameters = new Dictionary<string, ParameterExpression>();
    /// <summary>
    /// Checked at each level after variables and Constants, before expressionVariables.
    /// </summary>
    internal Dictionary<string, ParameterExpression> innerParameters = new Dictionary<string, ParameterExpression>();
    /// <summary>
    /// Names bound to prebuilt expressions; the variable factory path caches its expression results
    /// here on the global scope so a repeated lookup hits directly.
    /// </summary>
    internal Dictionary<string, Expression> expressionVariables = new Dictionary<string, Expression>();
    internal Dictionary<string, Type> localTypes = new Dictionary<string, Type>();
    /// <summary>
    /// Member expressions built on first lookup. Entries whose key starts with '{' are treated as
    /// parameter entries by the dynamic fallback in GetValueExpressionOrNull.
    /// </summary>
    internal Dictionary<string, Lazy<Expression>> lazyVariables = new Dictionary<string, Lazy<Expression>>();
    /// <summary>
    /// Filled by RegisterCompileType under both full and simple names; TryResolveType consults it
    /// only after aliases and Type.GetType fail.
    /// </summary>
    internal Dictionary<string, Type> compileTypes = new Dictionary<string, Type>();

    #endregion

    #region Properties and Fields - Public

    public bool SafeMode;

    public bool IsLinq;

    public string OriginalCode;

    public BindingFlags BindingFlags;

    public bool UseCaretForExponent;

    /// <summary>
    /// Checked right after variables during lookup, and CreateVariable rejects a new variable whose
    /// name matches a constant in this or any ancestor scope.
    /// </summary>
    public Dictionary<string, ConstantExpression> Constants = new Dictionary<string, ConstantExpression>();
    /// <summary>
    /// Statements of this scope in order. CreateBody turns them into the result, and the variable
    /// factory path appends assignments to the global scope's list.
    /// </summary>
    public List<Expression> Expressions = new List<Expression>();

    /// <summary>
    /// Maps each public method of an expanded parameter type to the parameter name it belongs to;
    /// filled by ResolzeLazyMemberPrivate.
    /// </summary>
    public Dictionary<MethodInfo, string> InstanceMethods = new Dictionary<MethodInfo, string>();

    /// <summary>
    /// Keyed by parameter key + PreferedTypePrefixForFind + member name; a hit converts the object
    /// result of a dynamic member read to the mapped type.
    /// </summary>
    public Dictionary<string, Type> DynamicPreferedType = new Dictionary<string, Type>();

    public ConcurrentDictionary<string, Tuple<Type, string, bool, List<Z.Expressions.Compiler.Shared.ZedParameterInfo>>> TemporaryMethodTest { get; set; }

    /// <summary>
    /// Called on the global scope for names that nothing else resolves; it marks the argument
    /// handled and supplies either an expression or a plain value.
    /// </summary>
    public Action<VariableFactoryArgument> VariableFactory { get; set; }

    public HashSet<Guid> GlobalVariableGuids { get; set; }

    public bool DisableDynamicResolution { get; set; }

    public bool AllowAddSubtractOperatorToCollection { get; set; }

    /// <summary>
    /// Separator placed between the parameter key and the member name when composing
    /// DynamicPreferedType keys.
    /// </summary>
    public static string PreferedTypePrefixForFind { get; set; } = "DRALAVEL_expando_DRALAVEL";

    public ConcurrentDictionary<string, Expression> AliasGlobalExpressionVariables { get; set; } = new ConcurrentDictionary<string, Expression>();

    public ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> AliasGlobalMethodVariables { get; set; } = new ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>>();

    public ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> AliasExtensionMethods { get; set; }

    public ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> AliasExtensionMethodsScope { get; set; } = new ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>>();

    public ConcurrentDictionary<string, string> AliasNames { get; set; }

    public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasStaticMembers { get; set; }

    public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasStaticMembersScope { get; set; } = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();

    public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasMembers { get; set; }

    public ConcurrentDictionary<string, Type> AliasTypes { get; set; }

    /// <summary>
    /// Optional; when non-null, TryResolveType adds every type it resolves, once.
    /// </summary>
    public HashSet<Type> UsedTypes { get; set; }

    /// <summary>
    /// Count of '{'-keyed parameters of dynamic, ExpandoObject or MarshalByRef type, raised by
    /// ResolveParameterDynamicCount. A value of 1 lets the lazy-variable dynamic fallback run even
    /// when several lazy variables exist.
    /// </summary>
    internal int DynamicCount { get; set; }

    /// <summary>
    /// Lets both dynamic fallbacks scan every parameter instead of only running when there is a
    /// single one.
    /// </summary>
    public bool IncludeMemberFromAllParameters { get; set; }

    /// <summary>
    /// Receives each name bound through a dynamic member read; it must be non-null on the global
    /// scope whenever that path is reached.
    /// </summary>
    public List<string> DynamicMemberNames { get; set; }

    /// <summary>
    /// When the name matches an alias type that BindingHelper allows, lookup returns null instead
    /// of binding the name as a dynamic member.
    /// </summary>
    public bool UseTypeBeforeDynamic { get; set; }

    public bool ForceObjectAsDynamic { get; set; }

    /// <summary>
    /// Makes TryResolveType retry a failed name with a "System." prefix, so "DateTime" resolves to
    /// System.DateTime.
    /// </summary>
    public bool UseSmartTypeResolution { get; set; } = true;

    public Func<object, string, object> DynamicGetMemberMissingValueFactory { get; set; }

    public DefaultNumberType DefaultNumberType { get; set; }

    public int? MaxLoopIteration { get; set; }

    internal bool IsNotSecondKind
    {
        get { return scopeKind != OverflowMode.Unchecked; }
    }

    internal bool IsFirstKind
    {
        get { return scopeKind == OverflowMode.Checked; }
    }

    #endregion

    /// <summary>
    /// A new scope is its own global scope. BindingFlags default to public, non-public and
    /// flattened hierarchy without IgnoreCase, so type lookups are case-sensitive unless a caller
    /// adds that flag.
    /// </summary>
    public ExpressionScope()
    {
        BindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
        globalScope = this;
    }

    #region Method

    /// <summary>
    /// Raises DynamicCount only when all of these hold: the key begins with '{', memberType is
    /// non-null, and memberType is ExpandoObject, a dynamic type per
    /// ExpressionBuilder.IsDynamicType, or MarshalByRef. For example, key "{p}" with ExpandoObject
    /// adds one, while key "p" adds nothing.
    /// </summary>
    public void ResolveParameterDynamicCount(string Key, Type memberType)
    {
        bool isKeyForParameterLambda = Key.StartsWith("{");
        bool isMemberTypesSpecified = memberType != null;
        bool isMemberTypeAbleToBeParameter = isMemberTypesSpecified && (memberType == typeof(ExpandoObject) || ExpressionBuilder.IsDynamicType(memberType) || memberType.IsMarshalByRef);

        if (isKeyForParameterLambda && isMemberTypesSpecified && isMemberTypeAbleToBeParameter)
            DynamicCount++;
    }

    /// <summary>
    /// Creates the body with labels.
    /// </summary>
    /// <returns>The created body.</returns>
    public Expression CreateBody(bool isMain = false, Type? tResult = null)
    {
        Expression expression;

        // For the main body, when the parent is the global scope, the global variables and
        // statements are pulled in and the statements are placed first. Initialisation added
        // there, such as by the variable factory, then runs before the body, and its variables are
        // declared in this block. A name present in both variable tables makes Dictionary.Add
        // throw.
        if (isMain)
        {
            if (parentScope != null && parentScope == globalScope)
            {
                if (parentScope.variables.Count > 0)
                {
                    foreach (var p in parentScope.variables)
                        variables.Add(p.Key, p.Value);
                }

                if (parentScope.Expressions.Count > 0)
                    Expressions.InsertRange(0, parentScope.Expressions);
            }

            // The return label goes last with a default of its type, so return jumps land at the
            // end and falling through yields that default.
            if (returnLabel != null)
            {
                var l = returnLabel;
                Expressions.Add(Expression.Label(l, Expression.Default(l.Type)));
            }
        }

        // Having any variables forces a block even for a single statement, because only
        // Expression.Block can declare them.
        if (variables != null && variables.Count > 0)
        {
            expression = Expression.Block(variables.Values, Expressions);
        }
        else if (Expressions.Count == 0)
        {
            expression = Expression.Empty();
        }
        else if (Expressions.Count == 1)
        {
            // A single statement is returned unwrapped, so the body's type is that statement's
            // type.
            expression = Expressions[0];
        }
        else
        {
            expression = Expression.Block(Expressions);
        }

        // Coerces the body to tResult. A void body gets a trailing constant holding
        // DefaultInstanceFactory's default for tResult. A block wanted as void is wrapped in a
        // void block to drop its value. Anything else, including a non-block wanted as void, goes
        // through ExpressionBuilder.ConvertExpression.
        if (tResult != null && expression.Type != tResult)
        {
            if (expression.Type == typeof(void))
            {
                expression = Expression.Block(expression, Expression.Constant(DefaultInstanceFactory.CreateDefaultValue(tResult), tResult));
            }
            else if (tResult == typeof(void) && expression is BlockExpression)
            {
                expression = Expression.Block(typeof(void), expression);
            }
            else
            {
                expression = ExpressionBuilder.ConvertExpression(expression, tResult);
            }
        }

        return expression;
    }

    #endregion

    #region Labels

    /// <summary>
    /// Searches localLabels from this scope up to and including the root, then the root's
    /// forward-reference table. If the name is still missing, it creates an unbound label in that
    /// table so a goto can precede its label; DeclareLabel later adopts that same LabelTarget.
    /// </summary>
    internal LabelTarget ResolveLabel(string name)
    {
        LabelTarget? target = null;
        var scope = this;
        while (scope != null)
        {
            // Resolves jumps in current scope
            if (scope.localLabels.TryGetValue(name, out target))
                break;
            // Stopping after the root keeps labels from resolving across a block scope's boundary.
            scope = scope == rootScope ? null : scope.parentScope;
        }

        if (target != null)
            return target;

        // Resolves jumps declared later in the scope
        if (rootScope._labelsInParentScopes.TryGetValue(name, out target))
            return target;

        target = Expression.Label(name);
        rootScope._labelsInParentScopes.Add(name, target);

        return target;
    }

    /// <summary>
    /// Returns an existing local label, or adopts a forward-referenced target so earlier gotos and
    /// this declaration share one LabelTarget. Only a brand-new label is checked against enclosing
    /// scopes up to the root, and shadowing raises a syntax error.
    /// </summary>
    internal LabelTarget DeclareLabel(string name, Z.Expressions.CodeAnalysis.SyntaxNode term)
    {
        LabelTarget label; // Label already resolved

        if (!localLabels.TryGetValue(name, out label))
        {
            if (rootScope._labelsInParentScopes.TryGetValue(name, out label))
            {
                // Once removed from the pending table, later ResolveLabel calls find the label
                // through localLabels instead.
                rootScope._labelsInParentScopes.Remove(name);
                localLabels.Add(name, label);
            }
            else
            {
                label = Expression.Label(name);

                // first check to make sure this label hasnt already been defined
                var scope = this;
                while (scope != null)
                {
                    if (scope.localLabels.ContainsKey(name))
                        throw ExpressionErrors.CreateSyntaxError(string.Format("The label '{0}' shadows another label by the same name in a contained scope", name), term);

                    scope = scope == rootScope ? null : scope.parentScope;
                }

                localLabels.Add(name, label);
            }
        }

        return label;
    }

    /// <summary>
    /// Works only on the root. A pending useTypedLabel or forceNewLabel replaces any existing
    /// return label once, typed by forcedType or labelType, and clears both flags. Otherwise an
    /// existing label is kept, and one is made only if none exists. For example, with useTypedLabel
    /// set and forcedType int, the root gets a new int label and the next call reuses it.
    /// </summary>
    internal LabelTarget EnsureReturnLabel(Type? forcedType = null)
    {
        if (rootScope.useTypedLabel || rootScope.forceNewLabel)
        {
            if (rootScope.useTypedLabel)
                rootScope.returnLabel = Expression.Label(forcedType);
            else
                rootScope.returnLabel = Expression.Label(rootScope.labelType);

            rootScope.useTypedLabel = false;
            rootScope.forceNewLabel = false;
        }
        else if (rootScope.returnLabel == null)
        {
            rootScope.returnLabel = Expression.Label(rootScope.labelType);
        }

        return rootScope.returnLabel;
    }

    /// <summary>
    /// Returns the root's return label, creating a void one if none exists yet; unlike
    /// EnsureReturnLabel it ignores labelType and both flags.
    /// </summary>
    internal LabelTarget GetReturnLabel()
    {
        return rootScope.returnLabel ?? (rootScope.returnLabel = Expression.Label());
    }

    /// <summary>
    /// Retypes an existing LabelTarget in place by writing the field named "_type" through
    /// reflection. The same object, and any expression already holding it, takes the new type.
    /// </summary>
    internal void SetLabelType(LabelTarget label, Type type)
    {
        typeof(LabelTarget).GetField("_type", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(label, type);
    }

    /// <summary>
    /// Get the break label for the current scope.
    /// </summary>
    /// <returns>The required label.</returns>
    internal LabelTarget GetBreakLabel(Z.Expressions.CodeAnalysis.SyntaxNode? term = null)
    {
        // A null breakLabel means no enclosing scope was created with a break label, so the jump
        // is reported as a syntax error. With a term, the message includes its keyword, position
        // and nearby text.
        if (breakLabel == null)
        {
            if (term == null)
                throw new Exception("Unexpected unresolved jump");
            else
                throw ExpressionErrors.CreateFormattedSyntaxError("Unexpected unresolved jump for keyword or operator \"{0}\" at position {1} near \"{2}\".", term);
        }

        // Reading Value creates the label on first use; that creation is what HasBreakLabel
        // reports.
        return breakLabel.Value;
    }

    /// <summary>
    /// Get the continue label for the current scope.
    /// </summary>
    /// <returns>The required label.</returns>
    internal LabelTarget GetContinueLabel(Z.Expressions.CodeAnalysis.SyntaxNode? term = null)
    {
        if (continueLabel == null)
        {
            if (term == null)
                throw new Exception("Unexpected unresolved jump");
            else
                throw ExpressionErrors.CreateFormattedSyntaxError("Unexpected unresolved jump for keyword or operator \"{0}\" at position {1} near \"{2}\".", term);
        }

        return continueLabel.Value;
    }

    /// <summary>
    /// Becomes true once some scope sharing this Lazy has called GetContinueLabel, since only that
    /// method reads the value of this private field.
    /// </summary>
    internal bool HasContinueLabel()
    {
        return continueLabel.IsValueCreated;
    }

    internal bool HasBreakLabel()
    {
        return breakLabel.IsValueCreated;
    }

    #endregion

    #region Scopes

    /// <summary>
    /// The child shares root, global scope and overflow mode. It reuses the parent's break and
    /// continue Lazy objects, so a break in nested blocks targets the enclosing construct, unless
    /// fresh ones are requested. Variables, constants and statements start empty and belong to the
    /// child.
    /// </summary>
    internal ExpressionScope CreateChildScope(bool createBreakLabel = false, bool createContinueLabel = false)
    {
        ExpressionScope scope = new ExpressionScope
        {
            scopeKind = scopeKind,
            breakLabel = createBreakLabel ? new Lazy<LabelTarget>(() => Expression.Label()) : breakLabel,
            continueLabel = createContinueLabel ? new Lazy<LabelTarget>(() => Expression.Label()) : continueLabel,
            rootScope = rootScope,
            parentScope = this,
            globalScope = globalScope
        };

        return scope;
    }

    /// <summary>
    /// Same labels and sharing as a plain child scope; only the overflow mode differs.
    /// </summary>
    internal ExpressionScope CreateScopeOfKind(OverflowMode kind)
    {
        ExpressionScope scope = CreateChildScope(false, false);
        scope.scopeKind = kind;
        return scope;
    }

    /// <summary>
    /// Starts a new root, so labels, the return label and forward references are isolated from the
    /// parent, while the return-label settings are copied. Break and continue labels are not
    /// inherited, so GetBreakLabel inside it throws until a child creates one.
    /// </summary>
    internal ExpressionScope CreateBlockScope()
    {
        ExpressionScope scope = new ExpressionScope
        {
            scopeKind = scopeKind,
            isBlockScope = true,
            parentScope = this,
            globalScope = globalScope,
            labelType = labelType,
            forceNewLabel = forceNewLabel,
            useTypedLabel = useTypedLabel
        };
        // Set after the initializer because an object initializer cannot refer to the object being
        // built.
        scope.rootScope = scope;

        return scope;
    }

    /// <summary>
    /// Resolves a type by its alias, its name or a registered compile type.
    /// </summary>
    /// <param name="name">The name of the type or alias</param>
    /// <param name="type">The resolved type, <c>null</c> otherwise.</param>
    /// <returns><c>true</c> if the type was resolved.</returns>
    internal bool TryResolveType(string name, out Type? type)
    {
        // Always resolves on the global scope, where the alias tables and compileTypes live.
        if (globalScope != this)
            return globalScope.TryResolveType(name, out type);

        type = null;

        // An alias is replaced by its target name and resolved again, so a chain of aliases is
        // followed recursively.
        if (AliasNames.TryGetValue(name, out string? originalName))
            return TryResolveType(originalName, out type);

        if (!AliasTypes.TryGetValue(name, out type))
        {
            // IgnoreCase in the global binding flags makes both Type.GetType attempts
            // case-insensitive; a null result just moves on to the next source.
            bool ignoreCase = (globalScope.BindingFlags & BindingFlags.IgnoreCase) == BindingFlags.IgnoreCase;
            type = Type.GetType(name, false, ignoreCase);

            if (type == null && UseSmartTypeResolution)
                type = Type.GetType("System." + name, false, ignoreCase);
        }

        if (type == null)
            compileTypes.TryGetValue(name, out type);

        // keep track of usage to help optimize type loading at runtime
        if (type != null && UsedTypes != null && !UsedTypes.Contains(type))
            UsedTypes.Add(type);

        return type != null;
    }

    #endregion

    #region Variables

    /// <summary>
    /// Get's a value expression for a known symbol, either declared on the current scope or provided by the variable factory
    /// </summary>
    /// <param name="scope">The current expression scope</param>
    /// <param name="name">The name of the variable or alias</param>
    /// <param name="disableAlias">used to pass further the disableAlias flag.</param>
    /// <returns>Expression on success, <c>null</c> otherwise.</returns>
    public Expression? GetValueExpressionOrNull(ExpressionScope scope, string name, bool disableAlias = false)
    {
        // The alias is substituted once here; the recursive call to the parent passes disableAlias
        // true so the already-substituted name is not aliased again.
        if (!disableAlias && globalScope.AliasNames.TryGetValue(name, out string? originalName))
            name = originalName;

        Expression? valueExpression;
        ParameterExpression? parameter;
        ConstantExpression? constant;
        Lazy<Expression>? lazy;
        ConcurrentDictionary<MemberInfo, byte>? staticMembers;

        // Per-scope order is variables, Constants, innerParameters, then expressionVariables. The
        // first hit wins, so an inner variable hides an outer one of the same name.
        if (variables.TryGetValue(name, out parameter))
        {
            valueExpression = parameter;
        }
        else if (Constants.TryGetValue(name, out constant))
        {
            valueExpression = constant;
        }
        else if (innerParameters.TryGetValue(name, out parameter))
        {
            valueExpression = parameter;
        }
        else if (!expressionVariables.TryGetValue(name, out valueExpression))
        {
            // Only a scope without a parent consults parameters, static alias members, global
            // alias expressions and lazy members.
            if (parentScope == null)
            {
                if (parameters.TryGetValue(name, out parameter))
                {
                    valueExpression = parameter;
                }
                else if (AliasStaticMembers.TryGetValue(name, out staticMembers) && staticMembers.Any(p => p.Key is FieldInfo))
                {
                    var create = staticMembers.Single(p => p.Key is FieldInfo);

                    FieldInfo field = (FieldInfo)create.Key;
                    valueExpression = Expression.Field(null, field);
                }
                else if (staticMembers != null && staticMembers.Keys.Count == 1 && staticMembers.Any(p => p.Key is PropertyInfo info && info.GetIndexParameters().Length == 0))
                {
                    var create = staticMembers.Single(p => p.Key is PropertyInfo info && info.GetIndexParameters().Length == 0);
                    PropertyInfo property = (PropertyInfo)create.Key;
                    valueExpression = Expression.Property(null, property);
                }
                else if (!AliasGlobalExpressionVariables.TryGetValue(name, out valueExpression))
                {
                    // Lazy member expressions are built on this first lookup; a name registered
                    // twice throws here, as arranged by CreateLazyVariable.
                    valueExpression = lazyVariables.TryGetValue(name, out lazy) ? lazy.Value : null;
                }
            }
            else if (isBlockScope && parameters.TryGetValue(name, out parameter))
            {
                valueExpression = parameter;
            }
            else if (isLazyScope)
            {
                valueExpression = lazyVariables.TryGetValue(name, out lazy) ? lazy.Value : null;
            }
            else
            {
                // The original scope is passed along so the variable factory and binding flags
                // come from its global scope.
                valueExpression = parentScope.GetValueExpressionOrNull(scope, name, true);
            }
        }

        // Variable factory fallback, skipped for alias types and alias static members. A handled
        // expression is cached in the global expressionVariables. Any other value becomes a global
        // variable of the value's runtime type, assigned from a constant in the global statements
        // that CreateBody(isMain) places first. For example, 5 for "x" gives an Int32 variable x
        // and the assignment x = 5.
        if (valueExpression == null)
        {
            if (!(globalScope.AliasTypes.ContainsKey(name) || globalScope.AliasStaticMembers.ContainsKey(name)) && scope.globalScope.VariableFactory != null)
            {
                VariableFactoryArgument args = new VariableFactoryArgument { Name = name };
                scope.globalScope.VariableFactory(args);
                if (args.IsHandled)
                {
                    if (args.IsExpressionValue)
                    {
                        valueExpression = (Expression)args.Value;
                        globalScope.expressionVariables.Add(args.Name, valueExpression);
                    }
                    else
                    {
                        ParameterExpression p = scope.globalScope.CreateVariable(args.Value.GetType(), name);
                        var assignExpression = Expression.Assign(p, Expression.Constant(args.Value));
                        scope.globalScope.Expressions.Add(assignExpression);
                        valueExpression = p;
                    }
                }
            }
        }

        // First dynamic fallback, over lazy variables. It runs with exactly one lazy variable,
        // with IncludeMemberFromAllParameters, or with several when DynamicCount is 1. The first
        // '{'-keyed entry of ExpandoObject, dynamic or MarshalByRef type turns the name into a
        // runtime-bound member get returning object.
        if (valueExpression == null)
        {
            Type? dynamicType = null;
            bool isDefinedFunctions = globalScope.UseTypeBeforeDynamic && globalScope.AliasTypes.TryGetValue(name, out dynamicType);
            isDefinedFunctions = isDefinedFunctions ? BindingHelper.IsTypeAllowed(dynamicType, scope.globalScope.BindingFlags) : isDefinedFunctions;
            if (!isDefinedFunctions)
            {
                if (globalScope.lazyVariables.Count == 1 || globalScope.IncludeMemberFromAllParameters || globalScope.lazyVariables.Count > 1 && globalScope.DynamicCount == 1)
                {
                    foreach (var lazyParameter in globalScope.lazyVariables)
                    {
                        if (lazyParameter.Key.StartsWith("{"))
                        {
                            var parameterExpression = lazyParameter.Value.Value;
                            if (parameterExpression != null)
                            {
                                if (parameterExpression.Type == typeof(ExpandoObject) || ExpressionBuilder.IsDynamicType(parameterExpression.Type) || parameterExpression.Type.IsMarshalByRef)
                                {
                                    CallSiteBinder getMemberBinder = Microsoft.CSharp.RuntimeBinder.Binder.GetMember(CSharpBinderFlags.None,
                                      name, typeof(object), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });

                                    globalScope.DynamicMemberNames.Add(name);
                                    valueExpression = TypeExtensions.CreateDynamic(getMemberBinder, typeof(object), parameterExpression);

                                    // A preferred type registered for this parameter key and
                                    // member name converts the object result. For member "Age" the
                                    // key is the parameter key + PreferedTypePrefixForFind +
                                    // "Age".
                                    if (globalScope.DynamicPreferedType.TryGetValue(lazyParameter.Key + PreferedTypePrefixForFind + name, out Type? t))
                                        valueExpression = Expression.Convert(valueExpression, t);

                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        if (valueExpression != null)
            return valueExpression;

        // valueExpression is null here, so an allowed alias type with UseTypeBeforeDynamic makes
        // the method return null rather than bind a dynamic member.
        Type? aliasType = null;
        bool isDefinedType = globalScope.UseTypeBeforeDynamic && globalScope.AliasTypes.TryGetValue(name, out aliasType);
        isDefinedType = isDefinedType ? BindingHelper.IsTypeAllowed(aliasType, scope.globalScope.BindingFlags) : isDefinedType;
        if (isDefinedType)
            return valueExpression;

        // Second dynamic fallback, over the global parameters themselves. It is taken when there
        // is exactly one parameter or IncludeMemberFromAllParameters is set, and unlike the first
        // it applies no preferred-type conversion.
        if (globalScope.parameters.Count == 1 || globalScope.IncludeMemberFromAllParameters)
        {
            foreach (var globalParameter in globalScope.parameters)
            {
                if (globalParameter.Key.StartsWith("{"))
                {
                    var parameterExpression = globalParameter.Value;
                    if (parameterExpression != null)
                    {
                        if (parameterExpression.Type == typeof(ExpandoObject) || ExpressionBuilder.IsDynamicType(parameterExpression.Type) || parameterExpression.Type.IsMarshalByRef)
                        {
                            CallSiteBinder getMemberBinder = Microsoft.CSharp.RuntimeBinder.Binder.GetMember(CSharpBinderFlags.None,
                              name, typeof(object), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });

                            globalScope.DynamicMemberNames.Add(name);
                            valueExpression = TypeExtensions.CreateDynamic(getMemberBinder, typeof(object), parameterExpression);
                            break;
                        }
                    }
                }
            }
        }

        return valueExpression;
    }

    /// <summary>
    /// A second registration of a name replaces the entry with a Lazy that throws when evaluated,
    /// so the clash surfaces only if the script actually uses that name. For example, two separate
    /// expansions both registering "Id" make a lookup of "Id" throw.
    /// </summary>
    public void CreateLazyVariable(string name, Lazy<Expression> lazy)
    {
        if (lazyVariables.ContainsKey(name))
        {
            lazy = new Lazy<Expression>(() => throw new Exception("Oops! The following variable name has already been registered: '" + name + "'"));
            lazyVariables[name] = lazy;
            return;
        }

        lazyVariables.Add(name, lazy);
    }

    /// <summary>
    /// Registers a compile time available type to be used in a script
    /// </summary>
    /// <param name="type">The runtime type to register</param>
    public void RegisterCompileType(Type type)
    {
        // Registered under both names so a script can write either; a later type with the same
        // simple name overwrites the earlier entry.
        compileTypes[type.FullName] = type;
        compileTypes[type.Name] = type;
    }

    /// <summary>
    /// Creates a variable on the current scope
    /// </summary>
    /// <param name="type">The type of the variable</param>
    /// <param name="name">The name of the variable</param>
    /// <returns>A parameter expression</returns>
    public ParameterExpression CreateVariable(Type type, string name)
    {
        // Walks every ancestor, not stopping at the root, and throws if any has a variable or
        // constant with this name. The new variable is owned by this scope and declared by its
        // CreateBody block.
        ParameterExpression p1 = Expression.Variable(type, name);

        ExpressionScope? scope = this;
        while (scope != null)
        {
            if (scope.variables.ContainsKey(name) || scope.Constants.ContainsKey(name))
                throw new Exception($"A local or parameter named '{name}' cannot be declared in this scope because that name is used in an enclosing local scope to define a local or parameter");
            scope = scope.parentScope;
        }

        variables.Add(name, p1);
        return p1;
    }

    /// <summary>
    /// Names the variable with a new GUID string, whose hyphens keep it apart from plain script
    /// identifiers.
    /// </summary>
    public ParameterExpression CreateVariable(Type type)
    {
        return CreateVariable(type, Guid.NewGuid().ToString());
    }

    /// <summary>
    /// No shadowing check here, unlike CreateVariable; a duplicate name in this scope throws from
    /// Dictionary.Add.
    /// </summary>
    public ParameterExpression CreateParameter(Type type, string name)
    {
        ParameterExpression p1 = Expression.Variable(type, name);
        parameters.Add(name, p1);
        return p1;
    }

    public ParameterExpression CreateParameter(Type type)
    {
        return CreateParameter(type, Guid.NewGuid().ToString());
    }

    /// <summary>
    /// Found by lookup at this scope level before expressionVariables; a duplicate name in this
    /// scope throws from Dictionary.Add.
    /// </summary>
    public ParameterExpression CreateInnerParameter(Type type, string name)
    {
        ParameterExpression p1 = Expression.Variable(type, name);
        innerParameters.Add(name, p1);
        return p1;
    }

    public ParameterExpression CreateInnerParameter(Type type)
    {
        return CreateInnerParameter(type, Guid.NewGuid().ToString());
    }

    #endregion

    #region Call Method

    public static void ResolzeLazyMember(ExpressionScope scope, string parameterName, Type memberType,
      HashSet<string>? memberNames = null, List<Tuple<Type, HashSet<string>, HashSet<string>>> typeMemberMethodFilterList = null)
    {
        ResolzeLazyMemberPrivate(scope, parameterName, memberType, memberNames, typeMemberMethodFilterList);
    }

    /// <summary>
    /// Exposes a parameter's members as bare names. Each public non-indexed property and each
    /// public field, instance or static and including inherited ones, becomes a lazy variable. That
    /// variable reads the member from whatever parameterName resolves to. Each public method is
    /// mapped to parameterName in InstanceMethods, and memberNames carries names already taken, so
    /// the first claimant keeps a name.
    /// </summary>
    private static void ResolzeLazyMemberPrivate(ExpressionScope scope, string parameterName, Type memberType,
      HashSet<string>? memberNames = null, List<Tuple<Type, HashSet<string>, HashSet<string>>> typeMemberMethodFilterList = null)
    {
        if (memberNames == null)
            memberNames = new HashSet<string>();

        // Only types whose code is TypeCode.Object are expanded; any other type adds no lazy
        // variables or methods.
        if (TypeExtensions.GetTypeCode(memberType) != TypeCode.Object)
            return;

        var p1s = memberType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy)
          .Where(p => p.GetIndexParameters().Count() == 0).ToArray();

        var f1s = memberType.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
        var m1s = memberType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);

        // keep only the members listed in the filter of the given type.
        if (typeMemberMethodFilterList != null)
        {
            // The filter list must hold exactly one entry for memberType, or Single throws. Item2
            // lists the allowed property and field names, and Item3 the allowed method names.
            var filter = typeMemberMethodFilterList.Single(p => p.Item1 == memberType);
            var p1sc = new List<PropertyInfo>();
            var f1sc = new List<FieldInfo>();
            var m1sc = new List<MethodInfo>();

            foreach (var p in p1s) if (filter.Item2.Contains(p.Name)) p1sc.Add(p);
            foreach (var f in f1s) if (filter.Item2.Contains(f.Name)) f1sc.Add(f);
            foreach (var m in m1s) if (filter.Item3.Contains(m.Name)) m1sc.Add(m);

            p1s = p1sc.ToArray();
            f1s = f1sc.ToArray();
            m1s = m1sc.ToArray();
        }

        foreach (PropertyInfo p1 in p1s)
        {
            if (!memberNames.Contains(p1.Name))
            {
                // parameterName is looked up when the lazy is first evaluated, not now, so the
                // parameter may be registered after this call.
                scope.CreateLazyVariable(p1.Name, new Lazy<Expression>(() => Expression.Property(scope.GetValueExpressionOrNull(scope, parameterName, false), p1)));
                memberNames.Add(p1.Name);
            }
        }

        foreach (FieldInfo f1 in f1s)
        {
            if (!memberNames.Contains(f1.Name))
            {
                scope.CreateLazyVariable(f1.Name, new Lazy<Expression>(() => Expression.Field(scope.GetValueExpressionOrNull(scope, parameterName, false), f1)));
                memberNames.Add(f1.Name);
            }
        }

        // InstanceMethods.Add throws if the same MethodInfo is already mapped, for example when
        // two parameters of one type are expanded into the same scope.
        foreach (MethodInfo method in m1s)
            scope.InstanceMethods.Add(method, parameterName);
    }

    #endregion
}
