/*
 * Executes a bulk operation through a new BulkExecution, disallowing bulk copy and resolution
 * checks but enabling parallel execution.
 */
#nullable enable

internal class BulkOperationRunner
{
    public System.Collections.Generic.List<BulkContext> Execute(GarbeNia.BulkOperation bulkOperation)
    {
        return new BulkExecution { Operation = bulkOperation, BulkCopyAllowed = false, ParallelEnabled = true, ResolutionCheckEnabled = false }.Execute();
    }
}
