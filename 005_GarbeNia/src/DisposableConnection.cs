/*
 * Holds a connection and a flag saying whether this object opened it, so Dispose releases only
 * owned connections and leaves borrowed ones for their supplier.
 */
using System;
using System.Data.Common;

internal class DisposableConnection : IDisposable
{
    protected bool OwnsConnection;
    private System.Data.Common.DbConnection connection;

    public System.Data.Common.DbConnection Connection
    {
        get
        {
            return connection;
        }
        set
        {
            connection = value;
        }
    }

    public virtual void Dispose()
    {
        if (OwnsConnection)
        {
            // Null when no connection source was available.
            if (Connection != null)
            {
                Connection.Dispose();
            }
        }
    }
}
