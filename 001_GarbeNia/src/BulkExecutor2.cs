/*
 * Plans bulk batches for an operation by running a BatchActionPlanner with parallel execution
 * disabled and neither direct copy nor temporary tables disabled.
 */
using System.Collections.Generic;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal class BulkExecutor2
{
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        return new BatchActionPlanner
        {
            Operation = bulkOperation,
            DisableDirectCopy = false,
            DisableParallel = true,
            SkipTemporaryTable = false
        }.Execute();
    }
}
