/*
 * Reports whether a merge or synchronize operation still has an update column that is not ignored
 * for that action.
 */
using System.Linq;
using GarbeNia;

internal class BulkOperationFilters
{
    public static bool HasExcludedMappings(BulkOperationContext context)
    {
        var bulk = context.BulkOperation;

        // An operation-wide ignore flag for the current action rules out every column.
        if (bulk.IgnoreOnMergeUpdate && bulk.Action == BulkOperationActionType.Merge ||
            bulk.SynchronizeIgnoreUpdate && bulk.Action == BulkOperationActionType.Synchronize)
            return false;

        // Any other action, or an empty column list, gives false.
        return bulk.Context.UpdateColumns.Any(x => bulk.Action == BulkOperationActionType.Merge && !x.IgnoreOnMergeUpdate ||
            bulk.Action == BulkOperationActionType.Synchronize && !x.IgnoreOnSynchronizeUpdate);
    }
}
