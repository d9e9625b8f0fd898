/*
 * Chooses the connection for a bulk operation: the given connection first, then the factory's,
 * then a new SQLite connection built from the context's SchemaName, marking as owned only the ones
 * it opens itself.
 */
using System.Data;
using GarbeNia;

internal class BulkOperationConnection : OwnedConnection
{
    #region Constructors

    public BulkOperationConnection(BulkOperation bulk)
    {
        if (bulk.Connection != null)
        {
            Connection = bulk.Connection;
        }
        else if (bulk.ConnectionFactory != null)
        {
            Connection = bulk.ConnectionFactory();
            // A factory connection that is already open stays unowned.
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulk.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateSQLiteConnection();
            // SchemaName is used here as the connection string.
            Connection.ConnectionString = bulk.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }

    #endregion Constructors
}
