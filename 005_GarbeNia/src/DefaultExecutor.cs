/*
 * Builds a new BulkOperationPlanner on each call, with parallel work off, and returns its
 * contexts.
 */
using System.Collections.Generic;
using GarbeNia;

internal class DefaultExecutor
{
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkOperationPlanner { operation = bulkOperation, BulkCopyDisabled = false, ParallelDisabled = true, SkipResolutionCheck = false }.Execute();
    }
}
