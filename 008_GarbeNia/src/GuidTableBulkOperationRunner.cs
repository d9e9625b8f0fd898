/*
 * Plans a bulk operation on a new planner with bulk copy and parallelism on, working-table
 * resolution off and no temp table.
 */
using System.Collections.Generic;
using GarbeNia;

internal class GuidTableBulkOperationRunner
{
    public List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        var bulkOperationPlanner = new BulkOperationPlanner();
        bulkOperationPlanner.Operation = bulkOperation;
        bulkOperationPlanner.bulkCopyRequested = true;
        bulkOperationPlanner.parallelAllowed = true;
        bulkOperationPlanner.resolveWorkingTable = false;
        bulkOperationPlanner.noTempTable = true;
        // Temporary table names come from the Guid generation type.
        bulkOperationPlanner.NameGenerationType = TemporaryTableNameGenerationType.Guid;
        return bulkOperationPlanner.Execute();
    }
}
