/*
 * Resolves the connection for a bulk operation from a supplied Connection, a ConnectionFactory, or
 * the context connection string, in that order. In the last case
 * CreateSqlConnection(bulkOperation) builds the connection and WrapWithGlimpse wraps it before
 * opening.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class FactoryConnectionInitializer : DisposableConnection
{
    public FactoryConnectionInitializer(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            OwnsConnection = false;
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            OwnsConnection = false;
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            OwnsConnection = false;
            DbConnection sqlConnection = ConnectionFactory.CreateSqlConnection(bulkOperation);
            // The connection string goes on the inner connection before wrapping; the wrapper is
            // what gets opened and stored, so Dispose releases the wrapper.
            sqlConnection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection = ConnectionFactory.WrapWithGlimpse(sqlConnection);
            Connection.Open();
            OwnsConnection = true;
        }
    }
}
