using System.Collections.Generic;
using GarbeNia;

/// <summary>
/// A class that runs a bulk execution with its temporary table naming chosen from the server and options.
/// </summary>
internal class TempTableBulkExecutor
{
    /// <summary>
    /// Executes the bulk execution for the bulk operation.
    /// </summary>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <returns>Returns a list of <see cref="BulkContext"/>.</returns>
    public virtual List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        // Bulk copy is disabled, while parallel runs and the resolution check are turned on.
        var bulkExecution = new BulkExecution
        {
            Operation = bulkOperation,
            BulkCopyAllowed = true,
            ParallelEnabled = true,
            ResolutionCheckEnabled = true
        };

        // Temp-db naming is used only off Azure, when it is not disabled, and, if any column is
        // encrypted, only when the operation opts in to temp-db for encrypted columns.
        var useTempDb = !bulkOperation.Context.SchemaTable.IsSqlAzure
                        && !bulkOperation.DisableTempDb
                        && (!bulkOperation.HasColumnEncrypted || bulkOperation.UseTempDbForColumnEncrypted);

        bulkExecution.TempTableNameGeneration = useTempDb
            ? TemporaryTableNameGenerationType.HashGuid
            : TemporaryTableNameGenerationType.Default;

        return bulkExecution.Execute();
    }
}
