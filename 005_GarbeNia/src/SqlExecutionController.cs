using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Execution controller that runs the commands of a BulkOperation on the unwrapped connection chain.
/// </summary>
internal class SqlCommandRunner : SqlServerBulkProvider
{
    /// <summary>
    /// Executes the bulk insert with the unwrapped connection and transaction of the context.
    /// </summary>
    /// <param name="context">The context of the bulk operation</param>
    public override void ExecuteBulkInsert(BulkOperationContext context)
    {
        // The whole chain of wrappers is removed, so the bulk copy gets the innermost provider
        // connection.
        var conn = ConnectionFactory.UnwrapConnectionChain(context.ConnectionScope.Connection);

        // The transaction must be unwrapped the same way as the connection so that both belong to
        // the same inner connection.
        DbTransaction tran = context.ActiveTransaction != null ? TransactionUnwrapper.UnwrapTransactionChain(context.ActiveTransaction) : null;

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

            // If it is SqlCommand, uses the adapter without wrapper
            if (CoreExtensions.IsOfTypeName(cmd.GetType(), "SqlCommand"))
            {
                using (var adapter = DataAdapterFactory.CreateSqlAdapter(operation))
                {
                    adapter.SelectCommand = cmd;

                    adapter.Fill(result);
                }
            }
            else
            {
                using (var adapter = DataAdapterFactory.WrapWithHibernatingRhinos(DataAdapterFactory.CreateSqlAdapter(operation)))
                {
                    adapter.SelectCommand = cmd;

                    adapter.Fill(result);
                }
            }

            // Results go through MergeDataTables with the current retry count, the same as in the
            // other runners.
            return MergeDataTables(result, cmd, operation, retry);
        }
        catch (DbException ex)
        {
            // Non-transient errors, and every error when RetryCount is zero, skip the retry and
            // are logged as failed.
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
            {
                return SqlServerMetadataProvider.HandleTransientRetry<System.Data.DataTable>(operation, retry, ex, r => LoadDataTable(cmd, operation, r));
            }

            if (operation.IsStopwatchRequired()) operation.LogFailedCommand(ex);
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

            var result1 = cmd.ExecuteNonQuery();

            if (operation.IsStopwatchRequired())
            {
                operation.LogExecutedCommand(cmd, result1.ToString());
            }

            return result1;
        }
        catch (DbException ex)
        {
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
            {
                // The lambda passes the new retry count back into this method, so the retry limit
                // is enforced by HandleTransientRetry.
                return SqlServerMetadataProvider.HandleTransientRetry<int>(operation, retry, ex, r => ExecuteNonQuery(cmd, operation, r));
            }

            if (operation.IsStopwatchRequired()) operation.LogFailedCommand(ex);
            throw;
        }
    }

    /// <summary>
    /// Executes a single bulk copy with the unwrapped connection and transaction of the context.
    /// </summary>
    /// <param name="context">The context of the bulk operation</param>
    public override void ExecuteBulkCopyOnce(BulkOperationContext context)
    {
        var conn = ConnectionFactory.UnwrapConnectionChain(context.ConnectionScope.Connection);

        DbTransaction tran = context.ActiveTransaction != null ? TransactionUnwrapper.UnwrapTransactionChain(context.ActiveTransaction) : null;

        // Every bulk copy started here begins with a retry count of zero.
        TryBulkCopy(context, conn, tran, 0);
    }
}

internal class DefaultKeyMapper : ExecutionPlanner
{
}

internal class SqlCommandRunnerProvider : SqlServerMetadataProvider
{
    /// <summary>
    /// Wires the chain-unwrapping runner in as the result writer and the empty key mapper as the
    /// query executor.
    /// </summary>
    public SqlCommandRunnerProvider()
    {
        ExecutorInstance = new SqlCommandRunner();
        PlannerInstance = new DefaultKeyMapper();
    }
}

internal static class SqlConnectionHelper
{
    public static DbConnection OpenSqlConnection(DbConnection connection)
    {
        // Removes every wrapper layer from the connection and returns it without opening it.
        return ConnectionFactory.UnwrapConnectionChain(connection);
    }
}
