/*
 * Holds the connection an opener resolved. Dispose releases it only when a subclass has set
 * IsDisposed, which the openers do right after opening the connection themselves.
 */
using System;
using System.Data.Common;

internal class DisposableConnectionBase : IDisposable
{
    protected bool IsDisposed;

    private DbConnection _connection;
    public DbConnection Connection
    {
        get { return _connection; }
        set { _connection = value; }
    }

    public virtual void Dispose()
    {
        if (IsDisposed)
        {
            if (Connection != null)
            {
                Connection.Dispose();
            }
        }
    }
}
