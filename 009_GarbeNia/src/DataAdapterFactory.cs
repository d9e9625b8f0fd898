/*
 * Builds ADO.NET data adapters and profiler wrappers for providers that are only reachable at run
 * time. For each one it loads the provider's assembly through ProviderAssemblies, finds the
 * adapter type by its full name, and compiles an expression tree that calls the type's
 * constructor. Each compiled delegate is kept in a static field, so reflection and compilation
 * happen only on the first call and later calls just invoke the delegate. The SQL Server methods
 * choose on every call between the Microsoft.Data.SqlClient and System.Data.SqlClient types, based
 * on the operation context's PrepareOperation result. The wrap methods take an existing adapter
 * and return a profiling adapter built around it.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;

internal class DataAdapterFactory
{
	/// <summary>
	/// Each field is a lazily filled cache for one provider type or wrapper, and null means not yet
	/// compiled. No field is ever cleared, so the delegate built on the first call serves every
	/// later call, even if a later operation would resolve a different assembly.
	/// </summary>
	private static Func<DbCommand, DbDataAdapter> microsoftSqlAdapterFromCommand;
	private static Func<DbDataAdapter> microsoftSqlAdapter;
	private static Func<DbCommand, DbDataAdapter> systemSqlAdapterFromCommand;
	private static Func<DbDataAdapter> systemSqlAdapter;
	private static Func<DbCommand, DbDataAdapter> sqliteAdapterFromCommand;
	private static Func<DbDataAdapter> mySqlAdapter;
	private static Func<DbDataAdapter> devartMySqlAdapter;
	private static Func<DbDataAdapter> mySqlConnectorAdapter;
	private static Func<DbDataAdapter> sqlCeAdapter;
	private static Func<DbDataAdapter, DbDataAdapter> glimpseWrapper;
	/// <summary>
	/// The profiler is typed as object so callers need no compile-time reference to the
	/// MiniProfiler type; the cast to that type happens inside the compiled delegate.
	/// </summary>
	private static Func<DbDataAdapter, object, DbDataAdapter> miniProfilerWrapper;
	private static Func<DbDataAdapter, DbDataAdapter> hibernatingProfilerWrapper;
	private static Func<DbDataAdapter> npgsqlAdapter;
	private static Func<DbDataAdapter> devartPostgreSqlAdapter;
	private static Func<DbDataAdapter> oracleAdapter;
	private static Func<DbDataAdapter> devartOracleAdapter;
	private static Func<DbDataAdapter> firebirdAdapter;

	public static DbDataAdapter CreateSqlAdapterFromCommand(GarbeNia.BulkOperation operation, DbCommand command)
	{
		// PrepareOperation runs on every call, not only the first, so different operations can
		// take different branches. True selects the Microsoft.Data.SqlClient types and false the
		// System.Data.SqlClient ones, and each branch has its own cache.
		if (operation.Context.PrepareOperation(operation))
		{
			if (microsoftSqlAdapterFromCommand == null)
			{
				// Assembly.GetType returns null for a name it cannot find, so a missing type shows
				// up as an exception on the GetConstructor call below, and nothing is cached.
				Assembly assembly = ProviderAssemblies.ResolveSqlClientAssembly(operation);
				Type adapterType = assembly.GetType("Microsoft.Data.SqlClient.SqlDataAdapter");
				Type commandType = assembly.GetType("Microsoft.Data.SqlClient.SqlCommand");
				ParameterExpression commandParameter = Expression.Parameter(typeof(DbCommand));
				// The lambda accepts any DbCommand but casts it to the provider's SqlCommand, so a
				// command from another provider throws InvalidCastException when the delegate
				// runs.
				UnaryExpression typedCommand = Expression.Convert(commandParameter, commandType);
				microsoftSqlAdapterFromCommand = Expression.Lambda<Func<DbCommand, DbDataAdapter>>(
					Expression.New(adapterType.GetConstructor(new Type[] { commandType }), new Expression[] { typedCommand }),
					new ParameterExpression[] { commandParameter }).Compile();
			}
			return microsoftSqlAdapterFromCommand.Invoke(command);
		}

		if (systemSqlAdapterFromCommand == null)
		{
			Assembly assembly = ProviderAssemblies.ResolveSqlClientAssembly(operation);
			Type adapterType = assembly.GetType("System.Data.SqlClient.SqlDataAdapter");
			Type commandType = assembly.GetType("System.Data.SqlClient.SqlCommand");
			ParameterExpression commandParameter = Expression.Parameter(typeof(DbCommand));
			UnaryExpression typedCommand = Expression.Convert(commandParameter, commandType);
			systemSqlAdapterFromCommand = Expression.Lambda<Func<DbCommand, DbDataAdapter>>(
				Expression.New(adapterType.GetConstructor(new Type[] { commandType }), new Expression[] { typedCommand }),
				new ParameterExpression[] { commandParameter }).Compile();
		}
		return systemSqlAdapterFromCommand.Invoke(command);
	}

	/// <summary>
	/// This makes the same provider choice as CreateSqlAdapterFromCommand but compiles the
	/// parameterless constructor, so no command is passed to the new adapter. Its two caches are
	/// separate from the command-taking ones.
	/// </summary>
	public static DbDataAdapter CreateSqlAdapter(GarbeNia.BulkOperation operation)
	{
		if (operation.Context.PrepareOperation(operation))
		{
			if (microsoftSqlAdapter == null)
			{
				Type adapterType = ProviderAssemblies.ResolveSqlClientAssembly(operation).GetType("Microsoft.Data.SqlClient.SqlDataAdapter");
				microsoftSqlAdapter = Expression.Lambda<Func<DbDataAdapter>>(
					Expression.New(adapterType.GetConstructor(new Type[0])),
					new ParameterExpression[0]).Compile();
			}
			return microsoftSqlAdapter.Invoke();
		}

		if (systemSqlAdapter == null)
		{
			Type adapterType = ProviderAssemblies.ResolveSqlClientAssembly(operation).GetType("System.Data.SqlClient.SqlDataAdapter");
			systemSqlAdapter = Expression.Lambda<Func<DbDataAdapter>>(
				Expression.New(adapterType.GetConstructor(new Type[0])),
				new ParameterExpression[0]).Compile();
		}
		return systemSqlAdapter.Invoke();
	}

	public static DbDataAdapter CreateFirebirdAdapter()
	{
		if (firebirdAdapter == null)
		{
			// Firebird and the other single-namespace providers below all share the
			// CompileDefaultConstructor helper.
			firebirdAdapter = CompileDefaultConstructor(ProviderAssemblies.GetFirebirdAssembly().GetType("FirebirdSql.Data.FirebirdClient.FbDataAdapter"));
		}
		return firebirdAdapter.Invoke();
	}

	/// <summary>
	/// No operation is consulted here and only the System.Data.SQLite types are used. The cast
	/// works as in the SQL Server variant, so a non-SQLite command throws.
	/// </summary>
	public static DbDataAdapter CreateSQLiteAdapterFromCommand(DbCommand command)
	{
		if (sqliteAdapterFromCommand == null)
		{
			Assembly assembly = ProviderAssemblies.GetSqliteSystemAssembly();
			Type adapterType = assembly.GetType("System.Data.SQLite.SQLiteDataAdapter");
			Type commandType = assembly.GetType("System.Data.SQLite.SQLiteCommand");
			ParameterExpression commandParameter = Expression.Parameter(typeof(DbCommand));
			UnaryExpression typedCommand = Expression.Convert(commandParameter, commandType);
			sqliteAdapterFromCommand = Expression.Lambda<Func<DbCommand, DbDataAdapter>>(
				Expression.New(adapterType.GetConstructor(new Type[] { commandType }), new Expression[] { typedCommand }),
				new ParameterExpression[] { commandParameter }).Compile();
		}
		return sqliteAdapterFromCommand.Invoke(command);
	}

	public static DbDataAdapter CreateMySqlAdapter()
	{
		if (mySqlAdapter == null)
		{
			mySqlAdapter = CompileDefaultConstructor(ProviderAssemblies.GetMySqlDataAssembly().GetType("MySql.Data.MySqlClient.MySqlDataAdapter"));
		}
		return mySqlAdapter.Invoke();
	}

	public static DbDataAdapter CreateDevartMySqlAdapter()
	{
		if (devartMySqlAdapter == null)
		{
			devartMySqlAdapter = CompileDefaultConstructor(ProviderAssemblies.GetDevartMySqlAssembly().GetType("Devart.Data.MySql.MySqlDataAdapter"));
		}
		return devartMySqlAdapter.Invoke();
	}

	public static DbDataAdapter CreateMySqlConnectorAdapter()
	{
		if (mySqlConnectorAdapter == null)
		{
			mySqlConnectorAdapter = CompileDefaultConstructor(ProviderAssemblies.GetMySqlConnectorAssembly().GetType("MySqlConnector.MySqlDataAdapter"));
		}
		return mySqlConnectorAdapter.Invoke();
	}

	public static DbDataAdapter CreateSqlCeAdapter()
	{
		if (sqlCeAdapter == null)
		{
			sqlCeAdapter = CompileDefaultConstructor(ProviderAssemblies.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeDataAdapter"));
		}
		return sqlCeAdapter.Invoke();
	}

	public static DbDataAdapter WrapWithMiniProfiler(DbDataAdapter adapter, object profiler)
	{
		if (miniProfilerWrapper == null)
		{
			Assembly assembly = ProviderAssemblies.GetMiniProfilerAssembly();
			Type profiledAdapterType = assembly.GetType("StackExchange.Profiling.Data.ProfiledDbDataAdapter");
			Type profilerType = assembly.GetType("StackExchange.Profiling.MiniProfiler");
			// The constructor is found by its exact (DbDataAdapter, MiniProfiler) signature.
			// GetConstructor returns null when no such overload exists, which makes Expression.New
			// throw before anything is cached.
			ConstructorInfo constructor = profiledAdapterType.GetConstructor(new Type[] { typeof(DbDataAdapter), profilerType });
			ParameterExpression adapterParameter = Expression.Parameter(typeof(DbDataAdapter));
			ParameterExpression profilerParameter = Expression.Parameter(typeof(object));
			UnaryExpression typedProfiler = Expression.Convert(profilerParameter, profilerType);
			miniProfilerWrapper = Expression.Lambda<Func<DbDataAdapter, object, DbDataAdapter>>(
				Expression.New(constructor, new Expression[] { adapterParameter, typedProfiler }),
				new ParameterExpression[] { adapterParameter, profilerParameter }).Compile();
		}
		// The profiler must be a MiniProfiler instance or null; any other object fails the cast
		// inside the delegate.
		return miniProfilerWrapper.Invoke(adapter, profiler);
	}

	public static DbDataAdapter WrapWithGlimpse(DbDataAdapter adapter)
	{
		if (glimpseWrapper == null)
		{
			// Glimpse and the HibernatingRhinos profiler both use CompileWrapper because each
			// wrapper type's constructor takes only the inner adapter.
			glimpseWrapper = CompileWrapper(ProviderAssemblies.GetGlimpseAdoAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbDataAdapter"));
		}
		return glimpseWrapper.Invoke(adapter);
	}

	public static DbDataAdapter WrapWithHibernatingProfiler(DbDataAdapter adapter)
	{
		if (hibernatingProfilerWrapper == null)
		{
			hibernatingProfilerWrapper = CompileWrapper(ProviderAssemblies.GetHibernatingRhinosAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledDbDataAdapter"));
		}
		return hibernatingProfilerWrapper.Invoke(adapter);
	}

	public static DbDataAdapter CreateNpgsqlAdapter()
	{
		if (npgsqlAdapter == null)
		{
			npgsqlAdapter = CompileDefaultConstructor(ProviderAssemblies.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlDataAdapter"));
		}
		return npgsqlAdapter.Invoke();
	}

	public static DbDataAdapter CreateDevartPostgreSqlAdapter()
	{
		if (devartPostgreSqlAdapter == null)
		{
			devartPostgreSqlAdapter = CompileDefaultConstructor(ProviderAssemblies.GetDevartPostgreSqlAssembly().GetType("Devart.Data.PostgreSql.PgSqlDataAdapter"));
		}
		return devartPostgreSqlAdapter.Invoke();
	}

	public static DbDataAdapter CreateOracleAdapter()
	{
		if (oracleAdapter == null)
		{
			oracleAdapter = CompileDefaultConstructor(ProviderAssemblies.GetOracleDataAccessAssembly().GetType("Oracle.DataAccess.Client.OracleDataAdapter"));
		}
		return oracleAdapter.Invoke();
	}

	public static DbDataAdapter CreateDevartOracleAdapter()
	{
		if (devartOracleAdapter == null)
		{
			devartOracleAdapter = CompileDefaultConstructor(ProviderAssemblies.GetDevartOracleAssembly().GetType("Devart.Data.Oracle.OracleDataAdapter"));
		}
		return devartOracleAdapter.Invoke();
	}

	private static Func<DbDataAdapter> CompileDefaultConstructor(Type adapterType)
	{
		// Expression.New(Type) binds the public parameterless constructor and throws
		// ArgumentException when the type has none. The null parameter list gives a lambda that
		// takes no arguments.
		return Expression.Lambda<Func<DbDataAdapter>>(Expression.New(adapterType), null).Compile();
	}

	/// <summary>
	/// No cast is needed here because the lambda parameter is already typed as DbDataAdapter,
	/// matching the wrapper constructor's single parameter.
	/// </summary>
	private static Func<DbDataAdapter, DbDataAdapter> CompileWrapper(Type wrapperType)
	{
		ParameterExpression adapterParameter = Expression.Parameter(typeof(DbDataAdapter));
		return Expression.Lambda<Func<DbDataAdapter, DbDataAdapter>>(
			Expression.New(wrapperType.GetConstructor(new Type[] { typeof(DbDataAdapter) }), new Expression[] { adapterParameter }),
			new ParameterExpression[] { adapterParameter }).Compile();
	}
}
