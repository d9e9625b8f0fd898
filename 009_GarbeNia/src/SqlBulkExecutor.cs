/*
 * Does the same work as the Glimpse executor, but through HibernatingRhinos profiler wrappers.
 * Bulk copies unwrap the connection with UnwrapHibernatingRhinos and any transaction with
 * UnwrapProfiledTransaction before calling the base copy routines. Queries pick their adapter by
 * the command's runtime type name. A transient DbException with RetryCount above zero re-enters
 * the same method through InvokeWithRetry; other failures are logged when timing is on and
 * rethrown.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class SqlBulkExecutor : SqlServerBulkProvider
{
    public override void BulkInsertRows(BulkBatch batch)
    {
        DbConnection connection = ConnectionUnwrapper.UnwrapHibernatingRhinos(batch.Adapter.Connection);
        // The transaction is unwrapped only when present; a null one is passed on as null.
        DbTransaction transaction = batch.Transaction != null ? TransactionWrapper.UnwrapProfiledTransaction(batch.Transaction) : null;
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

            // A command whose type is named SqlCommand is used with a plain SQL adapter; any other
            // type, such as a profiler wrapper, gets an adapter wrapped by
            // WrapWithHibernatingProfiler.
            if (GarbeNia.Internal.CoreExtensions.IsOfTypeName(dbCommand.GetType(), "SqlCommand"))
            {
                using (var dataAdapter = DataAdapterFactory.CreateSqlAdapter(bulkOperation))
                {
                    dataAdapter.SelectCommand = dbCommand;
                    dataAdapter.Fill(dataSet);
                }
            }
            else
            {
                using (var dataAdapter = DataAdapterFactory.WrapWithHibernatingProfiler(DataAdapterFactory.CreateSqlAdapter(bulkOperation)))
                {
                    dataAdapter.SelectCommand = dbCommand;
                    dataAdapter.Fill(dataSet);
                }
            }

            // count is 0 on a first call, or the retry count supplied by InvokeWithRetry through
            // the lambda below.
            return MergeResultTables(dataSet, dbCommand, bulkOperation, count);
        }
        catch (DbException exception)
        {
            if (DbExceptionExtensions.IsTransientError(exception) && bulkOperation.RetryCount > 0)
            {
                // Retrying skips the failed-command log, which is written only when no retry is
                // attempted.
                return SqlServerBulkProvider2.InvokeWithRetry<DataTable>(bulkOperation, count, exception, retryCount => LoadDataTable(dbCommand, bulkOperation, retryCount));
            }

            if (bulkOperation.IsSqlTimingEnabled())
            {
                bulkOperation.LogFailedCommand(exception);
            }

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
                // The lambda re-runs this method with the same command and operation, passing the
                // retry count that InvokeWithRetry supplies.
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
        DbConnection connection = ConnectionUnwrapper.UnwrapHibernatingRhinos(batch.Adapter.Connection);
        DbTransaction transaction = batch.Transaction != null ? TransactionWrapper.UnwrapProfiledTransaction(batch.Transaction) : null;
        // Same unwrapping as BulkInsertRows, but this path calls BulkCopyCore with a final
        // argument of 0.
        BulkCopyCore(batch, connection, transaction, 0);
    }
}
