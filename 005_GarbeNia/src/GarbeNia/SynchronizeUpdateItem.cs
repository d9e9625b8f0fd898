namespace GarbeNia
{
    /// <summary>
    /// One member of OnSynchronizeUpdateInputExpression: the mappings that read it and the output column of its name.
    /// </summary>
    internal class SynchronizeUpdateItem
    {
        internal MemberAccessor member;

        /// <summary>True when the mapping reads the member.</summary>
        internal bool Matches(ColumnMapping2 mapping)
        {
            return mapping.SourceName == member.ToString();
        }

        /// <summary>True when the mapping's destination column has the member's name.</summary>
        internal bool MatchesColumn(ColumnMapping2 mapping)
        {
            return mapping.DestinationName == member.ToString();
        }
    }
}
