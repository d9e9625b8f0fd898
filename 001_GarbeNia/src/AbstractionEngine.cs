/*
 * Resolves a database connection for a BulkOperation. It checks, in order, an existing connection,
 * then a factory, then a connection string. The two classes differ only in the provider they
 * create from a connection string: a MySqlConnector connection in one, a Devart SQLite connection
 * in the other. OwnsConnection is set only when the class opens the connection itself.
 */
using GarbeNia;

internal class ConnectionInitializer : ConnectionHolder
{
    public ConnectionInitializer(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            // A supplied connection is used as it is: it is not opened here and not marked as
            // owned.
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            // A factory connection that is already open stays unowned, so whoever opened it
            // remains responsible for closing it.
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            // On this path the new connection is always opened here, so the holder takes ownership
            // of it.
            Connection = ConnectionFactory.CreateMySqlConnectorConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;

            Connection.Open();
            OwnsConnection = true;
        }
    }
}

internal class ConnectionSetup : ConnectionHolder
{
    public ConnectionSetup(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateDevartSQLiteConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;

            Connection.Open();
            OwnsConnection = true;
        }
    }
}
