using System.Collections.Generic;
using GarbeNia;

/// <summary>
/// Entry point that configures a BulkActionPlanner for the given operation and returns the contexts
/// it builds.
/// </summary>
internal class BulkExecutor
{
    /// <summary>
    /// Performs the execution of the bulk operation, using a default implementation for the database target.
    /// </summary>
    /// <param name="bulkOperation">The bulk operation, that specifies the attributes for the bulk operation.</param>
    /// <returns>List of <see cref="BulkOperationContext" /> objects.</returns>
    public virtual List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        BulkActionPlanner action = new BulkActionPlanner();

        action.Operation = bulkOperation;
        // These flags are read by BuildActions, so they must be set before it runs. Direct insert
        // is off and a working table is on, so rows go through an intermediate table.
        action.IsDirectInsertEnabled = false;
        action.IsParallelEnabled = true;
        action.IsWorkingTableEnabled = true;

        return action.BuildActions();
    }
}
