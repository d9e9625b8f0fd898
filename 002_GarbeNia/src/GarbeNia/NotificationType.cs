namespace GarbeNia
{
    internal enum NotificationType
    {
        CurrentTableRowsAffected,
        CurrentTableRowsAffectedInserted,
        CurrentTableRowsAffectedUpdated,
        CurrentTableRowsAffectedDeleted,
        CurrentTableRowsAffectedSoftDeleted,
    }
}
