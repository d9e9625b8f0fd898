namespace GarbeNia
{
    /// <summary>
    /// Define mode when comparing strings when the source or destination table is considered as a Case Sensitive or Case Insensitive engine.
    /// </summary>
    public enum ColumnMappingCaseSensitiveType
    {
        /// <summary>
        /// Inherit the behavior from option
        /// </summary>
        Inherit,

        /// <summary>
        /// Apply a string comparison taking care of the case.
        /// </summary>
        Sensitive,

        /// <summary>
        /// Ignore the case when applying a string comparison.
        /// </summary>
        Insensitive,

        /// <summary>
        /// Apply a string comparison and consider the source table as case insensitive value.
        /// </summary>
        SourceInsensitive,

        /// <summary>
        /// Apply a string comparison and consider the destination table as case insensitive value.
        /// </summary>
        DestinationInsensitive
    }
}
