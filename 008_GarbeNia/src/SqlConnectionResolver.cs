using System.Data.OleDb;
using GarbeNia;

/// <summary>
/// Uses the same unwrapping as SqlBulkCommandExecutor, so callers end up with the same inner
/// connection it works on.
/// </summary>
internal static class SqlConnectionResolver
{
    /// <summary>
    /// Passing a regular ADO.NET connection and obtain the inner connection object.
    /// </summary>
    /// <param name="connection">Regular ADO.NET connection.</param>
    /// <returns>The inner connection.</returns>
    public static System.Data.Common.DbConnection ResolveConnection(System.Data.Common.DbConnection connection)
    {
        return ConnectionFactory.UnwrapInnerConnectionOrInner(connection);
    }
}
