/*
 * Resolves a connection from the BulkOperation in order: its Connection, which is not owned, then
 * its ConnectionFactory, which is opened and owned only when closed, then its connection string.
 */
using System.Data;
using GarbeNia;

internal class StringConnectionOpenerFive : ConnectionHolder
{
    public StringConnectionOpenerFive(BulkOperation bulk)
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
                ownsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulk.mEntityInfo.ConnectionString))
        {
            // With no Connection, no factory and an empty connection string, Connection stays null
            // and Dispose does nothing.
            Connection = ConnectionFactory.CreateOracleManagedConnection();
            Connection.ConnectionString = bulk.mEntityInfo.ConnectionString;
            Connection.Open();
            ownsConnection = true;
        }
    }
}
