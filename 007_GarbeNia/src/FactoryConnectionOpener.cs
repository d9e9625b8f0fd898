/*
 * Chooses and opens the connection for a bulk operation, and records in the inherited
 * ConnectionOpened flag whether this code opened it.
 */
using GarbeNia;

internal class FactoryConnectionOpener : ConnectionHolder
{
    /// <summary>
    /// Same order as the other opener: given connection, then factory, then ConnectionString as
    /// connection string.
    /// </summary>
    public FactoryConnectionOpener(GarbeNia.BulkOperation i)
    {
        if (i.Connection != null)
        {
            Connection = i.Connection;
        }
        else if (i.ConnectionFactory != null)
        {
            Connection = i.ConnectionFactory();

            // A factory connection that is already open is left unmarked, like a given one.
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();

                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(i.Context.ConnectionString))
        {
            Connection = ConnectionUnwrapper2.CreateConnection();

            // The connection string must be set before Open, which needs it.
            Connection.ConnectionString = i.Context.ConnectionString;
            Connection.Open();

            ConnectionOpened = true;
        }
    }
}
