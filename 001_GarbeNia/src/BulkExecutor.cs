using System.Collections.Generic;
using System.Data.Common;
using Z.EntityFramework.Extensions;

/// <summary>
/// Represents an executor that plans the batches of a bulk operation.
/// </summary>
internal class BulkExecutor
{
    /// <summary>
    /// Plans the batches of the bulk operation.
    /// </summary>
    /// <param name="bulkOperation">The bulk operation information.</param>
    /// <returns>The batches to execute.</returns>
    public List<BulkBatch> Execute(GarbeNia.BulkOperation bulkOperation)
    {
        // The planner runs with direct copy, parallel execution and temporary tables all left
        // enabled for this operation.
        var batchDelete = new BatchActionPlanner
        {
            Operation = bulkOperation,
            DisableDirectCopy = false,
            DisableParallel = false,
            SkipTemporaryTable = false
        };

        return batchDelete.Execute();
    }
}
