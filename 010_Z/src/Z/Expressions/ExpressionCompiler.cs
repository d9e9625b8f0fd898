using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp;

namespace Z.Expressions
{
    /// <summary>
    /// Turns C# text into a delegate: it declares the values the text may use, tokenizes and parses
    /// the text, builds the expression tree with the context's registrations, and compiles it.
    /// Compile keeps the delegates in the context's cache (EvalManager.Cache, or LocalCache).
    /// </summary>
    internal static class ExpressionCompiler
    {
        /// <summary>The prefix CollectExpandoTypes gives to the typed members of an ExpandoObject.</summary>
        private const string ExpandoPrefix = "zzzexpando;";

        /// <summary>The dictionary EvalLinq passes, and the prefix of the typed entries of that dictionary.</summary>
        private const string LinqDictionaryName = "zzzlinqdictzzz_";
        private const string LinqDictionaryKeyPrefix = "zzzlinqdictkeyzzz_";

        /// <summary>A number for each delegate a context hands to the compiler, for the cache key.</summary>
        private static readonly ConditionalWeakTable<Delegate, object> DelegateIds = new ConditionalWeakTable<Delegate, object>();
        private static long lastDelegateId;

        /// <summary>
        /// The delegate for the text, taken from the cache when UseCache is set and the same text
        /// was compiled before with the same value types, registrations and settings (with
        /// UseShortCacheKey, the same value types alone).
        /// </summary>
        internal static TDelegate Compile<TDelegate>(EvalContext context, string code, IDictionary<string, Type> parameterTypes, Type resultType, EvalCompilerParameterKind parameterKind, bool isLinq, bool includeMemberFromAllParameters, bool isInlineQueryable)
        {
            if (!context.UseCache)
                return CompileDelegate<TDelegate>(context, code, parameterTypes, resultType, parameterKind, isLinq, includeMemberFromAllParameters, isInlineQueryable);

            var cacheKey = context.CacheKeyPrefix + ";" + typeof(TDelegate).FullName + ";" + parameterKind + ";" + context.CustomCacheKey + ";"
                           + (context.UseShortCacheKey ? "" : string.Join(",", context.RegistrationVersion, DelegateId(context.VariableFactory), DelegateId(context.DynamicGetMemberMissingValueFactory), DelegateId(context.CustomCompile),
                               context.ForceCharAsString, context.UseEqualsAssignmentAsEqualsOperator, context.UseCaretForExponent, context.SafeMode, context.BindingFlags, context.DefaultNumberType, context.MaxLoopIteration,
                               context.DisableConstantFolding, context.DisableDynamicResolution, context.DisableMethodActionFuncCreation, context.AllowAddSubtractOperatorToCollection, context.UseTypeBeforeDynamic,
                               context.ForceObjectAsDynamic, context.ForceIncludeInstanceMethodFromParameter, context.UseSmartTypeResolution, context.UseNonGenericAnonymousType, context.IncludeMemberFromAllParameters) + ";")
                           + (parameterTypes == null ? "" : string.Join(";", parameterTypes.Select(x => x.Key + ":" + x.Value.FullName))) + ";" + code;

            if (context.GetVariable(cacheKey) is TDelegate cached)
                return cached;

            var compiled = CompileDelegate<TDelegate>(context, code, parameterTypes, resultType, parameterKind, isLinq, includeMemberFromAllParameters, isInlineQueryable);
            context.SetVariable(cacheKey, compiled);
            return compiled;
        }

