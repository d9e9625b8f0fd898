using GarbeNia;

/// <summary>Returns the provider assembly recorded in AssemblyLoader for each driver.</summary>
internal static class AssemblyResolver
{
    internal static Assembly GetSqlClientAssembly(BulkOperation bulkOperation)
    {
        if (AssemblyLoader.SqlClientAssembly != null)
            return AssemblyLoader.SqlClientAssembly;

        // A connection string alone is resolved against the SqlClient this library references.
        return typeof(System.Data.SqlClient.SqlConnection).Assembly;
    }

    internal static Assembly GetSqlCeAssembly() => AssemblyLoader.SqlServerCeAssembly;

    internal static Assembly GetMySqlDataAssembly() => AssemblyLoader.MySqlAssembly;

    internal static Assembly GetMySqlConnectorAssembly() => AssemblyLoader.MySqlConnectorAssembly;

    internal static Assembly GetDevartMySqlAssembly() => AssemblyLoader.MySqlDevArtAssembly;

    internal static Assembly GetSQLiteAssembly() => AssemblyLoader.SQLiteAssembly;

    internal static Assembly GetNpgsqlAssembly() => AssemblyLoader.NpgsqlAssembly;

    internal static Assembly GetDevartPgSqlAssembly() => AssemblyLoader.PostgreSqlDevArtAssembly;

    internal static Assembly GetFirebirdAssembly() => AssemblyLoader.FirebirdAssembly;

    internal static Assembly GetOracleDataAccessAssembly() => AssemblyLoader.OracleAssembly;

    internal static Assembly GetOracleManagedDataAccessAssembly() => AssemblyLoader.OracleManagedAssembly;

    internal static Assembly GetDevartOracleAssembly() => AssemblyLoader.OracleDevArtAssembly;

    internal static Assembly GetGlimpseAssembly() => AssemblyLoader.GlimpseAssembly;

    internal static Assembly GetStackExchangeAssembly() => AssemblyLoader.MiniProfilerAssembly;

    internal static Assembly GetCustomAssembly() => AssemblyLoader.HibernatingRhinosAssembly;
}
