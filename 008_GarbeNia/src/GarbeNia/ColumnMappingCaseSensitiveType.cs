using GarbeNia;

namespace GarbeNia {
    /// <summary>
    /// Define the case sensitive mode used for a synchronize column.
    /// </summary>
    public enum ColumnMappingCaseSensitiveType {
            /// <summary>
            /// Inherit from the mapping options
            /// </summary>
        Inherit,

        /// <summary>
            /// Force Sensitive from whatever the options
            /// </summary>
        Sensitive,

        /// <summary>
            /// Force Insensitive from whatever the options
            /// </summary>
        Insensitive,

        /// <summary>
            /// Force SourceInsensitive from whatever the options
            /// </summary>
        SourceInsensitive,

        /// <summary>
            /// Force DestinationInsensitive from whatever the options
            /// </summary>
        DestinationInsensitive
    }
}
