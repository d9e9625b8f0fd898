/*
 * Loads bulk contexts for an operation by running a BulkExecution with bulk copy, parallel runs
 * and resolution checks all turned off.
 */
using System.Collections.Generic;
using GarbeNia;

internal class EntityLoader
{
    public List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        var t = new BulkExecution
                    {
                        Operation = bulkOperation,
                        BulkCopyAllowed = false,
                        ParallelEnabled = false,
                        ResolutionCheckEnabled = false
                    };

        return t.Execute();
    }
}
