/*
 * Creates connections for several ADO.NET providers whose assemblies are loaded at run time, and
 * peels wrapper connections back to the connection they hold. On its first call, each Create
 * method compiles a lambda that invokes the provider type's parameterless constructor, stores it
 * in a static field and then calls that delegate on every later call, so reflection runs only once
 * per provider. WrapWithGlimpse caches a constructor taking a DbConnection in the same way. The
 * two Unwrap methods instead look up wrapper properties by reflection on every call.
 */
using System;
using System.Reflection;
using System.Linq.Expressions;
using System.Data.Common;
 
internal class ConnectionFactory
{
    /// <summary>
    /// Each field caches one compiled constructor call and stays null until its Create method first
    /// runs.
    /// </summary>
    private static Func<System.Data.Common.DbConnection> sqliteFactory;
    private static Func<System.Data.Common.DbConnection> mySqlFactory;
    private static Func<System.Data.Common.DbConnection> devartMySqlFactory;
    private static Func<System.Data.Common.DbConnection> sqlCeFactory;
    /// <summary>
    /// Takes the connection to wrap and returns the wrapper built around it.
    /// </summary>
    private static Func<System.Data.Common.DbConnection, System.Data.Common.DbConnection> glimpseWrapper;
    private static Func<System.Data.Common.DbConnection> npgsqlFactory;
    private static Func<System.Data.Common.DbConnection> oracleFactory;
    private static Func<System.Data.Common.DbConnection> oracleManagedFactory;
    private static Func<System.Data.Common.DbConnection> devartOracleFactory;
    private static Func<System.Data.Common.DbConnection> firebirdFactory;

    public static System.Data.Common.DbConnection CreateFirebirdConnection()
    {
        if(firebirdFactory is null)
		{
			var assembly = ProviderAssemblies.GetFirebirdAssembly();
			// Expression.New given only a type binds its public parameterless constructor; a new
			// instance is returned on each call, and only the delegate is shared.
			firebirdFactory = Expression.Lambda<Func<System.Data.Common.DbConnection>>(Expression.New(assembly.GetType("FirebirdSql.Data.FirebirdClient.FbConnection")), null).Compile();
		}
		return firebirdFactory();
	}

    public static System.Data.Common.DbConnection CreateSQLiteConnection()
    {
        if(sqliteFactory is null)
		{
			var assembly = ProviderAssemblies.GetSQLiteAssembly();
			sqliteFactory = Expression.Lambda<Func<System.Data.Common.DbConnection>>(Expression.New(assembly.GetType("System.Data.SQLite.SQLiteConnection")), null).Compile();
		}
		return sqliteFactory();
	}

    public static System.Data.Common.DbConnection CreateNpgsqlConnection()
    {
        if(npgsqlFactory is null)
		{
			var assembly = ProviderAssemblies.GetNpgsqlAssembly();
			npgsqlFactory = Expression.Lambda<Func<System.Data.Common.DbConnection>>(Expression.New(assembly.GetType("Npgsql.NpgsqlConnection")), null).Compile();
		}
		return npgsqlFactory();
	}

    public static System.Data.Common.DbConnection CreateOracleConnection()
    {
        if(oracleFactory is null)
		{
			var assembly = ProviderAssemblies.GetOracleDataAccessAssembly();
			oracleFactory = Expression.Lambda<Func<System.Data.Common.DbConnection>>(Expression.New(assembly.GetType("Oracle.DataAccess.Client.OracleConnection")), null).Compile();
		}
		return oracleFactory();
	}

    public static System.Data.Common.DbConnection CreateOracleManagedConnection()
    {
        if(oracleManagedFactory is null)
		{
			var assembly = ProviderAssemblies.GetOracleManagedAssembly();
			oracleManagedFactory = Expression.Lambda<Func<System.Data.Common.DbConnection>>(Expression.New(assembly.GetType("Oracle.ManagedDataAccess.Client.OracleConnection")), null).Compile();
		}
		return oracleManagedFactory();
	}

