namespace GarbeNia
{
    public enum AuditActionType
    {
        Delete,
        Insert,
        Update,
        SoftDelete,
    }
}
