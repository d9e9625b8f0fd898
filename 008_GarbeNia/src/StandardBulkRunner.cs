/*
 * Runs a BulkOperation through a BulkOperationPlanner with bulk copy off, parallelism on and
 * working-table resolution off. MySqlDialect calls it from GetColumnMappings.
 */
using GarbeNia;
using System.Collections.Generic;

internal class StandardBulkRunner
{
    public List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        var runner = new BulkOperationPlanner()
        {
            Operation = bulkOperation,
            bulkCopyRequested = false,
            parallelAllowed = true,
            resolveWorkingTable = false
        };

        return runner.Execute();
    }
}
