/*
 * Copies an EvalContext's settings into a new instance. Each alias, registration and assembly map
 * is rebuilt as a new ConcurrentDictionary from the source's current entries, so adding or
 * removing keys on the clone leaves the source's maps unchanged, and the reverse. Flags, the
 * default number type, the cache key prefix, limits, factories and the last compiled expression
 * are copied across by value or by reference.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Z.Expressions;

// EvalContextClone
public partial class EvalContext
{
    #region Methods

    /// <summary>
    /// The two factories go through Delegate.Clone, which gives a shallow copy: the clone calls the
    /// same methods on the same target objects, and a null factory stays null because of the ?.
    /// operator.
    /// </summary>
    public EvalContext Clone()
    {
        // Only the outer maps are new; the inner member and method sets, the per-Guid Dictionary
        // values, the tuples with their ZedParameterInfo lists and the constant expressions are
        // the same instances in both contexts, so changing one of them in place shows in both. The
        // rebuilt maps use the default key comparer, not any custom comparer the source map was
        // built with.
        var result = new EvalContext
        {
            AliasDictionaryGlobalVariables = new ConcurrentDictionary<Guid, Dictionary<string, object>>(AliasDictionaryGlobalVariables),
            AliasExtensionMethods = new ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>>(AliasExtensionMethods.Select(p => new KeyValuePair<string, ConcurrentDictionary<MethodInfo, byte>>(p.Key, p.Value))),
            AliasGlobalConstants = new ConcurrentDictionary<string, ConstantExpression>(AliasGlobalConstants),
            AliasGlobalVariables = new ConcurrentDictionary<string, object>(AliasGlobalVariables),
            AliasLocalVariables = new ConcurrentDictionary<string, object>(AliasLocalVariables),
            AliasMembers = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>(AliasMembers.Select(p => new KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>>(p.Key, p.Value))),
            AliasNames = new ConcurrentDictionary<string, string>(AliasNames),
            AliasStaticMembers = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>(AliasStaticMembers.Select(p => new KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>>(p.Key, p.Value))),
            AliasTypes = new ConcurrentDictionary<string, Type>(AliasTypes),
            AllowAddSubtractOperatorToCollection = AllowAddSubtractOperatorToCollection,
            AutoAddMissingTypeAssemblies = new ConcurrentDictionary<Assembly, Assembly>(AutoAddMissingTypeAssemblies),
            AutoAddMissingTypes = AutoAddMissingTypes,
            BindingFlags = BindingFlags,
            CacheKeyPrefix = CacheKeyPrefix,
            DefaultNumberType = DefaultNumberType,
            DisableAutoReplaceDictionaryKey = DisableAutoReplaceDictionaryKey,
            DisableDynamicResolution = DisableDynamicResolution,
            DisableMethodActionFuncCreation = DisableMethodActionFuncCreation,
            DynamicGetMemberMissingValueFactory = (Func<object, string, object>)DynamicGetMemberMissingValueFactory?.Clone(),
            ForceCharAsString = ForceCharAsString,
            ForceObjectAsDynamic = ForceObjectAsDynamic,
            ForceIncludeInstanceMethodFromParameter = ForceIncludeInstanceMethodFromParameter,
            IncludeMemberFromAllParameters = IncludeMemberFromAllParameters,
            InternalAddMethods = new ConcurrentDictionary<string, Tuple<Type, string, bool, List<Compiler.Shared.ZedParameterInfo>>>(InternalAddMethods.Select(p => new KeyValuePair<string, Tuple<Type, string, bool, List<Compiler.Shared.ZedParameterInfo>>>(p.Key, p.Value))),
            MaxLoopIteration = MaxLoopIteration == null ? null : MaxLoopIteration.Value,
            MemoryCacheEntryOptionsFactory = MemoryCacheEntryOptionsFactory,
            RetryAndThrowMissingTypes = RetryAndThrowMissingTypes,
            SafeMode = SafeMode,
            UseCache = UseCache,
            UseCaretForExponent = UseCaretForExponent,
            UseEqualsAssignmentAsEqualsOperator = UseEqualsAssignmentAsEqualsOperator,
            UseLocalCache = UseLocalCache,
            UseNonGenericAnonymousType = UseNonGenericAnonymousType,
            UseShortCacheKey = UseShortCacheKey,
            UseSmartExecuteParameterResolution = UseSmartExecuteParameterResolution,
            UseSmartTypeResolution = UseSmartTypeResolution,
            UseTypeBeforeDynamic = UseTypeBeforeDynamic,
            VariableFactory = (Action<VariableFactoryArgument>)VariableFactory?.Clone(),
            LastCompiledExpression = LastCompiledExpression,
            LastCompiledParameterExpressions = LastCompiledParameterExpressions,
            DisableConstantFolding = DisableConstantFolding,
            RegistrationVersion = RegistrationVersion,
        };

        // LastCompiledExpression, LastCompiledParameterExpressions and RegistrationVersion are
        // copied too, so the clone starts with the same last compilation and registration version
        // as its source.
        return result;
    }

    #endregion
}
