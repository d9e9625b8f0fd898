/*
 * Plans a bulk operation with bulk copy, parallel execution and working-table resolution enabled,
 * choosing how temporary table names are generated from the operation's settings.
 */
using System.Collections.Generic;
using GarbeNia;

internal class TempTableStrategySelector
{
    public virtual List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        BulkOperationPlanner planner = new BulkOperationPlanner()
        {
            Operation = bulkOperation,
            bulkCopyRequested = true,
            parallelAllowed = true,
            resolveWorkingTable = true
        };
        // Guid is chosen only off SQL Azure, outside a transaction, and when IsReadOnly2 is false
        // or UseTempDbForColumnEncrypted is set; any other case uses Default.
        planner.NameGenerationType = (!bulkOperation.Context.lhw.IsSqlAzure && !bulkOperation.IsTransactional && (!bulkOperation.IsReadOnly2 || bulkOperation.UseTempDbForColumnEncrypted) ? TemporaryTableNameGenerationType.Guid : TemporaryTableNameGenerationType.Default);
        return planner.Execute();
    }
}
