namespace GarbeNia
{
    internal enum BulkOperationActionType
    {
        Insert,
        Delete,
        Update,
        Merge,
        DeleteFromQuery,
        UpdateFromQuery,
        SaveChanges,
        Synchronize,
    }
}
