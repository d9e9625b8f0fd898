namespace GarbeNia
{
    internal enum BulkOperationActionType
    {
        None,
        Insert,
        Delete,
        Update,
        Merge,
        DeleteFromQuery,
        UpdateFromQuery,
        Synchronize,
    }
}
