namespace GarbeNia
{
    /// <summary>
    /// Finds an existing mapping to the destination column of a new one (column5), so a column reached twice is mapped once.
    /// </summary>
    internal class ColumnOrderMatcher
    {
        internal ColumnMapping2 column5;

        /// <summary>True when the mapping writes the same destination column as column5.</summary>
        internal bool Matches(ColumnMapping2 mapping)
        {
            return mapping.DestinationColumn != null && mapping.DestinationColumn.IsSameNameAs(column5.DestinationColumn);
        }
    }
}
