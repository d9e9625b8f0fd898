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
