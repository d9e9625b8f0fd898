/*
 * Opens the database connection a bulk operation will use and records whether that connection must
 * be disposed afterward. Each opener takes a BulkOperation and tries sources in order: an existing
 * Connection, which is used as is and never owned; then a ConnectionFactory, whose connection is
 * opened and owned only if it was not already open; then the context connection string, from which
 * a provider-specific connection is created, opened and owned. DisposableConnection.Dispose
 * disposes the connection only when the opener owns it. The openers differ mainly in the provider
 * created from the connection string; MissingEffortConnection throws instead, and
 * RetryingConnectionOpener retries Open on transient errors.
 */
using System;
using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>
/// Base for every opener: subclass constructors fill Connection and ownsConnection, and Dispose
/// reads them, so a connection the caller supplied stays usable after the opener is disposed.
/// </summary>
internal class DisposableConnection : IDisposable
{
    /// <summary>
    /// False by default; set to true only after the opener itself has called Open on the
    /// connection.
    /// </summary>
    protected bool ownsConnection;

    private DbConnection connection;

    public DbConnection Connection
    {
        get { return connection; }
        set { connection = value; }
    }

    /// <summary>
    /// Does nothing when the connection is not owned or when Connection is null, which happens when
    /// the constructor found no connection, no factory and an empty connection string.
    /// </summary>
    public virtual void Dispose()
    {
        if (ownsConnection)
        {
            if (Connection != null)
            {
                Connection.Dispose();
            }
        }
    }
}

internal class ConnectionStringOpener : DisposableConnection
{
    /// <summary>
    /// When no source is available, the constructor returns without error and Connection stays
    /// null, so callers must check it before use.
    /// </summary>
    public ConnectionStringOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            // The caller's connection is taken without checking its State, and ownsConnection
            // stays false.
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            // A factory connection that is already open is left unowned, so Dispose will not
            // dispose it.
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                // Set only after Open returns, so a throwing Open leaves the flag false and the
                // constructor fails with the exception.
                ownsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            // The connection string goes on the raw SQL Server connection before WrapWithGlimpse,
            // and Open and the later Dispose act on the connection it returns.
            DbConnection connection = ConnectionFactory.CreateSqlServerConnection(bulkOperation);
            connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection = ConnectionFactory.WrapWithGlimpse(connection);
            Connection.Open();
            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same three-step order as ConnectionStringOpener; only the connection-string fallback differs,
/// using CreateDevartMySqlConnection with no wrapping.
/// </summary>
internal class ConnectionFactoryOpener : DisposableConnection
{
    public ConnectionFactoryOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                ownsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateDevartMySqlConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same order as the other openers, with CreateMySqlConnection as the connection-string fallback.
/// </summary>
internal class CheckedConnectionOpener : DisposableConnection
{
    public CheckedConnectionOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                ownsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateMySqlConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same order as the other openers, with CreateOracleConnection as the connection-string fallback.
/// </summary>
internal class EffortConnectionOpener : DisposableConnection
{
    public EffortConnectionOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                ownsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateOracleConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same order as the other openers, with CreateDevartOracleConnection as the connection-string
/// fallback.
/// </summary>
internal class ProviderConnectionOpener : DisposableConnection
{
    public ProviderConnectionOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                ownsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateDevartOracleConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same order as the other openers, with CreateOracleManagedConnection as the connection-string
/// fallback.
/// </summary>
internal class ExceptionConnectionOpener : DisposableConnection
{
    public ExceptionConnectionOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                ownsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateOracleManagedConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same order as the other openers, with CreatePgSqlConnection as the connection-string fallback.
/// </summary>
internal class StateConnectionOpener : DisposableConnection
{
    public StateConnectionOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                ownsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreatePgSqlConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same order as the other openers, with CreateNpgsqlConnection as the connection-string fallback.
/// </summary>
internal class ReuseConnectionOpener : DisposableConnection
{
    public ReuseConnectionOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                ownsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateNpgsqlConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ownsConnection = true;
        }
    }
}

/// <summary>
/// Takes only a supplied connection or factory and never reads the connection string.
/// </summary>
internal class MissingEffortConnection : DisposableConnection
{
    public MissingEffortConnection(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                ownsConnection = true;
            }

            return;
        }

        // Reached when neither Connection nor ConnectionFactory is set, so this opener never
        // returns with a null Connection.
        throw new Exception("Missing Effort Connection");
    }
}

internal class FallbackConnectionOpener : DisposableConnection
{
    public FallbackConnectionOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                ownsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateSqlCeConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same source order as the other openers, but Open is retried on transient DbException failures
/// and reported through the operation's logging callbacks.
/// </summary>
internal class RetryingConnectionOpener : DisposableConnection
{
    public RetryingConnectionOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            // An already open factory connection is returned at once, with no retry loop, no
            // logging and no ownership.
            if (Connection.State == ConnectionState.Open)
                return;

