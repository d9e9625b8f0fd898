using System.Collections.Generic;
using GarbeNia;
using System.Data.Common;

/// <summary>
/// Builds the ExecuteAction list.
/// </summary>
internal class BulkActionPlanner2
{
    /// <summary>
    /// Gets the list of action to process.
    /// </summary>
    /// <param name="bulkOperation">The bulk operation to process.</param>
    /// <returns>The list of actions to process.</returns>
    public virtual List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        // Disables direct insert, parallel execution and working tables, so the planner only
        // produces actions that run one by one through the row-by-row executor.
        BulkActionPlanner executeActionFactory = new BulkActionPlanner() { Operation = bulkOperation, IsDirectInsertEnabled = false, IsParallelEnabled = false, IsWorkingTableEnabled = false };
        return executeActionFactory.BuildActions();
    }
}
