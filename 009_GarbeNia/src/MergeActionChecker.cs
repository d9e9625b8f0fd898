/*
 * Checks a batch's operation, rejecting merge or synchronize actions whose matching ignore-update
 * flag is set, then asks whether any entry in its context's Batches still qualifies.
 */
using System.Linq;
using GarbeNia;

internal class MergeActionChecker
{
    public static bool HasEffectiveMappings(BulkBatch batch)
    {
        var operation = batch.Operation;

        if (operation.IgnoreOnMergeUpdate && operation.ActionType == BulkOperationActionType.Merge)
        {
            return false;
        }

        if (operation.SynchronizeIgnoreUpdate && operation.ActionType == BulkOperationActionType.Synchronize)
        {
            return false;
        }

        // && binds tighter than ||, so Merge counts entries that are not IsUnique and Synchronize
        // counts those that are not IsForeignKey; other action types or empty Batches yield false.
        return operation.Context.Batches.Any(column =>
            operation.ActionType == BulkOperationActionType.Merge && !column.IsUnique
            || operation.ActionType == BulkOperationActionType.Synchronize && !column.IsForeignKey);
    }
}
