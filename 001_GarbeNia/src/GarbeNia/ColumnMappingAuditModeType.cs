namespace GarbeNia
{
    /// <summary>Default follows the operation's AuditMode for this column.</summary>
    public enum ColumnMappingAuditModeType
    {
        Default,
        Include,
        Exclude,
    }
}
