using System.Collections.Generic;
using GarbeNia;

/// <summary>
/// A class that runs a bulk execution without bulk copy, parallelism or resolution check.
/// </summary>
internal class BulkOperationExecutor4
{
    /// <summary>
    /// Executes the bulk execution for the bulk operation.
    /// </summary>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <returns>Returns a list of <see cref="BulkContext"/>.</returns>
    public List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        // Bulk copy stays enabled, while parallel runs and the resolution check are turned off.
        var bulkExecution = new BulkExecution
        {
            Operation = bulkOperation,
            BulkCopyAllowed = false,
            ParallelEnabled = false,
            ResolutionCheckEnabled = false
        };

        return bulkExecution.Execute();
    }
}
