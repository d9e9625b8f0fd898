/*
 * Plans the batches for a bulk operation with none of the direct-copy, parallel or temporary-table
 * options disabled.
 */
using System.Collections.Generic;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal class OperationRunner
{
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        return new BatchActionPlanner
        {
            Operation = bulkOperation,
            DisableDirectCopy = false,
            DisableParallel = false,
            SkipTemporaryTable = false
        }.Execute();
    }
}
