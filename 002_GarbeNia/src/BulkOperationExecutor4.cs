using System.Collections.Generic;
using GarbeNia;

/// <summary>
/// Runs a bulk operation through a planner with bulk copy allowed, parallel execution off and
/// staging off.
/// </summary>
internal class BulkOperationExecutor4
{
    /// <summary>
    /// Executes the operation core.
    /// </summary>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <returns>The operation contexts.</returns>
    public virtual List<OperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BatchPlanner { Operation = bulkOperation, BulkCopyDisabled = false, ParallelDisabled = true, StagingEnabled = false }.Execute();
    }
}
