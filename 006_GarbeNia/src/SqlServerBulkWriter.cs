/*
 * Runs SQL Server work for bulk operations. Bulk copies and temporary-table inserts unwrap the
 * context's connection and transaction to SqlConnection and SqlTransaction, then hand them to
 * inherited copy routines. ExecuteDataTable and ExecuteNonQuery run a DbCommand and log its start
 * and its completion. On a transient SqlException, each of them passes InvokeWithRetry a lambda
 * that calls the same method again; other SqlExceptions are logged and rethrown.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using GarbeNia;

internal class SqlServerBulkWriter : SqlServerBulkProvider
{
    /// <summary>
    /// Executes the bulk copy table direct.
    /// </summary>
    /// <param name="action">The action.</param>
    [SuppressMessage("ReSharper", "RedundantAssignment")]
    public override void ExecuteBulkCopyTableDirect(BulkOperationContext action)
    {
        // If the unwrapped connection is not a SqlConnection, the cast below throws
        // InvalidCastException.
        DbConnection connection = ConnectionFactory.UnwrapInnerConnection(action.Schema.Connection);
        // When there is no transaction the value stays null, and the nullable cast passes null on,
        // so the copy runs without a transaction.
        DbTransaction? transaction = action.Transaction != null ? TransactionUnwrappers.UnwrapGlimpseTransaction(action.Transaction) : null;

        PerformBulkCopy(action, (SqlConnection)connection,
                        (SqlTransaction?)transaction);
    }

    /// <summary>
    /// Executes the data table.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <param name="nbRetry">The nb retry.</param>
    /// <returns>The data table.</returns>
    public override DataTable ExecuteDataTable(DbCommand command, BulkOperation bulkOperation, int nbRetry)
    {
        try
        {
            var dataSet = new DataSet();

            // Logging runs when a RaiseOnCommandExecute handler is attached or Log is true; the
            // same test guards every log call below.
            if (bulkOperation.RaiseOnCommandExecute != null ||
                bulkOperation.Log)
                bulkOperation.LogCommandStart(command);

            // The adapter is wrapped by DataAdapterFactory.WrapWithGlimpse and is disposed once
            // Fill has loaded every result set into dataSet.
            using (var adapter = DataAdapterFactory.WrapWithGlimpse(new SqlDataAdapter()))
            {
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
            }

            // Starts from the first result set. If Fill produced no table, this indexer throws,
            // and the SqlException handler does not catch that.
            DataTable dataTable = dataSet.Tables[0];

            // When there are several tables, the first one with a ZZZ_Index column is returned.
            // For tables A, B and C where only B and C have the column, B wins; if no table has
            // it, A is kept.
            if (dataSet.Tables.Count > 1)
                foreach (System.Data.DataTable dt in dataSet.Tables)
                {
                    if (!dt.Columns.Contains("ZZZ_Index"))
                        continue;

                    dataTable = dt;

                    break;
                }

            if (bulkOperation.RaiseOnCommandExecute != null ||
                bulkOperation.Log)
                bulkOperation.LogCommandComplete(command, string.Concat(dataTable.Rows.Count, " rows"));

            return dataTable;
        }
        catch (SqlException exception)
        {
            // The lambda calls this method again with the count that InvokeWithRetry supplies, so
            // each attempt repeats logging and table selection.
            if (TransientErrorExtensions.IsTransient(exception))
                return SqlServerBulkProvider2.InvokeWithRetry(bulkOperation, nbRetry, exception, i => ExecuteDataTable(command, bulkOperation, i));

            // Only non-transient errors reach this point; the bare throw keeps the original stack
            // trace.
            if (bulkOperation.RaiseOnCommandExecute != null ||
                bulkOperation.Log)
                bulkOperation.LogSqlExceptionComplete(exception);

            throw;
        }
    }

    /// <summary>
    /// Executes the non query.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <param name="nbRetry">The nb retry.</param>
    /// <returns>The non query.</returns>
    [SuppressMessage("ReSharper", "RedundantAssignment")]
    public override int ExecuteNonQuery(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
    {
        try
        {
            if (bulkOperation.RaiseOnCommandExecute != null ||
                bulkOperation.Log)
                bulkOperation.LogCommandStart(command);

            int res = command.ExecuteNonQuery();

            if (bulkOperation.RaiseOnCommandExecute != null ||
                bulkOperation.Log)
                bulkOperation.LogCommandComplete(command, res.ToString());

            return res;
        }
        catch (SqlException exception)
        {
            // The first call uses the default nbRetry of 0; each retry calls this method again
            // with the count from InvokeWithRetry.
            if (TransientErrorExtensions.IsTransient(exception))
                return SqlServerBulkProvider2.InvokeWithRetry(bulkOperation, nbRetry, exception, i => ExecuteNonQuery(command, bulkOperation, i));

            if (bulkOperation.RaiseOnCommandExecute != null ||
                bulkOperation.Log)
                bulkOperation.LogSqlExceptionComplete(exception);

            throw;
        }
    }

    /// <summary>
    /// Executes the temporary table insert.
    /// </summary>
    /// <param name="action">The action.</param>
    [SuppressMessage("ReSharper", "RedundantAssignment")]
    public override void ExecuteTemporaryTableInsert(BulkOperationContext action)
    {
        // Unwraps and casts the same way as ExecuteBulkCopyTableDirect, then the inherited
        // CopyToTemporaryTable performs the insert.
        DbConnection connection = ConnectionFactory.UnwrapInnerConnection(action.Schema.Connection);
        DbTransaction? transaction = action.Transaction != null ? TransactionUnwrappers.UnwrapGlimpseTransaction(action.Transaction) : null;

        CopyToTemporaryTable(action, (SqlConnection)connection, (SqlTransaction?)transaction, 0);
    }
}
