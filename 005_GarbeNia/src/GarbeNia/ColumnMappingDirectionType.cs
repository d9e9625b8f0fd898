/*
 * Column mapping directions: none, input, output, both, or formula-based.
 */
namespace GarbeNia
{
    public enum ColumnMappingDirectionType
    {
        None,
        Input,
        Output,
        InputOutput,
        Formula,
        FormulaOutput,
    }
}
