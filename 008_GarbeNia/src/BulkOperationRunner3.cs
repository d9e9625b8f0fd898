/*
 * Runs a BulkOperationPlanner on the given operation with bulk copy, parallel execution and
 * working-table resolution all turned off, and returns the contexts it plans.
 */
using System.Collections.Generic;
using GarbeNia;

internal class BulkOperationRunner3
{
    public List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkOperationPlanner()
        {
            Operation = bulkOperation,
            bulkCopyRequested = false,
            parallelAllowed = false,
            resolveWorkingTable = false
        }.Execute();
    }
}