            // With RetryCount 3, Open runs at most four times. Failures on attempts 0, 1 and 2 lead
            // to a retry, and a failure on attempt 3 throws the wrapped exception. With RetryCount
            // 1, the first transient failure is retried once.
            int attemptCount = 0;
            while (attemptCount <= bulkOperation.RetryCount)
            {
                try
                {
                    // Logging runs only when callbacks are registered; ActiveConnection is the
                    // same object as Connection.
                    if (bulkOperation.HasActionCallbacks())
                        bulkOperation.LogOpeningConnection(ActiveConnection);

                    Connection.Open();

                    if (bulkOperation.HasActionCallbacks())
                        bulkOperation.LogOpenedConnection(ActiveConnection);

                    break;
                }
                catch (DbException dbException)
                {
                    // Only DbException is caught, so other exceptions from Open propagate without
                    // logging or retry. A non-transient error, or RetryCount 0, is logged and
                    // rethrown as the original exception; with RetryCount 0 the loop makes exactly
                    // one attempt.
                    if (!TransientErrorDetector.IsTransient(dbException) || bulkOperation.RetryCount <= 0)
                    {
                        if (bulkOperation.HasActionCallbacks())
                            bulkOperation.LogDbError(dbException);
                        throw;
                    }

                    if (attemptCount < bulkOperation.RetryCount)
                    {
                        if (bulkOperation.HasActionCallbacks())
                            bulkOperation.LogRetryAfterError(dbException, bulkOperation.RetryInterval);

                        // A zero RetryInterval retries immediately; otherwise the calling thread
                        // blocks for the interval before the next attempt.
                        if (bulkOperation.RetryInterval != default(TimeSpan))
                            System.Threading.Thread.Sleep(bulkOperation.RetryInterval);

                        attemptCount++;
                        continue;
                    }

                    // Reached when the transient failure happens on the last allowed attempt; the
                    // last DbException is kept as the inner exception and the message reports the
                    // RetryCount value.
                    var exception = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), dbException);

                    if (bulkOperation.HasActionCallbacks())
                        bulkOperation.LogError(exception);

                    throw exception;
                }
            }

            // Reached through the break after a successful Open, so the opener owns and will
            // dispose the factory connection it opened.
            ownsConnection = true;
            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            // Unlike ConnectionStringOpener, the SQL Server connection here is used directly,
            // without WrapWithGlimpse, so the logging and Dispose see the unwrapped connection.
            Connection = ConnectionFactory.CreateSqlServerConnection(bulkOperation);
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;

            // The retry counting matches the factory path above: with RetryCount 3, Open runs at
            // most four times.
            int attemptCount = 0;
            while (attemptCount <= bulkOperation.RetryCount)
            {
                try
                {
                    if (bulkOperation.HasActionCallbacks())
                        bulkOperation.LogOpeningConnection(ActiveConnection);

                    Connection.Open();

                    if (bulkOperation.HasActionCallbacks())
                        bulkOperation.LogOpenedConnection(ActiveConnection);

                    break;
                }
                catch (DbException dbException)
                {
                    // The same rules as the factory path apply: only transient DbException
                    // failures with a positive RetryCount lead to a retry.
                    if (!TransientErrorDetector.IsTransient(dbException) || bulkOperation.RetryCount <= 0)
                    {
                        if (bulkOperation.HasActionCallbacks())
                            bulkOperation.LogDbError(dbException);
                        throw;
                    }

                    if (attemptCount < bulkOperation.RetryCount)
                    {
                        if (bulkOperation.HasActionCallbacks())
                            bulkOperation.LogRetryAfterError(dbException, bulkOperation.RetryInterval);

                        // The sleep blocks the constructor's thread, so total wait can reach
                        // RetryCount times RetryInterval before the final exception.
                        if (bulkOperation.RetryInterval != default(TimeSpan))
                            System.Threading.Thread.Sleep(bulkOperation.RetryInterval);

                        attemptCount++;
                        continue;
                    }

                    var exception = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), dbException);

                    if (bulkOperation.HasActionCallbacks())
                        bulkOperation.LogError(exception);

                    throw exception;
                }
            }

            // As in the factory path, ownership is set only after the loop has ended with a
            // successful Open.
            ownsConnection = true;
        }
    }

    /// <summary>
    /// Read-only alias for Connection, passed to the opening and opened logging callbacks.
    /// </summary>
    public DbConnection ActiveConnection
    {
        get { return Connection; }
    }
}

/// <summary>
/// Same order as the other openers, with CreateFirebirdConnection as the connection-string fallback
/// and no retry.
/// </summary>
internal class TimedConnectionOpener : DisposableConnection
{
    public TimedConnectionOpener(BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                ownsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionFactory.CreateFirebirdConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ownsConnection = true;
        }
    }
}
