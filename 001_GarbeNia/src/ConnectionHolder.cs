/*
 * Holds a database connection and disposes it on Dispose only when a subclass has marked it as
 * owned, so a borrowed connection stays usable.
 */
using System;
using System.Data.Common;

internal class ConnectionHolder : IDisposable
{
    protected bool OwnsConnection;
    DbConnection connection;
    public DbConnection Connection
    {
        get { return this.connection; }
        set { this.connection = value; }
    }
    public virtual void Dispose()
    {
        if (this.OwnsConnection)
        {
            if (this.Connection != null)
            {
                this.Connection.Dispose();
            }
        }
    }
}
