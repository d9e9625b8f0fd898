using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.Errors until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ErrorsBinder
    {
        internal List<BulkOperationError> Errors2;

        internal void ApplyErrors(BulkOperation bulkOperation)
        {
            bulkOperation.Errors = Errors2;
        }
    }
}
