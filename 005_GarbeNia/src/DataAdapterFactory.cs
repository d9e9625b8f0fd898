/*
 * Builds DbDataAdapter instances for database providers and profiler wrappers whose assemblies are
 * not referenced at compile time. Each public method, on its first call, asks
 * ProviderAssemblyLocator for the provider assembly, finds the adapter type by its full name,
 * builds an expression tree that calls one of its constructors, compiles it and stores the
 * delegate in a static field. Later calls skip all of that lookup and just invoke the cached
 * delegate. The Create methods return either a bare adapter or one bound to a command. The Wrap
 * methods take an existing adapter and return a wrapping adapter, so an adapter from a Create
 * method can be passed through them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;
using GarbeNia;

internal class DataAdapterFactory
{
    /// <summary>
    /// Cached compiled constructors, one per provider or wrapper, each null until its method first
    /// runs. Delegates that take a DbCommand bind the new adapter to that command, those with no
    /// argument build an unbound adapter, and those that take a DbDataAdapter wrap it.
    /// </summary>
    private static Func<DbCommand, DbDataAdapter> _funcSql;
    
    private static Func<DbDataAdapter> _funcSqlContextual;
    
    private static Func<DbCommand, DbDataAdapter> _funcSqlSystem;
    
    private static Func<DbDataAdapter> _funcSqlSystemContextual;
    
    private static Func<DbDataAdapter> _funcSqlCe;
    
    private static Func<DbCommand, DbDataAdapter> _funcSqlite;
    
    private static Func<DbDataAdapter> _funcMySql;
    
    private static Func<DbDataAdapter> _funcDevartMySql;
    
    private static Func<DbDataAdapter> _funcMySqlConnector;
    
    private static Func<DbDataAdapter> _funcFirebird;
    
    private static Func<DbDataAdapter, object, DbDataAdapter> _funcMiniProfiler;
    
    private static Func<DbDataAdapter, DbDataAdapter> _funcGlimpse;
    
    private static Func<DbDataAdapter, DbDataAdapter> _funcHibernatingRhinos;
    
    private static Func<DbDataAdapter> _funcNpgSql;
    
    private static Func<DbDataAdapter> _funcDevartPostgreSql;
    
    private static Func<DbDataAdapter> _funcOracle;
    
    private static Func<DbDataAdapter> _funcDevartOracle;
    
    /// <summary>
    /// Chooses between the two client libraries with UsesMicrosoftSqlClient and returns an adapter
    /// constructed around dbCommand. Each library has its own cached delegate, so a process that
    /// sees both kinds of operation compiles each delegate once.
    /// </summary>
    public static DbDataAdapter CreateSqlAdapterForCommand(BulkOperation bulkOperation, System.Data.Common.DbCommand dbCommand)
    {
        if (bulkOperation.Context.UsesMicrosoftSqlClient(bulkOperation))
        {
            if ((DataAdapterFactory._funcSql == null))
            {
                // The assembly is resolved from the first bulkOperation that reaches this branch.
                // The compiled delegate keeps using that assembly's types on every later call,
                // whatever operation is passed then.
                System.Reflection.Assembly sqlAssembly = ProviderAssemblyLocator.GetSqlClientAssembly(bulkOperation);
                System.Type typeDbDataAdapter = sqlAssembly.GetType("Microsoft.Data.SqlClient.SqlDataAdapter");
                System.Type typeDbCommand = sqlAssembly.GetType("Microsoft.Data.SqlClient.SqlCommand");
                ParameterExpression parameterExpressionDbCommand = Expression.Parameter(typeof(DbCommand));
                // The lambda accepts any DbCommand and converts it to the provider command type,
                // because the adapter constructor only takes that type. Passing a command from
                // another provider makes the compiled delegate throw InvalidCastException when it
                // is invoked.
                UnaryExpression unaryExpressionDbCommand = Expression.Convert(parameterExpressionDbCommand, typeDbCommand);
                // The field is assigned only after Compile returns. If GetType returns null for a
                // missing type, or no matching constructor is found, an exception is thrown before
                // the field is set, and the next call tries again.
                DataAdapterFactory._funcSql = Expression.Lambda<Func<DbCommand, DbDataAdapter>>(Expression.New(typeDbDataAdapter.GetConstructor(new Type[] {
                                    typeDbCommand}), unaryExpressionDbCommand), parameterExpressionDbCommand).Compile();
            }
            return DataAdapterFactory._funcSql(dbCommand);
        }
        else
        {
            // Same construction as the branch above, but with the System namespace types and
            // cached in a separate field.
            if ((DataAdapterFactory._funcSqlSystem == null))
            {
                System.Reflection.Assembly sqlAssembly = ProviderAssemblyLocator.GetSqlClientAssembly(bulkOperation);
                System.Type typeDbDataAdapter = sqlAssembly.GetType("System.Data.SqlClient.SqlDataAdapter");
                System.Type typeDbCommand = sqlAssembly.GetType("System.Data.SqlClient.SqlCommand");
                ParameterExpression parameterExpressionDbCommand = Expression.Parameter(typeof(DbCommand));
                UnaryExpression unaryExpressionDbCommand = Expression.Convert(parameterExpressionDbCommand, typeDbCommand);
                DataAdapterFactory._funcSqlSystem = Expression.Lambda<Func<DbCommand, DbDataAdapter>>(Expression.New(typeDbDataAdapter.GetConstructor(new Type[] {
                                    typeDbCommand}), unaryExpressionDbCommand), parameterExpressionDbCommand).Compile();
            }
            return DataAdapterFactory._funcSqlSystem(dbCommand);
        }
    }
    
    /// <summary>
    /// Returns an adapter with no command attached, built through the parameterless constructor
    /// that new Type[0] selects. As in CreateSqlAdapterForCommand, each client library gets one
    /// delegate, tied to the assembly found on that branch's first call.
    /// </summary>
    public static DbDataAdapter CreateSqlAdapter(BulkOperation bulkOperation)
    {
        if (bulkOperation.Context.UsesMicrosoftSqlClient(bulkOperation))
        {
            if ((DataAdapterFactory._funcSqlContextual == null))
            {
                DataAdapterFactory._funcSqlContextual = Expression.Lambda<Func<DbDataAdapter>>(
                        Expression.New(ProviderAssemblyLocator.GetSqlClientAssembly(bulkOperation).GetType("Microsoft.Data.SqlClient.SqlDataAdapter").GetConstructor(new Type[0]))).Compile();
            }
            return DataAdapterFactory._funcSqlContextual();
        }
        else
        {
            if ((DataAdapterFactory._funcSqlSystemContextual == null))
            {
                DataAdapterFactory._funcSqlSystemContextual = Expression.Lambda<Func<DbDataAdapter>>(
                        Expression.New(ProviderAssemblyLocator.GetSqlClientAssembly(bulkOperation).GetType("System.Data.SqlClient.SqlDataAdapter").GetConstructor(new Type[0]))).Compile();
            }
            return DataAdapterFactory._funcSqlSystemContextual();
        }
    }
    
    /// <summary>
    /// Expression.New(Type) calls the type's parameterless constructor. This method and the other
    /// no-argument Create methods therefore throw on the first call if the named type is missing
    /// from the assembly or has no such constructor, and the field then stays null.
    /// </summary>
    public static DbDataAdapter CreateFirebirdAdapter()
    {
        if ((DataAdapterFactory._funcFirebird == null))
        {
            DataAdapterFactory._funcFirebird = Expression.Lambda<Func<DbDataAdapter>>(
                    Expression.New(ProviderAssemblyLocator.GetFirebirdClientAssembly().GetType("FirebirdSql.Data.FirebirdClient.FbDataAdapter"))).Compile();
        }
        return DataAdapterFactory._funcFirebird();
    }
    
    /// <summary>
    /// Works like the command-bound SQL method but makes no client choice. A single cached delegate
    /// converts the DbCommand to the provider's command type, so only commands of that provider may
    /// be passed.
    /// </summary>
    public static DbDataAdapter CreateSqliteAdapter(DbCommand dbCommand)
    {
        if ((DataAdapterFactory._funcSqlite == null))
        {
            System.Reflection.Assembly sqliteAssembly = ProviderAssemblyLocator.GetSQLiteAssembly();
            System.Type typeDbDataAdapter = sqliteAssembly.GetType("System.Data.SQLite.SQLiteDataAdapter");
            System.Type typeDbCommand = sqliteAssembly.GetType("System.Data.SQLite.SQLiteCommand");
            ParameterExpression parameterExpressionDbCommand = Expression.Parameter(typeof(DbCommand));
            UnaryExpression unaryExpressionDbCommand = Expression.Convert(parameterExpressionDbCommand, typeDbCommand);
            DataAdapterFactory._funcSqlite = Expression.Lambda<Func<DbCommand, DbDataAdapter>>(Expression.New(typeDbDataAdapter.GetConstructor(new Type[] {
                                typeDbCommand}), unaryExpressionDbCommand), parameterExpressionDbCommand).Compile();
        }
        return DataAdapterFactory._funcSqlite(dbCommand);
    }
    
    /// <summary>
    /// One of three no-argument factories for different client libraries of the same database
    /// family. Each uses its own locator method, type name and field, so the caller alone decides
    /// which one runs.
    /// </summary>
    public static DbDataAdapter CreateMySqlAdapter()
    {
        if ((DataAdapterFactory._funcMySql == null))
        {
            DataAdapterFactory._funcMySql = Expression.Lambda<Func<DbDataAdapter>>(
                    Expression.New(ProviderAssemblyLocator.GetMySqlDataAssembly().GetType("MySql.Data.MySqlClient.MySqlDataAdapter"))).Compile();
        }
        return DataAdapterFactory._funcMySql();
    }
    
    public static DbDataAdapter CreateDevartMySqlAdapter()
    {
        if ((DataAdapterFactory._funcDevartMySql == null))
        {
            DataAdapterFactory._funcDevartMySql = Expression.Lambda<Func<DbDataAdapter>>(
                    Expression.New(ProviderAssemblyLocator.GetDevartDataMySqlAssembly().GetType("Devart.Data.MySql.MySqlDataAdapter"))).Compile();
        }
        return DataAdapterFactory._funcDevartMySql();
    }
    
    public static DbDataAdapter CreateMySqlConnectorAdapter()
    {
        if ((DataAdapterFactory._funcMySqlConnector == null))
        {
            DataAdapterFactory._funcMySqlConnector = Expression.Lambda<Func<DbDataAdapter>>(
                    Expression.New(ProviderAssemblyLocator.GetMySqlConnectorAssembly().GetType("MySqlConnector.MySqlDataAdapter"))).Compile();
        }
        return DataAdapterFactory._funcMySqlConnector();
    }
    
    /// <summary>
    /// Same no-argument pattern, with the locator called without any operation context.
    /// </summary>
    public static DbDataAdapter CreateSqlCeAdapter()
    {
        if ((DataAdapterFactory._funcSqlCe == null))
        {
            DataAdapterFactory._funcSqlCe = Expression.Lambda<Func<DbDataAdapter>>(
                    Expression.New(ProviderAssemblyLocator.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeDataAdapter"))).Compile();
        }
        return DataAdapterFactory._funcSqlCe();
    }
    
    /// <summary>
    /// Wraps dbDataAdapter in the profiler's adapter type through its two-argument (adapter,
    /// profiler) constructor. miniProfiler is typed as object so callers need no reference to the
    /// profiler assembly. The delegate converts it to the profiler type, so an object of another
    /// type throws InvalidCastException, while null passes through the conversion as null.
    /// </summary>
    public static DbDataAdapter WrapWithMiniProfiler(DbDataAdapter dbDataAdapter, object miniProfiler)
    {
        if ((DataAdapterFactory._funcMiniProfiler == null))
        {
            System.Reflection.Assembly miniProfileAssembly = ProviderAssemblyLocator.GetMiniProfilerSharedAssembly();
            System.Type typeDbDataAdapter = miniProfileAssembly.GetType("StackExchange.Profiling.Data.ProfiledDbDataAdapter");
            System.Type typeMiniProfiler = miniProfileAssembly.GetType("StackExchange.Profiling.MiniProfiler");
            // The constructor is looked up by its exact parameter types. If none matches,
            // GetConstructor returns null and Expression.New throws, which leaves the field unset.
            System.Reflection.ConstructorInfo contructor = typeDbDataAdapter.GetConstructor(new Type[] {
                        typeof(DbDataAdapter),
                        typeMiniProfiler});
            ParameterExpression parameterExpressionDbDataAdapter = Expression.Parameter(typeof(DbDataAdapter));
            ParameterExpression parameterExpressionMiniProfiler = Expression.Parameter(typeof(object));
            UnaryExpression unaryExpressionMiniProfiler = Expression.Convert(parameterExpressionMiniProfiler, typeMiniProfiler);
            // The two lambda parameters go into the constructor call in the same order as the
            // delegate's arguments, matching the constructor's (adapter, profiler) signature.
            DataAdapterFactory._funcMiniProfiler = Expression.Lambda<Func<DbDataAdapter, object, DbDataAdapter>>(Expression.New(contructor, new List<Expression>() {
                                        parameterExpressionDbDataAdapter,
                                        unaryExpressionMiniProfiler}), parameterExpressionDbDataAdapter, parameterExpressionMiniProfiler).Compile();
        }
        return DataAdapterFactory._funcMiniProfiler(dbDataAdapter, miniProfiler);
    }
    
    /// <summary>
    /// The wrapper constructor takes a DbDataAdapter directly, so the delegate needs no conversion
    /// and accepts any adapter.
    /// </summary>
    public static DbDataAdapter WrapWithGlimpse(DbDataAdapter dbDataAdapter)
    {
        if ((DataAdapterFactory._funcGlimpse == null))
        {
            System.Type typeDbDataAdapter = ProviderAssemblyLocator.GetGlimpseAdoAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbDataAdapter");
            ParameterExpression parameterExpressionDbDataAdapter = Expression.Parameter(typeof(DbDataAdapter));
            DataAdapterFactory._funcGlimpse = Expression.Lambda<Func<DbDataAdapter, DbDataAdapter>>(Expression.New(typeDbDataAdapter.GetConstructor(new Type[] {
                                    typeof(DbDataAdapter)}), parameterExpressionDbDataAdapter), parameterExpressionDbDataAdapter).Compile();
        }
        return DataAdapterFactory._funcGlimpse(dbDataAdapter);
    }
    
    /// <summary>
    /// Same single-argument wrapping as WrapWithGlimpse, with a different wrapper type and cache
    /// field.
    /// </summary>
    public static DbDataAdapter WrapWithHibernatingRhinos(DbDataAdapter dbDataAdapter)
    {
        if ((DataAdapterFactory._funcHibernatingRhinos == null))
        {
            System.Type typeDbDataAdapter = ProviderAssemblyLocator.GetHibernatingRhinosAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledDbDataAdapter");
            ParameterExpression parameterExpressionDbDataAdapter = Expression.Parameter(typeof(DbDataAdapter));
            DataAdapterFactory._funcHibernatingRhinos = Expression.Lambda<Func<DbDataAdapter, DbDataAdapter>>(Expression.New(typeDbDataAdapter.GetConstructor(new Type[] {
                                    typeof(DbDataAdapter)}), parameterExpressionDbDataAdapter), parameterExpressionDbDataAdapter).Compile();
        }
        return DataAdapterFactory._funcHibernatingRhinos(dbDataAdapter);
    }
    
    /// <summary>
    /// Same no-argument pattern as the other Create methods. The two client libraries for this
    /// database have separate methods and caches.
    /// </summary>
    public static DbDataAdapter CreateNpgsqlAdapter()
    {
        if ((DataAdapterFactory._funcNpgSql == null))
        {
            DataAdapterFactory._funcNpgSql = Expression.Lambda<Func<DbDataAdapter>>(
                    Expression.New(ProviderAssemblyLocator.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlDataAdapter"))).Compile();
        }
        return DataAdapterFactory._funcNpgSql();
    }
    
    public static DbDataAdapter CreateDevartPostgreSqlAdapter()
    {
        if ((DataAdapterFactory._funcDevartPostgreSql == null))
        {
            DataAdapterFactory._funcDevartPostgreSql = Expression.Lambda<Func<DbDataAdapter>>(
                    Expression.New(ProviderAssemblyLocator.GetDevartDataPostgreSqlAssembly().GetType("Devart.Data.PostgreSql.PgSqlDataAdapter"))).Compile();
        }
        return DataAdapterFactory._funcDevartPostgreSql();
    }
    
    /// <summary>
    /// Same no-argument pattern. This method and the next target two different client libraries,
    /// each with its own field.
    /// </summary>
    public static DbDataAdapter CreateOracleAdapter()
    {
        if ((DataAdapterFactory._funcOracle == null))
        {
            DataAdapterFactory._funcOracle = Expression.Lambda<Func<DbDataAdapter>>(
                    Expression.New(ProviderAssemblyLocator.GetOracleDataAccessAssembly().GetType("Oracle.DataAccess.Client.OracleDataAdapter"))).Compile();
        }
        return DataAdapterFactory._funcOracle();
    }
    
    public static DbDataAdapter CreateDevartOracleAdapter()
    {
        if ((DataAdapterFactory._funcDevartOracle == null))
        {
            DataAdapterFactory._funcDevartOracle = Expression.Lambda<Func<DbDataAdapter>>(
                    Expression.New(ProviderAssemblyLocator.GetDevartDataOracleAssembly().GetType("Devart.Data.Oracle.OracleDataAdapter"))).Compile();
        }
        return DataAdapterFactory._funcDevartOracle();
    }
}
