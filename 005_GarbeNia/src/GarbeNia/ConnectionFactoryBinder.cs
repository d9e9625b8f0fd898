using System;
using System.Data.Common;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ConnectionFactory until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ConnectionFactoryBinder
    {
        internal Func<DbConnection> ConnectionFactory4;

        internal void ApplyConnectionFactory(BulkOperation bulkOperation)
        {
            bulkOperation.ConnectionFactory = ConnectionFactory4;
        }
    }
}
