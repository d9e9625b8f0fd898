/*
 * Builds operation contexts by running a BatchPlanner with all three flags false; Execute is
 * virtual, so a subclass can plan differently.
 */
using System.Collections.Generic;
using GarbeNia;

internal class OperationRunner
{
    public virtual List<OperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BatchPlanner
        {
            Operation = bulkOperation,
            BulkCopyDisabled = false,
            ParallelDisabled = false,
            StagingEnabled = false
        }
        .Execute();
    }
}
