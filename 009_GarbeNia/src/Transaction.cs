/*
 * Each setup class picks the DbConnection a BulkOperation will use, in a fixed order. A connection
 * already set on the operation is used as it is. Failing that, the ConnectionFactory result is
 * used and opened if it is closed. Failing that, a new connection is created and opened with
 * Context.SchemaName as its connection string. The classes differ mainly in which
 * ConnectionUnwrapper method creates that last connection; EffortConnectionSetup throws instead,
 * and RetryingConnectionSetup retries transient open failures. OwnsConnection records whether the
 * setup opened the connection itself, and the shared Dispose releases only those connections.
 */
using System;
using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>
/// Base for every setup class: it holds the chosen connection and decides on Dispose whether to
/// release it.
/// </summary>
internal class OwnedConnection : IDisposable
{
    /// <summary>
    /// Set to true only on paths where the setup itself called Open. Connections passed in on the
    /// operation, or returned already open by the factory, leave it false, so the caller keeps
    /// ownership of them.
    /// </summary>
    protected bool OwnsConnection;

    public DbConnection Connection { get; set; }

    /// <summary>
    /// Disposes the connection only when it is owned. A null Connection, left when no source
    /// applied, is skipped, so Dispose does nothing for a setup that ended without a connection.
    /// </summary>
    public virtual void Dispose()
    {
        if (OwnsConnection)
        {
            if (Connection != null)
            {
                Connection.Dispose();
            }
        }
    }
}

/// <summary>
/// Its fallback connection comes from ConnectionUnwrapper.CreateConnection, which is given the
/// operation, and is wrapped with WrapGlimpse before it is opened.
/// </summary>
internal class PlainConnectionSetup : OwnedConnection
{
    public PlainConnectionSetup(BulkOperation bulkOperation)
    {
        // An explicit connection takes priority and is used without checking its state or opening
        // it, so this setup never owns it.
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            // A factory may return a connection that is already open. Only a closed one is opened
            // here and becomes owned, so Dispose leaves an open factory connection alone.
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                OwnsConnection = true;
            }

            return;
        }

        // Last resort, with SchemaName used as the connection string. When SchemaName is null or
        // empty, Connection stays null and nothing is owned.
        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            DbConnection con2 = ConnectionUnwrapper.CreateConnection(bulkOperation);
            con2.ConnectionString = bulkOperation.Context.SchemaName;
            // The wrapper returned by WrapGlimpse, not con2, is what gets stored, opened and later
            // disposed.
            Connection = ConnectionUnwrapper.WrapGlimpse(con2);
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

