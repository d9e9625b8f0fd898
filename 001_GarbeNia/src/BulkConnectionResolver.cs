using GarbeNia;

/// <summary>
/// The connection the SQLite operations run on: the operation's own connection, else one from its
/// factory, else a new one from its connection string, of the SQLite driver the provider names.
/// A connection opened here is disposed with the resolver.
/// </summary>
internal class BulkConnectionResolver : ConnectionHolder
{
    public BulkConnectionResolver(BulkOperation operation)
    {
        if (operation.Connection != null)
        {
            Connection = operation.Connection;
        }
        else if (operation.ConnectionFactory != null)
        {
            Connection = operation.ConnectionFactory();

            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(operation.Context.ConnectionString))
        {
            Connection = operation.Provider == ProviderType.SQLiteMicrosoft ? ConnectionFactory.CreateSqliteConnection() : ConnectionFactory.CreateSQLiteConnection();
            Connection.ConnectionString = operation.Context.ConnectionString;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}
