/*
 * Uses the operation's connection, or a factory-made one opened if it is closed. It has no
 * connection-string path, so it throws when neither source is set.
 */
using System;
using System.Data;
using GarbeNia;

internal class EffortConnectionOpener : DisposableConnectionBase
{
    public EffortConnectionOpener(BulkOperation bulkOp)
    {
        if (bulkOp.Connection != null)
        {
            Connection = bulkOp.Connection;
        }
        else if (bulkOp.ConnectionFactory != null)
        {
            Connection = bulkOp.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                IsDisposed = true;
            }
        }
        else
        {
            throw new Exception("Missing Effort Connection");
        }
    }
}
