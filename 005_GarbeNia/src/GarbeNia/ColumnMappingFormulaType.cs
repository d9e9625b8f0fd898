namespace GarbeNia
{
    /// <summary>
    /// None is zero, so a mapping left unset applies no formula.
    /// </summary>
    public enum ColumnMappingFormulaType
    {
        /// <summary>
        /// For better performance, no formula is applied and the column value is directly use.
        /// </summary>
        None,

        /// <summary>
        /// Will do a likely: column = isnull(@column, column)
        /// </summary>
        UpdateIfNotNull,
    }
}
