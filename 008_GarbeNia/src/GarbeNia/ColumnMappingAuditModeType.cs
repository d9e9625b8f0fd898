using GarbeNia;

namespace GarbeNia {
    /// <summary>
    /// Define the audit mode used for a column mapping.
    /// </summary>
    public enum ColumnMappingAuditModeType {
        /// <summary>
        /// Inherit from the mapping options
        /// </summary>
        Inherit,

        /// <summary>
        /// Force inclusion from whatever the mapping options
        /// </summary>
        Include,

        /// <summary>
        /// Force exclusion from whatever the mapping options
        /// </summary>
        Exclude
    }
}
