namespace GarbeNia
{
    /// <summary>
    /// Finds an existing mapping equal to a new one (column10): same source member, same destination column.
    /// </summary>
    internal class ColumnSetMatcher
    {
        internal ColumnMapping2 column10;

        /// <summary>True when the mapping reads the same source member into the same destination column as column10.</summary>
        internal bool Matches(ColumnMapping2 mapping)
        {
            return mapping.SourceName == column10.SourceName && mapping.DestinationName == column10.DestinationName;
        }
    }
}
