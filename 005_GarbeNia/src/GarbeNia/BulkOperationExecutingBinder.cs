using System;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.BulkOperationExecuting until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class BulkOperationExecutingBinder
    {
        internal Action<BulkOperation> BulkOperationExecuting2;

        internal void ApplyBulkOperationExecuting(BulkOperation bulkOperation)
        {
            bulkOperation.BulkOperationExecuting = BulkOperationExecuting2;
        }
    }
}
