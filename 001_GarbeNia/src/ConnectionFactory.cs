/*
 * Creates ADO.NET connection objects for many database providers without compile-time references
 * to their assemblies, and peels wrapper connections back to an inner connection. Each Create
 * method asks AssemblyLoader for the provider assembly and looks up the connection type by full
 * name. On first call it compiles a parameterless new expression into a delegate and stores it in
 * a static field, so later calls skip reflection and return a new instance each time.
 * WrapWithGlimpse builds a one-argument constructor delegate the same way. The unwrap methods
 * instead read wrapper properties on every call.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;


internal class ConnectionFactory
{
    /// <summary>
    /// One cached constructor delegate per provider. Each starts null, is filled by its own Create
    /// method the first time that method runs, and is then reused.
    /// </summary>
    private static Func<DbConnection> microsoftSqlConnectionFactory;
    private static Func<DbConnection> systemSqlConnectionFactory;
    private static Func<DbConnection> systemDataSQLiteConnectionFactory;
    private static Func<DbConnection> microsoftSqliteConnectionFactory;
    private static Func<DbConnection> devartSQLiteConnectionFactory;
    private static Func<DbConnection> mySqlConnectionFactory;
    private static Func<DbConnection> devartMySqlConnectionFactory;
    private static Func<DbConnection> mySqlConnectorConnectionFactory;
    private static Func<DbConnection> sqlCeConnectionFactory;
    /// <summary>
    /// Unlike the others, this takes the connection to wrap as its argument.
    /// </summary>
    private static Func<DbConnection, DbConnection> glimpseConnectionFactory;
    private static Func<DbConnection> npgsqlConnectionFactory;
    private static Func<DbConnection> devartPostgreSqlConnectionFactory;
    private static Func<DbConnection> oracleDataAccessConnectionFactory;
    private static Func<DbConnection> oracleManagedConnectionFactory;
    private static Func<DbConnection> devartOracleConnectionFactory;
    private static Func<DbConnection> firebirdConnectionFactory;

    /// <summary>
    /// The context flag picks the SQL Server client: true builds
    /// Microsoft.Data.SqlClient.SqlConnection, false builds System.Data.SqlClient.SqlConnection.
    /// The two choices have separate cached delegates, so flipping the flag between operations
    /// yields the other type, not the one built first.
    /// </summary>
    public static DbConnection CreateConnection(BulkOperation operation)
    {
        if (operation.Context.UseMicrosoftDataSqlClient) {
            if (microsoftSqlConnectionFactory == null) {
                // The operation is used only to locate the assembly while the delegate is first
                // compiled. After that, the cached delegate runs whatever operation is passed.
                microsoftSqlConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetSqlClientAssembly(operation).GetType("Microsoft.Data.SqlClient.SqlConnection")), null).Compile();
            }
            return microsoftSqlConnectionFactory();
        }

        if (systemSqlConnectionFactory == null) {
            systemSqlConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetSqlClientAssembly(operation).GetType("System.Data.SqlClient.SqlConnection")), null).Compile();
        }
        return systemSqlConnectionFactory();
    }

    /// <summary>
    /// Each factory from here down follows the same lazy pattern: find the type, compile
    /// Expression.New into a Func, cache it, invoke it.
    /// </summary>
    public static DbConnection CreateFirebirdConnection()
    {
        if (firebirdConnectionFactory == null) {
            firebirdConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetFirebirdAssembly().GetType("FirebirdSql.Data.FirebirdClient.FbConnection")), null).Compile();
        }
        return firebirdConnectionFactory();
    }

    /// <summary>
    /// Builds System.Data.SQLite's SQLiteConnection; CreateSqliteConnection below differs only in
    /// letter case and builds Microsoft.Data.Sqlite's SqliteConnection instead, with its own cache.
    /// </summary>
    public static DbConnection CreateSQLiteConnection()
    {
        if (systemDataSQLiteConnectionFactory == null) {
            systemDataSQLiteConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetSystemDataSQLiteAssembly().GetType("System.Data.SQLite.SQLiteConnection")), null).Compile();
        }
        return systemDataSQLiteConnectionFactory();
    }

    public static DbConnection CreateSqliteConnection()
    {
        if (microsoftSqliteConnectionFactory == null) {
            microsoftSqliteConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetMicrosoftDataSqliteAssembly().GetType("Microsoft.Data.Sqlite.SqliteConnection")), null).Compile();
        }
        return microsoftSqliteConnectionFactory();
    }

    public static DbConnection CreateDevartSQLiteConnection()
    {
        if (devartSQLiteConnectionFactory == null) {
            devartSQLiteConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetDevartSQLiteAssembly().GetType("Devart.Data.SQLite.SQLiteConnection")), null).Compile();
        }
        return devartSQLiteConnectionFactory();
    }
    public static DbConnection CreateNpgsqlConnection()
    {
        if (npgsqlConnectionFactory == null) {
            npgsqlConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlConnection")), null).Compile();
        }
        return npgsqlConnectionFactory();
    }

    public static DbConnection CreateDevartPostgreSqlConnection()
    {
        if (devartPostgreSqlConnectionFactory == null) {
            devartPostgreSqlConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetDevartPostgreSqlAssembly().GetType("Devart.Data.PostgreSql.PgSqlConnection")), null).Compile();
        }
        return devartPostgreSqlConnectionFactory();
    }

    /// <summary>
    /// Oracle.DataAccess and Oracle.ManagedDataAccess are separate assemblies with same-named
    /// OracleConnection types, so each gets its own delegate.
    /// </summary>
    public static DbConnection CreateOracleDataAccessConnection()
    {
        if (oracleDataAccessConnectionFactory == null) {
            oracleDataAccessConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetOracleDataAccessAssembly().GetType("Oracle.DataAccess.Client.OracleConnection")), null).Compile();
        }
        return oracleDataAccessConnectionFactory();
    }

    public static DbConnection CreateOracleManagedConnection()
    {
        if (oracleManagedConnectionFactory == null) {
            oracleManagedConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetOracleManagedDataAccessAssembly().GetType("Oracle.ManagedDataAccess.Client.OracleConnection")), null).Compile();
        }
        return oracleManagedConnectionFactory();
    }

    public static DbConnection CreateDevartOracleConnection()
    {
        if (devartOracleConnectionFactory == null) {
            devartOracleConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetDevartOracleAssembly().GetType("Devart.Data.Oracle.OracleConnection")), null).Compile();
        }
        return devartOracleConnectionFactory();
    }

    /// <summary>
    /// Three MySQL clients (MySql.Data, the Devart provider, MySqlConnector) are kept apart, each
    /// with its own type name and cache.
    /// </summary>
    public static DbConnection CreateMySqlConnection()
    {
        if (mySqlConnectionFactory == null) {
            mySqlConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetMySqlDataAssembly().GetType("MySql.Data.MySqlClient.MySqlConnection")), null).Compile();
        }
        return mySqlConnectionFactory();
    }

    public static DbConnection CreateDevartMySqlConnection()
    {
        if (devartMySqlConnectionFactory == null) {
            devartMySqlConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetDevartMySqlAssembly().GetType("Devart.Data.MySql.MySqlConnection")), null).Compile();
        }
        return devartMySqlConnectionFactory();
    }

    public static DbConnection CreateMySqlConnectorConnection()
    {
        if (mySqlConnectorConnectionFactory == null) {
            mySqlConnectorConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetMySqlConnectorAssembly().GetType("MySqlConnector.MySqlConnection")), null).Compile();
        }
        return mySqlConnectorConnectionFactory();
    }

    /// <summary>
    /// Uses the same SQL Server Compact assembly that CommandUnwrapper loads for its SqlCeCommand
    /// delegates.
    /// </summary>
    public static DbConnection CreateSqlCeConnection()
    {
        if (sqlCeConnectionFactory == null) {
            sqlCeConnectionFactory = Expression.Lambda<Func<DbConnection>>(Expression.New(AssemblyLoader.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeConnection")), null).Compile();
        }
        return sqlCeConnectionFactory();
    }

    /// <summary>
    /// Compiles a call to the Glimpse connection constructor that takes exactly one DbConnection,
    /// passing the given connection through, so the result wraps it rather than replacing it. The
    /// constructor is found by that exact parameter type.
    /// </summary>
    public static DbConnection WrapWithGlimpse(DbConnection connection)
    {
        if (glimpseConnectionFactory == null) {
            var glimpseConnectionType = AssemblyLoader.GetGlimpseAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbConnection");
            var connectionParam = Expression.Parameter(typeof(DbConnection));
            glimpseConnectionFactory = Expression.Lambda<Func<DbConnection, DbConnection>>(Expression.New(glimpseConnectionType.GetConstructor(new[] { typeof(DbConnection) }), connectionParam), connectionParam).Compile();
        }
        return glimpseConnectionFactory(connection);
    }

    /// <summary>
    /// Reads a WrappedConnection member through dynamic binding, so any connection type exposing
    /// one works without a shared interface. A null connection returns null, and a type with no
    /// such member makes the runtime binder throw. Only one level is removed, unlike the loops
    /// below.
    /// </summary>
    public static DbConnection GetWrappedConnection(DbConnection connection)
    {
        DbConnection wrapped = null;
        if (connection != null) {

            // The dynamic result is converted to DbConnection at runtime on assignment.
            wrapped = ((dynamic)connection).WrappedConnection;
        }

        return wrapped;
    }

    /// <summary>
    /// Follows the public InnerConnection property until the current type has none and returns that
    /// innermost connection. A connection without the property comes back unchanged. Example: A
    /// -&gt; B -&gt; C via InnerConnection returns C. The Inner property is not consulted here.
    /// </summary>
    public static DbConnection UnwrapInnerConnection(DbConnection connection)
    {
        var innerProperty = connection.GetType().GetProperty("InnerConnection");
        while (innerProperty != null) {
            connection = (DbConnection)innerProperty.GetValue(connection);
            innerProperty = connection.GetType().GetProperty("InnerConnection");
        }
        return connection;
    }

    /// <summary>
    /// Chooses the property name once, from the outermost type: InnerConnection if present,
    /// otherwise Inner, and follows only that name. So A(InnerConnection) -&gt; B(Inner) -&gt; C
    /// stops at B, while A(Inner) -&gt; B(Inner) -&gt; C returns C.
    /// </summary>
    public static DbConnection UnwrapToBaseConnection(DbConnection connection)
    {
        var innerProperty = connection.GetType().GetProperty("InnerConnection");
        if (innerProperty != null) {
            while (innerProperty != null) {
                connection = (DbConnection)innerProperty.GetValue(connection);
                innerProperty = connection.GetType().GetProperty("InnerConnection");
            }
        } else {
            innerProperty = connection.GetType().GetProperty("Inner");
            while (innerProperty != null) {
                connection = (DbConnection)innerProperty.GetValue(connection);
                innerProperty = connection.GetType().GetProperty("Inner");
            }
        }

        return connection;
    }
}
