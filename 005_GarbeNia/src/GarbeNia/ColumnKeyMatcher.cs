namespace GarbeNia
{
    /// <summary>
    /// Finds an existing mapping to the destination column of a new one (column2), so a column reached twice is mapped once.
    /// </summary>
    internal class ColumnKeyMatcher
    {
        internal ColumnMapping2 column2;

        /// <summary>True when the mapping writes the same destination column as column2.</summary>
        internal bool Matches(ColumnMapping2 mapping)
        {
            return mapping.DestinationColumn != null && mapping.DestinationColumn.IsSameNameAs(column2.DestinationColumn);
        }
    }
}
