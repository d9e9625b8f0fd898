using GarbeNia;

internal class DirectConnectionOpener : ConnectionHolder
{
    /// <summary>
    /// Precedence is Connection, then ConnectionFactory, then the ConnectionString string. A given
    /// Connection is used as is and never marked opened here.
    /// </summary>
    public DirectConnectionOpener(BulkOperation i)
    {
        if (i.Connection != null)
        {
            Connection = i.Connection;
        }
        else if (i.ConnectionFactory != null)
        {
            Connection = i.ConnectionFactory();

            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();

                // Only set when this code opened it, so the caller can tell what it should close.
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(i.Context.ConnectionString))
        {
            Connection = ConnectionUnwrapper2.CreateConnection();

            Connection.ConnectionString = i.Context.ConnectionString;
            Connection.Open();

            ConnectionOpened = true;
        }
    }
}
