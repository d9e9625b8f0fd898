using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions
{
    public partial class EvalContext : IDisposable
    {
        #region Constructors

        static EvalContext()
        {
            DefaultContext = new EvalContext();
            CompilerManager.InternalZInfo = ", version: " + typeof(EvalContext).Assembly.GetName().Version;
        }

        internal void InitializeAliases()
        {
            AliasDictionaryGlobalVariables = new ConcurrentDictionary<Guid, Dictionary<string, object>>();
            AliasGlobalMethodVariables = new ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>>();
            AliasGlobalVariables = new ConcurrentDictionary<string, object>();
            AliasLocalVariables = new ConcurrentDictionary<string, object>();
            AliasKeywords = new ConcurrentDictionary<string, string>();
            AliasNames = new ConcurrentDictionary<string, string>();
            AliasGlobalExpressionVariables = new ConcurrentDictionary<string, Expression>();
#if !NETFRAMEWORK && !NETSTANDARD2_0
            AliasTypes = new ConcurrentDictionary<string, Type>();
#endif
            AliasGlobalConstants = new ConcurrentDictionary<string, ConstantExpression>();
            AliasMembers = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();
            InternalAddMethods = new ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>>();
            AliasExtensionMethods = new ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>>();
            AliasStaticMembers = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();
            AutoAddMissingTypeAssemblies = new ConcurrentDictionary<Assembly, Assembly>();
            RegisterDefaultAliasUnsafe();
        }

        public EvalContext()
        {
            LocalCache = new ConcurrentDictionary<string, object>();
            isInitialized = true;
            cacheOptionsFactory = () => new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(1) };
            ResetSettings();

            if (DefaultContext == null)
            {
                InitializeAliases();
                return;
            }
            CopyFrom(DefaultContext);
        }

        public EvalContext(EvalContext templateContext)
        {
            LocalCache = new ConcurrentDictionary<string, object>();
            isInitialized = true;
            cacheOptionsFactory = () => new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(1) };
            ResetSettings();
            CopyFrom(templateContext);
        }

        #endregion

        internal void ResetSettings()
        {
            UsedTypes = new List<Type>();

            UseCache = true;
            RetryAndThrowMissingTypes = false;
            UseCaretForExponent = false;

            CacheKeyPrefix = GetType().FullName;

            AutoAddMissingTypes = false;
            BindingFlags = BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            MissingTypes = null;
            DefaultNumberType = DefaultNumberType.Default;
        }

        internal void CopyFrom(EvalContext context)
        {
            AliasDictionaryGlobalVariables = CopyDictionaryGlobalVariables(context.AliasDictionaryGlobalVariables);
            AliasExtensionMethods = CopyExtensionMethods(context.AliasExtensionMethods);

            AliasGlobalMethodVariables = CopyGlobalMethodVariables(context.AliasGlobalMethodVariables);
            AliasGlobalVariables = new ConcurrentDictionary<string, object>(context.AliasGlobalVariables);
            AliasNames = new ConcurrentDictionary<string, string>(context.AliasNames);
            AliasGlobalExpressionVariables = new ConcurrentDictionary<string, Expression>(context.AliasGlobalExpressionVariables);
#if !NETFRAMEWORK && !NETSTANDARD2_0
            AliasTypes = new ConcurrentDictionary<string, Type>(context.AliasTypes);
#endif
            AliasGlobalConstants = new ConcurrentDictionary<string, ConstantExpression>(context.AliasGlobalConstants);
            AliasMembers = CopyAliasMembers(context.AliasMembers);
            AliasStaticMembers = CopyStaticMembers(context.AliasStaticMembers);
            AliasLocalVariables = new ConcurrentDictionary<string, object>(context.AliasLocalVariables);
            AliasKeywords = new ConcurrentDictionary<string, string>(context.AliasKeywords);
            AutoAddMissingTypeAssemblies = new ConcurrentDictionary<Assembly, Assembly>(context.AutoAddMissingTypeAssemblies);
            InternalAddMethods = CopyInternalAddMethods(context.InternalAddMethods);
            RegistrationVersion = context.RegistrationVersion;
        }

        internal static ConcurrentDictionary<Guid, Dictionary<string, object>> CopyDictionaryGlobalVariables(ConcurrentDictionary<Guid, Dictionary<string, object>> dictionary)
        {
            var newDictionary = new ConcurrentDictionary<Guid, Dictionary<string, object>>();
            foreach (var keyPair in dictionary)
                newDictionary.TryAdd(keyPair.Key, new Dictionary<string, object>(keyPair.Value));
            return newDictionary;
        }

        internal static ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> CopyExtensionMethods(ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> dictionary)
        {
            var newDictionary = new ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>>();
            foreach (var keyPair in dictionary)
                newDictionary.TryAdd(keyPair.Key, new ConcurrentDictionary<MethodInfo, byte>(keyPair.Value));
            return newDictionary;
        }

        internal static ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> CopyGlobalMethodVariables(ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> dictionary)
        {
            var newDictionary = new ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>>();
            foreach (var keyPair in dictionary)
                newDictionary.TryAdd(keyPair.Key, new Tuple<List<MethodInfo>, Expression>(new List<MethodInfo>(keyPair.Value.Item1), keyPair.Value.Item2));
            return newDictionary;
        }

        internal static ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>>
            CopyInternalAddMethods(ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>> dictionary)
        {
            var newDictionary = new ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>>();
            foreach (var keyPair in dictionary)
                newDictionary.TryAdd(keyPair.Key, new Tuple<Type, string, bool, List<ZedParameterInfo>>(keyPair.Value.Item1, keyPair.Value.Item2, keyPair.Value.Item3, keyPair.Value.Item4.Select(x => x).ToList()));
            return newDictionary;
        }

        internal static ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> CopyAliasMembers(ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> dictionary)
        {
            var newDictionary = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();
            foreach (var keyPair in dictionary)
                newDictionary.TryAdd(keyPair.Key, new ConcurrentDictionary<MemberInfo, byte>(keyPair.Value));
            return newDictionary;
        }

        internal static ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> CopyStaticMembers(ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> dictionary)
        {
            var newDictionary = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();
            foreach (var keyPair in dictionary)
                newDictionary.TryAdd(keyPair.Key, new ConcurrentDictionary<MemberInfo, byte>(keyPair.Value));
            return newDictionary;
        }

        public EvalContext UnregisterStaticMember(params MemberInfo[] members)
        {
            var methods = members.OfType<MethodInfo>();
            var properties = members.OfType<PropertyInfo>();
            var fields = members.OfType<FieldInfo>();

            UnregisterStaticField(methods.ToArray());

            UnregisterStaticField(properties.ToArray());

            UnregisterStaticField(fields.ToArray());

            return this;
        }

        public EvalContext UnregisterType(params Type[] types)
        {
            foreach (var type in types)
            {
                AliasTypes.TryRemove(type.Name, out _);
                AliasTypes.TryRemove(type.FullName, out _);
            }
            UnregisterExtensionMethod(types);
            ChangeRegistrationVersion();
            return this;
        }

        public bool UseLocalCache
        {
            get => useLocalCache;
            set => useLocalCache = value;
        }

        public ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> AliasExtensionMethods
        {
            get => aliasExtensionMethods;
            set => aliasExtensionMethods = value;
        }

        public bool IncludeMemberFromAllParameters
        {
            get => includeMemberFromAllParameters;
            set => includeMemberFromAllParameters = value;
        }

        public bool UseSmartExecuteParameterResolution
        {
            get => useSmartExecuteParameterResolution;
            set => useSmartExecuteParameterResolution = value;
        }

        public bool UseShortCacheKey
        {
            get => useShortCacheKey;
            set => useShortCacheKey = value;
        }

        public List<string> DynamicMemberNames
        {
            get => dynamicMemberNames;
            set => dynamicMemberNames = value;
        }

        public ConcurrentDictionary<string, ConstantExpression> AliasGlobalConstants
        {
            get => aliasGlobalConstants;
            set => aliasGlobalConstants = value;
        }

        public ConcurrentDictionary<string, object> AliasGlobalVariables
        {
            get => aliasGlobalVariables;
            set => aliasGlobalVariables = value;
        }

        public ConcurrentDictionary<string, string> AliasKeywords
        {
            get => aliasKeywords;
            set => aliasKeywords = value;
        }

        public ConcurrentDictionary<Guid, Dictionary<string, object>> AliasDictionaryGlobalVariables
        {
            get => aliasDictionaryGlobalVariables;
            set => aliasDictionaryGlobalVariables = value;
        }

        public ConcurrentDictionary<string, object> AliasLocalVariables
        {
            get => aliasLocalVariables;
            set => aliasLocalVariables = value;
        }

        public ConcurrentDictionary<string, Expression> AliasGlobalExpressionVariables
        {
            get => aliasGlobalExpressionVariables;
            set => aliasGlobalExpressionVariables = value;
        }

        public ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> AliasGlobalMethodVariables
        {
            get => aliasGlobalMethodVariables;
            set => aliasGlobalMethodVariables = value;
        }

        public ConcurrentDictionary<string, string> AliasNames
        {
            get => aliasNames;
            set => aliasNames = value;
        }

        public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasStaticMembers
        {
            get => aliasStaticMembers;
            set => aliasStaticMembers = value;
        }
    }
}
