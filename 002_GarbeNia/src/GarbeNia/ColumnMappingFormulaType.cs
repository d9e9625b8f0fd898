namespace GarbeNia
{
    public enum ColumnMappingFormulaType
    {
        Default,
        UpdateIfNotNull,
    }
}
