using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions
{
    /// <summary>A class representing an evaluation context.</summary>
    public partial class EvalContext : IDisposable
    {
        /// <summary>The context every new context copies its registrations from (see CopyFrom).</summary>
        internal static EvalContext DefaultContext;

        /// <summary>The compiled delegates of this context when UseLocalCache is set.</summary>
        internal ConcurrentDictionary<string, object> LocalCache;

        /// <summary>
        /// Renewed by every registration and unregistration, and copied with the registrations
        /// (CopyFrom, Clone): contexts that hold it hold the same registrations. The cache key
        /// carries it unless UseShortCacheKey is set.
        /// </summary>
        internal long RegistrationVersion;
        private static long lastRegistrationVersion;
        internal void ChangeRegistrationVersion() => RegistrationVersion = Interlocked.Increment(ref lastRegistrationVersion);

        private bool isInitialized;
        private bool useLocalCache;
        private bool includeMemberFromAllParameters;
        private bool useSmartExecuteParameterResolution;
        private bool useShortCacheKey;
        private List<string> dynamicMemberNames;
        private Func<MemoryCacheEntryOptions> cacheOptionsFactory;

        private ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> aliasExtensionMethods;
        private ConcurrentDictionary<string, ConstantExpression> aliasGlobalConstants;
        private ConcurrentDictionary<string, object> aliasGlobalVariables;
        private ConcurrentDictionary<string, string> aliasKeywords;
        private ConcurrentDictionary<Guid, Dictionary<string, object>> aliasDictionaryGlobalVariables;
        private ConcurrentDictionary<string, object> aliasLocalVariables;
        private ConcurrentDictionary<string, Expression> aliasGlobalExpressionVariables;
        private ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> aliasGlobalMethodVariables;
        private ConcurrentDictionary<string, string> aliasNames;
        private ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> aliasStaticMembers;

        private ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> pp;
        private ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>> pq;
        private ConcurrentDictionary<string, Type> pr;
        private ConcurrentDictionary<Assembly, Assembly> ps;
        private List<Type> pt;
        private List<Type> pu;
        private Expression pv;
        private List<ParameterExpression> pw;
        private bool px;
        private BindingFlags py;
        private int? pz;
        private Func<LambdaExpression, Delegate> qa;
        private bool qb;
        private string qc;
        private bool qd;
        private bool qe;
        private bool qf;
        private bool qg;
        private bool qh;
        private bool qi;
        private bool qj;
        private bool qk;
        private bool ql;
        private bool qm;
        private bool qn;
        private bool qo;
        private bool qp;
        private bool qq;
        private bool qr;
        private Func<object, string, object> qt;
        private Action<VariableFactoryArgument> qu;
        private DefaultNumberType qv;
        private string qw;
        private bool qx;
    }
}
