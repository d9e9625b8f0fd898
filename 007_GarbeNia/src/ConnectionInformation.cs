using System.Data.Common;

/// <summary>What a cache key needs to tell apart servers of the same name.</summary>
internal static class ConnectionInformation
{
    /// <summary>The server's version, read from the open connection.</summary>
    internal static string GetDatabaseTypeInformation(DbConnection connection)
    {
        return connection.ServerVersion;
    }
}
