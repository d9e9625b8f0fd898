/*
 * Builds the action contexts for a bulk operation by configuring a BulkActionPlanner with parallel
 * execution on and both direct insert and working tables off.
 */
using System.Collections.Generic;
using GarbeNia;

internal class ActionFactory2
{
    public List<BulkOperationContext> BuildActions(BulkOperation bulkOperation)
    {
        var executeActionFactory = new BulkActionPlanner()
        {
            Operation = bulkOperation,
            IsDirectInsertEnabled = false,
            IsParallelEnabled = true,
            IsWorkingTableEnabled = false,
        };

        return executeActionFactory.BuildActions();
    }
}
