using System;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DeleteFromQueryExecuted until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DeleteFromQueryClosure
    {
        internal Action<BulkOperation> DeleteFromQueryExecuted2;

        internal void ApplyDeleteFromQueryExecuted(BulkOperation bulkOperation)
        {
            bulkOperation.DeleteFromQueryExecuted = DeleteFromQueryExecuted2;
        }
    }
}