        /// <summary>
        /// Compiles the text. parameterKind says how the delegate receives the values named in
        /// parameterTypes; the members of an object value become variables too. With
        /// isInlineQueryable, each value is read once into a variable before the text runs, so a
        /// query provider sees a captured variable instead of a dictionary lookup.
        /// </summary>
        internal static TDelegate CompileDelegate<TDelegate>(EvalContext context, string code, IDictionary<string, Type> parameterTypes, Type resultType, EvalCompilerParameterKind parameterKind, bool isLinq, bool includeMemberFromAllParameters, bool isInlineQueryable)
        {
            var options = new SyntaxParserOptions
            {
                ForceCharAsString = context.ForceCharAsString,
                UseEqualsAssignmentAsEqualsOperator = context.UseEqualsAssignmentAsEqualsOperator,
                UseCaretForExponent = context.UseCaretForExponent,
                AliasKeywords = context.AliasKeywords,
                AliasTypes = context.AliasTypes
            };

            // Names that are not identifiers ("first name") are replaced in the text by generated
            // ones; aliasNames maps a generated name back to the key of the value.
            var aliasNames = new Dictionary<string, string>();
            if (parameterTypes != null)
            {
                parameterTypes = new Dictionary<string, Type>(parameterTypes);
                VariableNameHelper.ResolveInvalidVariableName(parameterTypes, ref code, ref aliasNames, options);
            }

            var topScope = CreateTopScope(context, code, isLinq, includeMemberFromAllParameters);

            var lambdaParameters = new List<ParameterExpression>();
            ParameterExpression input = null;
            switch (parameterKind)
            {
                case EvalCompilerParameterKind.Dictionary:
                case EvalCompilerParameterKind.SingleDictionary:
                case EvalCompilerParameterKind.Linq:
                    input = Expression.Parameter(typeof(IDictionary), "dictionary");
                    lambdaParameters.Add(input);
                    break;
                case EvalCompilerParameterKind.Untyped:
                    input = Expression.Parameter(typeof(object), "parameters");
                    lambdaParameters.Add(input);
                    break;
            }

            var mainScope = topScope.CreateNestedScope();
            mainScope.LabelType = resultType;

            if (parameterTypes != null)
            {
                var memberNames = new HashSet<string>();
                var exposedTypes = new HashSet<Type>();

                foreach (var parameter in parameterTypes)
                {
                    var name = parameter.Key;
                    var type = parameter.Value;

                    if (name.StartsWith(ExpandoPrefix))
                    {
                        topScope.DynamicPreferedType[name.Substring(ExpandoPrefix.Length)] = type;
                        continue;
                    }

                    var key = aliasNames.TryGetValue(name, out var originalName) ? originalName : name;
                    Func<Expression> value;

                    if (name.StartsWith(LinqDictionaryKeyPrefix))
                    {
                        var entryKey = key.Substring(LinqDictionaryKeyPrefix.Length);
                        name = entryKey;
                        value = () => Expression.Convert(ReadEntry(Expression.Convert(ReadEntry(input, LinqDictionaryName), typeof(IDictionary)), entryKey), type);
                    }
                    else if (parameterKind == EvalCompilerParameterKind.Untyped || (parameterKind == EvalCompilerParameterKind.SingleDictionary && name == "{0}"))
                    {
                        // The single value itself, or with a dictionary, the dictionary itself.
                        value = () => Expression.Convert(input, type);
                    }
                    else
                    {
                        value = () => Expression.Convert(ReadEntry(input, key), type);
                    }

                    if (isInlineQueryable)
                    {
                        var variable = topScope.CreateVariable(type, Guid.NewGuid().ToString());
                        topScope.Expressions.Add(Expression.Assign(variable, value()));
                        topScope.CreateLazyVariable(name, new Lazy<Expression>(() => variable));
                    }
                    else
                    {
                        topScope.CreateLazyVariable(name, new Lazy<Expression>(value));
                    }

                    topScope.ResolveParameterDynamicCount(name, type);

                    // The members of a value given as an object can be used by name: "X + Y" with
                    // new { X, Y }. EvalLinq's source ("{1}") and a dictionary of values are not
                    // such values, and a type is exposed once.
                    if (name.StartsWith("{")
                        && (parameterKind == EvalCompilerParameterKind.Untyped || parameterKind == EvalCompilerParameterKind.Dictionary || (parameterKind == EvalCompilerParameterKind.Linq && name != "{1}"))
                        && exposedTypes.Add(type))
                    {
                        ExpressionScope.ResolzeLazyMember(topScope, name, type, memberNames);
                    }
                }
            }

            var root = SyntaxParser.Parse(options, code);
            ConstantFolder.BuildExpression(mainScope, root, null, false);
            var body = mainScope.CreateBody(true, resultType);

            var lambda = Expression.Lambda<TDelegate>(body, lambdaParameters);
            context.LastCompiledExpression = lambda;
            context.LastCompiledParameterExpressions = lambdaParameters;

            return context.CustomCompile != null ? (TDelegate)(object)context.CustomCompile(lambda) : lambda.Compile();
        }

