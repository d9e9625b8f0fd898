namespace GarbeNia
{
    public enum AuditActionType
    {
        Insert,
        Update,
        Delete,
        SoftDelete,
    }
}
