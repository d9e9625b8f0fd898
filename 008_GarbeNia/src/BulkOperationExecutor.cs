/*
 * Runs bulk copies and database commands for bulk operations. Bulk copies go to the base class
 * once the connection is unwrapped and the transaction is resolved. Commands run either into a
 * DataTable through a data adapter or as non-queries. Both command paths log through the
 * operation's callbacks when any exist. On a transient DbException with a positive RetryCount, a
 * lambda that re-enters the same method goes to the retry helper. Other failures are logged and
 * rethrown.
 */
using System.Data;
using System.Data.Common;
using System.Reflection;
using GarbeNia;

#pragma warning disable 1591
internal class BulkOperationExecutor : SqlServerBulkProvider
{
    public override void ExecuteBulkCopy(BulkContext context)
    {
        // The transaction is looked up only when the context carries one, so a context without one
        // yields a null DbTransaction.
        DbConnection connection = ConnectionFactory.UnwrapWrappedConnection(context.Operation.Connection);
        DbTransaction transaction = context.Transaction != null ? TransactionHelper.GetDbTransaction(context.Transaction) : null;
        PerformBulkCopy(context, connection, transaction);
    }

    public override DataTable ExecuteDataTable(DbCommand command, BulkOperation bulkOperation, int retryIndex = 0)
    {
        try
        {
            var dataSet = new DataSet();
            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogExecutingCommand(command);

            // work-around to access EF4 profile
            object iBaseContext = null;
            if (command.Connection != null)
            {
                // Searches non-public instance fields, inherited ones included, for "_profiler";
                // if none exists, iBaseContext stays null and is passed on as null.
                var fieldInfo = command.Connection.GetType()
                    .GetField("_profiler", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (fieldInfo != null)
                    iBaseContext = fieldInfo.GetValue(command.Connection);
            }

            // work-around to access EF4 profile
            using (var dataAdapter = DataAdapterFactory.WrapWithStackExchangeProfiler(DataAdapterFactory.CreateSqlAdapterFactory(bulkOperation), iBaseContext))
            {
                dataAdapter.SelectCommand = command;
                dataAdapter.Fill(dataSet);
            }

            return MergeResultTables(dataSet, command, bulkOperation, retryIndex);
        }
        catch (DbException exception)
        {
            if (TransientErrorDetector.IsTransient(exception) && bulkOperation.RetryCount > 0)
            {
                // The retry helper supplies the next index to the lambda, so each retry re-enters
                // this method with the same command and operation.
                return SqlServerBulkProvider2.RetryOnTransientError<DataTable>(bulkOperation, retryIndex, exception, (index) => ExecuteDataTable(command, bulkOperation, index));
            }

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogDbError(exception);

            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    public override int ExecuteNonQueryWithRetry(DbCommand command, BulkOperation bulkOperation, int retryIndex = 0)
    {
        try
        {
            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogExecutingCommand(command);

            // The affected-row count is both logged as text and returned.
            var response = command.ExecuteNonQuery();

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogExecutedCommand(command, response.ToString());

            return response;
        }
        catch (DbException exception)
        {
            if (TransientErrorDetector.IsTransient(exception) && bulkOperation.RetryCount > 0)
            {
                return SqlServerBulkProvider2.RetryOnTransientError<int>(bulkOperation, retryIndex, exception, (index) => ExecuteNonQueryWithRetry(command, bulkOperation, index));
            }

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogDbError(exception);

            throw;
        }
    }

    public override void RunBulkCopy(BulkContext context)
    {
        DbConnection connection = ConnectionFactory.UnwrapWrappedConnection(context.Operation.Connection);
        DbTransaction transaction = context.Transaction != null ? TransactionHelper.GetDbTransaction(context.Transaction) : null;
        // Differs from ExecuteBulkCopy only in calling TryBulkCopy, starting at retry index 0.
        TryBulkCopy(context, connection, transaction, 0);
    }
}

#pragma warning restore 1591