        private static object DelegateId(Delegate value) => value == null ? null : DelegateIds.GetValue(value, _ => Interlocked.Increment(ref lastDelegateId));

        /// <summary>dictionary[key], read when the delegate runs.</summary>
        private static Expression ReadEntry(Expression dictionary, string key)
        {
            return Expression.Property(dictionary, "Item", Expression.Constant(key, typeof(object)));
        }

        /// <summary>
        /// The scope that holds the context's settings and registrations: types, aliases, members,
        /// extension methods, global constants and variables, and the methods the text defines.
        /// </summary>
        private static ExpressionScope CreateTopScope(EvalContext context, string code, bool isLinq, bool includeMemberFromAllParameters)
        {
            var scope = new ExpressionScope
            {
                OriginalCode = code,
                IsLinq = isLinq,
                SafeMode = context.SafeMode,
                BindingFlags = context.BindingFlags,
                UseCaretForExponent = context.UseCaretForExponent,
                AliasTypes = context.AliasTypes,
                AliasNames = context.AliasNames,
                AliasMembers = context.AliasMembers,
                AliasStaticMembers = context.AliasStaticMembers,
                AliasExtensionMethods = context.AliasExtensionMethods,
                AliasGlobalExpressionVariables = context.AliasGlobalExpressionVariables,
                AliasGlobalMethodVariables = context.AliasGlobalMethodVariables,
                TemporaryMethodTest = context.InternalAddMethods,
                VariableFactory = context.VariableFactory,
                DefaultNumberType = context.DefaultNumberType,
                MaxLoopIteration = context.MaxLoopIteration,
                DisableConstantFolding = context.DisableConstantFolding,
                DisableDynamicResolution = context.DisableDynamicResolution,
                DisableMethodActionFuncCreation = context.DisableMethodActionFuncCreation,
                AllowAddSubtractOperatorToCollection = context.AllowAddSubtractOperatorToCollection,
                UseTypeBeforeDynamic = context.UseTypeBeforeDynamic,
                ForceObjectAsDynamic = context.ForceObjectAsDynamic,
                ForceIncludeInstanceMethodFromParameter = context.ForceIncludeInstanceMethodFromParameter,
                UseSmartTypeResolution = context.UseSmartTypeResolution,
                UseNonGenericAnonymousType = context.UseNonGenericAnonymousType,
                IncludeMemberFromAllParameters = context.IncludeMemberFromAllParameters || includeMemberFromAllParameters,
                DynamicMemberNames = context.DynamicMemberNames ?? new List<string>(),
                DynamicGetMemberMissingValueFactory = context.DynamicGetMemberMissingValueFactory
            };
            scope.RootScope = scope;

            foreach (var constant in context.AliasGlobalConstants)
                scope.Constants[constant.Key] = constant.Value;

            foreach (var variable in context.AliasGlobalVariables)
                scope.Constants[variable.Key] = Expression.Constant(variable.Value);

            // Local variables can be assigned by the text; each starts with its registered value.
            foreach (var variable in context.AliasLocalVariables)
            {
                var type = variable.Value != null ? variable.Value.GetType() : typeof(object);
                scope.Expressions.Add(Expression.Assign(scope.CreateVariable(type, variable.Key), Expression.Constant(variable.Value, type)));
            }

            // The entries of a registered dictionary are read when the delegate runs, so later
            // changes to the dictionary are seen.
            foreach (var dictionary in context.AliasDictionaryGlobalVariables.Values)
            {
                foreach (var entry in dictionary)
                {
                    var type = entry.Value != null ? entry.Value.GetType() : typeof(object);
                    var key = entry.Key;
                    scope.CreateLazyVariable(key, new Lazy<Expression>(() => Expression.Convert(Expression.Property(Expression.Constant(dictionary), "Item", Expression.Constant(key)), type)));
                }
            }

            return scope;
        }
    }
}
