/*
 * Selects a database connection for a bulk operation from the first available source: a connection
 * already on the operation, then its factory, then the context's connection string. IsDisposed is
 * set only on the paths where this constructor opens the connection itself.
 */
using System.Data;
using GarbeNia;

internal class BulkOperationConnection : DisposableConnectionBase
{
    public BulkOperationConnection(BulkOperation bulk)
    {
        // Use existing connection
        if (bulk.Connection != null)
        {
            Connection = bulk.Connection;
            return;
        }

        // Use connection factory
        if (bulk.ConnectionFactory != null)
        {
            Connection = bulk.ConnectionFactory();
            // A factory connection that is already open is used as it is, and IsDisposed stays
            // unset.
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                IsDisposed = true;
            }
            return;
        }

        // Create a new connection
        if (!string.IsNullOrEmpty(bulk.context.ConnectionString))
        {
            Connection = ConnectionBuilder.CreateConnection(bulk);
            Connection.ConnectionString = bulk.context.ConnectionString;
            Connection.Open();
            IsDisposed = true;
        }
    }
}
