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
        public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasMembers { get => pp; set => pp = value; }

        /// <summary>Gets or sets.</summary>
        public ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>> InternalAddMethods { get => pq; set => pq = value; }

        /// <summary>Gets or sets.</summary>
        public ConcurrentDictionary<string, Type> AliasTypes { get => pr; set => pr = value; }

        public ConcurrentDictionary<Assembly, Assembly> AutoAddMissingTypeAssemblies { get => ps; set => ps = value; }

        #endregion

        /// <summary>Gets or sets.</summary>
        public List<Type> UsedTypes { get => pt; set => pt = value; }

        /// <summary>Gets or sets.</summary>
        public List<Type> MissingTypes { get => pu; set => pu = value; }

        /// <summary>Gets or sets.</summary>
        public Expression LastCompiledExpression { get => pv; set => pv = value; }

        /// <summary>Gets or sets.</summary>
        public List<ParameterExpression> LastCompiledParameterExpressions { get => pw; set => pw = value; }

        /// <summary>Gets or sets.</summary>
        public bool DisableConstantFolding { get => px; set => px = value; }

        /// <summary>
        /// <para>Gets or sets.</para>
        /// </summary>
        public BindingFlags BindingFlags { get => py; set => py = value; }

        public int? MaxLoopIteration { get => pz; set => pz = value; }

        /// <summary>Gets or sets.</summary>
        public bool IsCaseSensitive
        {
            // Case sensitivity has no backing field of its own. It is read from, and written to,
            // the IgnoreCase bit of BindingFlags, so setting BindingFlags directly also changes
            // this value.
            get => !BindingFlags.HasFlag(BindingFlags.IgnoreCase);
            set
            {
                // Only the IgnoreCase bit is added or removed. Every other binding flag keeps its
                // current value.
                if (value)
                {
                    if (BindingFlags.HasFlag(BindingFlags.IgnoreCase))
                        BindingFlags &= ~BindingFlags.IgnoreCase;
                }
                else
                {
                    if (!BindingFlags.HasFlag(BindingFlags.IgnoreCase))
                        BindingFlags |= BindingFlags.IgnoreCase;
                }
            }
        }

        /// <summary>Gets or sets.</summary>
        public Func<LambdaExpression, Delegate> CustomCompile { get => qa; set => qa = value; }

        /// <summary>Gets or sets.</summary>
        public bool ForceIncludeInstanceMethodFromParameter { get => qb; set => qb = value; }

        /// <summary>Gets or sets.</summary>
        public string CacheKeyPrefix { get => qc; set => qc = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseCache { get => qd; set => qd = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseCaretForExponent { get => qe; set => qe = value; }

        /// <summary>Gets or sets.</summary>
        public bool RetryAndThrowMissingTypes { get => qf; set => qf = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseSmartTypeResolution { get => qg; set => qg = value; }

        /// <summary>Gets or sets.</summary>
        public bool AutoAddMissingTypes { get => qh; set => qh = value; }

        /// <summary>Gets or sets.</summary>
        public bool SafeMode { get => qi; set => qi = value; }

        /// <summary>Gets or sets.</summary>
        public bool DisableAutoReplaceDictionaryKey { get => qj; set => qj = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseTypeBeforeDynamic { get => qk; set => qk = value; }

        /// <summary>Gets or sets.</summary>
        public bool DisableDynamicResolution { get => ql; set => ql = value; }

        /// <summary>Gets or sets.</summary>
        public bool DisableMethodActionFuncCreation { get => qm; set => qm = value; }

        /// <summary>Gets or sets.</summary>
        public bool ForceObjectAsDynamic { get => qn; set => qn = value; }

        /// <summary>Gets or sets.</summary>
        public bool AllowAddSubtractOperatorToCollection { get => qo; set => qo = value; }

        /// <summary>Gets or sets.</summary>
        public bool ForceCharAsString { get => qp; set => qp = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseNonGenericAnonymousType { get => qq; set => qq = value; }

        /// <summary>Gets or sets.</summary>
        public bool UseEqualsAssignmentAsEqualsOperator { get => qr; set => qr = value; }

        /// <summary>Gets or sets.</summary>
        public Func<Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions> MemoryCacheEntryOptionsFactory { get => cacheOptionsFactory; set => cacheOptionsFactory = value; }

        /// <summary>Gets or sets.</summary>
        public Func<object, string, object> DynamicGetMemberMissingValueFactory { get => qt; set => qt = value; }

        /// <summary>Gets or sets.</summary>
        public Action<VariableFactoryArgument> VariableFactory { get => qu; set => qu = value; }

        public DefaultNumberType DefaultNumberType { get => qv; set => qv = value; }

        internal string CustomCacheKey { get => qw; set => qw = value; }

        /// <summary>Gets or sets.</summary>
        public bool DisableAutoRegisterEntityFramework { get => qx; set => qx = value; }

        #region IDisposable

        /// <summary>Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.</summary>
        public void Dispose()
        {
            // The cache is emptied before the reference is dropped, so any other holder of the
            // same cache instance sees it cleared. After this call LocalCache is null, and a
            // second Dispose would dereference null.
            LocalCache.Clear();
            // After disposal, these alias, diagnostic and cache properties return null and must be
            // reassigned before the context is reused. The boolean settings and BindingFlags are
            // left as they were.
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
        /// The UseLocalCache value at read time chooses the store. A value written while the switch
        /// had a different value is looked up in the other store and not found.
        /// </summary>
        internal object GetVariable(string key)
        {
            if (UseLocalCache) { LocalCache.TryGetValue(key, out object result); return result; }
            return EvalManager.Cache.Get(key);
        }

        /// <summary>
        /// Writes go to the same store GetVariable reads from, selected by UseLocalCache.
        /// </summary>
        internal void SetVariable(string key, object value)
        {
            // The per-context cache overwrites an existing value for the key.
            if (UseLocalCache) { LocalCache[key] = value; return; }
            // The shared cache keeps the first value stored under a key, and a later call with the
            // same key changes nothing. MemoryCacheEntryOptionsFactory is invoked only when a new
            // entry is added, so it must be non-null whenever this path can add one.
            if (!EvalManager.Cache.TryGetValue(key, out object _)) EvalManager.Cache.Set(key, value, MemoryCacheEntryOptionsFactory());
        }
    }
}
