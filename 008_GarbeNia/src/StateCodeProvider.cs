/*
 * Chooses a bulk operation's connection: its supplied Connection first, else a factory-made one,
 * else a new MySqlConnector connection opened from the context's connection string.
 */
using System.Data;
using GarbeNia;

internal class StateCodeProvider : DisposableConnection
{
    // Methods
    public StateCodeProvider(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            // A supplied connection is reused as is, neither opened nor owned here.
            this.Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            this.Connection = bulkOperation.ConnectionFactory.Invoke();
            if (this.Connection.State != ConnectionState.Open)
            {
                this.Connection.Open();
                this.ownsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            this.Connection = ConnectionFactory.CreateMySqlConnectorConnection();
            this.Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            this.Connection.Open();
            this.ownsConnection = true;
        }
    }
}
