/*
 * Runs a bulk operation through a new BulkOperationPlanner with BulkCopyDisabled, ParallelDisabled
 * and SkipResolutionCheck set to false, and returns the planner's contexts.
 */
using System.Collections.Generic;
using GarbeNia;

internal class BulkOperationDispatcher
{
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkOperationPlanner
        {
            operation = bulkOperation,
            BulkCopyDisabled = false,
            ParallelDisabled = false,
            SkipResolutionCheck = false
        }.Execute();
    }
}
