using System.Reflection;
using GarbeNia;

/// <summary>
/// The assemblies of the data providers met so far, kept when a bulk operation resolves the
/// provider of its connection, so the provider's own types (bulk copy, parameters, adapters) can
/// be reached by reflection without referencing the provider.
/// </summary>
internal static class AssemblyResolver
{
    internal static Assembly SqlServerCeAssembly;
    internal static Assembly MySqlAssembly;
    internal static Assembly MySqlDevArtAssembly;
    internal static Assembly MySqlConnectorAssembly;
    internal static Assembly SQLiteAssembly;
    internal static Assembly SQLiteMicrosoftAssembly;
    internal static Assembly SQLiteDevArtAssembly;
    internal static Assembly PostgreSqlAssembly;
    internal static Assembly PostgreSqlDevArtAssembly;
    internal static Assembly FirebirdAssembly;
    internal static Assembly OracleAssembly;
    internal static Assembly OracleManagedAssembly;
    internal static Assembly OracleDevArtAssembly;
    internal static Assembly GlimpseAssembly;
    internal static Assembly MiniProfilerAssembly;
    internal static Assembly HibernatingRhinosAppenderAssembly;
    internal static Assembly EffortAssembly;

    /// <summary>The SQL Server client of an operation is the assembly of its own connection.</summary>
    internal static void SetSqlServerAssembly(BulkOperation operation, Assembly assembly)
    {
        operation.ProviderAssembly = assembly;
    }

    /// <summary>The SQL Server client of the operation: Microsoft.Data.SqlClient or System.Data.SqlClient.</summary>
    internal static Assembly GetSqlClientAssembly(BulkOperation operation)
    {
        return operation.ProviderAssembly ?? typeof(System.Data.SqlClient.SqlConnection).Assembly;
    }

    internal static Assembly GetProviderAssembly(BulkOperation operation)
    {
        return GetSqlClientAssembly(operation);
    }

    /// <summary>Keeps the assembly of a provider connection under its provider.</summary>
    internal static void LoadProviderAssembly(BulkOperation operation, Assembly assembly)
    {
        var name = assembly.GetName().Name;

        if (name == "System.Data.SqlClient" || name == "Microsoft.Data.SqlClient")
            SetSqlServerAssembly(operation, assembly);
        else if (name == "MySqlConnector")
            MySqlConnectorAssembly = assembly;
        else if (name == "MySql.Data")
            MySqlAssembly = assembly;
        else if (name == "Npgsql")
            PostgreSqlAssembly = assembly;
        else if (name == "System.Data.SQLite")
            SQLiteAssembly = assembly;
        else if (name == "Microsoft.Data.Sqlite")
            SQLiteMicrosoftAssembly = assembly;
        else if (name == "Oracle.ManagedDataAccess")
            OracleManagedAssembly = assembly;
        else if (name == "Oracle.DataAccess")
            OracleAssembly = assembly;
        else if (name == "FirebirdSql.Data.FirebirdClient")
            FirebirdAssembly = assembly;
    }

    internal static Assembly GetSqlCeAssembly() { return SqlServerCeAssembly; }
    internal static Assembly GetMySqlAssembly() { return MySqlAssembly; }
    internal static Assembly GetDevartMySqlAssembly() { return MySqlDevArtAssembly; }
    internal static Assembly GetMySqlConnectorAssembly() { return MySqlConnectorAssembly; }
    internal static Assembly GetSqliteAssembly() { return SQLiteAssembly; }
    internal static Assembly GetNpgsqlAssembly() { return PostgreSqlAssembly; }
    internal static Assembly GetDevartPostgreSqlAssembly() { return PostgreSqlDevArtAssembly; }
    internal static Assembly GetFirebirdAssembly() { return FirebirdAssembly; }
    internal static Assembly GetOracleAssembly() { return OracleAssembly; }
    internal static Assembly GetOracleManagedDataAccessAssembly() { return OracleManagedAssembly; }
    internal static Assembly GetDevartOracleAssembly() { return OracleDevArtAssembly; }
    internal static Assembly GetGlimpseAssembly() { return GlimpseAssembly; }
    internal static Assembly GetMiniProfilerAssembly() { return MiniProfilerAssembly; }
    internal static Assembly GetHibernatingRhinosAssembly() { return HibernatingRhinosAppenderAssembly; }
}
