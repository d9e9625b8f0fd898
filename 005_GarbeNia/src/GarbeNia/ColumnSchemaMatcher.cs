namespace GarbeNia
{
    /// <summary>
    /// Finds an existing mapping to the destination column of a new one (column4), so a column reached twice is mapped once.
    /// </summary>
    internal class ColumnSchemaMatcher
    {
        internal ColumnMapping2 column4;

        /// <summary>True when the mapping writes the same destination column as column4.</summary>
        internal bool Matches(ColumnMapping2 mapping)
        {
            return mapping.DestinationColumn != null && mapping.DestinationColumn.IsSameNameAs(column4.DestinationColumn);
        }
    }
}
