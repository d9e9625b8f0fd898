/*
 * Accepts only a supplied Connection or a ConnectionFactory result, opening and owning the latter
 * when it is closed. It throws when neither is set and does not consult the connection string.
 */
using System;
using System.Data;
using GarbeNia;

internal class ThrowingConnectionInitializer : DisposableConnection
{
    public ThrowingConnectionInitializer(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            OwnsConnection = false;
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            OwnsConnection = false;
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                OwnsConnection = true;
            }
        }
        else
        {
            // Thrown even when the context has a connection string, since this class has no branch
            // that uses one.
            throw new Exception("Missing Effort Connection");
        }
    }
}
