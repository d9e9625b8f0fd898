/*
 * Creates ADO.NET connections for many database providers that are loaded at run time rather than
 * referenced. Each Create method asks AssemblyLoader for the provider assembly, finds the
 * connection type by its full name, and compiles an expression tree calling its public
 * parameterless constructor. The compiled delegate is cached in that method's own static field, so
 * later calls only invoke it and get a new connection object each time. WrapWithGlimpse caches the
 * same kind of delegate for a constructor that takes the connection to wrap. The Unwrap methods go
 * the other way, reading wrapper properties through dynamic binding or reflection until they reach
 * an inner connection.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;

internal class ConnectionFactory
{
    /// <summary>
    /// Sql Connection constructor
    /// </summary>
    private static Func<DbConnection> microsoftSqlConnectionFunc;

    /// <summary>
    /// Sql Connection constructor
    /// </summary>
    private static Func<DbConnection> systemSqlConnectionFunc;

    /// <summary>
    /// Fb Connection constructor
    /// </summary>
    private static Func<DbConnection> firebirdConnectionFunc;

    /// <summary>
    /// SQLite Connection constructor
    /// </summary>
    private static Func<DbConnection> sqliteConnectionFunc;

    /// <summary>
    /// SQLite Connection constructor
    /// </summary>
    private static Func<DbConnection> microsoftSqliteConnectionFunc;

    /// <summary>
    /// SQLite Connection constructor
    /// </summary>
    private static Func<DbConnection> devartSqliteConnectionFunc;

    /// <summary>
    /// PostgreSql Connection constructor
    /// </summary>
    private static Func<DbConnection> npgsqlConnectionFunc;

    /// <summary>
    /// PostgreSql Connection constructor
    /// </summary>
    private static Func<DbConnection> devartPgSqlConnectionFunc;

    /// <summary>
    /// Oracle Connection constructor
    /// </summary>
    private static Func<DbConnection> oracleConnectionFunc;

    /// <summary>
    /// Oracle Connection constructor
    /// </summary>
    private static Func<DbConnection> oracleManagedConnectionFunc;

    /// <summary>
    /// Oracle Connection constructor
    /// </summary>
    private static Func<DbConnection> devartOracleConnectionFunc;

    /// <summary>
    /// MySql Connection constructor
    /// </summary>
    private static Func<DbConnection> mySqlConnectionFunc;

    /// <summary>
    /// MySql Connection constructor
    /// </summary>
    private static Func<DbConnection> devartMySqlConnectionFunc;

    /// <summary>
    /// MySql Connection constructor
    /// </summary>
    private static Func<DbConnection> mySqlConnectorConnectionFunc;

    /// <summary>
    /// SqlCe Connection constructor
    /// </summary>
    private static Func<DbConnection> sqlCeConnectionFunc;

    /// <summary>
    /// Glimpse Connection constructor
    /// </summary>
    private static Func<DbConnection, DbConnection> glimpseConnectionFunc;

    /// <summary>
    /// The bulk operation's context chooses the SQL Server client library, and each library has its
    /// own cached delegate, so calls that alternate between them reuse both once built.
    /// </summary>
    public static DbConnection CreateSqlServerConnection(BulkOperation bulk)
    {
        if (bulk.Context.UseMicrosoftDataSqlClient(bulk))
        {
            if (microsoftSqlConnectionFunc == null)
            {
                // If GetType finds no such type, GetConstructor is called on null and throws; if
                // there is no public parameterless constructor, Expression.New(null) throws.
                // Either way the field stays null and the next call tries again.
                var constructor = AssemblyLoader.GetAssemblyCreator(bulk).GetType("Microsoft.Data.SqlClient.SqlConnection").GetConstructor(new Type[0]);
                var newConstructor = Expression.New(constructor);
                // Expression.Lambda checks that the constructed type is assignable to
                // DbConnection, so a type that does not derive from it fails here, at build time,
                // not when the delegate runs.
                var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
                microsoftSqlConnectionFunc = constructorLambda.Compile();
            }

            // Only the constructor delegate is shared; every call returns a separate connection
            // object.
            return microsoftSqlConnectionFunc();
        }
        else
        {
            {
                // Same build-once pattern for System.Data.SqlClient.SqlConnection, taken whenever
                // UseMicrosoftDataSqlClient returns false.
                if (systemSqlConnectionFunc == null)
                {
                	var constructor = AssemblyLoader.GetAssemblyCreator(bulk).GetType("System.Data.SqlClient.SqlConnection").GetConstructor(new Type[0]);
                	var newConstructor = Expression.New(constructor);
                	var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
                	systemSqlConnectionFunc = constructorLambda.Compile();
                }

                return systemSqlConnectionFunc();
            }
        }
    }

    /// <summary>
    /// Builds FbConnection from the assembly returned by GetFirebirdSqlAssembly, cached in
    /// firebirdConnectionFunc.
    /// </summary>
    public static DbConnection CreateFirebirdConnection()
    {
        if (firebirdConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetFirebirdSqlAssembly().GetType("FirebirdSql.Data.FirebirdClient.FbConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            firebirdConnectionFunc = constructorLambda.Compile();
        }

        return firebirdConnectionFunc();
    }

    /// <summary>
    /// CreateSQLiteConnection and CreateSqliteConnection differ only in letter case but build
    /// different types with separate caches: System.Data.SQLite.SQLiteConnection here,
    /// Microsoft.Data.Sqlite.SqliteConnection in the next method.
    /// </summary>
    public static DbConnection CreateSQLiteConnection()
    {
        if (sqliteConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetSqliteAssembly().GetType("System.Data.SQLite.SQLiteConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            sqliteConnectionFunc = constructorLambda.Compile();
        }

        return sqliteConnectionFunc();
    }

    public static DbConnection CreateSqliteConnection()
    {
        if (microsoftSqliteConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetMicrosoftSqliteAssembly().GetType("Microsoft.Data.Sqlite.SqliteConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            microsoftSqliteConnectionFunc = constructorLambda.Compile();
        }

        return microsoftSqliteConnectionFunc();
    }

    /// <summary>
    /// A third SQLite variant, from GetDevartSqliteAssembly, with its own field, so the three
    /// SQLite providers never share a delegate.
    /// </summary>
    public static DbConnection CreateDevartSQLiteConnection()
    {
        if (devartSqliteConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetDevartSqliteAssembly().GetType("Devart.Data.SQLite.SQLiteConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            devartSqliteConnectionFunc = constructorLambda.Compile();
        }

        return devartSqliteConnectionFunc();
    }

    /// <summary>
    /// Npgsql.NpgsqlConnection is built here and the other PostgreSQL type in
    /// CreatePgSqlConnection; the two use different loader methods and cache fields.
    /// </summary>
    public static DbConnection CreateNpgsqlConnection()
    {
        if (npgsqlConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            npgsqlConnectionFunc = constructorLambda.Compile();
        }

        return npgsqlConnectionFunc();
    }

    public static DbConnection CreatePgSqlConnection()
    {
        if (devartPgSqlConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetDevartNpgsqlAssembly().GetType("Devart.Data.PostgreSql.PgSqlConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            devartPgSqlConnectionFunc = constructorLambda.Compile();
        }

        return devartPgSqlConnectionFunc();
    }

    /// <summary>
    /// The two Oracle types share the simple name OracleConnection but live in different
    /// namespaces: Oracle.DataAccess.Client from GetOracleOld here, Oracle.ManagedDataAccess.Client
    /// from GetOracleNew next.
    /// </summary>
    public static DbConnection CreateOracleConnection()
    {
        if (oracleConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetOracleOld().GetType("Oracle.DataAccess.Client.OracleConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            oracleConnectionFunc = constructorLambda.Compile();
        }

        return oracleConnectionFunc();
    }

    public static DbConnection CreateOracleManagedConnection()
    {
        if (oracleManagedConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetOracleNew().GetType("Oracle.ManagedDataAccess.Client.OracleConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            oracleManagedConnectionFunc = constructorLambda.Compile();
        }

        return oracleManagedConnectionFunc();
    }

    /// <summary>
    /// The Oracle type from GetDevartOracleAssembly, cached apart from the two above.
    /// </summary>
    public static DbConnection CreateDevartOracleConnection()
    {
        if (devartOracleConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetDevartOracleAssembly().GetType("Devart.Data.Oracle.OracleConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            devartOracleConnectionFunc = constructorLambda.Compile();
        }

        return devartOracleConnectionFunc();
    }

    /// <summary>
    /// Three MySQL variants follow, each with its own loader and field: MySql.Data.MySqlClient
    /// here, the Devart type next, then MySqlConnector.MySqlConnection.
    /// </summary>
    public static DbConnection CreateMySqlConnection()
    {
        if (mySqlConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetMySqlOldAssembly().GetType("MySql.Data.MySqlClient.MySqlConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            mySqlConnectionFunc = constructorLambda.Compile();
        }

        return mySqlConnectionFunc();
    }

    public static DbConnection CreateDevartMySqlConnection()
    {
        if (devartMySqlConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetDevartMySqlAssembly().GetType("Devart.Data.MySql.MySqlConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            devartMySqlConnectionFunc = constructorLambda.Compile();
        }

        return devartMySqlConnectionFunc();
    }

    public static DbConnection CreateMySqlConnectorConnection()
    {
        if (mySqlConnectorConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetMySqlConnectorAssembly().GetType("MySqlConnector.MySqlConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            mySqlConnectorConnectionFunc = constructorLambda.Compile();
        }

        return mySqlConnectorConnectionFunc();
    }

    /// <summary>
    /// Uses the same GetSqlServerCeAssembly as CommandAccessors, so a connection made here and
    /// commands handled there come from one loaded assembly.
    /// </summary>
    public static DbConnection CreateSqlCeConnection()
    {
        if (sqlCeConnectionFunc == null)
        {
            var constructor = AssemblyLoader.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeConnection").GetConstructor(new Type[0]);
            var newConstructor = Expression.New(constructor);
            var constructorLambda = Expression.Lambda<Func<DbConnection>>(newConstructor);
            sqlCeConnectionFunc = constructorLambda.Compile();
        }

        return sqlCeConnectionFunc();
    }

    /// <summary>
    /// Unlike the factories, this delegate takes a parameter: the connection to wrap is passed to
    /// the GlimpseDbConnection constructor that accepts a single DbConnection, and the returned
    /// object is the wrapper.
    /// </summary>
    public static DbConnection WrapWithGlimpse(DbConnection innerConnection)
    {
        if (glimpseConnectionFunc == null)
        {
            Type type = AssemblyLoader.GetGlimpseAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbConnection");
            var innerConnectionPar = Expression.Parameter(typeof(DbConnection));

            // The parameter expression is used both as the constructor argument and as the
            // lambda's parameter; that shared node is what ties the caller's connection to the
            // constructor call.
            var constructorLambda = Expression.Lambda<Func<DbConnection, DbConnection>>(Expression.New(type.GetConstructor(new[] { typeof(DbConnection) }), innerConnectionPar), innerConnectionPar);
            glimpseConnectionFunc = constructorLambda.Compile();
        }

        return glimpseConnectionFunc(innerConnection);
    }

    /// <summary>
    /// Unwraps exactly one level, unlike the looping methods below.
    /// </summary>
    public static DbConnection UnwrapWrappedConnection(DbConnection connection)
    {
        DbConnection wrappedConnection = null;
        if (connection != null)
        {
            // The dynamic access defers the lookup of WrappedConnection to run time, so any
            // connection type with that member works and one without it throws a
            // RuntimeBinderException. The value is converted to DbConnection on assignment. A null
            // connection skips the lookup and returns null.
            wrappedConnection = ((dynamic)connection).WrappedConnection;
        }
        return wrappedConnection;
    }

    /// <summary>
    /// Unwraps through public InnerConnection properties only. For A wrapping B wrapping C, where
    /// only A and B have the property, C is returned; a connection without it comes back as is.
    /// </summary>
    public static DbConnection UnwrapInnerConnection(DbConnection connection)
    {
        PropertyInfo property = connection.GetType().GetProperty("InnerConnection");
        // The loop ends when the current type has no public InnerConnection; a null inner value
        // makes the next GetType call throw NullReferenceException.
        while (property != null)
        {
            connection = (DbConnection)property.GetValue(connection, null);
            property = connection.GetType().GetProperty("InnerConnection");
        }

        return connection;
    }

    /// <summary>
    /// Like CommandAccessors.UnwrapCommand, but with plain GetProperty. The outer type alone
    /// decides which name is followed, and the loop never switches names partway down the chain.
    /// </summary>
    public static DbConnection UnwrapInnerConnectionOrInner(DbConnection connection)
    {
        if (connection.GetType().GetProperty("InnerConnection") != null)
        {
            PropertyInfo property = connection.GetType().GetProperty("InnerConnection");
            while (property != null)
            {
                connection = (DbConnection)property.GetValue(connection, null);
                property = connection.GetType().GetProperty("InnerConnection");
            }
        }
        else
        {
            // Reached only when the outer type has no InnerConnection; if it has no Inner either,
            // the loop never runs and the same connection is returned.
            PropertyInfo property = connection.GetType().GetProperty("Inner");
            while (property != null)
            {
                connection = (DbConnection)property.GetValue(connection, null);
                property = connection.GetType().GetProperty("Inner");
            }
        }

        return connection;
    }
}
