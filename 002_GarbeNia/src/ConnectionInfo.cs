/// <summary>Facts about a connection that name its schema cache entries.</summary>
internal static class ConnectionInfo
{
    /// <summary>The PostgreSQL search_path of the connection (it must be open).</summary>
    internal static string GetSearchPath(DbConnection connection)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SHOW search_path";
            return Convert.ToString(command.ExecuteScalar());
        }
    }
}
