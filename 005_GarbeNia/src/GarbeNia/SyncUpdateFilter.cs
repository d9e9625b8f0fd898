namespace GarbeNia
{
    /// <summary>
    /// Selects the mappings that read one member of IgnoreOnSynchronizeInsertExpression.
    /// </summary>
    internal class SyncUpdateFilter
    {
        internal MemberAccessor member;

        /// <summary>True when the mapping reads the member.</summary>
        internal bool Matches(ColumnMapping2 mapping)
        {
            return mapping.SourceName == member.ToString();
        }
    }
}
