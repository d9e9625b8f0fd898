/*
 * Runs a caller-configured SQL command on an Entity Framework database's connection and buffers
 * its results into a DataSet. The delegate overload builds the command, copies the context's
 * command timeout and current transaction onto it, hands it to the caller, opens the connection if
 * it is closed, and fills the DataSet through a data adapter picked by connection type. The string
 * overload sets the text, type, optional transaction and parameters inside that delegate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
{
    /// <summary>
    /// Returns a new DataSet holding the command's result sets; both the command and the adapter
    /// are disposed before returning.
    /// </summary>
    public static async Task<DataSet> SqlQueryAsync(this Database database, Action<DbCommand> commandAction,
                                                    CancellationToken cancellationToken = new CancellationToken())
    {
        using (var entityConnection = new EntityConnectionContainer(DatabaseExtensions.GetDbContext(database)))
        using (var command = entityConnection.CreateCommand())
        {
            if (((IObjectContextAdapter)database).ObjectContext.CommandTimeout != null)
            {
                command.CommandTimeout = ((IObjectContextAdapter)database).ObjectContext.CommandTimeout.Value;
            }

            if (DatabaseExtensions.GetDbTransaction(database) != null)
            {
                command.Transaction = DatabaseExtensions.GetDbTransaction(database);
            }

            // The caller's action runs after the timeout and transaction are copied, so it can
            // override either one.
            commandAction(command);

            // An already open connection is reused as it is.
            if (entityConnection.State == ConnectionState.Closed)
            {
                await entityConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
            }

            var dataSet = new DataSet();
            // The adapter is chosen by the short type name of the context's connection; a type
            // name not listed here takes the adapter from the connection's provider factory.
            var connectionTypeName = database.Connection.GetType().Name;
            DbDataAdapter dataAdapter = null;

            if (connectionTypeName == "SqlConnection")
            {
                dataAdapter = new SqlDataAdapter();
            }

            if (connectionTypeName == "SqlCeConnection")
            {
                dataAdapter = DataAdapterFactory.CreateSqlCeAdapter();
            }

            if (connectionTypeName == "SQLiteConnection")
            {
                dataAdapter = DataAdapterFactory.CreateSqliteAdapter(command);
            }

            if (connectionTypeName == "MySqlConnection")
            {
                dataAdapter = DataAdapterFactory.CreateMySqlAdapter();
            }

            if (connectionTypeName == "NpgsqlConnection")
            {
                dataAdapter = DataAdapterFactory.CreateNpgsqlAdapter();
            }

            if (connectionTypeName == "OracleConnection")
            {
                dataAdapter = DataAdapterFactory.CreateDevartOracleAdapter();
            }

            // This covers any connection type not matched above, and also a match whose factory
            // returned null.
            if (dataAdapter == null)
            {
                dataAdapter = DbProviderFactories.GetFactory(database.Connection).CreateDataAdapter();
            }

            using (dataAdapter)
            {
                dataAdapter.SelectCommand = command;
                // Fill executes the select command and adds one table per returned result set.
                dataAdapter.Fill(dataSet);
            }
            return dataSet;
        }
    }

    public static Task<DataSet> SqlQueryAsync(this Database database, string sql,
       CancellationToken cancellationToken = new CancellationToken(), CommandType commandType = CommandType.Text, DbTransaction transaction = null, params DbParameter[] parameters)
    {
        return database.SqlQueryAsync(cmd =>
        {
            cmd.CommandText = sql;
            cmd.CommandType = commandType;

            // A transaction passed here replaces the context transaction that was copied onto the
            // command earlier.
            if (transaction != null)
            {
                cmd.Transaction = transaction;
            }

            // Omitting params yields an empty array, which adds nothing, but an explicit null is
            // skipped.
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
        }, cancellationToken);
    }
}
