using System.Collections.Generic;
using GarbeNia;

/// <summary>
/// Builds the list of actions to process.
/// </summary>
internal class BulkActionFactory2
{
    /// <summary>
    /// Builds plain sequential actions: no direct insert, no parallel execution, no working table.
    /// </summary>
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        BulkActionPlanner executeActionFactory = new BulkActionPlanner() { Operation = bulkOperation, IsDirectInsertEnabled = false, IsParallelEnabled = false, IsWorkingTableEnabled = false };
        return executeActionFactory.BuildActions();
    }
}
