/*
 * Chooses a bulk operation's connection from three sources in fixed precedence and sets
 * ConnectionOpened only when this constructor itself calls Open.
 */
using GarbeNia;

internal class ConnectionResolverSecond : ConnectionHolder
{
    public ConnectionResolverSecond(BulkOperation bulkOperation)
    {
        // If the connection and factory are null and the string is null or empty, no branch runs
        // and Connection is not assigned here.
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
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.ConnectionString))
        {
            // This path always calls Open and sets the flag, without the state check the factory
            // path makes.
            Connection = ConnectionUnwrapper2.CreateConnection();
            Connection.ConnectionString = bulkOperation.ConnectionString;
            Connection.Open();
            ConnectionOpened = true;
        }
    }
}
