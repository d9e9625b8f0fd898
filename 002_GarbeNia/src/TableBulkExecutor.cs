/*
 * Plans a bulk operation with a BatchPlanner: bulk copy allowed, parallelism disabled, staging
 * off.
 */
using System.Collections.Generic;
using GarbeNia;

internal class TableBulkExecutor {
    public List<OperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BatchPlanner
        {
            Operation = bulkOperation,
            BulkCopyDisabled = false,
            ParallelDisabled = true,
            StagingEnabled = false
        }.Execute();
    }
}
