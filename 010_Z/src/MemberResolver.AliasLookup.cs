using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

internal partial class MemberResolver
{
    /// <summary>The name an alias stands for, when FindMethodCandidates finds nothing under the alias itself.</summary>
    internal sealed class AliasLookup
    {
        internal LookupState State;

        internal string AliasName;

        internal bool MatchesAlias(KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>> pair)
        {
            return string.Equals(pair.Key, AliasName, State.Comparison);
        }
    }
}
