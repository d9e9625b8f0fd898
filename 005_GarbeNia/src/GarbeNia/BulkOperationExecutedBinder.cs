using System;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.BulkOperationExecuted until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class BulkOperationExecutedBinder
    {
        internal Action<BulkOperation> BulkOperationExecuted2;

        internal void ApplyBulkOperationExecuted(BulkOperation bulkOperation)
        {
            bulkOperation.BulkOperationExecuted = BulkOperationExecuted2;
        }
    }
}
