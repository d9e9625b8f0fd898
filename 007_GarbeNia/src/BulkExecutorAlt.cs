/*
 * Runs a bulk operation through a BulkExecution with bulk copy, parallel execution and resolution
 * checking all switched off.
 */
using System.Collections.Generic;

internal class BulkExecutorAlt
{
    public List<BulkContext> Execute(GarbeNia.BulkOperation bulkOperation)
    {
        var s = new BulkExecution() { Operation = bulkOperation, BulkCopyAllowed = false, ParallelEnabled = false, ResolutionCheckEnabled = false };
        return s.Execute();
    }
}
