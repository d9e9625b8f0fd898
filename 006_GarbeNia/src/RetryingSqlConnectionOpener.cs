/*
 * Resolves the SQL Server connection for a BulkOperation from three sources in order: an existing
 * Connection, then ConnectionFactory, then a new SqlConnection built from
 * mEntityInfo.ConnectionString. A closed factory connection or a new connection is opened in a
 * retry loop that repeats only on transient SqlExceptions and sleeps RetryInterval between
 * attempts. Each step is logged when OnOpenConnection is set or TurnDiagnostics is on. Only
 * connections this constructor opens are marked owned, so only those are disposed with the holder.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using GarbeNia;

internal class RetryingSqlConnectionOpener : ConnectionHolder
{
    public RetryingSqlConnectionOpener(BulkOperation bulk)
    {
        if (bulk.Connection != null)
        {
            // A caller-supplied connection is used as is: it is not opened here and ownsConnection
            // stays false, so Dispose leaves it alone.
            Connection = bulk.Connection;
        }
        else if (bulk.ConnectionFactory != null)
        {
            Connection = bulk.ConnectionFactory();
            // A factory connection that is already open is neither opened nor owned; only a closed
            // one goes through the retry loop.
            if (Connection.State != ConnectionState.Open)
            {
                // The loop makes RetryCount + 1 attempts; for example, RetryCount 2 gives attempts
                // i = 0, 1, 2, where failures at 0 and 1 wait and retry and a transient failure at
                // 2 throws.
                for (int i = 0; i <= bulk.RetryCount; i++)
                {
                    try
                    {
                        if (bulk.OnOpenConnection != null || bulk.TurnDiagnostics)
                        {
                            bulk.LogConnectionOpening(TypedConnection);
                        }

                        Connection.Open();

                        if (bulk.OnOpenConnection != null || bulk.TurnDiagnostics)
                        {
                            bulk.LogConnectionComplete(TypedConnection);
                        }

                        break;
                    }
                    catch (SqlException sqlException)
                    {
                        if (TransientErrorExtensions.IsTransient(sqlException))
                        {
                            // On the last attempt, where i equals RetryCount, control goes to the
                            // else branch instead of waiting.
                            if (i < bulk.RetryCount)
                            {
                                if (bulk.OnOpenConnection != null || bulk.TurnDiagnostics)
                                {
                                    bulk.LogRetry(sqlException, bulk.RetryInterval);
                                }

                                // A zero RetryInterval retries at once without blocking the
                                // thread.
                                if (bulk.RetryInterval != TimeSpan.Zero)
                                {
                                    Thread.Sleep(bulk.RetryInterval);
                                }
                            }
                            else
                            {
                                // The original SqlException is kept as the inner exception, so its
                                // error details stay reachable.
                                var exception = new Exception(string.Format("The number of retry (RetryCount property) exceeded the limit allowed for transient error: {0}. See the inner exception for details.", bulk.RetryCount), sqlException);

                                if (bulk.OnOpenConnection != null || bulk.TurnDiagnostics)
                                {
                                    bulk.LogException(exception);
                                }

                                throw exception;
                            }
                        }
                        else
                        {
                            if (bulk.OnOpenConnection != null || bulk.TurnDiagnostics)
                            {
                                bulk.LogSqlExceptionComplete(sqlException);
                            }

                            // A bare throw rethrows a non-transient error at once, keeping its
                            // stack trace and skipping any remaining attempts.
                            throw;
                        }
                    }
                }
                // Each failed attempt either retries or throws, so reaching this line after an
                // attempt means Open succeeded and the holder now owns the connection.
                ownsConnection = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulk.mEntityInfo.ConnectionString))
        {
            // This branch uses the same retry loop as the factory branch, but the connection is
            // always new, so it is opened without a state check and always owned.
            Connection = new SqlConnection()
            {
                ConnectionString = bulk.mEntityInfo.ConnectionString
            };

            for (int i = 0; i <= bulk.RetryCount; i++)
            {
                try
                {
                    if (bulk.OnOpenConnection != null || bulk.TurnDiagnostics)
                    {
                        bulk.LogConnectionOpening(TypedConnection);
                    }

                    Connection.Open();

                    if (bulk.OnOpenConnection != null || bulk.TurnDiagnostics)
                    {
                        bulk.LogConnectionComplete(TypedConnection);
                    }

                    break;
                }
                catch (SqlException sqlException)
                {
                    if (TransientErrorExtensions.IsTransient(sqlException))
                    {
                        if (i < bulk.RetryCount)
                        {
                            if (bulk.OnOpenConnection != null || bulk.TurnDiagnostics)
                            {
                                bulk.LogRetry(sqlException, bulk.RetryInterval);
                            }

                            if (bulk.RetryInterval != TimeSpan.Zero)
                            {
                                Thread.Sleep(bulk.RetryInterval);
                            }
                        }
                        else
                        {
                            var exception = new Exception(string.Format("The number of retry (RetryCount property) exceeded the limit allowed for transient error: {0}. See the inner exception for details.", bulk.RetryCount), sqlException);

                            if (bulk.OnOpenConnection != null || bulk.TurnDiagnostics)
                            {
                                bulk.LogException(exception);
                            }

                            throw exception;
                        }
                    }
                    else
                    {
                        if (bulk.OnOpenConnection != null || bulk.TurnDiagnostics)
                        {
                            bulk.LogSqlExceptionComplete(sqlException);
                        }

                        throw;
                    }
                }
            }
            ownsConnection = true;
        }
    }

    public SqlConnection TypedConnection
    {
        // The cast throws InvalidCastException when Connection holds another DbConnection type,
        // including one supplied by the caller.
        get { return (SqlConnection)Connection; }
    }
}
