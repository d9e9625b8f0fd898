/*
 * Creates provider-specific DbDataAdapter instances for many ADO.NET providers and wraps existing
 * adapters in profiler adapters, all without compile-time references to those assemblies. Each
 * method resolves the provider assembly through AssemblyResolver and finds the adapter type by
 * name. It then compiles a constructor call into a delegate, caches it in a static field and
 * reuses it on later calls. The SqlClient methods pick between the Microsoft.Data.SqlClient and
 * System.Data.SqlClient types on every call, using the bulk operation's context. The profiler
 * methods take an adapter that has already been created and return a new wrapper around it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;
using GarbeNia;
using GarbeNia.Internal;

internal class ProviderAdapterFactory
{

    /// <summary>
    /// Each SqlClient flavor has its own pair of caches, so adapters of both flavors can be created
    /// in the same process without one delegate overwriting the other.
    /// </summary>
    static Func<DbCommand, DbDataAdapter> microsoftDataAdapter;
    static Func<DbDataAdapter> microsoftDataAdapterWithoutCommand;

    static Func<DbCommand, DbDataAdapter> systemDataAdapter;
    static Func<DbDataAdapter> systemDataAdapterWithoutCommand;

    /// <summary>
    /// Returns a new SqlDataAdapter built around command. The flavor is chosen from bulk.context on
    /// every call, while each flavor's delegate is compiled only on the first call that selects it.
    /// </summary>
    public static DbDataAdapter CreateSqlClientAdapterWithCommand(BulkOperation bulk, DbCommand command)
    {
        if (bulk.context.IsMicrosoftDataSqlClient(bulk))
        {
            if (microsoftDataAdapter == null)
            {
                var assemblyCurrent = AssemblyResolver.GetSqlClientAssembly(bulk);
                var sqlDataAdapter = assemblyCurrent.GetType("Microsoft.Data.SqlClient.SqlDataAdapter");
                var sqlCommand = assemblyCurrent.GetType("Microsoft.Data.SqlClient.SqlCommand");
                var instanceCommand = Expression.Parameter(typeof(DbCommand));
                // The command is cast to this flavor's SqlCommand inside the delegate. A command
                // from the other flavor or from another provider therefore throws
                // InvalidCastException when the delegate runs.
                var convert = Expression.Convert(instanceCommand, sqlCommand);
                // GetConstructor returns null when no constructor takes that SqlCommand type, and
                // Expression.New then throws before the field is assigned. The field stays null,
                // so the next call tries the whole lookup again.
                microsoftDataAdapter = Expression.Lambda<Func<DbCommand, DbDataAdapter>>(Expression.New(sqlDataAdapter.GetConstructor(new[] { sqlCommand }), convert), instanceCommand).Compile();
            }

            return microsoftDataAdapter(command);
        }
        else
        {
            if (systemDataAdapter == null)
            {
                var assemblyCurrent = AssemblyResolver.GetSqlClientAssembly(bulk);
                var sqlDataAdapter = assemblyCurrent.GetType("System.Data.SqlClient.SqlDataAdapter");
                var sqlCommand = assemblyCurrent.GetType("System.Data.SqlClient.SqlCommand");
                var instanceCommand = Expression.Parameter(typeof(DbCommand));
                var convert = Expression.Convert(instanceCommand, sqlCommand);
                systemDataAdapter = Expression.Lambda<Func<DbCommand, DbDataAdapter>>(Expression.New(sqlDataAdapter.GetConstructor(new[] { sqlCommand }), convert), instanceCommand).Compile();
            }

            return systemDataAdapter(command);
        }
    }

    /// <summary>
    /// Uses the same flavor choice as CreateSqlClientAdapterWithCommand but calls the parameterless
    /// constructor. The caller is left to set the adapter's commands.
    /// </summary>
    public static DbDataAdapter CreateSqlClientAdapter(BulkOperation bulk)
    {
        if (bulk.context.IsMicrosoftDataSqlClient(bulk))
        {
            if (microsoftDataAdapterWithoutCommand == null)
            {
                var assemblyCurrent = AssemblyResolver.GetSqlClientAssembly(bulk);
                var sqlDataAdapter = assemblyCurrent.GetType("Microsoft.Data.SqlClient.SqlDataAdapter");
                microsoftDataAdapterWithoutCommand = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter.GetConstructor(new Type[] { }))).Compile();
            }

            return microsoftDataAdapterWithoutCommand();
        }
        else
        {
            if (systemDataAdapterWithoutCommand == null)
            {
                var assemblyCurrent = AssemblyResolver.GetSqlClientAssembly(bulk);
                var sqlDataAdapter = assemblyCurrent.GetType("System.Data.SqlClient.SqlDataAdapter");
                systemDataAdapterWithoutCommand = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter.GetConstructor(new Type[] { }))).Compile();
            }

            return systemDataAdapterWithoutCommand();
        }
    }

    static Func<DbDataAdapter> firebirdDataAdapter;

    /// <summary>
    /// Expression.New with only a type compiles a call to that type's public parameterless
    /// constructor. If no such constructor exists, it throws and the cache stays null. The
    /// providers below that take no command all use this same pattern.
    /// </summary>
    public static DbDataAdapter CreateFirebirdAdapter()
    {
        if (firebirdDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetFirebirdAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("FirebirdSql.Data.FirebirdClient.FbDataAdapter");
            firebirdDataAdapter = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter)).Compile();
        }

        return firebirdDataAdapter();
    }

    // SQLite
    static Func<DbCommand, DbDataAdapter> sqliteDataAdapter;

    /// <summary>
    /// The SQLite adapter is built from a command, which is cast to SQLiteCommand inside the
    /// delegate just as the SqlClient methods cast theirs.
    /// </summary>
    public static DbDataAdapter CreateSQLiteAdapter(DbCommand command)
    {
        if (sqliteDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetSQLiteAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("System.Data.SQLite.SQLiteDataAdapter");
            var sqlCommand = assemblyCurrent.GetType("System.Data.SQLite.SQLiteCommand");
            var instanceCommand = Expression.Parameter(typeof(DbCommand));
            var convert = Expression.Convert(instanceCommand, sqlCommand);
            sqliteDataAdapter = Expression.Lambda<Func<DbCommand, DbDataAdapter>>(Expression.New(sqlDataAdapter.GetConstructor(new[] { sqlCommand }), convert), instanceCommand).Compile();
        }

        return sqliteDataAdapter(command);
    }

    // MySQL
    static Func<DbDataAdapter> mySqlDataAdapter;

    /// <summary>
    /// MySql.Data, Devart MySQL and MySqlConnector each have a separate cache and resolver call
    /// because their adapter types come from different assemblies.
    /// </summary>
    public static DbDataAdapter CreateMySqlAdapter()
    {
        if (mySqlDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetMySqlDataAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("MySql.Data.MySqlClient.MySqlDataAdapter");
            mySqlDataAdapter = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter)).Compile();
        }

        return mySqlDataAdapter();
    }


    static Func<DbDataAdapter> devartMySqlDataAdapter;

    public static DbDataAdapter CreateDevartMySqlAdapter()
    {
        if (devartMySqlDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetDevartMySqlAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("Devart.Data.MySql.MySqlDataAdapter");
            devartMySqlDataAdapter = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter)).Compile();
        }

        return devartMySqlDataAdapter();
    }

    static Func<DbDataAdapter> mySqlConnectorDataAdapter;

    public static DbDataAdapter CreateMySqlConnectorAdapter()
    {
        if (mySqlConnectorDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetMySqlConnectorAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("MySqlConnector.MySqlDataAdapter");
            mySqlConnectorDataAdapter = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter)).Compile();
        }

        return mySqlConnectorDataAdapter();
    }


    // SQL Server Compact
    static Func<DbDataAdapter> sqlCeDataAdapter;

    /// <summary>
    /// Resolves SqlCeDataAdapter from the same SQL Server Compact assembly that DataReaderAccessors
    /// uses.
    /// </summary>
    public static DbDataAdapter CreateSqlCeAdapter()
    {
        if (sqlCeDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetSqlCeAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("System.Data.SqlServerCe.SqlCeDataAdapter");
            sqlCeDataAdapter = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter)).Compile();
        }

        return sqlCeDataAdapter();
    }


    // Glimpse
    static Func<DbDataAdapter, DbDataAdapter> glimpseDataAdapter;

    /// <summary>
    /// The argument is an existing adapter, which goes to GlimpseDbDataAdapter's constructor that
    /// takes a DbDataAdapter. The caller gets back a new wrapping adapter, not the one it passed
    /// in.
    /// </summary>
    public static DbDataAdapter CreateGlimpseAdapter(DbDataAdapter command)
    {
        if (glimpseDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetGlimpseAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("Glimpse.Ado.AlternateType.GlimpseDbDataAdapter");
            var instanceCommand = Expression.Parameter(typeof(DbDataAdapter));
            glimpseDataAdapter = Expression.Lambda<Func<DbDataAdapter, DbDataAdapter>>(Expression.New(sqlDataAdapter.GetConstructor(new[] { typeof(DbDataAdapter) }), instanceCommand), instanceCommand).Compile();
        }

        return glimpseDataAdapter(command);
    }

    // StackExchange
    static Func<DbDataAdapter, object, DbDataAdapter> stackExchangeDataAdapter;

    /// <summary>
    /// profiler is typed as object so callers need no MiniProfiler reference. Inside the delegate
    /// it is cast to MiniProfiler, so any other non-null type throws InvalidCastException, while
    /// null passes through as null.
    /// </summary>
    public static DbDataAdapter CreateStackExchangeProfiledAdapter(DbDataAdapter command, object profiler)
    {
        if (stackExchangeDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetStackExchangeAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("StackExchange.Profiling.Data.ProfiledDbDataAdapter");
            var miniProfiler = assemblyCurrent.GetType("StackExchange.Profiling.MiniProfiler");

            // ProfiledDbDataAdapter and MiniProfiler both come from the same assembly. The
            // constructor must take exactly a DbDataAdapter followed by a MiniProfiler, or
            // ctorInfo is null and the build throws.
            var ctorInfo = sqlDataAdapter.GetConstructor(new[] { typeof(DbDataAdapter), miniProfiler });

            var instanceCommand = Expression.Parameter(typeof(DbDataAdapter));
            var instanceProfiling = Expression.Parameter(typeof(object));

            var convert = Expression.Convert(instanceProfiling, miniProfiler);

            stackExchangeDataAdapter = Expression.Lambda<Func<DbDataAdapter, object, DbDataAdapter>>(Expression.New(ctorInfo, new List<Expression>() { instanceCommand, convert }), instanceCommand, instanceProfiling).Compile();
        }

        return stackExchangeDataAdapter(command, profiler);
    }

    // Hibernating Rhinos Profiler
    static Func<DbDataAdapter, DbDataAdapter> hibernateDataAdapter;

    public static DbDataAdapter CreateHibernatingProfiledAdapter(DbDataAdapter command)
    {
        if (hibernateDataAdapter == null)
        {
            // The type is resolved from the assembly that AssemblyResolver.GetCustomAssembly
            // returns. If that assembly lacks the type, Assembly.GetType returns null, the
            // constructor lookup throws and the cache stays null.
            var type = AssemblyResolver.GetCustomAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledDbDataAdapter");
            var instanceCommand = Expression.Parameter(typeof(DbDataAdapter));
            hibernateDataAdapter = Expression.Lambda<Func<DbDataAdapter, DbDataAdapter>>(Expression.New(type.GetConstructor(new[] { typeof(DbDataAdapter) }), instanceCommand), instanceCommand).Compile();
        }

        return hibernateDataAdapter(command);
    }

    // Npgsql
    static Func<DbDataAdapter> npgsqlDataAdapter;

    /// <summary>
    /// Npgsql's adapter is created with its parameterless constructor, like the MySQL adapters
    /// above.
    /// </summary>
    public static DbDataAdapter CreateNpgsqlAdapter()
    {
        if (npgsqlDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetNpgsqlAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("Npgsql.NpgsqlDataAdapter");
            npgsqlDataAdapter = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter)).Compile();
        }

        return npgsqlDataAdapter();
    }


    static Func<DbDataAdapter> pgsqlDataAdapter;

    /// <summary>
    /// The Devart PostgreSQL adapter has its own cache, separate from Npgsql's, because it is
    /// resolved from a different assembly.
    /// </summary>
    public static DbDataAdapter CreateDevartPgSqlAdapter()
    {
        if (pgsqlDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetDevartPgSqlAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("Devart.Data.PostgreSql.PgSqlDataAdapter");
            pgsqlDataAdapter = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter)).Compile();
        }

        return pgsqlDataAdapter();
    }

    // Oracle
    static Func<DbDataAdapter> oracleDataAdapter;

    /// <summary>
    /// Resolves OracleDataAdapter from the Oracle.DataAccess assembly. Devart's Oracle adapter
    /// below is resolved by a separate call and has its own cache.
    /// </summary>
    public static DbDataAdapter CreateOracleAdapter()
    {
        if (oracleDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetOracleDataAccessAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("Oracle.DataAccess.Client.OracleDataAdapter");
            oracleDataAdapter = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter)).Compile();
        }

        return oracleDataAdapter();
    }


    static Func<DbDataAdapter> devartOracleDataAdapter;

    public static DbDataAdapter CreateDevartOracleAdapter()
    {
        if (devartOracleDataAdapter == null)
        {
            var assemblyCurrent = AssemblyResolver.GetDevartOracleAssembly();
            var sqlDataAdapter = assemblyCurrent.GetType("Devart.Data.Oracle.OracleDataAdapter");
            devartOracleDataAdapter = Expression.Lambda<Func<DbDataAdapter>>(Expression.New(sqlDataAdapter)).Compile();
        }

        return devartOracleDataAdapter();
    }
}
