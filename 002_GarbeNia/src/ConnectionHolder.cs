/*
 * Resolves the connection for a bulk operation in a fixed order: an existing connection, then a
 * factory, then a new one built from the context's connection string.
 */
using System.Data;
using GarbeNia;

internal class ConnectionHolder : DisposableConnectionBase
{
    public ConnectionHolder(BulkOperation bulk)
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
            // IsDisposed is set only when this holder opened the connection.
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
            // If none of the three sources is available, Connection is left unset. The string is
            // assigned before Open because an ADO.NET connection cannot open without one.
            Connection = ConnectionBuilder.CreateConnection(bulk);
            Connection.ConnectionString = bulk.context.ConnectionString;
            Connection.Open();
            IsDisposed = true;
        }
    }
}
