/*
 * Four audit action kinds, soft delete kept apart from delete.
 */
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
