namespace GarbeNia
{

        /// <summary>
        /// Provides a list of audit modes a user can use for a column mapping.
        /// </summary>
         public enum ColumnMappingAuditModeType
        {
            /// <summary>
            /// Inherit the mapping setting, in this case from the global setting
            /// </summary>
            Inherit = 0,
            /// <summary>
            /// The include mode inclue the actual mapping.
            /// </summary>
            Include = 1,
            /// <summary>
            /// The exclude mode exclude the actual mapping.
            /// </summary>
            Exclude = 2
        }
        /// <summary>
        /// Provides a list of case sensitivity modes a user can use.
        /// </summary>
         public enum ColumnMappingCaseSensitiveType
        {
            /// <summary>
            /// Inherit the mapping setting, in this case from the global setting
            /// </summary>
            Inherit = 0,
            /// <summary>
            /// The bulk-operation is sensitive to the case, any non-corresponding case will result in a error being trown.
            /// </summary>
            Sensitive = 1,
            /// <summary>
            /// The bulk-operation is not sensitive to the case, non-corresponding case will be re-encoded.
            /// </summary>
            Insensitive = 2,
            /// <summary>
            /// The bulk-operation is not sensitive to the case only with respect to the source. Non-corresponding case will be re-encoded
            /// </summary>
            SourceInsensitive = 3,
            /// <summary>
            /// The bulk-operation is not sensitive to the case only with respect to the destination. Non-corresponding case will be re-encoded
            /// </summary>
            DestinationInsensitive = 4
        }
        /// <summary>
        /// Provides a list of mapping directions that a user can apply for a specific field
        /// </summary>
         public enum ColumnMappingDirectionType
        {
            /// <summary>
            /// when used, the column will be excluded from the mapping
            /// </summary>
            None = 0,
            /// <summary>
            /// when used, the column will be used in input (default) to/from the database.
            /// </summary>
            Input = 1,
            /// <summary>
            /// when used, the column will be used to read the output only (read-only) from the database.
            /// </summary>
            Output = 2,
            /// <summary>
            /// when used, the column will be used to read both the input and the output (read-only) from the database.
            /// </summary>
            InputOutput = 3,
            /// <summary>
            /// when used, the column will be used to read the output only and the value of the formula will be used to replace the output.
            /// </summary>
            Formula = 4,
            /// <summary>
            /// when used, the column will be used to read the output only (read-only) from the database. The column match record will be updated with the value from the output.
            /// </summary>
            FormulaOutput = 5
        }
        /// <summary>
        /// Provides a list of formula modes that a user can apply for a specific field
        /// </summary>
         public enum ColumnMappingFormulaType
        {
            /// <summary>
            /// when used, no particular behavior will be done
            /// </summary>
            None = 0,
            /// <summary>
            /// when used, the column match record will be updated when using the FormulaOutput with not null values
            /// </summary>
            UpdateIfNotNull = 1
        }
}
