/*
 * Runs the SQL Server steps of a bulk operation and installs them in a registry. BulkInsertRows
 * and BulkCopyAll unwrap the adapter's connection and any transaction, then pass them to inherited
 * bulk-copy routines. LoadDataTable and ExecuteNonQuery share one pattern: log the command when
 * SQL timing is on, run it, and on a DbException either retry through InvokeWithRetry or log the
 * failure and rethrow. ProviderRegistry's constructor sets BulkCommandExecutor as Writer and
 * DefaultProvider as Reader.
 */
using System.Data;
using System.Data.Common;
using System.Reflection;
using GarbeNia;

class BulkCommandExecutor : SqlServerBulkProvider
{
    public override void BulkInsertRows(BulkBatch batch)
    {
        var connection = ConnectionUnwrapper.UnwrapProfiled(batch.Adapter.Connection);
        // A null transaction stays null; only a non-null one is unwrapped.
        var transaction = batch.Transaction == null ? null : TransactionWrapper.UnwrapWrappedTransaction(batch.Transaction);
        ExecuteBulkCopy(batch, connection, transaction);
    }

    public override DataTable LoadDataTable(DbCommand command, BulkOperation bulk, int retryCountAlreadyUsed = 0)
    {
        try
        {
            var ds = new DataSet();

            if (bulk.IsSqlTimingEnabled())
                bulk.LogExecutingCommand(command);

            object profiler = null;
            if (command.Connection != null)
            {
                // Reads the non-public instance field "_profiler" by reflection; if there is no
                // connection or the type lacks that field, profiler stays null and null is passed
                // to the wrapper.
                var profilerField = command.Connection.GetType().GetField("_profiler", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

                if (profilerField != null)
                    profiler = profilerField.GetValue(command.Connection);
            }

            using (var da = DataAdapterFactory.WrapWithMiniProfiler(DataAdapterFactory.CreateSqlAdapter(bulk), profiler))
            {
                da.SelectCommand = command;
                // Fill puts every result set the command returns into ds, and MergeResultTables
                // receives the whole set along with the retry count.
                da.Fill(ds);
            }

            return MergeResultTables(ds, command, bulk, retryCountAlreadyUsed);
        }
        catch (DbException ex)
        {
            // Retries only transient errors, and only when RetryCount is positive; the lambda
            // re-enters this method with the count InvokeWithRetry supplies, so a failure during a
            // retry passes through this same catch, and failure logging is skipped on this path.
            if (DbExceptionExtensions.IsTransientError(ex) && bulk.RetryCount > 0)
            {
                return SqlServerBulkProvider2.InvokeWithRetry<DataTable>(bulk, retryCountAlreadyUsed, ex, (retryCountAlreadyUsedInner) => LoadDataTable(command, bulk, retryCountAlreadyUsedInner));
            }

            if (bulk.IsSqlTimingEnabled())
                bulk.LogFailedCommand(ex);

            // A bare throw rethrows without resetting the stack trace.
            throw;
        }
    }

    public override int ExecuteNonQuery(DbCommand command, BulkOperation bulk, int retryCountAlreadyUsed = 0)
    {
        try
        {
            if (bulk.IsSqlTimingEnabled())
                bulk.LogExecutingCommand(command);

            var queueResult = command.ExecuteNonQuery();

            if (bulk.IsSqlTimingEnabled())
                bulk.LogExecutedCommand(command, queueResult.ToString());

            return queueResult;
        }
        catch (DbException ex)
        {
            if (DbExceptionExtensions.IsTransientError(ex) && bulk.RetryCount > 0)
            {
                return SqlServerBulkProvider2.InvokeWithRetry<int>(bulk, retryCountAlreadyUsed, ex, (retryCountAlreadyUsedInner) => ExecuteNonQuery(command, bulk, retryCountAlreadyUsedInner));
            }

            if (bulk.IsSqlTimingEnabled())
                bulk.LogFailedCommand(ex);

            throw;
        }
    }

    public override void BulkCopyAll(BulkBatch batch)
    {
        var connection = ConnectionUnwrapper.UnwrapProfiled(batch.Adapter.Connection);
        var transaction = batch.Transaction == null ? null : TransactionWrapper.UnwrapWrappedTransaction(batch.Transaction);
        // Unwraps the same way as BulkInsertRows but hands off to BulkCopyCore.
        BulkCopyCore(batch, connection, transaction, 0);
    }
}

class DefaultProvider : TempTableOperationRunner
{
}

class ProviderRegistry : SqlServerBulkProvider2
{
    public ProviderRegistry()
    {
        Writer = new BulkCommandExecutor();
        Reader = new DefaultProvider();
    }
}
