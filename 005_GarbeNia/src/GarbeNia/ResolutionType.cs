namespace GarbeNia
{
    /// <summary>
    /// Values that represent ResolutionType.
    /// </summary>
    public enum ResolutionType
    {
        /// <summary>
        /// An enum constant representing the smart option.
        /// </summary>
        Smart,
        /// <summary>
        /// An enum constant representing the temporary table option.
        /// </summary>
        TemporaryTable,
        /// <summary>
        /// An enum constant representing the working table option.
        /// </summary>
        WorkingTable,
    }
}
