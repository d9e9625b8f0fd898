namespace GarbeNia
{
    /// <summary>
    /// Collects the mappings named by OnSynchronizeInsertInputExpression; the others are ignored on that action.
    /// </summary>
    internal class OnSynchronizeInsertBuilder
    {
        internal System.Collections.Generic.List<ColumnMapping2> columns;

        /// <summary>True when the mapping is one of the input columns collected.</summary>
        internal bool Contains(ColumnMapping2 mapping)
        {
            return columns.Contains(mapping);
        }
    }
}
