/*
 * Runs a bulk operation through a BulkActionBuilder with bulk copy allowed, parallelism on and
 * resolution checks off.
 */
using System.Collections.Generic;
using GarbeNia;

internal class BulkOperationRunner {
    public virtual List<BulkBatch> Execute(BulkOperation bulkOperation) { return new BulkActionBuilder { Operation = bulkOperation, IsBulkCopyDisabled = false, ParallelEnabled = true, UseResolutionCheck = false }.Execute(); }
}
