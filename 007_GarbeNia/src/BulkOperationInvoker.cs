/*
 * Wraps a bulk operation in a fresh BulkExecution that runs in parallel without bulk copy or
 * resolution checks.
 */
#nullable enable

internal class BulkOperationInvoker
{
    public System.Collections.Generic.List<BulkContext> Execute(GarbeNia.BulkOperation bulkOperation)
    {
        return new BulkExecution { Operation = bulkOperation, BulkCopyAllowed = false, ParallelEnabled = true, ResolutionCheckEnabled = false }.Execute();
    }
}
