/*
 * Resolves the connection a bulk operation uses, preferring a supplied Connection, then
 * ConnectionFactory, then a CreateDevartMySqlConnection connection built from the context
 * connection string, and flags ownership only for connections it opens itself.
 */
using System.Data;
using GarbeNia;

internal class ConnectionStringInitializer : DisposableConnection
{
    public ConnectionStringInitializer(BulkOperation bulkOperation)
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
                // A factory connection counts as owned only when it had to be opened here, so
                // Dispose never closes one its supplier opened.
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            OwnsConnection = false;
            Connection = ConnectionFactory.CreateDevartMySqlConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}
