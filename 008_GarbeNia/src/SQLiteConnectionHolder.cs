/*
 * Chooses the connection a bulk operation runs on, in this order: the operation's own Connection,
 * then one from its ConnectionFactory, then a new Devart SQLite connection opened from the
 * context's connection string.
 */
using System.Data;
using GarbeNia;

internal class SQLiteConnectionHolder : DisposableConnection
{
    // Methods
    public SQLiteConnectionHolder(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            this.Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            this.Connection = bulkOperation.ConnectionFactory.Invoke();
            // ownsConnection is set only when this holder opens the connection, so a factory
            // connection that arrives already open stays unowned.
            if (this.Connection.State != ConnectionState.Open)
            {
                this.Connection.Open();
                this.ownsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            this.Connection = ConnectionFactory.CreateDevartSQLiteConnection();
            this.Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            this.Connection.Open();
            this.ownsConnection = true;
        }
    }
}
