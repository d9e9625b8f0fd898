namespace GarbeNia
{
    /// <summary>
    /// Values that represent DefaultValueResolutionType.
    /// </summary>
    public enum DefaultValueResolutionType
    {
        /// <summary>
        /// An enum constant representing the inherit option.
        /// </summary>
        Inherit,
        /// <summary>
        /// An enum constant representing the none option.
        /// </summary>
        None,
        /// <summary>
        /// An enum constant representing the null option.
        /// </summary>
        Null,
    }
}
