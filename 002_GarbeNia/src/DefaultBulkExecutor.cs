/*
 * Runs a bulk operation through a BatchPlanner with bulk copy and staging on and parallelism off,
 * returning its contexts.
 */
using System.Collections.Generic;
using GarbeNia;

internal class DefaultBulkExecutor
{
    public virtual List<OperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BatchPlanner
        {
            Operation = bulkOperation,
            BulkCopyDisabled = false,
            ParallelDisabled = true,
            StagingEnabled = true,
        }
        .Execute();
    }
}
