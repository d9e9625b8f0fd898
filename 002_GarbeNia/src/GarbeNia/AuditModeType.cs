namespace GarbeNia
{
    public enum AuditModeType
    {
        Exclude,
        Include,
    }
}
