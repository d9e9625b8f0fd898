/*
 * Runs a bulk operation through a BatchPlanner with bulk copy, parallelism and staging off,
 * returning the planner's contexts.
 */
using System;
using System.Collections.Generic;
using GarbeNia;

internal class GuidTableBulkExecutor
{
    public List<OperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BatchPlanner
        {
            Operation = bulkOperation,
            BulkCopyDisabled = true,
            ParallelDisabled = true,
            StagingEnabled = false,
            SkipStaging = true,
            TableNameMode = TemporaryTableNameGenerationType.Guid,
        }
        .Execute();
    }
}
