/*
 * Runs a bulk operation through a BatchPlanner with bulk copy and parallelism enabled and staging
 * off.
 */
using System.Collections.Generic;
using GarbeNia;

internal class MetadataQueryRunner
{
    public List<OperationContext> Execute(BulkOperation bulkOperation)
    {
        BatchPlanner executor = new BatchPlanner { Operation = bulkOperation, BulkCopyDisabled = false, ParallelDisabled = false, StagingEnabled = false };
        return executor.Execute();
    }
}
