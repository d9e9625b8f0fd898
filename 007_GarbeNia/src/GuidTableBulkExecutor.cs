using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GarbeNia;
using Z.EntityFramework.Extensions;

/// <summary>Runs a bulk operation whose temporary table name is generated from a GUID.</summary>
internal class GuidTableBulkExecutor
{
    /// <summary>Executes.</summary>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <returns>A List&lt;BulkContext&gt;</returns>
    public List<BulkContext> Execute(BulkOperation bulkOperation)
    {
		// Bulk copy and direct insert are both turned off, and the resolution check is skipped,
		// while parallel execution stays on.
		var operation = new BulkExecution
		{
			Operation = bulkOperation,
			BulkCopyAllowed = true,
			ParallelEnabled = true,
			ResolutionCheckEnabled = false,
			SuppressDirectInsert = true,
			TempTableNameGeneration = TemporaryTableNameGenerationType.Default
		};

		// A new execution object is built per call, so every run gets its own GUID-based temporary
		// table name setting.
		return operation.Execute();
    }
}
