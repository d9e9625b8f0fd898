/*
 * Declares the state of an evaluation context as fields of a partial class. This state covers
 * option flags and settings, name-keyed maps of registered aliases (extension methods, constants,
 * variables, keywords, names, static members, members, types), lists of used and missing types,
 * and cache settings. A process-wide counter hands out registration versions, so each renewal
 * receives a value that no earlier renewal in the process received.
 */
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
        /// <summary>
        /// Static, so one counter serves every context in the process; it starts at zero and is
        /// raised by one on each renewal.
        /// </summary>
        private static long lastRegistrationVersion;
        /// <summary>
        /// Interlocked.Increment keeps concurrent renewals on different threads from receiving the
        /// same value: if the counter stands at 5, two simultaneous calls get 6 and 7 in some
        /// order.
        /// </summary>
        internal void ChangeRegistrationVersion() => RegistrationVersion = Interlocked.Increment(ref lastRegistrationVersion);

        private bool isInitialized;
        private bool useLocalCache;
        private bool includeMemberFromAllParameters;
        private bool useSmartExecuteParameterResolution;
        private bool useShortCacheKey;
        private List<string> dynamicMemberNames;
        private Func<MemoryCacheEntryOptions> cacheOptionsFactory;

        /// <summary>
        /// Each alias maps to an inner dictionary used as a set, its byte value carrying nothing,
        /// so one name can stand for several methods such as overloads.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> aliasExtensionMethods;
        private ConcurrentDictionary<string, ConstantExpression> aliasGlobalConstants;
        private ConcurrentDictionary<string, object> aliasGlobalVariables;
        private ConcurrentDictionary<string, string> aliasKeywords;
        /// <summary>
        /// Keyed by Guid rather than by name; each entry holds a whole dictionary of variables.
        /// </summary>
        private ConcurrentDictionary<Guid, Dictionary<string, object>> aliasDictionaryGlobalVariables;
        private ConcurrentDictionary<string, object> aliasLocalVariables;
        private ConcurrentDictionary<string, Expression> aliasGlobalExpressionVariables;
        /// <summary>
        /// Each name maps to a list of methods paired with one expression.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> aliasGlobalMethodVariables;
        private ConcurrentDictionary<string, string> aliasNames;
        private ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> aliasStaticMembers;

        /// <summary>
        /// Same set-per-name shape as the static member map, so one name can collect several
        /// members.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> aliasMembers;
        private ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>> internalAddMethods;
        private ConcurrentDictionary<string, Type> aliasTypes;
        /// <summary>
        /// Each assembly maps to itself, which makes the dictionary a concurrent set.
        /// </summary>
        private ConcurrentDictionary<Assembly, Assembly> autoAddMissingTypeAssemblies;
        private List<Type> usedTypes;
        private List<Type> missingTypes;
        private Expression lastCompiledExpression;
        private List<ParameterExpression> lastCompiledParameterExpressions;
        private bool disableConstantFolding;
        private BindingFlags bindingFlags;
        /// <summary>
        /// Nullable, so having no value is distinct from a limit of zero.
        /// </summary>
        private int? maxLoopIteration;
        /// <summary>
        /// When set, it receives a lambda expression and returns the delegate built from it.
        /// </summary>
        private Func<LambdaExpression, Delegate> customCompile;
        private bool forceIncludeInstanceMethodFromParameter;
        private string cacheKeyPrefix;
        private bool useCache;
        private bool useCaretForExponent;
        private bool retryAndThrowMissingTypes;
        private bool useSmartTypeResolution;
        private bool autoAddMissingTypes;
        private bool safeMode;
        private bool disableAutoReplaceDictionaryKey;
        private bool useTypeBeforeDynamic;
        private bool disableDynamicResolution;
        private bool disableMethodActionFuncCreation;
        private bool forceObjectAsDynamic;
        private bool allowAddSubtractOperatorToCollection;
        private bool forceCharAsString;
        private bool useNonGenericAnonymousType;
        private bool useEqualsAssignmentAsEqualsOperator;
        private Func<object, string, object> dynamicGetMemberMissingValueFactory;
        private Action<VariableFactoryArgument> variableFactory;
        private DefaultNumberType defaultNumberType;
        private string customCacheKey;
        private bool disableAutoRegisterEntityFramework;
    }
}
