namespace GarbeNia
{
    public enum ColumnMappingFormulaType
    {
        None,
        UpdateIfNotNull,
    }
}
