/*
 * Carries out SQL Server bulk work in the same way as SqlServerBulkWriter, but uses
 * ConnectionFactory.UnwrapAllConnections, TransactionUnwrappers.UnwrapProfiledTransaction and
 * DataAdapterFactory.WrapWithProfiler. The copy paths cast the unwrapped objects to SqlConnection
 * and SqlTransaction before calling the inherited routines. The command paths log start and
 * completion when logging is enabled. They retry transient SqlExceptions through InvokeWithRetry
 * by calling themselves again, and they log and rethrow any other SqlException.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using GarbeNia;

[SuppressMessage("ReSharper", "InvertIf")]
internal class SqlServerBulkWriterAlt : SqlServerBulkProvider
{
    #region Methods

    /// <summary>
    /// Executes the bulk copy table direct.
    /// </summary>
    /// <param name="action">The action.</param>
    [SuppressMessage("ReSharper", "RedundantAssignment")]
    public override void ExecuteBulkCopyTableDirect(BulkOperationContext action)
    {
        // The result must be a SqlConnection, or the cast in the next call throws
        // InvalidCastException.
        DbConnection connection = ConnectionFactory.UnwrapAllConnections(action.Schema.Connection);
        // A null transaction stays null through the nullable cast, and the bulk copy then runs
        // outside any transaction.
        DbTransaction? transaction = action.Transaction != null ? TransactionUnwrappers.UnwrapProfiledTransaction(action.Transaction) : null;

        PerformBulkCopy(action, (SqlConnection)connection, (SqlTransaction?)transaction);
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

            // This method logs only when a RaiseOnCommandExecute handler exists or Log is true.
            if (bulkOperation.RaiseOnCommandExecute != null ||
                bulkOperation.Log)
                bulkOperation.LogCommandStart(command);

            // The adapter is wrapped by WrapWithProfiler before use and is disposed after Fill has
            // read every result set of the command.
            using (var adapter = DataAdapterFactory.WrapWithProfiler(new SqlDataAdapter()))
            {
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
            }

            // Uses the first result set by default. An empty DataSet makes this indexer throw an
            // exception that is not a SqlException.
            DataTable dataTable = dataSet.Tables[0];

            // When there are several tables, the first one with a ZZZ_Index column is chosen. For
            // tables X, Y and Z where only Z has it, Z is returned; if none has it, X remains.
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
                bulkOperation.LogCommandComplete(command, dataTable.Rows.Count + " rows");

            return dataTable;
        }
        catch (SqlException e)
        {
            // InvokeWithRetry receives a lambda that calls this method again with the next count,
            // so each retry repeats the fill and the table choice.
            if (TransientErrorExtensions.IsTransient(e))
                return SqlServerBulkProvider2.InvokeWithRetry(bulkOperation, nbRetry, e, i => ExecuteDataTable(command, bulkOperation, i));

            // Only non-transient errors are logged here, and throw then rethrows the same
            // exception unchanged.
            if (bulkOperation.RaiseOnCommandExecute != null ||
                bulkOperation.Log)
                bulkOperation.LogSqlExceptionComplete(e);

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
        catch (SqlException e)
        {
            // Retries call ExecuteNonQuery again with the count from InvokeWithRetry; the first
            // call starts from the default of 0.
            if (TransientErrorExtensions.IsTransient(e))
                return SqlServerBulkProvider2.InvokeWithRetry(bulkOperation, nbRetry, e, i => ExecuteNonQuery(command, bulkOperation, i));

            if (bulkOperation.RaiseOnCommandExecute != null ||
                bulkOperation.Log)
                bulkOperation.LogSqlExceptionComplete(e);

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
        // Unwraps the connection and transaction the same way as ExecuteBulkCopyTableDirect before
        // the inherited CopyToTemporaryTable runs.
        DbConnection connection = ConnectionFactory.UnwrapAllConnections(action.Schema.Connection);
        DbTransaction? transaction = action.Transaction != null ? TransactionUnwrappers.UnwrapProfiledTransaction(action.Transaction) : null;

        CopyToTemporaryTable(action, (SqlConnection)connection, (SqlTransaction?)transaction, 0);
    }

    #endregion
}
