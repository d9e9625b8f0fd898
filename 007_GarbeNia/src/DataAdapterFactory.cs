/*
 * Creates ADO.NET data adapters for several database providers with no compile-time reference to
 * them. For each provider it loads the assembly through AssemblyResolver, finds the adapter type
 * by its full name, and compiles an expression-tree constructor call into a delegate. Each
 * delegate is stored in its own static field the first time it is needed, so later calls skip the
 * reflection and compilation and only invoke the delegate. For SQL Server, the operation's context
 * picks Microsoft.Data.SqlClient or System.Data.SqlClient on every call, and each client has its
 * own cached delegates. Three methods take an existing adapter and return a new adapter type built
 * around it.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Holds only static state, one lazily built delegate per provider and constructor shape, so no
/// instance is needed.
/// </summary>
internal class DataAdapterFactory
{
    /// <summary>
    /// Delegates that take a DbCommand call the adapter constructor that accepts the provider's own
    /// command type; parameterless ones call the default constructor. Each field stays null until
    /// its Create method first runs.
    /// </summary>
    private static Func<System.Data.Common.DbCommand, System.Data.Common.DbDataAdapter> microsoftSqlAdapterFromCommandFactory;
    private static Func<System.Data.Common.DbDataAdapter> microsoftSqlAdapterFactory;
    private static Func<System.Data.Common.DbCommand, System.Data.Common.DbDataAdapter> systemSqlAdapterFromCommandFactory;
    private static Func<System.Data.Common.DbDataAdapter> systemSqlAdapterFactory;
    private static Func<System.Data.Common.DbCommand, System.Data.Common.DbDataAdapter> sqliteAdapterFromCommandFactory;
    private static Func<System.Data.Common.DbDataAdapter> mySqlAdapterFactory;
    private static Func<System.Data.Common.DbDataAdapter> devartMySqlAdapterFactory;
    private static Func<System.Data.Common.DbDataAdapter> mySqlConnectorAdapterFactory;
    private static Func<System.Data.Common.DbDataAdapter> sqlCeAdapterFactory;
    /// <summary>
    /// These delegates take an already built adapter and return a new adapter object whose
    /// constructor received it.
    /// </summary>
    private static Func<System.Data.Common.DbDataAdapter, System.Data.Common.DbDataAdapter> glimpseAdapterFactory;
    /// <summary>
    /// The profiler argument is typed as object so callers need no reference to the profiler type;
    /// the delegate casts it.
    /// </summary>
    private static Func<System.Data.Common.DbDataAdapter, object, System.Data.Common.DbDataAdapter> profiledAdapterFactory;
    private static Func<System.Data.Common.DbDataAdapter, System.Data.Common.DbDataAdapter> hibernatingRhinosAdapterFactory;
    private static Func<System.Data.Common.DbDataAdapter> npgsqlAdapterFactory;
    private static Func<System.Data.Common.DbDataAdapter> devartPostgreSqlAdapterFactory;
    private static Func<System.Data.Common.DbDataAdapter> oracleAdapterFactory;
    private static Func<System.Data.Common.DbDataAdapter> devartOracleAdapterFactory;
    private static Func<System.Data.Common.DbDataAdapter> firebirdAdapterFactory;
    /// <summary>
    /// Returns a SQL Server adapter bound to the given command, choosing the client library from
    /// the operation's context each time.
    /// </summary>
    public static System.Data.Common.DbDataAdapter CreateMicrosoftSqlAdapterFromCommand(GarbeNia.BulkOperation operation, System.Data.Common.DbCommand command)
    {
        // 0 selects Microsoft.Data.SqlClient and 1 selects System.Data.SqlClient. Because this is
        // evaluated per call, two operations using different clients each fill and use their own
        // cache field.
        int clientKind = operation.Context.UseMicrosoftDataSqlClient(operation) ? 0 : 1;
        if (clientKind == 0)
        {
            // Builds the delegate only when the field is still null, so the first call with this
            // client pays for reflection and Compile and later calls reuse the result.
            if (((microsoftSqlAdapterFromCommandFactory == null) ? 0 : 1) == 0)
            {
                // The adapter and command types are both looked up in the assembly resolved for
                // this operation, so the constructor signature matches the command type.
                Assembly assembly = AssemblyResolver.GetSqlClientAssembly(operation);
                Type adapterType = assembly.GetType("Microsoft.Data.SqlClient.SqlDataAdapter");
                Type commandType = assembly.GetType("Microsoft.Data.SqlClient.SqlCommand");
                ParameterExpression parameter = Expression.Parameter(typeof(System.Data.Common.DbCommand));
                // The compiled cast turns the DbCommand into the client's SqlCommand; passing a
                // command from another provider makes the delegate throw InvalidCastException when
                // invoked.
                UnaryExpression convertedCommand = Expression.Convert(parameter, commandType);
                // Looking up the constructor with the single command type selects the overload
                // that takes a command, so the delegate is equivalent to c => new
                // SqlDataAdapter((SqlCommand)c).
                microsoftSqlAdapterFromCommandFactory = Expression.Lambda<Func<System.Data.Common.DbCommand, System.Data.Common.DbDataAdapter>>(Expression.New(adapterType.GetConstructor(new[] { commandType }), convertedCommand), parameter).Compile();
            }
            return microsoftSqlAdapterFromCommandFactory(command);
        }
        // Same construction for System.Data.SqlClient, cached in a separate field so switching
        // clients never reuses a delegate built for the other assembly.
        if (((systemSqlAdapterFromCommandFactory == null) ? 0 : 1) == 0)
        {
            Assembly assembly = AssemblyResolver.GetSqlClientAssembly(operation);
            Type adapterType = assembly.GetType("System.Data.SqlClient.SqlDataAdapter");
            Type commandType = assembly.GetType("System.Data.SqlClient.SqlCommand");
            ParameterExpression parameter = Expression.Parameter(typeof(System.Data.Common.DbCommand));
            UnaryExpression convertedCommand = Expression.Convert(parameter, commandType);
            systemSqlAdapterFromCommandFactory = Expression.Lambda<Func<System.Data.Common.DbCommand, System.Data.Common.DbDataAdapter>>(Expression.New(adapterType.GetConstructor(new[] { commandType }), convertedCommand), parameter).Compile();
        }
        return systemSqlAdapterFromCommandFactory(command);
    }

    /// <summary>
    /// Returns an unbound SQL Server adapter; the caller has to set its commands before filling or
    /// updating.
    /// </summary>
    public static System.Data.Common.DbDataAdapter CreateMicrosoftSqlAdapter(GarbeNia.BulkOperation operation)
    {
        var clientKind = operation.Context.UseMicrosoftDataSqlClient(operation) ? 0 : 1;
        if (clientKind == 0)
        {
            // Passing an empty Type array to GetConstructor selects the parameterless constructor,
            // and the lambda has no parameters.
            if (((microsoftSqlAdapterFactory == null) ? 0 : 1) == 0)
                microsoftSqlAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetSqlClientAssembly(operation).GetType("Microsoft.Data.SqlClient.SqlDataAdapter").GetConstructor(new Type[0])), Array.Empty<ParameterExpression>()).Compile();
            return microsoftSqlAdapterFactory();
        }

        // Fallback for System.Data.SqlClient, cached apart from the Microsoft.Data.SqlClient
        // delegate.
        if (((systemSqlAdapterFactory == null) ? 0 : 1) == 0)
            systemSqlAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetSqlClientAssembly(operation).GetType("System.Data.SqlClient.SqlDataAdapter").GetConstructor(new Type[0])), Array.Empty<ParameterExpression>()).Compile();
        return systemSqlAdapterFactory();
    }

    public static System.Data.Common.DbDataAdapter CreateFirebirdAdapter()
    {
        // Expression.New with only a type calls the parameterless constructor, and a null
        // parameter list is treated as an empty one, giving a Func with no arguments.
        if (((firebirdAdapterFactory == null) ? 0 : 1) == 0)
            firebirdAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetFirebirdAssembly().GetType("FirebirdSql.Data.FirebirdClient.FbDataAdapter")), null).Compile();
        return firebirdAdapterFactory();
    }

    /// <summary>
    /// Returns a SQLite adapter bound to the command; unlike the SQL Server methods there is no
    /// client choice, so one cache field serves every call.
    /// </summary>
    public static System.Data.Common.DbDataAdapter CreateSqliteAdapterFromCommand(System.Data.Common.DbCommand command)
    {
        if (((sqliteAdapterFromCommandFactory == null) ? 0 : 1) == 0)
        {
            Assembly assembly = AssemblyResolver.GetSqliteAssembly();
            // Both types come from the same resolved assembly so the constructor lookup by command
            // type matches.
            Type adapterType = assembly.GetType("System.Data.SQLite.SQLiteDataAdapter"), commandType = assembly.GetType("System.Data.SQLite.SQLiteCommand");
            ParameterExpression parameter = Expression.Parameter(typeof(System.Data.Common.DbCommand));
            // The cast to the SQLite command type happens inside the delegate, so a command of
            // another provider fails only when the delegate is invoked.
            UnaryExpression convertedCommand = Expression.Convert(parameter, commandType);
            sqliteAdapterFromCommandFactory = Expression.Lambda<Func<System.Data.Common.DbCommand, System.Data.Common.DbDataAdapter>>(Expression.New(adapterType.GetConstructor(new[] { commandType }), convertedCommand), parameter).Compile();
        }
        return sqliteAdapterFromCommandFactory(command);
    }

    /// <summary>
    /// The caller chooses which MySQL library to use by calling this method, the Devart method or
    /// the MySqlConnector method; each has its own cache.
    /// </summary>
    public static System.Data.Common.DbDataAdapter CreateMySqlAdapter()
    {
        if (((mySqlAdapterFactory == null) ? 0 : 1) == 0)
            mySqlAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetMySqlAssembly().GetType("MySql.Data.MySqlClient.MySqlDataAdapter")), null).Compile();
        return mySqlAdapterFactory();
    }

    public static System.Data.Common.DbDataAdapter CreateDevartMySqlAdapter()
    {
        if (((devartMySqlAdapterFactory == null) ? 0 : 1) == 0)
            devartMySqlAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetDevartMySqlAssembly().GetType("Devart.Data.MySql.MySqlDataAdapter")), null).Compile();
        return devartMySqlAdapterFactory();
    }

    public static System.Data.Common.DbDataAdapter CreateMySqlConnectorAdapter()
    {
        if (((mySqlConnectorAdapterFactory == null) ? 0 : 1) == 0)
            mySqlConnectorAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetMySqlConnectorAssembly().GetType("MySqlConnector.MySqlDataAdapter")), null).Compile();
        return mySqlConnectorAdapterFactory();
    }

    public static System.Data.Common.DbDataAdapter CreateSqlCeAdapter()
    {
        if (((sqlCeAdapterFactory == null) ? 0 : 1) == 0)
            sqlCeAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetSqlCeAssembly().GetType("System.Data.SqlServerCe.SqlCeDataAdapter")), null).Compile();
        return sqlCeAdapterFactory();
    }

    /// <summary>
    /// Returns a new adapter built from the given adapter and profiler. The constructor is found by
    /// the exact pair of parameter types (DbDataAdapter, profiler type).
    /// </summary>
    public static System.Data.Common.DbDataAdapter CreateProfiledAdapter(System.Data.Common.DbDataAdapter adapter, object profiler)
    {
        if (((profiledAdapterFactory == null) ? 0 : 1) == 0)
        {
            Assembly assembly = AssemblyResolver.GetMiniProfilerAssembly();
            Type adapterType = assembly.GetType("StackExchange.Profiling.Data.ProfiledDbDataAdapter"), profilerType = assembly.GetType("StackExchange.Profiling.MiniProfiler");
            ConstructorInfo constructor = adapterType.GetConstructor(new Type[] { typeof(System.Data.Common.DbDataAdapter), profilerType });
            // Parameters are declared in the same order as the constructor arguments, so the
            // delegate's (adapter, profiler) maps directly onto the constructor.
            ParameterExpression adapterParameter = Expression.Parameter(typeof(System.Data.Common.DbDataAdapter)), profilerParameter = Expression.Parameter(typeof(object));
            // A profiler object of any other type makes the compiled cast throw when the delegate
            // runs.
            UnaryExpression convertedProfiler = Expression.Convert(profilerParameter, profilerType);
            profiledAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter, object, System.Data.Common.DbDataAdapter>>(Expression.New(constructor, new List<Expression> { adapterParameter, convertedProfiler }), new[] { adapterParameter, profilerParameter }).Compile();
        }
        return profiledAdapterFactory(adapter, profiler);
    }

    /// <summary>
    /// Returns a new adapter built around the given one by a constructor taking a single
    /// DbDataAdapter.
    /// </summary>
    public static System.Data.Common.DbDataAdapter CreateGlimpseAdapter(System.Data.Common.DbDataAdapter adapter)
    {
        if (((glimpseAdapterFactory == null) ? 0 : 1) == 0)
        {
            Type adapterType = AssemblyResolver.GetGlimpseAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbDataAdapter");
            ParameterExpression parameter = Expression.Parameter(typeof(System.Data.Common.DbDataAdapter));
            // The same ParameterExpression is both the lambda input and the constructor argument,
            // so the adapter passes through with no conversion.
            glimpseAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter, System.Data.Common.DbDataAdapter>>(Expression.New(adapterType.GetConstructor(new[] { typeof(System.Data.Common.DbDataAdapter) }), parameter), parameter).Compile();
        }
        return glimpseAdapterFactory(adapter);
    }

    /// <summary>
    /// Same single-argument pattern as the method above, with its own type and cache field.
    /// </summary>
    public static System.Data.Common.DbDataAdapter CreateHibernatingRhinosAdapter(System.Data.Common.DbDataAdapter adapter)
    {
        if (((hibernatingRhinosAdapterFactory == null) ? 0 : 1) == 0)
        {
            Type adapterType = AssemblyResolver.GetHibernatingRhinosAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledDbDataAdapter");
            ParameterExpression parameter = Expression.Parameter(typeof(System.Data.Common.DbDataAdapter));
            hibernatingRhinosAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter, System.Data.Common.DbDataAdapter>>(Expression.New(adapterType.GetConstructor(new[] { typeof(System.Data.Common.DbDataAdapter) }), parameter), parameter).Compile();
        }
        return hibernatingRhinosAdapterFactory(adapter);
    }

    /// <summary>
    /// Parameterless adapters for the PostgreSQL and Oracle libraries follow the same lazy pattern,
    /// one field per library.
    /// </summary>
    public static System.Data.Common.DbDataAdapter CreateNpgsqlAdapter()
    {
        if (((npgsqlAdapterFactory == null) ? 0 : 1) == 0)
            npgsqlAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlDataAdapter")), null).Compile();
        return npgsqlAdapterFactory();
    }

    public static System.Data.Common.DbDataAdapter CreateDevartPostgreSqlAdapter()
    {
        if (((devartPostgreSqlAdapterFactory == null) ? 0 : 1) == 0)
            devartPostgreSqlAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetDevartPostgreSqlAssembly().GetType("Devart.Data.PostgreSql.PgSqlDataAdapter")), null).Compile();
        return devartPostgreSqlAdapterFactory();
    }

    public static System.Data.Common.DbDataAdapter CreateOracleAdapter()
    {
        if (((oracleAdapterFactory == null) ? 0 : 1) == 0)
            oracleAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetOracleAssembly().GetType("Oracle.DataAccess.Client.OracleDataAdapter")), null).Compile();
        return oracleAdapterFactory();
    }

    public static System.Data.Common.DbDataAdapter CreateDevartOracleAdapter()
    {
        if (((devartOracleAdapterFactory == null) ? 0 : 1) == 0)
            devartOracleAdapterFactory = Expression.Lambda<Func<System.Data.Common.DbDataAdapter>>(Expression.New(AssemblyResolver.GetDevartOracleAssembly().GetType("Devart.Data.Oracle.OracleDataAdapter")), null).Compile();
        return devartOracleAdapterFactory();
    }
}
