/*
 * Both classes run a bulk operation by configuring a BatchActionPlanner and returning the batch
 * list from its Execute; both turn parallel off. The default variant permits direct copy and skips
 * the temporary table, while the Guid variant requires one, named by Guid.
 */
using System.Collections.Generic;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal class DefaultBulkOperation
{
    /// <summary>
    /// Virtual, so a subclass can supply different planner settings.
    /// </summary>
    public virtual List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        return new BatchActionPlanner()
        {
            Operation = bulkOperation,
            DisableDirectCopy = false,
            DisableParallel = true,
            SkipTemporaryTable = true
        }.Execute();
    }
}

internal class GuidTableBulkOperation
{
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        // Unlike the default variant, this also sets DisableOptimization.
        return new BatchActionPlanner()
        {
            Operation = bulkOperation,
            DisableDirectCopy = true,
            DisableParallel = true,
            SkipTemporaryTable = false,
            DisableOptimization = true,
            NameGenerationType = TemporaryTableNameGenerationType.Guid
        }.Execute();
    }
}
