/*
 * Adds Glimpse handling to the SQL Server bulk provider's write steps. Bulk copies first unwrap
 * the batch's connection and any transaction and then call the base copy routines. Queries and
 * non-queries log before execution, and the non-query also logs after, when SQL timing is enabled.
 * When a DbException is transient and RetryCount is above zero, the method hands InvokeWithRetry a
 * lambda that calls the same method again with the next count. Any other failure is logged as
 * failed and rethrown.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>
/// Writer side of the SQL Server provider that unwraps the connection and transaction through the
/// Glimpse unwrapping members before handing them to the base bulk copy.
/// </summary>
internal class DefaultBulkExecutor : SqlServerBulkProvider
{
    public override void BulkInsertRows(BulkBatch batch)
    {
        DbConnection connection = ConnectionUnwrapper.UnwrapGlimpse(batch.Adapter.Connection);
        // A null transaction stays null; only a present one is unwrapped.
        DbTransaction transaction = batch.Transaction != null ? TransactionWrapper.UnwrapGlimpseTransaction(batch.Transaction) : null;
        ExecuteBulkCopy(batch, connection, transaction);
    }

    public override DataTable LoadDataTable(DbCommand dbCommand, BulkOperation bulkOperation, int count = 0)
    {
        try
        {
            var dataSet = new DataSet();

            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogExecutingCommand(dbCommand);
            }

            // The SQL adapter is wrapped for Glimpse before filling, and the using block disposes
            // it once the data set is filled.
            using (var dataAdapter = DataAdapterFactory.WrapWithGlimpse(DataAdapterFactory.CreateSqlAdapter(bulkOperation)))
            {
                dataAdapter.SelectCommand = dbCommand;
                dataAdapter.Fill(dataSet);
            }

            // count is 0 on a first call, or the retryCount that InvokeWithRetry passed in through
            // the lambda.
            return MergeResultTables(dataSet, dbCommand, bulkOperation, count);
        }
        catch (DbException exception)
        {
            if (DbExceptionExtensions.IsTransientError(exception) && bulkOperation.RetryCount > 0)
            {
                // The retry path returns here without logging the failure; only non-transient
                // errors, or runs with retries off, reach the failed-command log.
                return SqlServerBulkProvider2.InvokeWithRetry<DataTable>(bulkOperation, count, exception, retryCount => LoadDataTable(dbCommand, bulkOperation, retryCount));
            }

            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogFailedCommand(exception);
            }

            // A bare throw keeps the original exception and stack trace.
            throw;
        }
    }

    public override int ExecuteNonQuery(DbCommand dbCommand, BulkOperation bulkOperation, int count = 0)
    {
        try
        {
            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogExecutingCommand(dbCommand);
            }

            int result = dbCommand.ExecuteNonQuery();

            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogExecutedCommand(dbCommand, result.ToString());
            }

            return result;
        }
        catch (DbException exception)
        {
            if (DbExceptionExtensions.IsTransientError(exception) && bulkOperation.RetryCount > 0)
            {
                return SqlServerBulkProvider2.InvokeWithRetry<int>(bulkOperation, count, exception, retryCount => ExecuteNonQuery(dbCommand, bulkOperation, retryCount));
            }

            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogFailedCommand(exception);
            }

            throw;
        }
    }

    public override void BulkCopyAll(BulkBatch batch)
    {
        DbConnection connection = ConnectionUnwrapper.UnwrapGlimpse(batch.Adapter.Connection);
        DbTransaction transaction = batch.Transaction != null ? TransactionWrapper.UnwrapGlimpseTransaction(batch.Transaction) : null;
        // Same unwrapping as BulkInsertRows, but this path calls BulkCopyCore with a final
        // argument of 0.
        BulkCopyCore(batch, connection, transaction, 0);
    }
}
