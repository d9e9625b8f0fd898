using System.Data.SqlClient;
using GarbeNia;

/// <summary>
/// Gives code outside this provider one entry point for unwrapping a connection, using the same
/// unwrapping as BulkCommandExecutor.
/// </summary>
internal static class ConnectionResolver
{
    /// <summary>
    /// Passing a regular ADO.NET connection and obtain the inner connection object.
    /// </summary>
    /// <param name="connection">Regular ADO.NET connection.</param>
    /// <returns>The inner connection.</returns>
    public static System.Data.Common.DbConnection ResolveConnection(System.Data.Common.DbConnection connection)
    {
        return ConnectionFactory.UnwrapInnerConnection(connection);
    }
}
