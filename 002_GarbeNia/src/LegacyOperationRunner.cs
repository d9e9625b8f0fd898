/*
 * Plans a bulk operation by running a BatchPlanner with BulkCopyDisabled, ParallelDisabled and
 * StagingEnabled all false, returning its contexts.
 */
using System.Collections.Generic;
using GarbeNia;

internal class LegacyOperationRunner
{
    public List<OperationContext> Execute(BulkOperation bulkOperation)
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
