/*
 * Builds the action contexts for a bulk operation by handing it to a BulkActionPlanner with direct
 * insert, parallel and working-table options on.
 */
using System.Collections.Generic;
using GarbeNia;

internal class BulkOperationExecutor
{
    public virtual List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkActionPlanner
        {
            Operation = bulkOperation,
            IsDirectInsertEnabled = true,
            IsParallelEnabled = true,
            IsWorkingTableEnabled = true,
            TemporaryTableNameMode = bulkOperation.DatabaseContext.TableDescriptor.IsLegacyAzure || bulkOperation.IsInternalTemporaryTable || bulkOperation.IsTemporaryTablePersisted
                ? TemporaryTableNameGenerationType.Default
                : TemporaryTableNameGenerationType.Guid
        }.BuildActions();
    }
}
