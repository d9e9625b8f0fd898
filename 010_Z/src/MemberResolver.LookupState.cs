using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

internal partial class MemberResolver
{
    /// <summary>The method name FindMethodCandidates looks for, and how.</summary>
    internal sealed class LookupState
    {
        internal string Name;

        internal StringComparison Comparison;

        /// <summary>Explicit type arguments of the call, or null.</summary>
        internal List<Type> TypeArguments;

        internal bool MatchesMemberKey(KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>> pair)
        {
            return string.Equals(pair.Key, Name, Comparison);
        }

        internal bool MatchesMethodKey(KeyValuePair<string, ConcurrentDictionary<MethodInfo, byte>> pair)
        {
            return string.Equals(pair.Key, Name, Comparison);
        }

        internal bool MatchesMethod(MethodInfo method)
        {
            return string.Equals(method.Name, Name, Comparison);
        }

        internal bool HasTypeArgumentCount(MethodInfo method)
        {
            return method.IsGenericMethod && method.GetGenericArguments().Length == TypeArguments.Count;
        }

        internal MethodInfo MakeGeneric(MethodInfo method)
        {
            return method.MakeGenericMethod(TypeArguments.ToArray());
        }
    }
}
