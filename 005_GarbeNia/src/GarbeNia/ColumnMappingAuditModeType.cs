namespace GarbeNia
{
    /// <summary>
    /// Limit which audit action will be included in audit.
    /// </summary>
    public enum ColumnMappingAuditModeType
    {
        /// <summary>
        /// Inherit is zero, so it is the default for an unset column mapping.
        /// </summary>
        Inherit,

        Include,

        Exclude,
    }
}
