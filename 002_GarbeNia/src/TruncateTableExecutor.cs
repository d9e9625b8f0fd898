using System.Data;
using GarbeNia;
using GarbeNia.Internal;
using SelnoRen.Plus;
using SelnoRen.Sql;

#pragma warning disable CS1591, CS0612, CS3021, IDE1006

/// <summary>
/// Turns the public overloads into one truncate call: it fills in the connection, the provider and
/// the table name, then hands off to the provider-specific executor.
/// </summary>
internal class TruncateTableExecutor
{
    /// <summary>
    /// Executes the request that basically truncates the database table.
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="transaction"></param>
    /// <param name="tableName">The table name to truncate. If you specify the type then you can omit this parameter.</param>
    /// <param name="type"></param>
    /// <param name="mapperKey"></param>
    /// <param name="sqlServerOptions">The parameter to use if you have a SQL Server Database. This parameter is valid only
    /// SQL Server database. If you are using a PostgreSql, check the <paramref name="postgreSqlOptions"/> parameter.</param>
    /// <param name="postgreSqlOptions">The parameter to use if you have a PostgreSql Database. This parameter is valid only
    /// PostgreSql database. If you are using a SQL Server, check the <paramref name="sqlServerOptions"/> parameter.</param>
    internal static void Execute(IDbConnection? connection = null, IDbTransaction? transaction = null, string? tableName = null,
         Type? type = null, string? mapperKey = null, SqlServerTruncateTableOptions? sqlServerOptions = null, PostgreSqlTruncateTableOptions? postgreSqlOptions = null)
    {

        // The transaction-only overloads pass no connection, so the connection is taken from the
        // transaction before provider detection, which needs it.
        if (connection == null && transaction != null)
            connection = transaction.Connection;

        // detect the right bulk provider type according to the parameters. Option parameters given has a priority over the connection.
        var providerType = ResolveProvider(connection, sqlServerOptions, postgreSqlOptions);

        // get the table name from the type.
        if (tableName == null && type != null)
            tableName = DestinationTableName.GetTableName(type, connection, mapperKey, null, providerType);

        Execute(connection, transaction, providerType, tableName, postgreSqlOptions, sqlServerOptions);
    }

    /// <summary>
    /// Executes the request that basically truncates the database table.
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="transaction"></param>
    /// <param name="tableName">The table name to truncate. If you specify the type then you can omit this parameter.</param>
    /// <param name="mapperKey"></param>
    /// <param name="sqlServerOptions">The parameter to use if you have a SQL Server Database. This parameter is valid only
    /// SQL Server database. If you are using a PostgreSql, check the <paramref name="postgreSqlOptions"/> parameter.</param>
    /// <param name="postgreSqlOptions">The parameter to use if you have a PostgreSql Database. This parameter is valid only
    /// PostgreSql database. If you are using a SQL Server, check the <paramref name="sqlServerOptions"/> parameter.</param>
    internal static void Execute<TEntity>(IDbConnection? connection = null, IDbTransaction? transaction = null, string? tableName = null,
        string? mapperKey = null, SqlServerTruncateTableOptions? sqlServerOptions = null, PostgreSqlTruncateTableOptions? postgreSqlOptions = null)
        where TEntity : class
    {
        // Same as the non-generic overload: the transaction supplies the connection when none is
        // given.
        if (connection == null && transaction != null)
            connection = transaction.Connection;

        // detect the right bulk provider type according to the parameters. Option parameters given has a priority over the connection.
        var providerType = ResolveProvider(connection, sqlServerOptions, postgreSqlOptions);

        // get the table name from the type.
        if (tableName == null)
            tableName = DestinationTableName.GetTableNameFor<TEntity>(connection, mapperKey, null, providerType);

        Execute(connection, transaction, providerType, tableName, postgreSqlOptions, sqlServerOptions);
    }

    /// <summary>
    /// Options missing for the chosen provider are replaced with defaults, so the provider
    /// executors never receive null options.
    /// </summary>
    internal static void Execute(IDbConnection? connection, IDbTransaction? transaction, ProviderType providerType,
        string? tableName, PostgreSqlTruncateTableOptions? postgreSqlOptions = null, SqlServerTruncateTableOptions? sqlServerOptions = null)
    {
        if (providerType == ProviderType.SqlServer)
        {
            if (sqlServerOptions == null)
              sqlServerOptions = new SqlServerTruncateTableOptions();

            // The caller's transaction is passed along here, so the SQL Server statement runs
            // inside it.
            SqlServerTruncateExecutor.Execute(sqlServerOptions, tableName!, connection!, transaction);
        } 
        else if (providerType == ProviderType.PostgreSql)
        {
            if (postgreSqlOptions == null)
                postgreSqlOptions = new PostgreSqlTruncateTableOptions();

            // Null is passed instead of the caller's transaction, so on PostgreSQL the command is
            // given no Transaction from here.
            PostgreSqlTruncateExecutor.Execute(postgreSqlOptions, tableName!, connection!, null);
        }
    }

    /// <summary>
    /// Get the type of the database server we are working with. It can be SQL Server or PostgreSQL. If no options are given then the
    /// provider is detected from the connection.
    /// </summary>
    /// <returns>The provider type which can be SQL Server or PostgreSQL.</returns>
    internal static ProviderType ResolveProvider(IDbConnection? connection, SqlServerTruncateTableOptions? sqlServerOptions, PostgreSqlTruncateTableOptions? postgreSqlOptions)
    {
        // check SQL Server.
        if (sqlServerOptions != null)
            ProviderValidator.EnsureProvider(connection, ProviderType.SqlServer);

        // check postgreSql.
        if (postgreSqlOptions != null)
            ProviderValidator.EnsureProvider(connection, ProviderType.PostgreSql);

        // get from options.
        ProviderType providerType;
        // When both option objects are given, SQL Server wins; both EnsureProvider checks above
        // have already run against the same connection.
        if (sqlServerOptions != null || postgreSqlOptions != null)
            providerType = sqlServerOptions != null ? ProviderType.SqlServer : ProviderType.PostgreSql;
        else // detect provider type.
            providerType = ProviderValidator.GetProvider(connection);

        // Only the two supported providers get past this switch; any other detected provider
        // throws before any SQL is built.
        switch (providerType)
        {
            case ProviderType.SqlServer:
            case ProviderType.PostgreSql:
                break;
            default:
                throw new Exception("Oops! The `TruncateTable` feature currently only supports SQL Server and PostgreSQL.");
        }

        return providerType;
    }
}
