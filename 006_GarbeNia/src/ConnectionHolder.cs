/*
 * Holds one DbConnection and disposes it only when ownsConnection is set, so connections handed in
 * by a caller are left to their owner.
 */
using System;
using System.Data.Common;

internal class ConnectionHolder : IDisposable
{
    protected bool ownsConnection;
    private DbConnection mConnection;

    public DbConnection Connection
    {
        get
        {
            return mConnection;
        }
        set
        {
            mConnection = value;
        }
    }

    public virtual void Dispose()
    {
        if (ownsConnection && Connection != null)
        {
            Connection.Dispose();
        }
    }
}