/// <summary>
/// Same resolution order as PlainConnectionSetup. Its fallback connection comes from
/// ConnectionUnwrapper.CreateDevartMySqlConnection and is opened without wrapping.
/// </summary>
internal class ConnectionFactorySetup : OwnedConnection
{
    public ConnectionFactorySetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateDevartMySqlConnection();
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

/// <summary>
/// Same resolution order. Its fallback connection comes from
/// ConnectionUnwrapper.CreateMySqlConnection, and a null or empty SchemaName leaves Connection
/// null.
/// </summary>
internal class ConfigConnectionSetup : OwnedConnection
{
    public ConfigConnectionSetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateMySqlConnection();
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

/// <summary>
/// Same resolution order. Its fallback connection comes from
/// ConnectionUnwrapper.CreateOracleConnection and is owned once it is opened.
/// </summary>
internal class EntityConnectionSetup : OwnedConnection
{
    public EntityConnectionSetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateOracleConnection();
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

/// <summary>
/// Same resolution order. Its fallback connection comes from
/// ConnectionUnwrapper.CreateDevartOracleConnection.
/// </summary>
internal class ConnectionStringSetup : OwnedConnection
{
    public ConnectionStringSetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateDevartOracleConnection();
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

/// <summary>
/// Same resolution order. Its fallback connection comes from
/// ConnectionUnwrapper.CreateOracleManagedConnection.
/// </summary>
internal class FactoryOpenSetup : OwnedConnection
{
    public FactoryOpenSetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateOracleManagedConnection();
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

/// <summary>
/// Same resolution order. Its fallback connection comes from
/// ConnectionUnwrapper.CreateMicrosoftSqliteConnection.
/// </summary>
internal class ManagedConnectionSetup : OwnedConnection
{
    public ManagedConnectionSetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateMicrosoftSqliteConnection();
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

/// <summary>
/// Same resolution order. Its fallback connection comes from
/// ConnectionUnwrapper.CreateNpgsqlConnection.
/// </summary>
internal class LazyConnectionSetup : OwnedConnection
{
    public LazyConnectionSetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateNpgsqlConnection();
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

/// <summary>
/// Has no SchemaName fallback. Without a Connection or ConnectionFactory on the operation, the
/// constructor throws, so unlike the other setups it never ends with a null Connection.
/// </summary>
internal class EffortConnectionSetup : OwnedConnection
{
    public EffortConnectionSetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        throw new Exception("Missing Effort Connection");
    }
}

/// <summary>
/// Same resolution order. Its fallback connection comes from
/// ConnectionUnwrapper.CreateSqlCeConnection.
/// </summary>
internal class ServerConnectionSetup : OwnedConnection
{
    public ServerConnectionSetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateSqlCeConnection();
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

/// <summary>
/// Same resolution order, except that the factory path and the SchemaName path both open the
/// connection inside a loop that repeats Open after transient DbExceptions. The fallback uses
/// ConnectionUnwrapper.CreateConnection without any wrapping.
/// </summary>
internal class RetryingConnectionSetup : OwnedConnection
{
    public RetryingConnectionSetup(BulkOperation bulkOperation)
    {
        // Counts failed opens that were retried. Both branches can use it because at most one of
        // them runs.
        int retryAttempts = 0;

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
                // The loop ends only by break after a successful Open, or by a throw. Each failure
                // either increments retryAttempts while it is below RetryCount or throws, so the
                // condition never becomes false. With RetryCount 2, attempts 0 and 1 fail, sleep
                // and retry, and a failure at attempt 2 throws the wrapped exception, for at most
                // three Open calls.
                while (retryAttempts <= bulkOperation.RetryCount)
                {
                    try
                    {
                        // ActiveConnection returns Connection, so both log calls refer to the
                        // connection being opened.
                        if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogOpeningConnection(ActiveConnection);
                        Connection.Open();
                        if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogOpenedConnection(ActiveConnection);
                        break;
                    }
                    catch (DbException ex)
                    {
                        // Non-transient errors skip retrying, and so do transient ones when
                        // RetryCount is 0. Both are logged as a failed command and rethrown
                        // unchanged.
                        if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
                        {
                            // If on last retry attempt, wrap exception and throw
                            if (retryAttempts < bulkOperation.RetryCount)
                            {
                                if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogRetry(ex, bulkOperation.RetryInterval);
                                // A zero RetryInterval, the default TimeSpan, retries at once
                                // without sleeping.
                                if (bulkOperation.RetryInterval != default(TimeSpan)) System.Threading.Thread.Sleep(bulkOperation.RetryInterval);
                                retryAttempts++;
                            }
                            else
                            {
                                // The message carries RetryCount, while the last DbException is
                                // kept as the inner exception.
                                var exWrapper = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.",
                                    bulkOperation.RetryCount), ex);
                                if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogException(exWrapper);
                                throw exWrapper;
                            }
                        }
                        else
                        {
                            if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogFailedCommand(ex);
                            throw;
                        }
                    }
                }

                // Reached only after Open succeeded, so ownership is never claimed for a
                // connection that failed to open.
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateConnection(bulkOperation);
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            // Same retry rules as the factory path. This connection is always newly created, so
            // the OwnsConnection assignment below is reached only after a successful open.
            while (retryAttempts <= bulkOperation.RetryCount)
            {
                try
                {
                    if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogOpeningConnection(ActiveConnection);
                    Connection.Open();
                    if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogOpenedConnection(ActiveConnection);
                    break;
                }
                catch (DbException ex)
                {
                    if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
                    {
                        // If on last retry attempt, wrap exception and throw
                        if (retryAttempts < bulkOperation.RetryCount)
                        {
                            if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogRetry(ex, bulkOperation.RetryInterval);
                            if (bulkOperation.RetryInterval != default(TimeSpan)) System.Threading.Thread.Sleep(bulkOperation.RetryInterval);
                            retryAttempts++;
                        }
                        else
                        {
                            var exWrapper = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.",
                                bulkOperation.RetryCount), ex);
                            if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogException(exWrapper);
                            throw exWrapper;
                        }
                    }
                    else
                    {
                        if (bulkOperation.IsSqlTimingEnabled()) bulkOperation.LogFailedCommand(ex);
                        throw;
                    }
                }
            }

            OwnsConnection = true;
        }
    }

    /// <summary>
    /// Returns the same object as Connection; the logging calls around Open read it.
    /// </summary>
    public DbConnection ActiveConnection
    {
        get
        {
            return Connection;
        }
    }
}

/// <summary>
/// Same resolution order. Its fallback connection comes from
/// ConnectionUnwrapper.CreateFirebirdConnection.
/// </summary>
internal class SimpleConnectionSetup : OwnedConnection
{
    public SimpleConnectionSetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateFirebirdConnection();
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}

/// <summary>
/// Same resolution order. Its fallback connection comes from
/// ConnectionUnwrapper.CreateDevartPostgreSqlConnection, and a null or empty SchemaName leaves
/// Connection null.
/// </summary>
internal class DirectConnectionSetup : OwnedConnection
{
    public DirectConnectionSetup(BulkOperation bulkOperation)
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
                OwnsConnection = true;
            }

            return;
        }

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            Connection = ConnectionUnwrapper.CreateDevartPostgreSqlConnection();
            Connection.ConnectionString = bulkOperation.Context.SchemaName;
            Connection.Open();
            OwnsConnection = true;
        }
    }
}
