namespace GarbeNia
{
    /// <summary>
    /// Finds an existing mapping equal to a new one (column11): same source member, same destination column.
    /// </summary>
    internal class ColumnSetAltMatcher
    {
        internal ColumnMapping2 column11;

        /// <summary>True when the mapping reads the same source member into the same destination column as column11.</summary>
        internal bool Matches(ColumnMapping2 mapping)
        {
            return mapping.SourceName == column11.SourceName && mapping.DestinationName == column11.DestinationName;
        }
    }
}
