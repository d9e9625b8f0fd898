/*
 * Runs a bulk operation through a BatchPlanner set up for staging, with bulk copy and parallel
 * execution turned off, and chooses how temporary table names are generated.
 */
using System.Collections.Generic;
using GarbeNia;

internal class BulkOperationExecutor
{
    public virtual List<OperationContext> Execute(BulkOperation bulkOperation)
    {
        BatchPlanner executor = new BatchPlanner
        {
            Operation = bulkOperation,
            BulkCopyDisabled = true,
            ParallelDisabled = true,
            StagingEnabled = true
        };
        // Unique names are used only off SQL Azure, without a fixed temp name, and when there are
        // no encrypted columns or tempdb is allowed for them; otherwise Default.
        executor.TableNameMode = !bulkOperation.context.DestinationTable.IsSqlAzure
            && !bulkOperation.UseTemporaryTableFixedName
            && (!bulkOperation.HasEncryptedColumns || bulkOperation.UseTempDbForColumnEncrypted)
                ? TemporaryTableNameGenerationType.Unique
                : TemporaryTableNameGenerationType.Default;
        return executor.Execute();
    }
}
