/*
 * Runs a planner over the operation with bulk copy, parallel work and the resolution check all
 * left enabled.
 */
using System.Collections.Generic;
using GarbeNia;

internal class BulkOperationRunner
{
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation) => new BulkOperationPlanner { operation = bulkOperation, BulkCopyDisabled = false, ParallelDisabled = false, SkipResolutionCheck = false }.Execute();
}
