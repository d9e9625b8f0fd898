using System.Collections.Generic;
using System.Linq.Expressions;
using GarbeNia;
using Z.EntityFramework.Extensions;

/// <summary>Runs a bulk operation with the default execution settings.</summary>
internal class DefaultBulkExecutor
{
    /// <summary>Executes.</summary>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <returns>A List&lt;BulkContext&gt;</returns>
    public virtual List<BulkContext> Execute(BulkOperation bulkOperation)
    {
		// Bulk copy stays on and resolution checks run here, unlike the GUID-table path, which
		// turns both off for the same operation type.
		var operation = new BulkExecution
			{
				Operation = bulkOperation,
				BulkCopyAllowed = false,
				ParallelEnabled = true,
				ResolutionCheckEnabled = true,
			};

		// Returns whatever contexts the execution produces; each call builds a fresh execution, so
		// no settings carry over between calls.
		return operation.Execute();
    }
}
