/*
 * Picks a bulk operation's connection in the same order: a supplied connection, then its factory,
 * then a new Devart SQLite connection opened from the context's connection string.
 */
using System.Data.Common;
using System.Data;
using GarbeNia;

internal class ConnectionInitializerAlt : DisposableConnection
{
    public ConnectionInitializerAlt(BulkOperation bulk)
    {
        if (bulk.Connection != null)
        {
            Connection = bulk.Connection;
        }
        else if (bulk.ConnectionFactory != null)
        {
            Connection = bulk.ConnectionFactory();
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                // Ownership follows who opened it: an already-open factory connection is left
                // unowned. If none of the three sources is set, no connection is assigned.
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulk.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateDevartSQLiteConnection();
            Connection.ConnectionString = bulk.Context.ConnectionString;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}
