/*
 * Wraps the given BulkOperation in a BulkOperationPlanner with bulk copy off, parallelism allowed
 * and working-table resolution off, and returns the planner's BulkContext list.
 */
using GarbeNia;
using System.Collections.Generic;

using System.Linq.Expressions;
using System.Data.Objects;

internal class BulkOperationRunner
{
    public List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        var sc = new BulkOperationPlanner()
        {
            Operation = bulkOperation,
            bulkCopyRequested = false,
            parallelAllowed = true,
            resolveWorkingTable = false
        };

        return sc.Execute();
    }
}
