using System.Data.Common;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.Connection until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ConnectionBinder
    {
        internal DbConnection Connection4;

        internal void ApplyConnection(BulkOperation bulkOperation)
        {
            bulkOperation.Connection = Connection4;
        }
    }
}
