/*
 * Eight bulk operation kinds, including deletes and updates driven by a query.
 */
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