    public static System.Data.Common.DbConnection CreateDevartOracleConnection()
    {
        if(devartOracleFactory is null)
		{
			var assembly = ProviderAssemblies.GetDevartOracleAssembly();
			devartOracleFactory = Expression.Lambda<Func<System.Data.Common.DbConnection>>(Expression.New(assembly.GetType("Devart.Data.Oracle.OracleConnection")), null).Compile();
		}
		return devartOracleFactory();
	}

    public static System.Data.Common.DbConnection CreateMySqlConnection()
    {
        if(mySqlFactory is null)
		{
			var assembly = ProviderAssemblies.GetMySqlAssembly();
			mySqlFactory = Expression.Lambda<Func<System.Data.Common.DbConnection>>(Expression.New(assembly.GetType("MySql.Data.MySqlClient.MySqlConnection")), null).Compile();
		}
		return mySqlFactory();
	}

    public static System.Data.Common.DbConnection CreateDevartMySqlConnection()
    {
        if(devartMySqlFactory is null)
		{
			var assembly = ProviderAssemblies.GetDevartMySqlAssembly();
			devartMySqlFactory = Expression.Lambda<Func<System.Data.Common.DbConnection>>(Expression.New(assembly.GetType("Devart.Data.MySql.MySqlConnection")), null).Compile();
		}
		return devartMySqlFactory();
	}

    public static System.Data.Common.DbConnection CreateSqlCeConnection()
    {
        if(sqlCeFactory is null)
		{
			var assembly = ProviderAssemblies.GetSqlServerCeAssembly();
			sqlCeFactory = Expression.Lambda<Func<System.Data.Common.DbConnection>>(Expression.New(assembly.GetType("System.Data.SqlServerCe.SqlCeConnection")), null).Compile();
		}
		return sqlCeFactory();
	}

    public static System.Data.Common.DbConnection WrapWithGlimpse(System.Data.Common.DbConnection connection)
    {
		if(glimpseWrapper is null)
		{
			var glimpseConnectionType = ProviderAssemblies.GetGlimpseAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbConnection");
			var connectionParameter = Expression.Parameter(typeof(System.Data.Common.DbConnection));
			// Binds the GlimpseDbConnection(DbConnection) constructor once; each call passes its
			// connection argument straight through to it.
			glimpseWrapper = Expression.Lambda<Func<System.Data.Common.DbConnection, System.Data.Common.DbConnection>>(Expression.New(glimpseConnectionType.GetConstructor(new Type[] { typeof(System.Data.Common.DbConnection) }), connectionParameter), new ParameterExpression[] { connectionParameter }).Compile();
		}
        return glimpseWrapper(connection);
    }

    /// <summary>
    /// Follows InnerConnection until the current type no longer has it. Example: wrapper W1 holding
    /// W2 holding R returns R, and a connection without the property is returned as is.
    /// </summary>
    public static System.Data.Common.DbConnection UnwrapInnerConnection(System.Data.Common.DbConnection connection)
    {
        var innerProperty = connection.GetType().GetProperty("InnerConnection"); 
        
        while(innerProperty != null)
        {
            connection = (System.Data.Common.DbConnection)innerProperty.GetValue(connection, null);
            innerProperty = connection.GetType().GetProperty("InnerConnection"); 
        }
        return connection;
    }

    /// <summary>
    /// The outermost object picks the chain: if it has InnerConnection only that property is
    /// followed, otherwise only Inner is. The two names are never mixed, so a chain that switches
    /// names stops at the switch.
    /// </summary>
    public static System.Data.Common.DbConnection UnwrapAllConnections(System.Data.Common.DbConnection connection)
    {
        var innerProperty = connection.GetType().GetProperty("InnerConnection"); 

        if(innerProperty != null)
        {
            while(innerProperty != null)
            {
                connection = (System.Data.Common.DbConnection)innerProperty.GetValue(connection, null);
                innerProperty = connection.GetType().GetProperty("InnerConnection"); 
            }
        }
        else
        {
            // Reached only when the outermost type lacks InnerConnection; a type with neither
            // property is returned unchanged.
            innerProperty = connection.GetType().GetProperty("Inner"); 

            while(innerProperty != null)
            {
                connection = (System.Data.Common.DbConnection)innerProperty.GetValue(connection, null);
                innerProperty = connection.GetType().GetProperty("Inner"); 
            }
        }

        return connection;
    }
}
