using GarbeNia;

namespace GarbeNia {
    /// <summary>
    /// This mapping column formula type.
    /// </summary>
    public enum ColumnMappingFormulaType {
            /// <summary>
            /// Indicate that the column formula is ignored.
            /// </summary>
        None,

        /// <summary>
            /// Indicate that the column should be update with formula only if the value is not <code>DBNull</code>.
            /// </summary>
        UpdateIfNotNull
    }
}
