/*
 * Resolves the bulk operation's connection in order from a supplied Connection, a
 * ConnectionFactory, or a new CreateSqlCeConnection connection built from the context connection
 * string, and marks ownership only for connections it opens.
 */
using System.Data;
using GarbeNia;

internal class LazyConnectionInitializer : DisposableConnection
{
    public LazyConnectionInitializer(BulkOperation bulkOperation)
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
                // A factory connection that was already open is left unowned, so Dispose will not
                // close it.
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            OwnsConnection = false;
            Connection = ConnectionFactory.CreateSqlCeConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}
