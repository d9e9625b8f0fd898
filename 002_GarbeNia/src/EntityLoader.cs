using System.Collections.Generic;
using GarbeNia;

/// <summary>Plans a bulk operation.</summary>
internal class EntityLoader
{
    /// <summary>Executes the specified bulk operation.</summary>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <returns>A list of operation contexts.</returns>
    public List<OperationContext> Execute(BulkOperation bulkOperation)
    {
        // Plans with bulk copy and parallel work allowed and staging turned off.
        return new BatchPlanner
        {
            Operation = bulkOperation,
            BulkCopyDisabled = false,
            ParallelDisabled = false,
            StagingEnabled = false
        }.Execute();
    }
}
