/*
 * Runs a bulk operation through a BulkActionBuilder that leaves bulk copy enabled and turns off
 * parallel execution and resolution checks, and returns the batches the builder produces.
 */
using System.Collections.Generic;
using GarbeNia;
using System.Data.Entity;
using Z.EntityFramework.Extensions;

// ReSharper disable once CheckNamespace
internal class BasicOperationRunner
{
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        BulkActionBuilder bulkActionBuilder = new BulkActionBuilder
        {
            Operation = bulkOperation,
            IsBulkCopyDisabled = false,
            ParallelEnabled = false,
            UseResolutionCheck = false
        };

        return bulkActionBuilder.Execute();
    }
}
