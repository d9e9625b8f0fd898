using GarbeNia;

/// <summary>Creates and unwraps the connections an operation works with.</summary>
internal static class ConnectionBuilder
{
    /// <summary>
    /// Creates an unopened connection of the operation's provider for its connection string. An
    /// operation given only a connection string is a SQL Server operation.
    /// </summary>
    internal static DbConnection CreateConnection(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
            return (DbConnection)Activator.CreateInstance(bulkOperation.Connection.GetType());

        var clientName = bulkOperation.context.UseMicrosoftDataSqlClient ? "Microsoft.Data.SqlClient" : "System.Data.SqlClient";
        var assembly = bulkOperation.context.UseMicrosoftDataSqlClient ? Assembly.Load(clientName) : AssemblyResolver.GetSqlClientAssembly(bulkOperation);

        return (DbConnection)Activator.CreateInstance(assembly.GetType(clientName + ".SqlConnection"));
    }

    /// <summary>
    /// Returns the connection a profiler (Glimpse, MiniProfiler, HibernatingRhinos) wraps, or the
    /// connection itself when it is not wrapped.
    /// </summary>
    internal static DbConnection UnwrapProfiledConnection(DbConnection connection)
    {
        foreach (var name in new[] { "InnerConnection", "WrappedConnection" })
        {
            var property = connection.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (property != null && typeof(DbConnection).IsAssignableFrom(property.PropertyType))
                return (DbConnection)property.GetValue(connection, null);
        }

        return connection;
    }
}
