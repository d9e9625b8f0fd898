/// <summary>
/// Creates ADO.NET data adapters for several database providers without a compile-time reference to
/// any of them. Each method loads the provider assembly through AssemblyLoader, finds the adapter
/// type by its full name, and compiles a LINQ expression that calls one of its constructors. The
/// compiled delegate is stored in a static field on first use and invoked on every later call, so
/// the reflection and compilation cost is paid once per field. Some methods take a DbCommand and
/// cast it to the provider's command type for the constructor. The Wrap methods take an existing
/// adapter and return a profiling adapter built around it.
/// </summary>
internal class DataAdapterFactory
{
    /// <summary>
    /// Cached constructor delegate for the Microsoft.Data.SqlClient adapter that takes a command.
    /// It stays null until the first CreateSqlAdapter call on that client. The next field holds the
    /// System.Data.SqlClient counterpart, so each client keeps its own delegate.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbCommand, global::System.Data.Common.DbDataAdapter> microsoftSqlAdapterFromCommand;
    private static global::System.Func<global::System.Data.Common.DbCommand, global::System.Data.Common.DbDataAdapter> systemSqlAdapterFromCommand;
    /// <summary>
    /// Returns an adapter bound to the given command. At run time the command must be the
    /// SqlCommand type of whichever client the operation's context selects, because the compiled
    /// delegate casts it and throws InvalidCastException on any other type.
    /// </summary>
    public static global::System.Data.Common.DbDataAdapter CreateSqlAdapter(global::GarbeNia.BulkOperation operation, global::System.Data.Common.DbCommand command)
    {
        // This branch decides both the namespace of the type names and which cache field is used,
        // so operations on the two clients can alternate without rebuilding either delegate.
        if (operation.Context.IsMicrosoftDataSqlClient(operation))
        {
            // The null check means the assembly is resolved only from the first operation that
            // reaches this branch. Later operations reuse that delegate whatever assembly their
            // own context would load.
            if (microsoftSqlAdapterFromCommand == null)
            {
                global::System.Reflection.Assembly assembly = AssemblyLoader.GetSqlClientAssembly(operation);
                // Assembly.GetType returns null when the name is not found, and the GetConstructor
                // call below then throws instead of producing a delegate.
                global::System.Type adapterType = assembly.GetType("Microsoft.Data.SqlClient.SqlDataAdapter");
                global::System.Type commandType = assembly.GetType("Microsoft.Data.SqlClient.SqlCommand");
                // The parameter is typed as DbCommand so the delegate has a provider-neutral
                // signature. The Convert on the next line inserts the cast needed to match the
                // constructor that takes the concrete SqlCommand.
                global::System.Linq.Expressions.ParameterExpression commandParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbCommand));
                global::System.Linq.Expressions.UnaryExpression convertedCommand = global::System.Linq.Expressions.Expression.Convert(commandParameter, commandType);
                // GetConstructor with the one-element array selects only the overload whose single
                // parameter is exactly the command type.
                global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(adapterType.GetConstructor(new global::System.Type[] { commandType }), convertedCommand);
                // Compile turns the tree into a delegate, so each later call is a direct
                // constructor call with no per-call reflection.
                microsoftSqlAdapterFromCommand = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbCommand, global::System.Data.Common.DbDataAdapter>>(newAdapter, commandParameter).Compile();
            }
            return microsoftSqlAdapterFromCommand.Invoke(command);
        }
        // Reached whenever the context does not report Microsoft.Data.SqlClient. The steps repeat
        // the branch above with the System.Data.SqlClient type names and their own cache field.
        if (systemSqlAdapterFromCommand == null)
        {
            global::System.Reflection.Assembly assembly = AssemblyLoader.GetSqlClientAssembly(operation);
            global::System.Type adapterType = assembly.GetType("System.Data.SqlClient.SqlDataAdapter");
            global::System.Type commandType = assembly.GetType("System.Data.SqlClient.SqlCommand");
            global::System.Linq.Expressions.ParameterExpression commandParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbCommand));
            global::System.Linq.Expressions.UnaryExpression convertedCommand = global::System.Linq.Expressions.Expression.Convert(commandParameter, commandType);
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(adapterType.GetConstructor(new global::System.Type[] { commandType }), convertedCommand);
            systemSqlAdapterFromCommand = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbCommand, global::System.Data.Common.DbDataAdapter>>(newAdapter, commandParameter).Compile();
        }
        return systemSqlAdapterFromCommand.Invoke(command);
    }
    /// <summary>
    /// Cached parameterless-constructor delegates for the two SQL Server clients, kept separate
    /// from the command-taking ones above.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> microsoftSqlAdapter;
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> systemSqlAdapter;
    /// <summary>
    /// Same client selection as CreateSqlAdapter, but the adapter is created with no command
    /// attached.
    /// </summary>
    public static global::System.Data.Common.DbDataAdapter CreateSqlAdapterFactory(global::GarbeNia.BulkOperation operation)
    {
        if (operation.Context.IsMicrosoftDataSqlClient(operation))
        {
            if (microsoftSqlAdapter == null)
            {
                // The empty Type array makes GetConstructor pick the parameterless constructor.
                // The type and constructor are looked up inline, so a missing type surfaces as an
                // exception on this line.
                global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetSqlClientAssembly(operation).GetType("Microsoft.Data.SqlClient.SqlDataAdapter").GetConstructor(new global::System.Type[0]));
                // The empty parameter array gives a lambda with no arguments, which matches the
                // Func<DbDataAdapter> signature.
                microsoftSqlAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
            }
            return microsoftSqlAdapter.Invoke();
        }
        if (systemSqlAdapter == null)
        {
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetSqlClientAssembly(operation).GetType("System.Data.SqlClient.SqlDataAdapter").GetConstructor(new global::System.Type[0]));
            systemSqlAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
        }
        return systemSqlAdapter.Invoke();
    }
    /// <summary>
    /// Cached delegate for the Firebird adapter; built on the first CreateFirebirdAdapter call.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> firebirdAdapter;
    /// <summary>
    /// Takes no operation, so the assembly does not depend on any context and is loaded the same
    /// way on every first call.
    /// </summary>
    public static global::System.Data.Common.DbDataAdapter CreateFirebirdAdapter()
    {
        if (firebirdAdapter == null)
        {
            // Expression.New with a Type, rather than a ConstructorInfo, uses that type's public
            // parameterless constructor and throws if the type has none.
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetFirebirdAssembly().GetType("FirebirdSql.Data.FirebirdClient.FbDataAdapter"));
            firebirdAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
        }
        return firebirdAdapter.Invoke();
    }
    /// <summary>
    /// Cached delegate that builds a SQLite adapter from a command.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbCommand, global::System.Data.Common.DbDataAdapter> sqliteAdapterFromCommand;
    /// <summary>
    /// Follows the CreateSqlAdapter pattern. The command must be a SQLiteCommand at run time, or
    /// the compiled cast throws InvalidCastException.
    /// </summary>
    public static global::System.Data.Common.DbDataAdapter CreateSqliteAdapter(global::System.Data.Common.DbCommand command)
    {
        if (sqliteAdapterFromCommand == null)
        {
            global::System.Reflection.Assembly assembly = AssemblyLoader.GetSQLiteAssembly();
            global::System.Type adapterType = assembly.GetType("System.Data.SQLite.SQLiteDataAdapter");
            global::System.Type commandType = assembly.GetType("System.Data.SQLite.SQLiteCommand");
            global::System.Linq.Expressions.ParameterExpression commandParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbCommand));
            // The cast to the provider command type is what lets the typed SQLiteCommand
            // constructor overload be selected.
            global::System.Linq.Expressions.UnaryExpression convertedCommand = global::System.Linq.Expressions.Expression.Convert(commandParameter, commandType);
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(adapterType.GetConstructor(new global::System.Type[] { commandType }), convertedCommand);
            sqliteAdapterFromCommand = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbCommand, global::System.Data.Common.DbDataAdapter>>(newAdapter, commandParameter).Compile();
        }
        return sqliteAdapterFromCommand.Invoke(command);
    }
    /// <summary>
    /// The three MySQL factories below each target a different library and cache their own
    /// delegate, so calling one never loads the assemblies of the others.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> mySqlAdapter;
    public static global::System.Data.Common.DbDataAdapter CreateMySqlAdapter()
    {
        if (mySqlAdapter == null)
        {
            // Uses the parameterless constructor of the MySql.Data adapter type found in the
            // loaded assembly.
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetMySqlDataAssembly().GetType("MySql.Data.MySqlClient.MySqlDataAdapter"));
            mySqlAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
        }
        return mySqlAdapter.Invoke();
    }
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> devartMySqlAdapter;
    public static global::System.Data.Common.DbDataAdapter CreateDevartMySqlAdapter()
    {
        if (devartMySqlAdapter == null)
        {
            // Same pattern against the Devart MySQL assembly; the adapter type is distinct from
            // the MySql.Data one even though both are named MySqlDataAdapter.
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetDevartMySqlAssembly().GetType("Devart.Data.MySql.MySqlDataAdapter"));
            devartMySqlAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
        }
        return devartMySqlAdapter.Invoke();
    }
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> mySqlConnectorAdapter;
    public static global::System.Data.Common.DbDataAdapter CreateMySqlConnectorAdapter()
    {
        if (mySqlConnectorAdapter == null)
        {
            // Same pattern against the MySqlConnector assembly.
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetMySqlConnectorAssembly().GetType("MySqlConnector.MySqlDataAdapter"));
            mySqlConnectorAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
        }
        return mySqlConnectorAdapter.Invoke();
    }
    /// <summary>
    /// Cached delegate for the SQL Server Compact adapter.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> sqlCeAdapter;
    public static global::System.Data.Common.DbDataAdapter CreateSqlCeAdapter()
    {
        if (sqlCeAdapter == null)
        {
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetSqlCeAssembly().GetType("System.Data.SqlServerCe.SqlCeDataAdapter"));
            sqlCeAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
        }
        return sqlCeAdapter.Invoke();
    }
    /// <summary>
    /// Cached delegate that wraps an adapter in the profiled adapter type. It takes the profiler as
    /// object so this code needs no compile-time reference to the profiler type.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbDataAdapter, object, global::System.Data.Common.DbDataAdapter> stackExchangeProfiledAdapter;
    /// <summary>
    /// The profiler argument must be an instance of StackExchange.Profiling.MiniProfiler at run
    /// time; the compiled cast throws InvalidCastException otherwise.
    /// </summary>
    public static global::System.Data.Common.DbDataAdapter WrapWithStackExchangeProfiler(global::System.Data.Common.DbDataAdapter adapter, object profiler)
    {
        if (stackExchangeProfiledAdapter == null)
        {
            global::System.Reflection.Assembly assembly = AssemblyLoader.GetMiniProfilerAssembly();
            global::System.Type profiledAdapterType = assembly.GetType("StackExchange.Profiling.Data.ProfiledDbDataAdapter");
            global::System.Type profilerType = assembly.GetType("StackExchange.Profiling.MiniProfiler");
            // Matches only the constructor whose parameters are exactly (DbDataAdapter,
            // MiniProfiler), in that order.
            global::System.Reflection.ConstructorInfo constructor = profiledAdapterType.GetConstructor(new global::System.Type[] { typeof(global::System.Data.Common.DbDataAdapter), profilerType });
            global::System.Linq.Expressions.ParameterExpression adapterParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbDataAdapter));
            global::System.Linq.Expressions.ParameterExpression profilerParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(object));
            global::System.Linq.Expressions.UnaryExpression convertedProfiler = global::System.Linq.Expressions.Expression.Convert(profilerParameter, profilerType);
            // The argument list order must follow the constructor's parameter order: adapter
            // first, then the converted profiler.
            global::System.Collections.Generic.List<global::System.Linq.Expressions.Expression> arguments = new global::System.Collections.Generic.List<global::System.Linq.Expressions.Expression> { adapterParameter, convertedProfiler };
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(constructor, arguments);
            // The lambda's parameters are listed adapter then profiler to line up with the
            // Func<DbDataAdapter, object, DbDataAdapter> argument order used at the call below.
            stackExchangeProfiledAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter, object, global::System.Data.Common.DbDataAdapter>>(newAdapter, adapterParameter, profilerParameter).Compile();
        }
        return stackExchangeProfiledAdapter.Invoke(adapter, profiler);
    }
    /// <summary>
    /// Cached delegate that wraps an adapter in the GlimpseDbDataAdapter type.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbDataAdapter, global::System.Data.Common.DbDataAdapter> glimpseAdapter;
    public static global::System.Data.Common.DbDataAdapter WrapWithGlimpse(global::System.Data.Common.DbDataAdapter adapter)
    {
        if (glimpseAdapter == null)
        {
            global::System.Type glimpseAdapterType = AssemblyLoader.GetGlimpseAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbDataAdapter");
            global::System.Linq.Expressions.ParameterExpression adapterParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbDataAdapter));
            // No cast is needed here because the wrapper's constructor accepts DbDataAdapter
            // directly, so any provider's adapter can be passed in.
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(glimpseAdapterType.GetConstructor(new global::System.Type[] { typeof(global::System.Data.Common.DbDataAdapter) }), adapterParameter);
            glimpseAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter, global::System.Data.Common.DbDataAdapter>>(newAdapter, adapterParameter).Compile();
        }
        return glimpseAdapter.Invoke(adapter);
    }
    /// <summary>
    /// Cached delegate that wraps an adapter in the HibernatingRhinos ProfiledDbDataAdapter type.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbDataAdapter, global::System.Data.Common.DbDataAdapter> hibernatingProfiledAdapter;
    public static global::System.Data.Common.DbDataAdapter WrapWithHibernatingProfiler(global::System.Data.Common.DbDataAdapter adapter)
    {
        if (hibernatingProfiledAdapter == null)
        {
            global::System.Type profiledAdapterType = AssemblyLoader.GetHibernatingRhinosAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledDbDataAdapter");
            global::System.Linq.Expressions.ParameterExpression adapterParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbDataAdapter));
            // As with the previous wrapper, the constructor taking a single DbDataAdapter is
            // selected and the parameter is passed through unchanged.
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(profiledAdapterType.GetConstructor(new global::System.Type[] { typeof(global::System.Data.Common.DbDataAdapter) }), adapterParameter);
            hibernatingProfiledAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter, global::System.Data.Common.DbDataAdapter>>(newAdapter, adapterParameter).Compile();
        }
        return hibernatingProfiledAdapter.Invoke(adapter);
    }
    /// <summary>
    /// The remaining factories repeat the parameterless pattern for PostgreSQL and Oracle
    /// libraries. Each has its own field and assembly loader call.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> npgsqlAdapter;
    public static global::System.Data.Common.DbDataAdapter CreateNpgsqlAdapter()
    {
        if (npgsqlAdapter == null)
        {
            // Builds a NpgsqlDataAdapter through its parameterless constructor.
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlDataAdapter"));
            npgsqlAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
        }
        return npgsqlAdapter.Invoke();
    }
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> devartPgSqlAdapter;
    public static global::System.Data.Common.DbDataAdapter CreateDevartPgSqlAdapter()
    {
        if (devartPgSqlAdapter == null)
        {
            // Builds the Devart PostgreSQL adapter, which is a different type from the Npgsql one.
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetDevartPostgreSqlAssembly().GetType("Devart.Data.PostgreSql.PgSqlDataAdapter"));
            devartPgSqlAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
        }
        return devartPgSqlAdapter.Invoke();
    }
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> oracleAdapter;
    public static global::System.Data.Common.DbDataAdapter CreateOracleAdapter()
    {
        if (oracleAdapter == null)
        {
            // Builds the adapter from the Oracle.DataAccess assembly.
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetOracleDataAccessAssembly().GetType("Oracle.DataAccess.Client.OracleDataAdapter"));
            oracleAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
        }
        return oracleAdapter.Invoke();
    }
    private static global::System.Func<global::System.Data.Common.DbDataAdapter> devartOracleAdapter;
    public static global::System.Data.Common.DbDataAdapter CreateDevartOracleAdapter()
    {
        if (devartOracleAdapter == null)
        {
            // Builds the Devart Oracle adapter, which is cached separately from the
            // Oracle.DataAccess one.
            global::System.Linq.Expressions.NewExpression newAdapter = global::System.Linq.Expressions.Expression.New(AssemblyLoader.GetDevartOracleAssembly().GetType("Devart.Data.Oracle.OracleDataAdapter"));
            devartOracleAdapter = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataAdapter>>(newAdapter, new global::System.Linq.Expressions.ParameterExpression[0]).Compile();
        }
        return devartOracleAdapter.Invoke();
    }
}
