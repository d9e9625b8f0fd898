/*
 * Picks a connection for a bulk operation. It takes context.Connection first, then
 * ConnectionFactory, then a new connection opened from SchemaName. OwnsConnection records whether
 * this class opened the connection.
 */
using System.Data;
using GarbeNia;

internal class ConnectionInitializer : OwnedConnection
{
    public ConnectionInitializer(BulkOperation context)
    {
        if (context.Connection != null)
        {
            Connection = context.Connection;
        }
        else if (context.ConnectionFactory != null)
        {
            Connection = context.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                // A factory connection that is already open is used but not marked as owned.
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(context.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateMySqlConnectorConnection();
            Connection.ConnectionString = context.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}
