/*
 * Builds the list of action plans for a bulk operation, using a planner with direct insert and
 * working tables turned off and parallel execution turned on.
 */
using System.Collections.Generic;
using GarbeNia;

internal class ActionFactory
{
    public List<BulkOperationContext> CreatePlans(BulkOperation operation)
    {
        var planner = new BulkActionPlanner
        {
            Operation = operation,
            IsDirectInsertEnabled = false,
            IsParallelEnabled = true,
            IsWorkingTableEnabled = false
        };

        return planner.BuildActions();
    }
}
