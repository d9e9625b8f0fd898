namespace GarbeNia
{
    /// <summary>Which columns an audit entry holds when auditing is on.</summary>
    public enum AuditModeType
    {
        IncludeAll,
        IncludeInputAndKey,
    }
}
