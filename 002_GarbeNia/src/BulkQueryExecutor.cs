/*
 * Runs a BulkOperation's bulk copies and commands on the connection behind a traced wrapper. Both
 * copy entry points unwrap the scope's connection, and any transaction, before handing them to
 * inherited copy routines. The two command methods add timing logs when enabled and call
 * themselves again through SchemaLoader.RetryOnTransientError on transient DbException while
 * op.RetryCount is positive.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>
/// Provides Sql Server commands for executing a <see cref="GarbeNia.BulkOperation"/> through a traced connection.
/// </summary>
internal class BulkQueryExecutor : BulkOperationProvider
{
    /// <summary>
    /// Copies rows through the inherited ExecuteBulkCopy, with no retry counter, unlike
    /// BulkCopyToTable.
    /// </summary>
    public override void ExecuteInsert(OperationContext context)
    {
        DbConnection connection = ConnectionBuilder.UnwrapProfiledConnection(context.ConnectionScope.Connection);
        // Only a non-null transaction is unwrapped; otherwise null is passed on and the copy runs
        // without one.
        DbTransaction transaction = context.Transaction != null ? TransactionUnwrapper.UnwrapGlimpse(context.Transaction) : null;
        ExecuteBulkCopy(context, connection, transaction);
    }

    public override void BulkCopyToTable(OperationContext context)
    {
        DbConnection connection = ConnectionBuilder.UnwrapProfiledConnection(context.ConnectionScope.Connection);
        DbTransaction transaction = context.Transaction != null ? TransactionUnwrapper.UnwrapGlimpse(context.Transaction) : null;
        // Starts the attempt count at zero for BulkCopyWithRetry.
        BulkCopyWithRetry(context, connection, transaction, 0);
    }

    public override DataTable FetchDataTable(DbCommand command, BulkOperation op, int retryAttempt = 0)
    {
        try
        {
            DataSet dataSet = new DataSet();

            if (op.ShouldUseStopwatchTiming())
                op.Log_AddLogExecutingSqlCommand(command);

            // The SqlClient adapter is wrapped by CreateGlimpseAdapter before filling; the using
            // block disposes the outer adapter once Fill returns.
            using (DbDataAdapter adapter = ProviderAdapterFactory.CreateGlimpseAdapter(ProviderAdapterFactory.CreateSqlClientAdapter(op)))
            {
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
            }

            // MergeResultTables receives the filled DataSet and the current attempt and produces
            // the returned table.
            return MergeResultTables(dataSet, command, op, retryAttempt);
        }
        catch (DbException ex)
        {
            // The lambda re-enters this method with the attempt number RetryOnTransientError
            // supplies, so the retry gets the same command and operation.
            if (DbExceptionExtensions.IsTransientError(ex) && op.RetryCount > 0)
                return SchemaLoader.RetryOnTransientError<DataTable>(op, retryAttempt, ex, retry => FetchDataTable(command, op, retry));

            if (op.ShouldUseStopwatchTiming())
                op.Log_AddLogExecutedSqlCommandException(ex);

            // Reached for non-transient errors, or when RetryCount is zero or less; the bare throw
            // keeps the original stack.
            throw;
        }
    }

    public override int ExecuteCommandWithRetry(DbCommand command, BulkOperation op, int retryAttempt = 0)
    {
        try
        {
            if (op.ShouldUseStopwatchTiming())
                op.Log_AddLogExecutingSqlCommand(command);

            var rowsAffected = command.ExecuteNonQuery();

            if (op.ShouldUseStopwatchTiming())
                op.Log_AddLogExecutedSqlCommand(command, rowsAffected.ToString());

            return rowsAffected;
        }
        catch (DbException ex)
        {
            // Same retry rule as FetchDataTable, re-entering with the attempt number
            // RetryOnTransientError supplies.
            if (DbExceptionExtensions.IsTransientError(ex) && op.RetryCount > 0)
                return SchemaLoader.RetryOnTransientError<int>(op, retryAttempt, ex, retry => ExecuteCommandWithRetry(command, op, retry));

            if (op.ShouldUseStopwatchTiming())
                op.Log_AddLogExecutedSqlCommandException(ex);

            throw;
        }
    }
}
