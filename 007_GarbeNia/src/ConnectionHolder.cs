/// <summary>
/// Chooses, opens and owns the database connection used by a bulk operation. Each opener subclass
/// works in its constructor and tries sources in a fixed order: the connection already set on the
/// bulk operation, then one from its ConnectionFactory, then, in most openers, a new connection
/// built from the context's connection string. The protected ConnectionOpened flag records whether
/// the holder itself called Open, and Dispose releases the connection only in that case. A
/// connection supplied by the caller, or a factory connection that was already open, is left to
/// whoever owns it.
/// </summary>
internal class ConnectionHolder : System.IDisposable
{
    /// <summary>
    /// Set only by subclass constructors, right after they call Open themselves. It stays false for
    /// a caller-supplied connection or an already open factory connection, and that is what keeps
    /// Dispose from closing connections owned elsewhere.
    /// </summary>
    protected bool ConnectionOpened;
    private System.Data.Common.DbConnection connection;
    /// <summary>
    /// Settable so subclass constructors can store the chosen connection. It stays null when an
    /// opener with a settings fallback finds no connection, no factory and an empty connection
    /// string.
    /// </summary>
    public System.Data.Common.DbConnection Connection {
        get { return connection; }
        set { connection = value; }
    }
    /// <summary>
    /// Virtual so a subclass can extend cleanup. It does nothing when ConnectionOpened is false or
    /// Connection is null.
    /// </summary>
    public virtual void Dispose()
    {
        if (ConnectionOpened)
        {
            if (Connection != null) Connection.Dispose();
        }
    }
}
/// <summary>
/// The settings branch here differs from most openers. It builds the connection with
/// CreateConnection(bulkOperation), sets the connection string on that object, and then keeps and
/// opens whatever UnwrapConnection returns.
/// </summary>
internal class StringConnectionOpener : ConnectionHolder
{
    public StringConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        // A caller-supplied connection is used as is. It is not opened here even if closed, and
        // ConnectionOpened stays false, so Dispose leaves it alone.
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            // A factory connection that arrives open is treated as owned by whoever opened it.
            // Only one opened here is marked for disposal.
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            // Reached only when there is no connection, no factory and a non-empty connection
            // string. With all three missing, Connection stays null and no exception is raised.
            System.Data.Common.DbConnection innerConnection = ConnectionUnwrapper2.CreateConnection(bulkOperation);
            innerConnection.ConnectionString = bulkOperation.Context.ConnectionString;
            // Open and the later Dispose act on the object UnwrapConnection returns, not on
            // innerConnection.
            Connection = ConnectionUnwrapper2.UnwrapConnection(innerConnection);
            Connection.Open();
            ConnectionOpened = true;
        }
    }
}
/// <summary>
/// Same source order and ownership rule as StringConnectionOpener, but the settings branch uses the
/// parameterless CreateConnection and opens that connection directly, with no unwrapping.
/// </summary>
internal class ReusedConnectionOpener : ConnectionHolder
{
    public ReusedConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            // The connection string must be set before Open, because DbConnection.Open needs it.
            Connection = ConnectionUnwrapper2.CreateConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            // Opened without a State check, since a connection just created here starts closed.
            Connection.Open();
            ConnectionOpened = true;
        }
    }
}
/// <summary>
/// Follows the same three-step order and the same rule for setting ConnectionOpened as
/// ReusedConnectionOpener.
/// </summary>
internal class PooledConnectionOpener : ConnectionHolder
{
    public PooledConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionUnwrapper2.CreateConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ConnectionOpened = true;
        }
    }
}
/// <summary>
/// Same source order as ReusedConnectionOpener. Only connections opened in the factory or settings
/// branch are disposed by this holder.
/// </summary>
internal class ProviderConnectionOpener : ConnectionHolder
{
    public ProviderConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionUnwrapper2.CreateConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ConnectionOpened = true;
        }
    }
}
/// <summary>
/// Same source order as ReusedConnectionOpener, including leaving Connection null when no source is
/// available.
/// </summary>
internal class ManagedConnectionOpener : ConnectionHolder
{
    public ManagedConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionUnwrapper2.CreateConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ConnectionOpened = true;
        }
    }
}
/// <summary>
/// Same source order and ownership rule as ReusedConnectionOpener.
/// </summary>
internal class DefaultConnectionOpener : ConnectionHolder
{
    public DefaultConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionUnwrapper2.CreateConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ConnectionOpened = true;
        }
    }
}
/// <summary>
/// Same source order as ReusedConnectionOpener. The flag is set only after Open returns, so a
/// failed Open leaves the constructor throwing.
/// </summary>
internal class FutureConnectionOpener : ConnectionHolder
{
    public FutureConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionUnwrapper2.CreateConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ConnectionOpened = true;
        }
    }
}
/// <summary>
/// Same source order and ownership rule as ReusedConnectionOpener.
/// </summary>
internal class ScalarConnectionOpener : ConnectionHolder
{
    public ScalarConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionUnwrapper2.CreateConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ConnectionOpened = true;
        }
    }
}
/// <summary>
/// Accepts only a caller connection or a factory. Unlike the other openers it never reads the
/// context's connection string, and it throws when both are missing instead of leaving Connection
/// null.
/// </summary>
internal class FactoryOnlyConnectionOpener : ConnectionHolder
{
    public FactoryOnlyConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                ConnectionOpened = true;
            }
        }
        else
        {
            // A plain System.Exception, thrown before any connection is created, so callers cannot
            // catch it by a narrower type.
            throw new System.Exception("Missing Effort Connection");
        }
    }
}
/// <summary>
/// Same source order as ReusedConnectionOpener, with no retry or logging around Open.
/// </summary>
internal class TimedConnectionOpener : ConnectionHolder
{
    public TimedConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            Connection = ConnectionUnwrapper2.CreateConnection();
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            Connection.Open();
            ConnectionOpened = true;
        }
    }
}
/// <summary>
/// Same source order as the other openers: caller connection, then factory, then stored settings.
/// Opening in the factory and settings branches is retried on transient database errors, up to
/// RetryCount times.
/// </summary>
internal class RetryingConnectionOpener : ConnectionHolder
{
    /// <summary>
    /// The caller-connection branch has no retry and no logging; only the factory and settings
    /// branches call Open.
    /// </summary>
    public RetryingConnectionOpener(GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.Connection != null)
        {
            // Taken as is, with no Open call, logging or retry.
            Connection = bulkOperation.Connection;
        }
        else if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();
            // An already open factory connection skips the retry loop and is not marked as opened
            // here.
            if (Connection.State != System.Data.ConnectionState.Open)
            {
                // attempted counts failed transient attempts. It rises only when another try will
                // follow.
                int attempted = 0;
                while (attempted <= bulkOperation.RetryCount)
                {
                    try
                    {
                        // Logging receives CurrentConnection, which is the same object as
                        // Connection.
                        if (bulkOperation.IsLoggingEnabled()) bulkOperation.LogConnectionOpening(CurrentConnection);
                        Connection.Open();
                        if (bulkOperation.IsLoggingEnabled()) bulkOperation.LogConnectionOpened(CurrentConnection);
                        // The loop's only normal exit. attempted never passes RetryCount, so the
                        // while condition stays true, and every other path ends in continue or
                        // throw.
                        break; //success
                    }
                    catch (System.Data.Common.DbException ex)
                    {
                        // Only DbException is caught. With RetryCount 0, a transient error is
                        // neither retried nor wrapped and falls through to the plain rethrow
                        // below, so there is one Open call.
                        if (DbExceptionExtensions.IsTransientDbError(ex) && bulkOperation.RetryCount > 0)
                        {
                            // Attempts run until attempted reaches RetryCount. With RetryCount
                            // 3, attempts 0, 1 and 2 fail and retry, and the failure on attempt 3
                            // throws. That makes four Open calls in all.
                            if ((attempted) < bulkOperation.RetryCount)
                            {
                                if (bulkOperation.IsLoggingEnabled()) bulkOperation.LogRetry(ex, bulkOperation.RetryInterval);
                                // Sleep blocks the calling thread for RetryInterval; a zero
                                // interval retries at once.
                                if (bulkOperation.RetryInterval != System.TimeSpan.Zero) System.Threading.Thread.Sleep(bulkOperation.RetryInterval);
                                attempted++;
                                continue; // try again
                            }
                            // The last transient error becomes the inner exception, so exhausted
                            // retries surface as one exception type whatever the provider.
                            System.Exception exception = new System.Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), ex);
                            if (bulkOperation.IsLoggingEnabled()) bulkOperation.LogError(exception);
                            throw exception;
                        }
                        // Non-transient errors are logged and rethrown with throw;, which keeps
                        // the original exception type and stack trace.
                        if (bulkOperation.IsLoggingEnabled()) bulkOperation.LogError(ex);
                        throw;
                    }
                }
                // Reached only after a successful Open, because the loop has no exit other than
                // break or throw.
                ConnectionOpened = true;
            }
        }
        else if (!string.IsNullOrEmpty(bulkOperation.Context.ConnectionString))
        {
            // Uses the same CreateConnection(bulkOperation) overload as StringConnectionOpener,
            // but stores and opens the result directly, with no unwrapping.
            Connection = ConnectionUnwrapper2.CreateConnection(bulkOperation);
            Connection.ConnectionString = bulkOperation.Context.ConnectionString;
            // Same loop as the factory branch, but entered without a State check because the
            // connection was just created.
            int attempted = 0;
            while (attempted <= bulkOperation.RetryCount)
            {
                try
                {
                    if (bulkOperation.IsLoggingEnabled()) bulkOperation.LogConnectionOpening(CurrentConnection);
                    Connection.Open();
                    if (bulkOperation.IsLoggingEnabled()) bulkOperation.LogConnectionOpened(CurrentConnection);
                    break; //success
                }
                catch (System.Data.Common.DbException ex)
                {
                    // Exceptions other than DbException, whether from Open or from the logging
                    // calls, leave the constructor at once without retry.
                    if (DbExceptionExtensions.IsTransientDbError(ex) && bulkOperation.RetryCount > 0)
                    {
                        // With RetryCount 2, the first two failures retry and the third throws, so
                        // there are three Open calls.
                        if ((attempted) < bulkOperation.RetryCount)
                        {
                            if (bulkOperation.IsLoggingEnabled()) bulkOperation.LogRetry(ex, bulkOperation.RetryInterval);
                            if (bulkOperation.RetryInterval != System.TimeSpan.Zero) System.Threading.Thread.Sleep(bulkOperation.RetryInterval);
                            attempted++;
                            continue; // try again
                        }
                        System.Exception exception = new System.Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), ex);
                        if (bulkOperation.IsLoggingEnabled()) bulkOperation.LogError(exception);
                        throw exception;
                    }
                    // The error is logged before the rethrow, so the log records non-transient
                    // failures even when callers catch them.
                    if (bulkOperation.IsLoggingEnabled()) bulkOperation.LogError(ex);
                    throw;
                }
            }
            // Only a successful Open reaches this line. Any failed attempt ends the constructor
            // with an exception, so the flag is never set for an unopened connection.
            ConnectionOpened = true;
        }
    }

    /// <summary>
    /// Returns the same object as Connection. The constructor's logging calls read it only after
    /// Connection has been assigned, so they never see null there.
    /// </summary>
    public System.Data.Common.DbConnection CurrentConnection { get { return Connection; } }
}
