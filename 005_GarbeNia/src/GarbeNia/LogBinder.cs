using System;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.Log until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class LogBinder
    {
        internal Action<string> Log2;

        internal void ApplyLog(BulkOperation bulkOperation)
        {
            bulkOperation.Log = Log2;
        }
    }
}
