/*
 * Passes a bulk operation to a new planner with bulk copy off, parallelism on and working-table
 * resolution on.
 */
using System.Collections.Generic;
using GarbeNia;

internal class BulkOperationRunner2
{
    public virtual List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        // A new planner per call keeps settings from carrying between runs.
        var bulkOperationPlanner = new BulkOperationPlanner();
        bulkOperationPlanner.Operation = bulkOperation;
        bulkOperationPlanner.bulkCopyRequested = false;
        bulkOperationPlanner.parallelAllowed = true;
        bulkOperationPlanner.resolveWorkingTable = true;
        return bulkOperationPlanner.Execute();
    }
}
