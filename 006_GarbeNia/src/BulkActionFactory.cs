/*
 * Creates the actions for one bulk operation. It hands the operation to a planner with direct
 * insert, parallel runs, working tables and GUID-named temporary tables all switched on.
 */
using System.Collections.Generic;
using GarbeNia;

internal class BulkActionFactory
{
	public virtual List<BulkOperationContext> Execute(BulkOperation bulkOperation)
	{
		BulkActionPlanner bulkActionPlanner = new BulkActionPlanner();
		bulkActionPlanner.Operation = bulkOperation;
		bulkActionPlanner.IsDirectInsertEnabled = true;
		bulkActionPlanner.IsParallelEnabled = true;
		bulkActionPlanner.IsWorkingTableEnabled = true;
		bulkActionPlanner.TemporaryTableNameMode = TemporaryTableNameGenerationType.Guid;
		return bulkActionPlanner.BuildActions();
	}
}
