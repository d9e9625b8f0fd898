/*
 * Turns a bulk operation into batches via BatchActionPlanner, with parallelism disabled but direct
 * copy and temporary tables allowed.
 */
using System.Collections.Generic;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal class BulkExecutor3
{
	public virtual List<BulkBatch> Execute(BulkOperation bulkOperation)
	{
		var executor = new BatchActionPlanner { Operation = bulkOperation, DisableDirectCopy = false, DisableParallel = true, SkipTemporaryTable = false };
		return executor.Execute();
	}
}
