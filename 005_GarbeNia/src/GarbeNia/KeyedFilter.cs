namespace GarbeNia
{
    /// <summary>
    /// Selects the mappings that read one member of an input expression.
    /// </summary>
    internal class KeyedFilter
    {
        internal MemberAccessor key;

        /// <summary>True when the mapping reads the member the key names.</summary>
        internal bool MatchesKey(ColumnMapping2 mapping)
        {
            return mapping.SourceName == key.ToString();
        }

        /// <summary>The same test, for the second pass that collects the mappings already made for the key.</summary>
        internal bool MatchesKeyCopy(ColumnMapping2 mapping)
        {
            return MatchesKey(mapping);
        }
    }
}
