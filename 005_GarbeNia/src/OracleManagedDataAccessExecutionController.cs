using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>
/// Execution controller that runs the commands of a BulkOperation on the inner connection.
/// </summary>
internal class CommandRunner : SqlServerBulkProvider
{
    /// <summary>
    /// Executes the bulk insert with the inner connection and transaction of the context.
    /// </summary>
    /// <param name="context">The context of the bulk operation</param>
    public override void ExecuteBulkInsert(BulkOperationContext context)
    {
        // The bulk copy needs the provider's own connection, so any wrapper around the connection
        // is removed before it is used.
        var conn = ConnectionFactory.UnwrapInnerConnection(context.ConnectionScope.Connection);

        // With no active transaction the bulk copy gets a null transaction; otherwise it must use
        // the inner transaction that matches the unwrapped connection.
        DbTransaction tran = context.ActiveTransaction != null ? TransactionUnwrapper.UnwrapInnerTransaction(context.ActiveTransaction) : null;

        BulkCopyToServer(context, conn, tran);
    }

    /// <summary>
    /// Executes a command and returns a DataTable as a result.
    /// </summary>
    /// <param name="cmd">The command to execute.</param>
    /// <param name="operation">The BulkOperation to use for configuration.</param>
    /// <param name="retry">Number of retry. Reserved for internal use.</param>
    /// <returns></returns>
    public override System.Data.DataTable LoadDataTable(DbCommand cmd, BulkOperation operation, int retry = 0)
    {
        try
        {
            var result = new DataSet();

            if (operation.IsStopwatchRequired())
            {
                operation.LogExecutingCommand(cmd);
            }

            using (var adapter = DataAdapterFactory.WrapWithGlimpse(DataAdapterFactory.CreateSqlAdapter(operation)))
            {
                adapter.SelectCommand = cmd;
                adapter.Fill(result);
            }

            // The retry count is passed on so that any later step run through MergeDataTables
            // keeps counting attempts from this call.
            return MergeDataTables(result, cmd, operation, retry);
        }
        catch (DbException ex)
        {
            // Only transient errors are retried, and only when the operation allows retries; other
            // errors are logged and rethrown unchanged.
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
            {
                // Each retry calls this method again with the retry count from
                // HandleTransientRetry, so the same command and logging run again.
                return SqlServerMetadataProvider.HandleTransientRetry<System.Data.DataTable>(operation, retry, ex, r => LoadDataTable(cmd, operation, r));
            }

            if (operation.IsStopwatchRequired()) operation.LogFailedCommand(ex);
            // A bare throw keeps the original stack trace of the database exception.
            throw;
        }
    }

    /// <summary>
    /// Executes the command and returns the number of affected rows
    /// </summary>
    /// <param name="cmd"></param>
    /// <param name="operation"></param>
    /// <param name="retry"></param>
    /// <returns></returns>
    public override int ExecuteNonQuery(DbCommand cmd, BulkOperation operation, int retry = 0)
    {
        try
        {
            if (operation.IsStopwatchRequired())
            {
                operation.LogExecutingCommand(cmd);
            }

            var n1 = cmd.ExecuteNonQuery();

            if (operation.IsStopwatchRequired())
            {
                operation.LogExecutedCommand(cmd, n1.ToString());
            }

            return n1;
        }
        catch (DbException ex)
        {
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
            {
                // The retry runs the same command object again, so its parameters and transaction
                // carry over to the next attempt.
                return SqlServerMetadataProvider.HandleTransientRetry<int>(operation, retry, ex, r => ExecuteNonQuery(cmd, operation, r));
            }

            if (operation.IsStopwatchRequired()) operation.LogFailedCommand(ex);
            throw;
        }
    }

    /// <summary>
    /// Executes a single bulk copy with the inner connection and transaction of the context.
    /// </summary>
    /// <param name="context">The context of the bulk operation</param>
    public override void ExecuteBulkCopyOnce(BulkOperationContext context)
    {
        var conn = ConnectionFactory.UnwrapInnerConnection(context.ConnectionScope.Connection);

        DbTransaction tran = context.ActiveTransaction != null ? TransactionUnwrapper.UnwrapInnerTransaction(context.ActiveTransaction) : null;

        // Starts with a retry count of zero, so each call to this method begins a new series of
        // attempts.
        TryBulkCopy(context, conn, tran, 0);
    }
}

internal class KeyMapper : ExecutionPlanner
{
}

internal class CommandRunnerProvider : SqlServerMetadataProvider
{
    /// <summary>
    /// Wires the command runner in as the result writer and the empty key mapper as the query
    /// executor.
    /// </summary>
    public CommandRunnerProvider()
    {
        ExecutorInstance = new CommandRunner();
        PlannerInstance = new KeyMapper();
    }
}

internal static class ConnectionHelper
{
    /// <summary>
    /// Returns the inner connection as it is; this method does not open it.
    /// </summary>
    public static DbConnection OpenConnection(DbConnection connection)
    {
        return ConnectionFactory.UnwrapInnerConnection(connection);
    }
}
