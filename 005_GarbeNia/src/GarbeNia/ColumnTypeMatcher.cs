namespace GarbeNia
{
    /// <summary>
    /// Finds an existing mapping to the destination column of a new one (column3), so a column reached twice is mapped once.
    /// </summary>
    internal class ColumnTypeMatcher
    {
        internal ColumnMapping2 column3;

        /// <summary>True when the mapping writes the same destination column as column3.</summary>
        internal bool Matches(ColumnMapping2 mapping)
        {
            return mapping.DestinationColumn != null && mapping.DestinationColumn.IsSameNameAs(column3.DestinationColumn);
        }
    }
}
