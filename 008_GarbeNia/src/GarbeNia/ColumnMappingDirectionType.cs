using GarbeNia;

namespace GarbeNia {
    /// <summary>
    /// This mapping column direction type.
    /// </summary>
    public enum ColumnMappingDirectionType {
            /// <summary>
            /// Indicate that this column is ignored.
            /// </summary>
        None = 0,

        /// <summary>
            /// Indicate that this column is input.
            /// </summary>
        Input = 1,

        /// <summary>
            /// Indicate that this column is output.
            /// After a sql MERGE execution or a synchronize execution, the column will be updated with an output value.
            /// </summary>
        Output = 2,

        /// <summary>
            /// Combination of Input and Output.
            /// </summary>
        InputOutput = 3,

        /// <summary>
            /// Indicate that the mapping is a c# expression (lambda) and will be used in the UPDATE FROM clause.
            /// </summary>
        Formula = 4,

        /// <summary>
            /// Indicate that the mapping is a c# expression (lambda) and will be sent back as output value like Output.
            /// </summary>
        FormulaOutput = 5
    }
}
