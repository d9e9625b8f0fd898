using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;

/// <summary>
/// Creates the connection of each provider from its loaded assembly, when an operation has only a
/// connection string, and unwraps the profiler connections that wrap a provider's own connection.
/// Each constructor call is compiled once into a cached delegate.
/// </summary>
internal static class ConnectionUnwrapper
{
    private static Func<DbConnection> microsoftSqlConnection;
    private static Func<DbConnection> systemSqlConnection;
    private static Func<DbConnection> sqliteConnection;
    private static Func<DbConnection> microsoftSqliteConnection;
    private static Func<DbConnection> devartSqliteConnection;
    private static Func<DbConnection> mySqlConnection;
    private static Func<DbConnection> devartMySqlConnection;
    private static Func<DbConnection> mySqlConnectorConnection;
    private static Func<DbConnection> npgsqlConnection;
    private static Func<DbConnection> devartPostgreSqlConnection;
    private static Func<DbConnection> oracleConnection;
    private static Func<DbConnection> oracleManagedConnection;
    private static Func<DbConnection> devartOracleConnection;
    private static Func<DbConnection> sqlCeConnection;
    private static Func<DbConnection> firebirdConnection;
    private static Func<DbConnection, DbConnection> glimpseConnection;

    /// <summary>The SqlClient connection, Microsoft.Data.SqlClient or System.Data.SqlClient as the operation resolves.</summary>
    public static DbConnection CreateConnection(BulkOperation operation)
    {
        if (operation.Context.PrepareOperation(operation))
            return Create(ref microsoftSqlConnection, ProviderAssemblies.ResolveSqlClientAssembly(operation), "Microsoft.Data.SqlClient.SqlConnection");

        return Create(ref systemSqlConnection, ProviderAssemblies.ResolveSqlClientAssembly(operation), "System.Data.SqlClient.SqlConnection");
    }

    public static DbConnection CreateSQLiteConnection()
    {
        return Create(ref sqliteConnection, ProviderAssemblies.GetSqliteSystemAssembly(), "System.Data.SQLite.SQLiteConnection");
    }

    public static DbConnection CreateMicrosoftSqliteConnection()
    {
        return Create(ref microsoftSqliteConnection, ProviderAssemblies.GetMicrosoftSqliteAssembly(), "Microsoft.Data.Sqlite.SqliteConnection");
    }

    public static DbConnection CreateDevartSQLiteConnection()
    {
        return Create(ref devartSqliteConnection, ProviderAssemblies.GetDevartSqliteAssembly(), "Devart.Data.SQLite.SQLiteConnection");
    }

    public static DbConnection CreateMySqlConnection()
    {
        return Create(ref mySqlConnection, ProviderAssemblies.GetMySqlDataAssembly(), "MySql.Data.MySqlClient.MySqlConnection");
    }

    public static DbConnection CreateDevartMySqlConnection()
    {
        return Create(ref devartMySqlConnection, ProviderAssemblies.GetDevartMySqlAssembly(), "Devart.Data.MySql.MySqlConnection");
    }

    public static DbConnection CreateMySqlConnectorConnection()
    {
        return Create(ref mySqlConnectorConnection, ProviderAssemblies.GetMySqlConnectorAssembly(), "MySqlConnector.MySqlConnection");
    }

    public static DbConnection CreateNpgsqlConnection()
    {
        return Create(ref npgsqlConnection, ProviderAssemblies.GetNpgsqlAssembly(), "Npgsql.NpgsqlConnection");
    }

    public static DbConnection CreateDevartPostgreSqlConnection()
    {
        return Create(ref devartPostgreSqlConnection, ProviderAssemblies.GetDevartPostgreSqlAssembly(), "Devart.Data.PostgreSql.PgSqlConnection");
    }

    public static DbConnection CreateOracleConnection()
    {
        return Create(ref oracleConnection, ProviderAssemblies.GetOracleDataAccessAssembly(), "Oracle.DataAccess.Client.OracleConnection");
    }

    public static DbConnection CreateOracleManagedConnection()
    {
        return Create(ref oracleManagedConnection, ProviderAssemblies.GetOracleManagedDataAccessAssembly(), "Oracle.ManagedDataAccess.Client.OracleConnection");
    }

    public static DbConnection CreateDevartOracleConnection()
    {
        return Create(ref devartOracleConnection, ProviderAssemblies.GetDevartOracleAssembly(), "Devart.Data.Oracle.OracleConnection");
    }

    public static DbConnection CreateSqlCeConnection()
    {
        return Create(ref sqlCeConnection, ProviderAssemblies.GetSqlServerCeAssembly(), "System.Data.SqlServerCe.SqlCeConnection");
    }

    public static DbConnection CreateFirebirdConnection()
    {
        return Create(ref firebirdConnection, ProviderAssemblies.GetFirebirdAssembly(), "FirebirdSql.Data.FirebirdClient.FbConnection");
    }

    /// <summary>Wraps a connection in Glimpse's profiled connection.</summary>
    public static DbConnection WrapGlimpse(DbConnection connection)
    {
        if (glimpseConnection == null)
        {
            Type type = ProviderAssemblies.GetGlimpseAdoAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbConnection");
            ParameterExpression parameter = Expression.Parameter(typeof(DbConnection));
            glimpseConnection = Expression.Lambda<Func<DbConnection, DbConnection>>(Expression.New(type.GetConstructor(new[] { typeof(DbConnection) }), parameter), parameter).Compile();
        }

        return glimpseConnection(connection);
    }

    /// <summary>The connection inside a Glimpse GlimpseDbConnection.</summary>
    public static DbConnection UnwrapGlimpse(DbConnection connection)
    {
        return GetWrapped(connection, "InnerConnection");
    }

    /// <summary>The connection inside a MiniProfiler ProfiledDbConnection.</summary>
    public static DbConnection UnwrapProfiled(DbConnection connection)
    {
        return GetWrapped(connection, "WrappedConnection");
    }

    /// <summary>The connection inside a HibernatingRhinos profiler connection.</summary>
    public static DbConnection UnwrapHibernatingRhinos(DbConnection connection)
    {
        return GetWrapped(connection, "Inner");
    }

    /// <summary>
    /// The provider connection inside a Glimpse, MiniProfiler or HibernatingRhinos profiler
    /// connection; any other connection is returned as is.
    /// </summary>
    public static DbConnection UnwrapConnection(this DbConnection connection)
    {
        var type = connection.GetType();
        if (type.Name == "GlimpseDbConnection")
            return UnwrapGlimpse(connection);
        if (type.Name == "ProfiledDbConnection")
            return UnwrapProfiled(connection);
        if (type.FullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture))
            return UnwrapHibernatingRhinos(connection);

        return connection;
    }

    private static DbConnection GetWrapped(DbConnection connection, string propertyName)
    {
        if (connection == null)
            return null;

        PropertyInfo property = connection.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (property == null)
            throw new Exception("The connection type '" + connection.GetType().FullName + "' has no '" + propertyName + "' property to unwrap.");

        return (DbConnection)property.GetValue(connection, null);
    }

    private static DbConnection Create(ref Func<DbConnection> factory, Assembly assembly, string typeName)
    {
        if (factory == null)
        {
            Type type = assembly == null ? null : assembly.GetType(typeName);
            if (type == null)
                throw new Exception("The provider type '" + typeName + "' could not be found in the loaded assemblies.");

            factory = Expression.Lambda<Func<DbConnection>>(Expression.New(type)).Compile();
        }

        return factory();
    }
}
