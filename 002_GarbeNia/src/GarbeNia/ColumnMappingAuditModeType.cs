namespace GarbeNia
{
    public enum ColumnMappingAuditModeType
    {
        Default,
        Include,
        Exclude,
    }
}
