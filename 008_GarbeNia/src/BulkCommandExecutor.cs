/*
 * Runs SQL Server bulk work for a BulkOperation. Two bulk copy entry points take the inner
 * connection and an optional transaction from the context, then pass them to routines in the base
 * class. The command methods either fill a DataSet or run a non-query. Both command methods log
 * through the operation's callbacks when it has any. On a transient DbException with retries
 * enabled, each one runs again through RetryOnTransientError.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

internal class BulkCommandExecutor : SqlServerBulkProvider
{
    public override void ExecuteBulkCopy(BulkContext context)
    {
        System.Data.Common.DbConnection connection = ConnectionFactory.UnwrapInnerConnection(context.kvd.Connection);
        // When context.kvo is null the transaction stays null, so PerformBulkCopy gets no
        // transaction.
        System.Data.Common.DbTransaction transaction = context.kvo != null ? TransactionHelper.mls(context.kvo) : null;

        this.PerformBulkCopy(context, connection, transaction);
    }

    /// <summary>
    /// Using a command build from a collection of object using bulk level operation (BulkInsert, BulkMerge, BulkUpdate, BulkDelete) as a parameter, executes the reader and obtains a DataTable.
    /// </summary>
    public override System.Data.DataTable ExecuteDataTable(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bulkOperation, int retryCount = 0)
    {
        try
        {
            System.Data.DataSet dataSet = new System.Data.DataSet();

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            // Here the adapter from CreateSqlAdapterFactory is always wrapped by WrapWithGlimpse,
            // and the using block disposes it before the tables are merged.
            using (System.Data.Common.DbDataAdapter adapter = DataAdapterFactory.WrapWithGlimpse(DataAdapterFactory.CreateSqlAdapterFactory(bulkOperation)))
            {
                adapter.SelectCommand = command;

                adapter.Fill(dataSet);
            }

            // MergeResultTables turns the filled DataSet into the single table returned, and it
            // also gets retryCount.
            System.Data.DataTable dt = this.MergeResultTables(dataSet, command, bulkOperation, retryCount);

            return dt;
        }
        catch (System.Data.Common.DbException exception)
        {
            // Only DbException is caught. A retry happens when len flags the error and RetryCount
            // is above zero. The lambda calls this method again with the new retry value, so a
            // retry that fails comes back through this same catch.
            if (TransientErrorDetector.len(exception) && bulkOperation.RetryCount > 0)
                return SqlServerBulkProvider2.RetryOnTransientError<DataTable>(bulkOperation, retryCount, exception, (retry) => ExecuteDataTable(command, bulkOperation, retry));

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogDbError(exception);
            }

            // Non-transient errors, and any error when RetryCount is 0 or less, are logged if
            // callbacks exist and then rethrown with the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Using a command build from a collection of object using bulk level operation (BulkInsert, BulkMerge, BulkUpdate, BulkDelete) as a parameter, executes an update and obtains the number of rows effected.
    /// </summary>
    public override int ExecuteNonQueryWithRetry(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bulkOperation, int retryCount = 0)
    {
        try
        {
            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            int rowsAffected = command.ExecuteNonQuery();

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogExecutedCommand(command, rowsAffected.ToString());
            }

            return rowsAffected;
        }
        catch (System.Data.Common.DbException exception)
        {
            // Follows the same retry rule as ExecuteDataTable, and the lambda runs ExecuteNonQuery
            // again on the same command object.
            if (TransientErrorDetector.len(exception) && bulkOperation.RetryCount > 0)
                return SqlServerBulkProvider2.RetryOnTransientError<Int32>(bulkOperation, retryCount, exception, (retry) => ExecuteNonQueryWithRetry(command, bulkOperation, retry));

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogDbError(exception);
            }

            throw;
        }
    }

    public override void RunBulkCopy(BulkContext context)
    {
        System.Data.Common.DbConnection connection = ConnectionFactory.UnwrapInnerConnection(context.kvd.Connection);
        System.Data.Common.DbTransaction transaction = context.kvo != null ? TransactionHelper.mls(context.kvo) : null;

        // Resolves the connection and transaction the same way as ExecuteBulkCopy, but calls
        // TryBulkCopy with 0 as its last argument instead of PerformBulkCopy.
        this.TryBulkCopy(context, connection, transaction, 0);
    }
}
