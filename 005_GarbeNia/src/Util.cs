using System.Data.Common;

/// <summary>
/// Helpers for keys of the information schema cache.
/// </summary>
internal static class Util
{
    /// <summary>
    /// The part of the connection that changes which table an unqualified name resolves to: the
    /// PostgreSQL search path when the connection string sets one, else an empty string.
    /// </summary>
    internal static string GetCacheKeySuffix(DbConnection connection)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
        object searchPath;
        if (builder.TryGetValue("Search Path", out searchPath) || builder.TryGetValue("SearchPath", out searchPath))
            return searchPath.ToString();

        return "";
    }
}
