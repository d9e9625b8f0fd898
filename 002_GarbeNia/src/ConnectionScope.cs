/*
 * Opens an IDbConnection for the life of a using block only when it arrives closed, and closes it
 * on Dispose only in that case. A connection that was already open is left open for its owner.
 * IsOpenedHere is the only state linking the constructor to Dispose.
 */
using System;
using System.Data;
using System.Data.Common;

/// <summary>Allow to the current connectiong to be close after a using block.</summary>
internal class ConnectionScope : IDisposable
{
    public IDbConnection Connection;
    public bool IsOpenedHere;
    public ConnectionScope(IDbConnection connection)
    {
        this.Connection = connection;

        if (this.Connection.State == ConnectionState.Closed)
        {
            try
            {
                // The flag is set before Open, so it is already true if Open throws.
                this.IsOpenedHere = true;
                connection.Open();
            }
            catch (Exception ex)
            {
                // This one exact message is rethrown as an InvalidOperationException that explains
                // the cause, with the original as inner exception. Any other failure is rethrown
                // unchanged.
                if (ex.Message == "Cannot access a disposed object.\r\nObject name: 'Transaction'.")
                {
                    throw new InvalidOperationException("The transaction associated with the current connection has completed but has not been disposed.  The transaction must be disposed before the connection can be used to execute SQL statements.", ex);
                }
                else
                {
                    throw;
                }
            }
        }
    }
    public void Dispose()
    {
        if (IsOpenedHere)
        {
            // Closing is skipped when the connection is already closed again.
            if (Connection.State != System.Data.ConnectionState.Closed)
            {
                Connection.Close();
            }
        }
    }
}
