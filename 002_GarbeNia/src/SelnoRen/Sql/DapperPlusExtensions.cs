using System;
using System.Data;

using GarbeNia.Internal;

using GarbeNia;

#pragma warning disable CS1591

namespace SelnoRen.Sql
{
    /// <summary>
    /// Represents the different extensions methods class that handle the Dapper Plus implementation.
    /// </summary>
    public static class DapperPlusExtensions
    {
        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="connection">Connection used to establish the connection to the database.</param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        public static void TruncateTable(this IDbConnection connection, Type type)
        {
            // Table name comes from the type's mapping; the provider is detected from the
            // connection because no options are given.
            TruncateTableExecutor.Execute(connection: connection, type: type);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="connection">Connection used to establish the connection to the database.</param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        public static void TruncateTable(this IDbConnection connection, Type type, string mapperKey)
        {
            // The mapper key selects which mapping gives the table name for the type.
            TruncateTableExecutor.Execute(connection: connection, type: type, mapperKey: mapperKey);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="connection">Connection used to establish the connection to the database.</param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable(this IDbConnection connection, Type type, PostgreSqlTruncateTableOptions options)
        {
            // Passing PostgreSQL options makes the provider PostgreSQL, and the connection is
            // checked against it before anything runs.
            TruncateTableExecutor.Execute(connection: connection, type: type, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="connection">Connection used to establish the connection to the database.</param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable(this IDbConnection connection, Type type, string mapperKey, PostgreSqlTruncateTableOptions options)
        {
            // Mapper key picks the table mapping; the PostgreSQL options force and check the
            // provider.
            TruncateTableExecutor.Execute(connection: connection, type: type, mapperKey: mapperKey, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="connection">Connection used to establish the connection to the database.</param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE TABLE statement. This option is only for SQL Server databases. PostgreSQL is not supported.
        /// </param>
        public static void TruncateTable(this IDbConnection connection, Type type, SqlServerTruncateTableOptions options)
        {
            // Passing SQL Server options makes the provider SQL Server, checked against the
            // connection first.
            TruncateTableExecutor.Execute(connection: connection, type: type, sqlServerOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="connection">Connection used to establish the connection to the database.</param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE TABLE statement. This option is only for SQL Server databases. PostgreSQL is not supported.
        /// </param>
        public static void TruncateTable(this IDbConnection connection, Type type, string mapperKey, SqlServerTruncateTableOptions options)
        {
            // Mapper key picks the table mapping; the SQL Server options force and check the
            // provider.
            TruncateTableExecutor.Execute(connection: connection, type: type, mapperKey: mapperKey, sqlServerOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="connection">Connection used to establish the connection to the database.</param>
        /// <param name="tableName">The table name to use to use in the SQL statement.</param>
        public static void TruncateTable(this IDbConnection connection, string tableName)
        {
            // The name is used verbatim in the SQL text; the provider is detected from the
            // connection.
            TruncateTableExecutor.Execute(connection: connection, tableName: tableName);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="connection">Connection used to establish the connection to the database.</param>
        /// <param name="tableName">The table name to use to use in the SQL statement.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable(this IDbConnection connection, string tableName, PostgreSqlTruncateTableOptions options)
        {
            // A table name here cannot be combined with options.TableNames; the PostgreSQL
            // executor throws if both are set.
            TruncateTableExecutor.Execute(connection: connection, tableName: tableName, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="connection">Connection used to establish the connection to the database.</param>
        /// <param name="tableName">The table name to use to use in the SQL statement.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE TABLE statement. This option is only for SQL Server databases. PostgreSQL is not supported.
        /// </param>
        public static void TruncateTable(this IDbConnection connection, string tableName, SqlServerTruncateTableOptions options)
        {
            // The name is used verbatim; options force SQL Server and may add partition numbers.
            TruncateTableExecutor.Execute(connection: connection, tableName: tableName, sqlServerOptions:options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="connection">Connection used to establish the connection to the database.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable(this IDbConnection connection, PostgreSqlTruncateTableOptions options)
        {
            // No table name or type is given, so options.TableNames must list at least one table
            // or the PostgreSQL executor throws.
            TruncateTableExecutor.Execute(connection: connection, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="connection"></param>
        public static void TruncateTable<TEntity>(this IDbConnection connection) 
            where TEntity : class
        {
            // Table name is resolved from TEntity's mapping with the default mapper key.
            TruncateTableExecutor.Execute<TEntity>(connection: connection);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="connection"></param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        public static void TruncateTable<TEntity>(this IDbConnection connection, string mapperKey)
            where TEntity : class
        {
            // Table name is resolved from TEntity's mapping under the given mapper key.
            TruncateTableExecutor.Execute<TEntity>(connection: connection, mapperKey: mapperKey);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="connection"></param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable<TEntity>(this IDbConnection connection, PostgreSqlTruncateTableOptions options)
            where TEntity : class
        {
            // Table name from TEntity, so options.TableNames must be empty or the PostgreSQL
            // executor throws.
            TruncateTableExecutor.Execute<TEntity>(connection: connection, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="connection"></param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable<TEntity>(this IDbConnection connection, string mapperKey, PostgreSqlTruncateTableOptions options)
            where TEntity : class
        {
            // Table name from TEntity under the mapper key; options.TableNames must stay empty.
            TruncateTableExecutor.Execute<TEntity>(connection: connection, mapperKey: mapperKey, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="connection"></param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE TABLE statement. This option is only for SQL Server databases. PostgreSQL is not supported.
        /// </param>
        public static void TruncateTable<TEntity>(this IDbConnection connection, SqlServerTruncateTableOptions options)
            where TEntity : class
        {
            // Table name from TEntity; the SQL Server options force and check the provider.
            TruncateTableExecutor.Execute<TEntity>(connection: connection, sqlServerOptions:options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="connection"></param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE TABLE statement. This option is only for SQL Server databases. PostgreSQL is not supported.
        /// </param>
        public static void TruncateTable<TEntity>(this IDbConnection connection, string mapperKey, SqlServerTruncateTableOptions options)
            where TEntity : class
        {
            // Table name from TEntity under the mapper key; the SQL Server options force and check
            // the provider.
            TruncateTableExecutor.Execute<TEntity>(connection: connection, mapperKey: mapperKey, sqlServerOptions:options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        public static void TruncateTable(this IDbTransaction transaction, Type type)
        {
            // The connection is read from the transaction, and the transaction is used for the
            // command only on SQL Server.
            TruncateTableExecutor.Execute(transaction: transaction, type: type);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        public static void TruncateTable(this IDbTransaction transaction, Type type, string mapperKey)
        {
            // Connection comes from the transaction; the mapper key selects the table mapping.
            TruncateTableExecutor.Execute(transaction: transaction, type: type, mapperKey: mapperKey);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable(this IDbTransaction transaction, Type type, PostgreSqlTruncateTableOptions options)
        {
            // Connection comes from the transaction; on PostgreSQL the transaction itself is not
            // forwarded to the command.
            TruncateTableExecutor.Execute(transaction: transaction, type: type, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable(this IDbTransaction transaction, Type type, string mapperKey, PostgreSqlTruncateTableOptions options)
        {
            // Connection comes from the transaction; the mapper key picks the mapping and the
            // options force PostgreSQL.
            TruncateTableExecutor.Execute(transaction: transaction, type: type, mapperKey: mapperKey, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE TABLE statement. This option is only for SQL Server databases. PostgreSQL is not supported.
        /// </param>
        public static void TruncateTable(this IDbTransaction transaction, Type type, SqlServerTruncateTableOptions options)
        {
            // Connection comes from the transaction, and the SQL Server command runs inside that
            // transaction.
            TruncateTableExecutor.Execute(transaction: transaction, type: type, sqlServerOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="type">The type of the entities to bulk truncate.</param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE TABLE statement. This option is only for SQL Server databases. PostgreSQL is not supported.
        /// </param>
        public static void TruncateTable(this IDbTransaction transaction, Type type, string mapperKey, SqlServerTruncateTableOptions options)
        {
            // Connection comes from the transaction; the mapper key picks the mapping and the
            // command runs in the transaction.
            TruncateTableExecutor.Execute(transaction: transaction, type: type, mapperKey: mapperKey, sqlServerOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="tableName">The table name to use to use in the SQL statement.</param>
        public static void TruncateTable(this IDbTransaction transaction, string tableName)
        {
            // Table name is used verbatim; the provider is detected from the transaction's
            // connection.
            TruncateTableExecutor.Execute(transaction: transaction, tableName: tableName);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="tableName">The table name to use to use in the SQL statement.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable(this IDbTransaction transaction, string tableName, PostgreSqlTruncateTableOptions options)
        {
            // Table name cannot be combined with options.TableNames; connection comes from the
            // transaction.
            TruncateTableExecutor.Execute(transaction: transaction, tableName: tableName, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="tableName">The table name to use to use in the SQL statement.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE TABLE statement. This option is only for SQL Server databases. PostgreSQL is not supported.
        /// </param>
        public static void TruncateTable(this IDbTransaction transaction, string tableName, SqlServerTruncateTableOptions options)
        {
            // Table name is used verbatim; the SQL Server command runs in the given transaction.
            TruncateTableExecutor.Execute(transaction: transaction, tableName: tableName, sqlServerOptions:options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable(this IDbTransaction transaction, PostgreSqlTruncateTableOptions options)
        {
            // options.TableNames must name at least one table; connection comes from the
            // transaction.
            TruncateTableExecutor.Execute(transaction: transaction, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="transaction"></param>
        public static void TruncateTable<TEntity>(this IDbTransaction transaction)
            where TEntity : class
        {
            // Passing null options is the same as omitting them, so the provider is detected from
            // the connection.
            TruncateTableExecutor.Execute<TEntity>(transaction: transaction, sqlServerOptions: null);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="transaction"></param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        public static void TruncateTable<TEntity>(this IDbTransaction transaction, string mapperKey)
            where TEntity : class
        {
            // Table name from TEntity under the mapper key; the provider is detected from the
            // transaction's connection.
            TruncateTableExecutor.Execute<TEntity>(transaction: transaction, mapperKey: mapperKey);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="transaction"></param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable<TEntity>(this IDbTransaction transaction, PostgreSqlTruncateTableOptions options)
            where TEntity : class
        {
            // Table name from TEntity; options.TableNames must stay empty.
            TruncateTableExecutor.Execute<TEntity>(transaction: transaction, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="transaction"></param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE statement. This option is only for PostgreSQL databases.
        /// </param>
        public static void TruncateTable<TEntity>(this IDbTransaction transaction, string mapperKey, PostgreSqlTruncateTableOptions options)
            where TEntity : class
        {
            // Table name from TEntity under the mapper key; options.TableNames must stay empty.
            TruncateTableExecutor.Execute<TEntity>(transaction: transaction, mapperKey: mapperKey, postgreSqlOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="transaction"></param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE TABLE statement. This option is only for SQL Server databases. PostgreSQL is not supported.
        /// </param>
        public static void TruncateTable<TEntity>(this IDbTransaction transaction, SqlServerTruncateTableOptions options)
            where TEntity : class
        {
            // Table name from TEntity; the command runs in the given transaction on SQL Server.
            TruncateTableExecutor.Execute<TEntity>(transaction: transaction, sqlServerOptions: options);
        }

        /// <summary>
        /// Execute a bulk truncate table on a list of entities.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="transaction"></param>
        /// <param name="mapperKey">The mapper key used to determine the type mapping.</param>
        /// <param name="options">
        /// The options used to custom the TRUNCATE TABLE statement. This option is only for SQL Server databases. PostgreSQL is not supported.
        /// </param>
        public static void TruncateTable<TEntity>(this IDbTransaction transaction, string mapperKey, SqlServerTruncateTableOptions options)
            where TEntity : class
        {
            // Table name from TEntity under the mapper key; the command runs in the given
            // transaction.
            TruncateTableExecutor.Execute<TEntity>(transaction: transaction, mapperKey: mapperKey, sqlServerOptions:options);
        }
    }
}
