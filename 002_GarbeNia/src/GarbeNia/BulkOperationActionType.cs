namespace GarbeNia
{
    internal enum BulkOperationActionType
    {
        Insert,
        Update,
        Delete,
        Merge,
        Synchronize,
        DeleteFromQuery,
        UpdateFromQuery,
    }
}
