/*
 * Runs bulk inserts, bulk copies, queries and non-query commands for a bulk operation. Both bulk
 * entry points pass the scope's connection and any transaction through the unwrap helpers, then
 * hand them to the inherited copy routines. FetchDataTable and ExecuteCommandWithRetry run the
 * command and log through the operation when stopwatch timing is on. On a transient DbException
 * they call themselves again through SchemaLoader.RetryOnTransientError, passing the attempt
 * number that the helper supplies.
 */
#nullable enable

using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>Provides functionality to execute bulk commands with transient error retries.</summary>
internal class BulkCommandExecutor : BulkOperationProvider
{
    public override void ExecuteInsert(OperationContext context)
    {
        DbConnection conn = ConnectionBuilder.UnwrapProfiledConnection(context.ConnectionScope.Connection);
        // Unwrapping is skipped when the context has no transaction, so trans is null in that
        // case.
        DbTransaction? trans = context.Transaction is not null ? TransactionUnwrapper.UnwrapWrapped(context.Transaction) : null;

        ExecuteBulkCopy(context, conn, trans);
    }

    public override DataTable FetchDataTable(DbCommand command, BulkOperation operation, int retryAttempt = 0)
    {
        try
        {
            var dataSet = new DataSet();
            if (operation.ShouldUseStopwatchTiming())
            {
                operation.Log_AddLogExecutingSqlCommand(command);
            }

            // The profiler stays null when the command has no connection or when the connection's
            // runtime type has no instance field named _profiler; the adapter is then built with a
            // null profiler.
            object? profiler = null;
            if (command.Connection is not null)
            {
                var profilerField = command.Connection.GetType().GetField(
                    "_profiler",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy);
                if (profilerField is not null)
                {
                    profiler = profilerField.GetValue(command.Connection);
                }
            }

            using DbDataAdapter dbAdapter = ProviderAdapterFactory.CreateStackExchangeProfiledAdapter(ProviderAdapterFactory.CreateSqlClientAdapter(operation), profiler);
            // The caller's command becomes the select command, so Fill runs it on that command's
            // own connection and transaction.
            dbAdapter.SelectCommand = command;
            // Fill adds one DataTable to the set for each result set, and all of them go to
            // MergeResultTables.
            dbAdapter.Fill(dataSet);

            return MergeResultTables(dataSet, command, operation, retryAttempt);
        }
        catch (DbException e)
        {
            // A retry needs both a transient error and a RetryCount above zero; with RetryCount 0
            // the error is logged and rethrown.
            if (DbExceptionExtensions.IsTransientError(e) && operation.RetryCount > 0)
            {
                // Each retry repeats the whole setup, including the reflection lookup, a new
                // adapter and Fill.
                return SchemaLoader.RetryOnTransientError<DataTable>(operation, retryAttempt, e, tries => FetchDataTable(command, operation, tries));
            }

            // The error is logged only when the error is not retried, so a retried failure is not
            // logged twice.
            if (operation.ShouldUseStopwatchTiming())
            {
                operation.Log_AddLogExecutedSqlCommandException(e);
            }
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    public override int ExecuteCommandWithRetry(DbCommand command, BulkOperation operation, int retryAttempt = 0)
    {
        try
        {
            if (operation.ShouldUseStopwatchTiming())
            {
                operation.Log_AddLogExecutingSqlCommand(command);
            }

            // The affected-row count is also handed to Log_AddLogExecutedSqlCommand as a string.
            int result = command.ExecuteNonQuery();

            if (operation.ShouldUseStopwatchTiming())
            {
                operation.Log_AddLogExecutedSqlCommand(command, result.ToString());
            }

            return result;
        }
        catch (DbException e)
        {
            if (DbExceptionExtensions.IsTransientError(e) && operation.RetryCount > 0)
            {
                // Each retry runs ExecuteNonQuery again, so a retried command is sent to the
                // database once more.
                return SchemaLoader.RetryOnTransientError<int>(operation, retryAttempt, e, tries => ExecuteCommandWithRetry(command, operation, tries));
            }

            if (operation.ShouldUseStopwatchTiming())
            {
                operation.Log_AddLogExecutedSqlCommandException(e);
            }
            throw;
        }
    }

    public override void BulkCopyToTable(OperationContext context)
    {
        DbConnection conn = ConnectionBuilder.UnwrapProfiledConnection(context.ConnectionScope.Connection);
        DbTransaction? trans = context.Transaction is not null ? TransactionUnwrapper.UnwrapWrapped(context.Transaction) : null;

        // The retrying copy starts at attempt 0.
        BulkCopyWithRetry(context, conn, trans, 0);
    }
}
