/*
 * Builds the batches for a bulk operation by running a BatchActionPlanner on it with
 * DisableDirectCopy, DisableParallel and SkipTemporaryTable all false, and returns the planner's
 * list.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using GarbeNia;
using Z.EntityFramework.Extensions; // Not required, added for support the auto-use of extensions.

internal class ResultCollector
{
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        return new BatchActionPlanner { Operation = bulkOperation, DisableDirectCopy = false, DisableParallel = false, SkipTemporaryTable = false }.Execute();
    }
}
