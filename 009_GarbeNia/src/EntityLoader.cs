/*
 * Builds the batches for a bulk operation through BulkActionBuilder, with bulk copy left enabled
 * and with parallel execution and the resolution check turned off.
 */
using System.Collections.Generic;

#region EntityLoader
internal class EntityLoader
{
    public List<BulkBatch> Execute(GarbeNia.BulkOperation bulkOperation)
    {
        return new BulkActionBuilder
        {
            Operation = bulkOperation,
            IsBulkCopyDisabled = false,
            ParallelEnabled = false,
            UseResolutionCheck = false
        }.Execute();
    }
}
#endregion
