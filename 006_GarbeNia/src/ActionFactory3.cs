/*
 * Builds the bulk action contexts for an operation through a planner configured with parallel
 * execution on and direct insert and working table off.
 */
using System.Collections.Generic;
using GarbeNia;

#nullable disable

internal class ActionFactory3
{
    public List<BulkOperationContext> CreateActions(BulkOperation bulkOperation)
    {
        var planner = new BulkActionPlanner
        {
            Operation = bulkOperation,
            IsDirectInsertEnabled = false,
            IsParallelEnabled = true,
            IsWorkingTableEnabled = false
        };
        return planner.BuildActions();
    }
}
