/*
 * Gets a connection for the bulk operation from the given instance, a factory, or a freshly built
 * provider connection using the context's connection string. Only connections it opens are flagged
 * for disposal.
 */
using System;
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class FallbackConnectionOpener : DisposableConnectionBase
{
    public FallbackConnectionOpener(BulkOperation bulkOp)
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
            // Builds the provider connection from the operation and opens it.
            DbConnection connection = ConnectionBuilder.CreateConnection(bulkOp);
            connection.ConnectionString = bulkOp.context.ConnectionString;

            // The property is set only after the connection string is assigned, so if
            // CreateConnection or that assignment throws, Connection stays null.
            Connection = connection;
            Connection.Open();

            IsDisposed = true;
        }
    }
}
