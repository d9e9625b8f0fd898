/*
 * Resolves the connection for a bulk operation and opens it with retries. A supplied Connection is
 * used as is and never owned; a closed ConnectionFactory result, or a CreateSqlConnection
 * connection built from the context connection string, is opened in a loop. Transient DbExceptions
 * are retried up to RetryCount times with RetryInterval between attempts and then wrapped; other
 * DbExceptions are logged and rethrown. Logging happens only when IsStopwatchRequired is true.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using GarbeNia;

internal class RetryingConnectionInitializer : DisposableConnection
{
    public RetryingConnectionInitializer(BulkOperation bulkOperation)
    {
        // Attempt counter; only one of the two retry loops runs per construction.
        int retry = 0;

        if (bulkOperation.Connection != null)
        {
            OwnsConnection = false;
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            OwnsConnection = false;
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                // Runs at most RetryCount + 1 times; each pass breaks on success, continues after
                // a retried failure or throws, so the loop is left only through a successful Open.
                while (retry <= bulkOperation.RetryCount)
                {
                    try
                    {
                        // Logging calls are made only when IsStopwatchRequired returns true; the
                        // open is attempted either way.
                        if (bulkOperation.IsStopwatchRequired())
                        {
                            bulkOperation.LogOpeningConnection(ActiveConnection);
                        }
                        Connection.Open();
                        if (bulkOperation.IsStopwatchRequired())
                        {
                            bulkOperation.LogConnectionOpened(ActiveConnection);
                        }
                        break;
                    }
                    catch (System.Data.Common.DbException ex)
                    {
                        // Only transient DbExceptions are retried, and only when RetryCount is
                        // positive; with RetryCount 0 any failure takes the rethrow path below
                        // after a single attempt.
                        if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
                        {
                            // Worked example with RetryCount 3: failures at retry 0, 1 and 2 sleep
                            // and loop again. A failure at retry 3 throws the wrapped exception,
                            // so there are four open attempts in total.
                            if (retry < bulkOperation.RetryCount)
                            {
                                if (bulkOperation.IsStopwatchRequired())
                                {
                                    bulkOperation.LogRetryingAfterError(ex, bulkOperation.RetryInterval);
                                }
                                // With a zero interval the next attempt starts at once; otherwise
                                // the constructing thread blocks for the interval.
                                if (bulkOperation.RetryInterval != TimeSpan.Zero)
                                {
                                    Thread.Sleep(bulkOperation.RetryInterval);
                                }
                                retry++;
                                continue;
                            }

                            // The original DbException is kept as the inner exception, and the
                            // message carries the configured RetryCount.
                            var retryException = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), ex);
                            if (bulkOperation.IsStopwatchRequired())
                            {
                                bulkOperation.LogException(retryException);
                            }
                            throw retryException;
                        }

                        if (bulkOperation.IsStopwatchRequired())
                        {
                            bulkOperation.LogFailedCommand(ex);
                        }
                        // Non-transient errors, and transient ones when retrying is off, are
                        // rethrown unchanged with their stack trace intact.
                        throw;
                    }
                }

                // Reached only after a successful Open, so a factory connection is owned only if
                // this loop opened it.
                OwnsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            OwnsConnection = false;
            // CreateSqlConnection receives the whole bulk operation; the connection string is set
            // once, before the loop, and reused by every attempt.
            Connection = ConnectionFactory.CreateSqlConnection(bulkOperation);
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;

            // Same retry rules as the factory branch: attempts stop at the first success, at a
            // non-transient error, or at a transient one when retry equals RetryCount.
            while (retry <= bulkOperation.RetryCount)
            {
                try
                {
                    if (bulkOperation.IsStopwatchRequired())
                    {
                        bulkOperation.LogOpeningConnection(ActiveConnection);
                    }
                    Connection.Open();
                    if (bulkOperation.IsStopwatchRequired())
                    {
                        bulkOperation.LogConnectionOpened(ActiveConnection);
                    }
                    break;
                }
                catch (System.Data.Common.DbException ex)
                {
                    if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
                    {
                        // Worked example with RetryCount 3: a transient failure at retry 3 throws
                        // the wrapped exception instead of retrying.
                        if (retry < bulkOperation.RetryCount)
                        {
                            if (bulkOperation.IsStopwatchRequired())
                            {
                                bulkOperation.LogRetryingAfterError(ex, bulkOperation.RetryInterval);
                            }
                            if (bulkOperation.RetryInterval != TimeSpan.Zero)
                            {
                                Thread.Sleep(bulkOperation.RetryInterval);
                            }
                            retry++;
                            continue;
                        }

                        var retryException = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), ex);
                        if (bulkOperation.IsStopwatchRequired())
                        {
                            bulkOperation.LogException(retryException);
                        }
                        throw retryException;
                    }

                    if (bulkOperation.IsStopwatchRequired())
                    {
                        bulkOperation.LogFailedCommand(ex);
                    }
                    throw;
                }
            }

            // Claimed only after Open succeeds; if no source is set at all, Connection stays null
            // and nothing is owned.
            OwnsConnection = true;
        }
    }

    /// <summary>
    /// Returns Connection; passed to the opening and opened log calls.
    /// </summary>
    public System.Data.Common.DbConnection ActiveConnection
    {
        get
        {
            return Connection;
        }
    }
}
