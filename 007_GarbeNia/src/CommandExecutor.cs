/*
 * Runs ADO.NET commands for a bulk operation and wraps each run in optional "executing" and
 * "executed" log calls on that operation. Results are loaded from a data reader into a DataSet or
 * DataTable, or taken as the count of affected rows. The log entry after each run reports that
 * outcome.
 */
using System.Data.Common;
using GarbeNia;

internal class CommandExecutor : BulkSyncHandler
{
    public CommandExecutor()
    {
        // DefaultExecutor adds no members, so the hooks behave exactly as the base BulkSqlBuilder
        // does.
        Hooks = new DefaultExecutor();
    }

    public override ConnectionHolder CreateConnectionHandle(BulkContext context)
    {
        return new FactoryConnectionOpener(context.Operation);
    }

    public override System.Data.DataSet FillDataSet(System.Data.Common.DbCommand cmd, BulkOperation bulkOperation)
    {
        System.Data.DataSet ds = new System.Data.DataSet();

        if (bulkOperation.IsLoggingEnabled())
        {
            bulkOperation.LogCommandExecuting(cmd);
        }

        // The reader is disposed in finally so it is released even when loading throws. In that
        // case the exception passes out and the executed log is skipped.
        var dr = cmd.ExecuteReader();
        try
        {
            DataReaderLoader.FillDataSet(dr, ds);
        }
        finally
        {
            if (dr != null)
            {
                dr.Dispose();
            }
        }

        if (bulkOperation.IsLoggingEnabled())
        {
            // Logs the number of tables the reader produced, for example "2 tables" for a batch
            // returning two result sets.
            bulkOperation.LogCommandExecuted(cmd, ds.Tables.Count.ToString() + " tables");
        }

        return ds;
    }

    public override System.Data.DataTable FillDataTable(System.Data.Common.DbCommand cmd, BulkOperation bulkOperation, int startTableIndex = 0)
    {
        System.Data.DataTable dt = new System.Data.DataTable();

        if (bulkOperation.IsLoggingEnabled())
        {
            bulkOperation.LogCommandExecuting(cmd);
        }

        var dr = cmd.ExecuteReader();
        try
        {
            DataReaderLoader.FillDataTable(dr, dt);
        }
        finally
        {
            if (dr != null)
            {
                dr.Dispose();
            }
        }

        if (bulkOperation.IsLoggingEnabled())
        {
            // Logs the number of rows loaded into the one table, for example "12 rows".
            bulkOperation.LogCommandExecuted(cmd, dt.Rows.Count.ToString() + " rows");
        }

        return dt;
    }

    public override int ExecuteCommandCount(DbCommand cmd, BulkOperation bulkOperation, int startTableIndex = 0)
    {
        if (bulkOperation.IsLoggingEnabled())
        {
            bulkOperation.LogCommandExecuting(cmd);
        }

        // Only the affected-row number itself goes into the log, with no suffix.
        var rowAffected = cmd.ExecuteNonQuery();

        if (bulkOperation.IsLoggingEnabled())
        {
            bulkOperation.LogCommandExecuted(cmd, rowAffected.ToString());
        }

        return rowAffected;
    }
}
