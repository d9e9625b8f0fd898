/*
 * Runs a bulk operation through a BulkActionBuilder that disables bulk copy and enables
 * parallelism and resolution checks, and picks how temporary table names are generated before it
 * executes.
 */
using System.Collections.Generic;
using GarbeNia;
using System.Data.SqlClient;
using Z.EntityFramework.Extensions;

// ReSharper disable once CheckNamespace
internal class TempTableOperationRunner
{
    public virtual List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        BulkActionBuilder bulkActionBuilder = new BulkActionBuilder
        {
            Operation = bulkOperation,
            IsBulkCopyDisabled = true,
            ParallelEnabled = true,
            UseResolutionCheck = true
        };


        // Global temporary names are chosen only off SQL Azure, without the permanent-table
        // setting, and when column encryption is off or tempdb use is allowed for it; in every
        // other case Default is used.
        if (!bulkOperation.Context.TargetTable.IsSqlAzure && !bulkOperation.UsePermanentTableSetting && (!bulkOperation.HasColumnEncryptedSetting || bulkOperation.UseTempDbForColumnEncrypted))
            bulkActionBuilder.TemporaryTableNameMode = TemporaryTableNameGenerationType.GlobalTemporary;
        else
            bulkActionBuilder.TemporaryTableNameMode = TemporaryTableNameGenerationType.Default;

        return bulkActionBuilder.Execute();
    }
}
