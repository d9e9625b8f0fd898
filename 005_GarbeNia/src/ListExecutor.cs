/*
 * Returns contexts from a new BulkOperationPlanner on each call, with parallel execution disabled.
 */
using System.Collections.Generic;
using GarbeNia;

internal class ListExecutor
{
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkOperationPlanner { operation = bulkOperation, BulkCopyDisabled = false, ParallelDisabled = true, SkipResolutionCheck = false }.Execute();
    }
}
