using System.Data.Common;

/// <summary>
/// The part of a PostgreSQL connection that decides which schema an unqualified table name
/// resolves to, so that tables of the same name under other search paths are cached apart.
/// </summary>
internal static class ConnectionKeys
{
    public static string GetConnectionStringWithDefaultCurrentSchema(DbConnection connection)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
        object searchPath;
        return builder.TryGetValue("Search Path", out searchPath) || builder.TryGetValue("SearchPath", out searchPath) ? searchPath.ToString() : "public";
    }
}
