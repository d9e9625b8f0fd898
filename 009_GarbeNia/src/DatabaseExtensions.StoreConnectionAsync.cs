/*
 * Two async extension methods on Database run a query that the caller sets up and load its
 * results: one into a DataSet, the other into a DataTable. Both follow the same steps in order.
 * They wrap the context in an EntityConnectionContainer, create a command, copy the context's
 * command timeout and current transaction onto it, and let the caller's action configure it. They
 * then open the connection if it is closed, pick a data adapter from the type name of
 * database.Connection, and fill the result. Only opening the connection is awaited; the fill runs
 * synchronously.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;

namespace Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
{
    /// <summary>
    /// Asynchronously creates a new DbCommand from an EntityConnection over the database's context
    /// and fills a DataSet with the command's results.
    /// </summary>
    [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Reviewed. Suppression is OK here.")]
    public static async Task<DataSet> UseStoreConnectionDataSetAsync(this Database database, Action<DbCommand> action, CancellationToken cancellationToken)
    {
        // The container and its command are disposed when the block exits, including when an
        // exception is thrown, so neither outlives the call.
        using(var connection = new EntityConnectionContainer(database.GetDbContext()))
        using(var command = connection.CreateCommand())
        {
            var response = new DataSet();

            // ObjectContext.CommandTimeout is nullable. When it is null the command keeps its
            // provider default; when it is set to 120, the command waits up to 120 seconds.
            if(((IObjectContextAdapter)(object)database.GetDbContext()).ObjectContext.CommandTimeout.HasValue) command.CommandTimeout = ((IObjectContextAdapter)(object)database.GetDbContext()).ObjectContext.CommandTimeout.Value;
            // Assigning the database's current transaction lets the query read work that
            // transaction has not yet committed.
            if(database.GetDbTransaction() != null) command.Transaction = database.GetDbTransaction();

            // The action runs after the timeout and transaction are set, so it can override either
            // of them. Nothing else sets CommandText, so the action must.
            action(command);

            // The open is skipped when the connection is already open, which keeps an open
            // connection's state as it is.
            if(connection.State == ConnectionState.Closed) await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            // Providers are matched by the simple class name of the context's store connection,
            // without its namespace, for example "SqlConnection".
            var providerName = database.Connection.GetType().Name;

            DbDataAdapter adapter = null;

            #region SqlClient
            if(providerName == "SqlConnection")
                adapter = new System.Data.SqlClient.SqlDataAdapter();
            #endregion
            
            #region SqlCe
            if(providerName == "SqlCeConnection")
                adapter = DataAdapterFactory.CreateSqlCeAdapter();
            #endregion
            
            #region SQLite
            // Unlike the other branches, the SQLite adapter is built from the configured command
            // itself.
            if(providerName == "SQLiteConnection")
                adapter = DataAdapterFactory.CreateSQLiteAdapterFromCommand(command);
            #endregion
            
            #region MySql
            if(providerName == "MySqlConnection")
                adapter = DataAdapterFactory.CreateMySqlAdapter();
            #endregion
            
            #region Npgsql
            if(providerName == "NpgsqlConnection")
                adapter = DataAdapterFactory.CreateNpgsqlAdapter();
            #endregion
            
            #region OracleClient
            if(providerName == "OracleConnection")
                adapter = DataAdapterFactory.CreateDevartOracleAdapter();
            #endregion
            // The using statement disposes the chosen adapter once Fill returns or throws.
            using(adapter)
            {
                adapter.SelectCommand = command;
                // Fill executes SelectCommand and adds each result set it returns to response as a
                // table.
                adapter.Fill(response);
            }

            return response;
        }
    }

    /// <summary>
    /// Asynchronously creates a new DbCommand from an EntityConnection over the database's context
    /// and fills a DataTable with the command's results.
    /// </summary>
    [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Reviewed. Suppression is OK here.")]
    public static async Task<DataTable> UseStoreConnectionDataTableAsync(this Database database, Action<DbCommand> action, CancellationToken cancellationToken)
    {
        // These steps match the DataSet method; only the result container differs.
        using(var connection = new EntityConnectionContainer(database.GetDbContext()))
        using(var command = connection.CreateCommand())
        {
            var response = new DataTable();

            // When CommandTimeout is null, the provider's default timeout is left in place.
            if(((IObjectContextAdapter)(object)database.GetDbContext()).ObjectContext.CommandTimeout.HasValue) command.CommandTimeout = ((IObjectContextAdapter)(object)database.GetDbContext()).ObjectContext.CommandTimeout.Value;
            if(database.GetDbTransaction() != null) command.Transaction = database.GetDbTransaction();

            action(command);

            // The connection is opened only after the action has configured the command.
            if(connection.State == ConnectionState.Closed) await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            // The adapter is chosen by the same type-name matching as in the DataSet method.
            var providerName = database.Connection.GetType().Name;

            DbDataAdapter adapter = null;

            #region SqlClient
            if(providerName == "SqlConnection")
                adapter = new System.Data.SqlClient.SqlDataAdapter();
            #endregion
            
            #region SqlCe
            if(providerName == "SqlCeConnection")
                adapter = DataAdapterFactory.CreateSqlCeAdapter();
            #endregion
            
            #region SQLite
            if(providerName == "SQLiteConnection")
                adapter = DataAdapterFactory.CreateSQLiteAdapterFromCommand(command);
            #endregion
            
            #region MySql
            if(providerName == "MySqlConnection")
                adapter = DataAdapterFactory.CreateMySqlAdapter();
            #endregion
            
            #region Npgsql
            if(providerName == "NpgsqlConnection")
                adapter = DataAdapterFactory.CreateNpgsqlAdapter();
            #endregion
            
            #region OracleClient
            if(providerName == "OracleConnection")
                adapter = DataAdapterFactory.CreateDevartOracleAdapter();
            #endregion
            using(adapter)
            {
                adapter.SelectCommand = command;
                // Filling a DataTable loads only the first result set the command returns.
                adapter.Fill(response);
            }

            return response;
        }
    }
}
