/*
 * Resolves the bulk operation's connection like the other openers, but opens factory-made and
 * string-built connections in a retry loop. Transient DbExceptions are retried up to RetryCount
 * times, with a RetryInterval sleep between attempts; when that budget runs out, the last error is
 * wrapped. Any other DbException is rethrown unchanged. When stopwatch timing is on, each attempt
 * is bracketed by the operation's performing and performed checks, and failures are logged.
 * IsDisposed is set only once Open succeeds, so Dispose releases only connections opened here.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using GarbeNia;

internal class RetryingConnectionOpener : DisposableConnectionBase
{
    public RetryingConnectionOpener(BulkOperation bulkOp)
    {
        if (bulkOp.Connection != null)
        {
            // The given connection is neither opened nor flagged for disposal.
            Connection = bulkOp.Connection;
        }
        else if (bulkOp.ConnectionFactory != null)
        {
            Connection = bulkOp.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                // Counts failed attempts. With RetryCount 3, attempts happen at retry 0, 1, 2 and 3;
                // the fourth transient failure throws, so there are 4 opens in all.
                var retry = 0;

                while (retry <= bulkOp.RetryCount)
                {
                    try
                    {
                        // The checks and logs run only when ShouldUseStopwatchTiming returns true.
                        // ActiveConnection hands them the connection being opened.
                        if (bulkOp.ShouldUseStopwatchTiming())
                        {
                            bulkOp.CheckInternalExecutionPerforming(ActiveConnection);
                        }

                        Connection.Open();

                        if (bulkOp.ShouldUseStopwatchTiming())
                        {
                            bulkOp.CheckInternalExecutionPerformed(ActiveConnection);
                        }

                        // Break is the only way out of the loop that does not throw, since retry
                        // is only incremented while it is below RetryCount.
                        break;
                    }
                    catch (DbException ex)
                    {
                        // With RetryCount 0 the second condition is false, so even a transient
                        // error is logged and rethrown unchanged on the first failure.
                        if (DbExceptionExtensions.IsTransientError(ex) && bulkOp.RetryCount > 0)
                        {
                            // With RetryCount 1, this is true on the first failure only, so there
                            // are two attempts before the wrapped exception.
                            if (retry < bulkOp.RetryCount)
                            {
                                if (bulkOp.ShouldUseStopwatchTiming())
                                {
                                    bulkOp.LogTransientRetry(ex, bulkOp.RetryInterval);
                                }

                                // A zero interval means the next attempt follows at once, with no
                                // sleep.
                                if (bulkOp.RetryInterval != default(TimeSpan))
                                {
                                    Thread.Sleep(bulkOp.RetryInterval);
                                }

                                retry++;
                                continue;
                            }

                            // Reached on the transient failure at retry == RetryCount. With
                            // RetryCount 2, that is the third failed open.
                            var retryException = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOp.RetryCount), ex);

                            if (bulkOp.ShouldUseStopwatchTiming())
                            {
                                bulkOp.Log_AddLogExecutedSqlCommandException(retryException);
                            }

                            throw retryException;
                        }

                        // A non-transient error reaches here on its first occurrence, whatever the
                        // retry count.
                        if (bulkOp.ShouldUseStopwatchTiming())
                        {
                            bulkOp.Log_AddLogExecutedSqlCommandException(ex);
                        }

                        // The bare throw keeps the original stack trace. Exceptions that are not
                        // DbException never enter this catch and propagate directly.
                        throw;
                    }
                }

                // Only reached after a successful Open, so a failed open leaves the flag unset.
                IsDisposed = true;
            }
        }
        else if (!String.IsNullOrEmpty(bulkOp.context.ConnectionString))
        {
            // The connection is created and configured once; only Open is repeated by the loop
            // below.
            Connection = ConnectionBuilder.CreateConnection(bulkOp);
            Connection.ConnectionString = bulkOp.context.ConnectionString;

            // Same counting as above: RetryCount 3 gives up to 4 attempts; RetryCount 0 gives
            // one.
            var retry = 0;

            while (retry <= bulkOp.RetryCount)
            {
                try
                {
                    if (bulkOp.ShouldUseStopwatchTiming())
                    {
                        bulkOp.CheckInternalExecutionPerforming(ActiveConnection);
                    }

                    Connection.Open();

                    if (bulkOp.ShouldUseStopwatchTiming())
                    {
                        bulkOp.CheckInternalExecutionPerformed(ActiveConnection);
                    }

                    break;
                }
                catch (DbException ex)
                {
                    if (DbExceptionExtensions.IsTransientError(ex) && bulkOp.RetryCount > 0)
                    {
                        if (retry < bulkOp.RetryCount)
                        {
                            if (bulkOp.ShouldUseStopwatchTiming())
                            {
                                bulkOp.LogTransientRetry(ex, bulkOp.RetryInterval);
                            }

                            if (bulkOp.RetryInterval != default(TimeSpan))
                            {
                                Thread.Sleep(bulkOp.RetryInterval);
                            }

                            retry++;
                            continue;
                        }

                        var retryException = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOp.RetryCount), ex);

                        if (bulkOp.ShouldUseStopwatchTiming())
                        {
                            bulkOp.Log_AddLogExecutedSqlCommandException(retryException);
                        }

                        throw retryException;
                    }

                    // Same rule as the factory path: non-transient errors are logged, then
                    // rethrown as is.
                    if (bulkOp.ShouldUseStopwatchTiming())
                    {
                        bulkOp.Log_AddLogExecutedSqlCommandException(ex);
                    }

                    throw;
                }
            }

            // Set only after Open succeeds, as in the factory branch.
            IsDisposed = true;
        }
    }

    /// <summary>
    /// Exposes the same object as Connection; the retry loops pass it to the timing checks.
    /// </summary>
    public DbConnection ActiveConnection
    {
        get { return Connection; }
    }
}
