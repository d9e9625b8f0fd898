/*
 * Returns a usable connection for the bulk operation from the supplied instance, the factory, or
 * the context's connection string. Dispose closes only the connections opened here.
 */
using System;
using System.Data;
using GarbeNia;

internal class ReadyConnectionOpener : DisposableConnectionBase
{
    public ReadyConnectionOpener(BulkOperation bulkOp)
    {
        if (bulkOp.Connection != null)
        {
            Connection = bulkOp.Connection;
        }
        else if (bulkOp.ConnectionFactory != null)
        {
            Connection = bulkOp.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                IsDisposed = true;
            }
        }
        else if (!String.IsNullOrEmpty(bulkOp.context.ConnectionString))
        {
            Connection = ConnectionBuilder.CreateConnection(bulkOp);
            Connection.ConnectionString = bulkOp.context.ConnectionString;
            // This new connection is always opened here, so it is always flagged.
            Connection.Open();

            IsDisposed = true;
        }
    }
}
