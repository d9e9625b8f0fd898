/*
 * Runs a BulkOperationPlanner for the operation with bulk copy allowed, parallel execution off and
 * resolution checking on, and returns its contexts.
 */
using System.Collections.Generic;
using GarbeNia;

internal class BulkOperationExecutor4
{
    public virtual List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkOperationPlanner()
        {
            operation = bulkOperation,
            BulkCopyDisabled = false,
            ParallelDisabled = true,
            SkipResolutionCheck = false,

        }.Execute();
    }
}
