/*
 * Exposes the settings of the expression evaluation context as properties over backing fields, and
 * also provides its dispose logic and variable storage helpers. Most properties pass straight
 * through to a field. IsCaseSensitive instead maps onto the IgnoreCase bit of BindingFlags, so
 * both properties read and write the same state. Dispose clears the local cache and then sets the
 * collection properties and last-compiled results to null. GetVariable and SetVariable pick
 * between LocalCache and the shared EvalManager.Cache based on UseLocalCache, so both must see the
 * same setting for a value to be found again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.Caching.Memory;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions
{
    /// <summary>dynamic lambda expression builder/executor.</summary>
    public partial class EvalContext : IDisposable
    {
        #region AliasXXX

        /// <summary>Gets or sets.</summary>
        public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasMembers { get => aliasMembers; set => aliasMembers = value; }

        /// <summary>Gets or sets.</summary>
        public ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>> InternalAddMethods { get => internalAddMethods; set => internalAddMethods = value; }

        /// <summary>Gets or sets.</summary>
        public ConcurrentDictionary<string, Type> AliasTypes { get => aliasTypes; set => aliasTypes = value; }

        /// <summary>
        /// Concurrent dictionary keyed by assembly with an assembly value. Dispose sets it to null,
        /// so code that reads it after disposal gets null.
        /// </summary>
        public ConcurrentDictionary<Assembly, Assembly> AutoAddMissingTypeAssemblies { get => autoAddMissingTypeAssemblies; set => autoAddMissingTypeAssemblies = value; }

        #endregion

        /// <summary>Gets or sets.</summary>
        public List<Type> UsedTypes { get => usedTypes; set => usedTypes = value; }

        /// <summary>Gets or sets.</summary>
        public List<Type> MissingTypes { get => missingTypes; set => missingTypes = value; }

        /// <summary>Gets or sets.</summary>
        public Expression LastCompiledExpression { get => lastCompiledExpression; set => lastCompiledExpression = value; }

        /// <summary>Gets or sets.</summary>
        public List<ParameterExpression> LastCompiledParameterExpressions { get => lastCompiledParameterExpressions; set => lastCompiledParameterExpressions = value; }

        /// <summary>Gets or sets.</summary>
        public bool DisableConstantFolding { get => disableConstantFolding; set => disableConstantFolding = value; }

        /// <summary>
        /// <para>Gets or sets.</para>
        /// </summary>
        public BindingFlags BindingFlags { get => bindingFlags; set => bindingFlags = value; }

        /// <summary>
        /// Nullable, so leaving it unset is a different state from setting zero.
        /// </summary>
        public int? MaxLoopIteration { get => maxLoopIteration; set => maxLoopIteration = value; }

        /// <summary>Gets or sets.</summary>
        public bool IsCaseSensitive
        {
            // Derived from BindingFlags rather than stored on its own. With Public | Instance it
            // reads true; adding IgnoreCase makes it read false.
            get => !BindingFlags.HasFlag(BindingFlags.IgnoreCase);
            // Only the IgnoreCase bit is touched and all other flags stay as they were, so setting
            // this never resets flags set directly through BindingFlags.
            set
            {
                // True means case-sensitive, which requires IgnoreCase to be cleared.
                if (value)
                {
                    // The check makes the assignment a no-op when the bit is already clear, so
                    // BindingFlags is written only when the state actually changes.
                    if (BindingFlags.HasFlag(BindingFlags.IgnoreCase))
                        BindingFlags &= ~BindingFlags.IgnoreCase;
                }
                else
                {
                    // Mirror of the branch above: IgnoreCase is added only when it is not already
                    // present.
                    if (!BindingFlags.HasFlag(BindingFlags.IgnoreCase))
                        BindingFlags |= BindingFlags.IgnoreCase;
                }
            }
        }

        /// <summary>Gets or sets.</summary>
        public Func<LambdaExpression, Delegate> CustomCompile { get => customCompile; set => customCompile = value; }

        /// <summary>Gets or sets.</summary>
        public bool ForceIncludeInstanceMethodFromParameter { get => forceIncludeInstanceMethodFromParameter; set => forceIncludeInstanceMethodFromParameter = value; }

        /// <summary>Gets or sets.</summary>
        public string CacheKeyPrefix { get => cacheKeyPrefix; set => cacheKeyPrefix = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseCache { get => useCache; set => useCache = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseCaretForExponent { get => useCaretForExponent; set => useCaretForExponent = value; }

        /// <summary>Gets or sets.</summary>
        public bool RetryAndThrowMissingTypes { get => retryAndThrowMissingTypes; set => retryAndThrowMissingTypes = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseSmartTypeResolution { get => useSmartTypeResolution; set => useSmartTypeResolution = value; }

        /// <summary>Gets or sets.</summary>
        public bool AutoAddMissingTypes { get => autoAddMissingTypes; set => autoAddMissingTypes = value; }

        /// <summary>Gets or sets.</summary>
        public bool SafeMode { get => safeMode; set => safeMode = value; }

        /// <summary>Gets or sets.</summary>
        public bool DisableAutoReplaceDictionaryKey { get => disableAutoReplaceDictionaryKey; set => disableAutoReplaceDictionaryKey = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseTypeBeforeDynamic { get => useTypeBeforeDynamic; set => useTypeBeforeDynamic = value; }

        /// <summary>Gets or sets.</summary>
        public bool DisableDynamicResolution { get => disableDynamicResolution; set => disableDynamicResolution = value; }

        /// <summary>Gets or sets.</summary>
        public bool DisableMethodActionFuncCreation { get => disableMethodActionFuncCreation; set => disableMethodActionFuncCreation = value; }

        /// <summary>Gets or sets.</summary>
        public bool ForceObjectAsDynamic { get => forceObjectAsDynamic; set => forceObjectAsDynamic = value; }

        /// <summary>Gets or sets.</summary>
        public bool AllowAddSubtractOperatorToCollection { get => allowAddSubtractOperatorToCollection; set => allowAddSubtractOperatorToCollection = value; }

        /// <summary>Gets or sets.</summary>
        public bool ForceCharAsString { get => forceCharAsString; set => forceCharAsString = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseNonGenericAnonymousType { get => useNonGenericAnonymousType; set => useNonGenericAnonymousType = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseEqualsAssignmentAsEqualsOperator { get => useEqualsAssignmentAsEqualsOperator; set => useEqualsAssignmentAsEqualsOperator = value; }

        /// <summary>Gets or sets.</summary>
        public Func<Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions> MemoryCacheEntryOptionsFactory { get => cacheOptionsFactory; set => cacheOptionsFactory = value; }

        /// <summary>Gets or sets.</summary>
        public Func<object, string, object> DynamicGetMemberMissingValueFactory { get => dynamicGetMemberMissingValueFactory; set => dynamicGetMemberMissingValueFactory = value; }

        /// <summary>Gets or sets.</summary>
        public Action<VariableFactoryArgument> VariableFactory { get => variableFactory; set => variableFactory = value; }

        public DefaultNumberType DefaultNumberType { get => defaultNumberType; set => defaultNumberType = value; }

        /// <summary>
        /// Internal, so it can be set only from inside this assembly and is not part of the public
        /// configuration surface.
        /// </summary>
        internal string CustomCacheKey { get => customCacheKey; set => customCacheKey = value; }

        /// <summary>Gets or sets.</summary>
        public bool DisableAutoRegisterEntityFramework { get => disableAutoRegisterEntityFramework; set => disableAutoRegisterEntityFramework = value; }

        #region IDisposable

        /// <summary>Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.</summary>
        public void Dispose()
        {
            // Clear has to run before LocalCache is set to null two lines down; in the reverse
            // order this call would dereference null.
            LocalCache.Clear();
            // The fields are set to null rather than emptied, so any member that reads them after
            // Dispose sees null instead of an empty collection.
            AliasLocalVariables = null;
            InternalAddMethods = null;
            LocalCache = null;
            MissingTypes = null;
            AliasDictionaryGlobalVariables = null;
            AliasExtensionMethods = null;
            AutoAddMissingTypeAssemblies = null;
            AliasTypes = null;
            LastCompiledParameterExpressions = null;
            AliasGlobalConstants = null;
            LastCompiledExpression = null;
            AliasNames = null;
            AliasStaticMembers = null;
            AliasMembers = null;
            AliasGlobalVariables = null;
            AliasGlobalExpressionVariables = null;
        }

        #endregion

        /// <summary>
        /// Reads from the same store that SetVariable writes to, chosen by UseLocalCache. If
        /// UseLocalCache changes between the two calls, a stored value is looked up in the other
        /// store.
        /// </summary>
        internal object GetVariable(string key)
        {
            // The out variable is discarded on failure, so a missing local key returns the default
            // value of result rather than throwing.
            if (UseLocalCache) { LocalCache.TryGetValue(key, out object result); return result; }
            // A shared lookup, so entries written by other contexts that use the shared cache are
            // visible here too.
            return EvalManager.Cache.Get(key);
        }

        /// <summary>
        /// The two paths behave differently on a duplicate key. Locally, the latest value wins:
        /// setting x to 1 and then to 2 leaves 2. In the shared cache, the first value wins: the
        /// same calls leave 1.
        /// </summary>
        internal void SetVariable(string key, object value)
        {
            // The indexer assignment adds a new key or overwrites an existing one.
            if (UseLocalCache) { LocalCache[key] = value; return; }
            // MemoryCacheEntryOptionsFactory is invoked only when the key is absent, so each new
            // shared entry gets freshly built options. It must be non-null whenever this path adds
            // an entry.
            if (!EvalManager.Cache.TryGetValue(key, out object _)) EvalManager.Cache.Set(key, value, MemoryCacheEntryOptionsFactory());
        }
    }
}
