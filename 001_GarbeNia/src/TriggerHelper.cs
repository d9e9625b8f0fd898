using System.Linq;
using GarbeNia;

/// <summary>Decides which branches a merge statement gets.</summary>
internal static class TriggerHelper
{
    /// <summary>
    /// True when the statement updates matched rows: there are update columns and the action does
    /// not ignore updates (IgnoreOnMergeUpdate, SynchronizeIgnoreUpdate).
    /// </summary>
    internal static bool HasUpdateColumns(BulkBatch batch)
    {
        var operation = batch.Operation;
        if (operation.Context.UpdateColumns.Count == 0)
        {
            return false;
        }

        if (operation.ActionType == BulkOperationActionType.Merge && operation.IgnoreOnMergeUpdate)
        {
            return false;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeIgnoreUpdate)
        {
            return false;
        }

        return true;
    }
}
