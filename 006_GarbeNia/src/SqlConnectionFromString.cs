/*
 * Picks the SQL Server connection for a BulkOperation: an existing Connection is used unowned, and
 * a factory connection is opened and owned only when closed. Otherwise a new SqlConnection from
 * the connection string is wrapped, opened and owned.
 */
using System.Data;
using System.Data.SqlClient;
using GarbeNia;

internal class SqlConnectionFromString : ConnectionHolder
{
    public SqlConnectionFromString(BulkOperation bulk)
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
            var sqlConnection = new SqlConnection()
            {
                ConnectionString = bulk.mEntityInfo.ConnectionString
            };
            // The wrapper, not the raw SqlConnection, is stored, opened and later disposed.
            Connection = ConnectionFactory.WrapWithGlimpse(sqlConnection);
            Connection.Open();
            ownsConnection = true;
        }
    }
}
