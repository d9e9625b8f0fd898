/*
 * Creates ADO.NET connections for several database providers without a compile-time reference to
 * them, and peels wrapper connections back to the one they hold. Each creator looks up a
 * connection type by full name in an assembly returned by ProviderAssemblyLocator. It compiles an
 * expression-tree lambda that calls that type's parameterless constructor and keeps the lambda in
 * a static field, so later calls skip the reflection and compilation. The cached delegates are the
 * only shared state; each field is filled on the first successful call and never reset. The unwrap
 * methods use reflection or dynamic binding to walk properties from an outer connection inward.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;

internal static class ConnectionFactory
{
    /// <summary>
    /// Cached constructor delegates, one per connection type; each stays null until its matching
    /// Create method first succeeds and is then reused for every later call.
    /// </summary>
    private static Func<DbConnection> _MicrosoftDataSqlClientSqlConnection;
    private static Func<DbConnection> _SystemDataSqlClientSqlConnection;
    private static Func<DbConnection> _SystemDataSqlServerCeSqlCeConnection;
    private static Func<DbConnection> _MySqlDataMySqlClientMySqlConnection;
    private static Func<DbConnection> _DevartDataMySqlMySqlConnection;
    private static Func<DbConnection> _MySqlConnectorMySqlConnection;
    private static Func<DbConnection> _NpgsqlNpgsqlConnection;
    private static Func<DbConnection> _DevartDataPostgreSqlPgSqlConnection;
    private static Func<DbConnection> _DevartDataOracleOracleConnection;
    private static Func<DbConnection> _OracleDataAccessClientOracleConnection;
    private static Func<DbConnection> _OracleManagedDataAccessClientOracleConnection;
    private static Func<DbConnection> _FirebirdDataFirebirdClientFbConnection;
    private static Func<DbConnection> _SystemDataSqliteSqliteConnection;
    private static Func<DbConnection> _MicrosoftDataSqliteSqliteConnection;
    private static Func<DbConnection> _DevartDataSqliteSqliteConnection;
    /// <summary>
    /// Unlike the other cache fields, this delegate takes the connection to wrap and returns the
    /// wrapper, because the compiled constructor has one parameter.
    /// </summary>
    private static Func<DbConnection, DbConnection> _SGlimpseDbConnection;

    public static DbConnection CreateSqlConnection(BulkOperation bulkOperation)
    {
        // The context decides which SqlClient namespace to instantiate. Both branches load the
        // type through the same assembly lookup, which receives the bulk operation. Each branch
        // has its own cache, so switching between them never rebuilds the other delegate.
        if (bulkOperation.Context.UsesMicrosoftSqlClient(bulkOperation))
        {
            if (_MicrosoftDataSqlClientSqlConnection == null)
            {
                // GetType returns null when the name is not in that assembly; Expression.New then
                // throws, the assignment is skipped, the field stays null and the next call tries
                // again.
                var type = ProviderAssemblyLocator.GetSqlClientAssembly(bulkOperation).GetType("Microsoft.Data.SqlClient.SqlConnection");
                // Expression.New with only a type binds its public parameterless constructor, and
                // Lambda throws if the constructed type is not assignable to DbConnection.
                _MicrosoftDataSqlClientSqlConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
            }

            // Every call runs the constructor again, so each caller gets its own new connection
            // instance.
            return _MicrosoftDataSqlClientSqlConnection();
        }
        else
        {
            if (_SystemDataSqlClientSqlConnection == null)
            {
                var type = ProviderAssemblyLocator.GetSqlClientAssembly(bulkOperation).GetType("System.Data.SqlClient.SqlConnection");
                _SystemDataSqlClientSqlConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
            }

            return _SystemDataSqlClientSqlConnection();
        }
    }

    public static DbConnection CreateFirebirdConnection()
    {
        // Same build-once, cache, invoke pattern as the SqlClient branches; every remaining
        // creator repeats it with its own assembly lookup, type name and cache field.
        if (_FirebirdDataFirebirdClientFbConnection == null)
        {
            var type = ProviderAssemblyLocator.GetFirebirdClientAssembly().GetType("FirebirdSql.Data.FirebirdClient.FbConnection");
            _FirebirdDataFirebirdClientFbConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _FirebirdDataFirebirdClientFbConnection();
    }

    public static DbConnection CreateSQLiteConnection()
    {
        if (_SystemDataSqliteSqliteConnection == null)
        {
            // The three SQLite creators resolve three distinct connection types from separate
            // assemblies, so each keeps its own cache and none can reuse another's delegate.
            var type = ProviderAssemblyLocator.GetSQLiteAssembly().GetType("System.Data.SQLite.SQLiteConnection");
            _SystemDataSqliteSqliteConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _SystemDataSqliteSqliteConnection();
    }

    public static DbConnection CreateMicrosoftSqliteConnection()
    {
        if (_MicrosoftDataSqliteSqliteConnection == null)
        {
            var type = ProviderAssemblyLocator.GetMicrosoftDataSQLiteAssembly().GetType("Microsoft.Data.Sqlite.SqliteConnection");
            _MicrosoftDataSqliteSqliteConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _MicrosoftDataSqliteSqliteConnection();
    }

    public static DbConnection CreateDevartSQLiteConnection()
    {
        if (_DevartDataSqliteSqliteConnection == null)
        {
            var type = ProviderAssemblyLocator.GetDevartDataSQLiteAssembly().GetType("Devart.Data.SQLite.SQLiteConnection");
            _DevartDataSqliteSqliteConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _DevartDataSqliteSqliteConnection();
    }

    public static DbConnection CreateNpgsqlConnection()
    {
        if (_NpgsqlNpgsqlConnection == null)
        {
            var type = ProviderAssemblyLocator.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlConnection");
            _NpgsqlNpgsqlConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _NpgsqlNpgsqlConnection();
    }

    public static DbConnection CreateDevartPgSqlConnection()
    {
        if (_DevartDataPostgreSqlPgSqlConnection == null)
        {
            var type = ProviderAssemblyLocator.GetDevartDataPostgreSqlAssembly().GetType("Devart.Data.PostgreSql.PgSqlConnection");
            _DevartDataPostgreSqlPgSqlConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }


        return _DevartDataPostgreSqlPgSqlConnection();
    }

    public static DbConnection CreateOracleDataAccessConnection()
    {
        if (_OracleDataAccessClientOracleConnection == null)
        {
            var type = ProviderAssemblyLocator.GetOracleDataAccessAssembly().GetType("Oracle.DataAccess.Client.OracleConnection");
            _OracleDataAccessClientOracleConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _OracleDataAccessClientOracleConnection();
    }

    public static DbConnection CreateOracleManagedConnection()
    {
        if (_OracleManagedDataAccessClientOracleConnection == null)
        {
            var type = ProviderAssemblyLocator.GetOracleManagedDataAccessAssembly().GetType("Oracle.ManagedDataAccess.Client.OracleConnection");
            _OracleManagedDataAccessClientOracleConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _OracleManagedDataAccessClientOracleConnection();
    }

    public static DbConnection CreateDevartOracleConnection()
    {
        if (_DevartDataOracleOracleConnection == null)
        {
            var type = ProviderAssemblyLocator.GetDevartDataOracleAssembly().GetType("Devart.Data.Oracle.OracleConnection");
            _DevartDataOracleOracleConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _DevartDataOracleOracleConnection();
    }

    public static DbConnection CreateMySqlDataConnection()
    {
        if (_MySqlDataMySqlClientMySqlConnection == null)
        {
            var type = ProviderAssemblyLocator.GetMySqlDataAssembly().GetType("MySql.Data.MySqlClient.MySqlConnection");
            _MySqlDataMySqlClientMySqlConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _MySqlDataMySqlClientMySqlConnection();
    }

    public static DbConnection CreateDevartMySqlConnection()
    {
        if (_DevartDataMySqlMySqlConnection == null)
        {
            var type = ProviderAssemblyLocator.GetDevartDataMySqlAssembly().GetType("Devart.Data.MySql.MySqlConnection");
            _DevartDataMySqlMySqlConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _DevartDataMySqlMySqlConnection();
    }

    public static DbConnection CreateMySqlConnectorConnection()
    {
        if (_MySqlConnectorMySqlConnection == null)
        {
            var type = ProviderAssemblyLocator.GetMySqlConnectorAssembly().GetType("MySqlConnector.MySqlConnection");
            _MySqlConnectorMySqlConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _MySqlConnectorMySqlConnection();
    }

    public static DbConnection CreateSqlCeConnection()
    {
        if (_SystemDataSqlServerCeSqlCeConnection == null)
        {
            var type = ProviderAssemblyLocator.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeConnection");
            _SystemDataSqlServerCeSqlCeConnection = Expression.Lambda<Func<DbConnection>>(Expression.New(type), null).Compile();
        }

        return _SystemDataSqlServerCeSqlCeConnection();
    }

    public static DbConnection WrapWithGlimpse(DbConnection connection)
    {
        if (_SGlimpseDbConnection == null)
        {
            // Only the constructor taking exactly one DbConnection is selected; if the type has
            // none, GetConstructor returns null and building the expression throws before anything
            // is cached.
            var type = ProviderAssemblyLocator.GetGlimpseAdoAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbConnection");
            var connectionValue = Expression.Parameter(typeof(DbConnection));   // (DbConnection connection)
            // One parameter expression serves both as the constructor argument and as the lambda's
            // parameter, so the connection passed to the delegate flows straight into the
            // constructor.
            _SGlimpseDbConnection = Expression.Lambda<Func<DbConnection, DbConnection>>(Expression.New(type.GetConstructor(new[] { typeof(DbConnection) }), connectionValue), connectionValue).Compile();
        }

        // A new wrapper instance is built on each call around the given connection.
        return _SGlimpseDbConnection(connection);
    }

    public static DbConnection UnwrapWrappedConnection(DbConnection dbConnection)
    {
        // A null argument returns null without touching dynamic binding.
        if (dbConnection != null)
        {
            // Dynamic binding resolves WrappedConnection at run time on the actual type, so any
            // type exposing that property works; a type without it makes the runtime binder throw.
            dynamic dynamicDbConnection = dbConnection;
            // Only one level is removed: a wrapper nested inside another wrapper comes back still
            // wrapped.
            DbConnection dbTracking = dynamicDbConnection.WrappedConnection;
            return dbTracking;
        }

        return null;
    }

    public static DbConnection UnwrapInnerConnection(DbConnection connection)
    {
        // Follows InnerConnection for as long as the current object's type has a public property
        // of that name. Example: A.InnerConnection is B, B.InnerConnection is C, and C has no such
        // property, so C is returned. An argument without the property comes back unchanged.
        PropertyInfo innerConnectionPropertyInfo = connection.GetType().GetProperty("InnerConnection");
        while (innerConnectionPropertyInfo != null)
        {
            connection = (DbConnection)innerConnectionPropertyInfo.GetValue(connection, null);
            innerConnectionPropertyInfo = connection.GetType().GetProperty("InnerConnection");
        }
        return connection;
    }

    public static DbConnection UnwrapConnectionChain(DbConnection connection)
    {
        // InnerConnection takes precedence. The Inner chain is followed only when the outermost
        // connection has no InnerConnection property, and the two property names are never mixed
        // within one walk.
        PropertyInfo innerConnectionPropertyInfo = connection.GetType().GetProperty("InnerConnection");
        if (innerConnectionPropertyInfo != null)
            while (innerConnectionPropertyInfo != null)
            {
                connection = (DbConnection)innerConnectionPropertyInfo.GetValue(connection, null);
                innerConnectionPropertyInfo = connection.GetType().GetProperty("InnerConnection");
            }
        else
        {
            // Example: X.Inner is Y and Y has no Inner, so Y is returned; if X has neither
            // property, X itself is returned.
            innerConnectionPropertyInfo = connection.GetType().GetProperty("Inner");
            while (innerConnectionPropertyInfo != null)
            {
                connection = (DbConnection)innerConnectionPropertyInfo.GetValue(connection, null);
                innerConnectionPropertyInfo = connection.GetType().GetProperty("Inner");
            }
        }

        return connection;
    }
}
