using System.Linq;
using GarbeNia;

/// <summary>
/// Decides, before a merge or synchronize run builds its update step, whether any mapped column is
/// left to update.
/// </summary>
internal class BulkOperationFilter
{
    /// <summary>
    /// Checks whether the current merge or synchronize operation still has columns to update.
    /// </summary>
    /// <param name="context">The bulk context.</param>
    /// <returns>true if at least one column must be updated; otherwise, false.</returns>
    public static bool HasActionableItems(BulkContext context)
    {
        var state = new FilterState();
        state.Operation = context.kvc;

        // An operation-level ignore flag wins over every column, so the column list is not read at
        // all in that case.
        if (state.Operation.IgnoreOnMergeUpdate && state.Operation.ActionType == BulkOperationActionType.Merge)
            return false;

        if (state.Operation.SynchronizeIgnoreUpdate && state.Operation.ActionType == BulkOperationActionType.Synchronize)
            return false;

        // Any stops at the first actionable column, and an empty column list gives false, so a run
        // with no mappings has nothing to update.
        return state.Operation.Context.lhj.Any(state.IsItemActionable);
    }

    /// <summary>
    /// Holds the operation so the per-column test can be passed to Any as a method group.
    /// </summary>
    private sealed class FilterState
    {
        public BulkOperation Operation;

        internal bool IsItemActionable(ColumnMapping2 item)
        {
            // For a merge, a column counts when its lfi flag is clear; a merge column with the
            // flag set falls through to the final false.
            if (Operation.ActionType == BulkOperationActionType.Merge && !item.lfi)
                return true;

            // For a synchronize, the answer comes from lfk alone, so this check never reads lfi.
            if (Operation.ActionType == BulkOperationActionType.Synchronize)
                return !item.lfk;

            // Every other action type has nothing to update here.
            return false;
        }
    }
}
