/*
 * Creates a new planner per call, with bulk copy allowed and parallel work turned off.
 */
using System.Collections.Generic;
using GarbeNia;

internal class FallbackExecutor
{
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkOperationPlanner { operation = bulkOperation, BulkCopyDisabled = false, ParallelDisabled = true, SkipResolutionCheck = false }.Execute();
    }
}
