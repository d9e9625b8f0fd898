/*
 * Turns a BulkOperation into its list of BulkOperationContext actions. It delegates the planning
 * to a BulkActionPlanner with parallel execution on and direct insert and working table off.
 */
using System.Collections.Generic;
using GarbeNia;

internal class BulkOperationRunner
{
    // Methods
    public virtual List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        var service = new BulkActionPlanner
        {
            Operation = bulkOperation,
            IsDirectInsertEnabled = false,
            IsParallelEnabled = true,
            IsWorkingTableEnabled = false,
        };
        var list = service.BuildActions();
        return list;
    }

}
