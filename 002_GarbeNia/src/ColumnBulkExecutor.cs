/*
 * Plans a bulk operation by running a BatchPlanner with bulk copy allowed, parallelism disabled
 * and staging off, returning its contexts.
 */
using System.Collections.Generic;
using GarbeNia;

internal class ColumnBulkExecutor {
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
