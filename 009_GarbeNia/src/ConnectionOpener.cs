/*
 * Picks a connection in the same order as ConnectionInitializer: the existing connection, then the
 * factory, then SchemaName. OwnsConnection marks the connections that this class opened.
 */
using System.Data;
using GarbeNia;

internal class ConnectionOpener : OwnedConnection
{
    public ConnectionOpener(BulkOperation context)
    {
        if (context.Connection != null)
        {
            Connection = context.Connection;
        }
        else if (context.ConnectionFactory != null)
        {
            Connection = context.ConnectionFactory();

            // A connection the factory returns already open stays unowned.
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(context.Context.SchemaName))
        {
            // Only this fallback differs from ConnectionInitializer, because it creates a Devart
            // SQLite connection.
            Connection = ConnectionUnwrapper.CreateDevartSQLiteConnection();
            Connection.ConnectionString = context.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}
