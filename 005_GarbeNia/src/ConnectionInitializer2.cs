/*
 * Picks the connection for a bulk operation in a fixed order: the operation's own connection, then
 * its connection factory, then the context's connection string. The two classes differ only in
 * which helper creates the connection from the string. OwnsConnection is set only where these
 * constructors open the connection themselves.
 */
using System.Data;

internal class ConnectionInitializer2 : DisposableConnection
{
    public ConnectionInitializer2(GarbeNia.BulkOperation operation)
    {
        // A supplied connection is used as is, neither opened nor marked as owned.
        if (operation.Connection != null)
        {
            Connection = operation.Connection;
            return;
        }

        if (operation.ConnectionFactory != null)
        {
            Connection = operation.ConnectionFactory();
            // If the factory returns an open connection, OwnsConnection is not set here.
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                OwnsConnection = true;
            }
            return;
        }

        // With no connection, no factory and a null or empty string, no connection is assigned
        // here.
        if (!string.IsNullOrEmpty(operation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateMicrosoftSqliteConnection();
            Connection.ConnectionString = operation.Context.ConnectionString;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

internal class ConnectionInitializerAlt2 : DisposableConnection
{
    public ConnectionInitializerAlt2(GarbeNia.BulkOperation operation)
    {
        if (operation.Connection != null)
        {
            Connection = operation.Connection;
            return;
        }

        if (operation.ConnectionFactory != null)
        {
            Connection = operation.ConnectionFactory();
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                OwnsConnection = true;
            }
            return;
        }

        if (!string.IsNullOrEmpty(operation.Context.ConnectionString))
        {
            // This helper is the only difference from ConnectionInitializer2.
            Connection = ConnectionFactory.CreateSQLiteConnection();
            Connection.ConnectionString = operation.Context.ConnectionString;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}
