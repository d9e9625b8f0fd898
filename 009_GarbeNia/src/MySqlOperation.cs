/*
 * Runs MySQL commands and queries for bulk operations in the same pattern as
 * MySqlBulkCopyOperation, but uses ParameterBinder as helpers, ConnectionFactorySetup for
 * connections and a different data adapter factory. When SQL timing is enabled, each query method
 * logs the command before it runs and logs a summary after. This class defines no bulk copy method
 * of its own.
 */
using System;
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class MySqlOperation : MySqlBulkProvider
{
    public MySqlOperation()
    {
        Helpers = new ParameterBinder();
    }

    #region Override Methods
    public override OwnedConnection CreateContext(BulkBatch bulkOperationInfos)
    {
        return new ConnectionFactorySetup(bulkOperationInfos.Operation);
    }

    public override void FinalizeOperation(BulkBatch bulkOperationInfos)
    {
        // Opens a separate connection context for the unlock, while attaching the batch's
        // transaction to the command.
        using (var connection = CreateContext(bulkOperationInfos))
        {
            using (var command = connection.Connection.CreateCommand())
            {
                command.CommandTimeout = bulkOperationInfos.Operation.Context.Timeout;
                command.Transaction = bulkOperationInfos.Transaction;

                // Any error from UNLOCK TABLES is ignored, so finalization carries on.
                try
                {
                    command.CommandText = "UNLOCK TABLES;";
                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public override DataSet CreateDataSet(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        var dataSet = new DataSet();

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(dbCommand);
        }

        // Disposed in finally so a failing Fill still releases the adapter; in that case the
        // timing log after it is skipped.
        var adapter = DataAdapterFactory.CreateDevartMySqlAdapter();
        try
        {
            adapter.SelectCommand = dbCommand;
            adapter.Fill(dataSet);
        }
        finally
        {
            if (adapter != null)
            {
                adapter.Dispose();
            }
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutedCommand(dbCommand, dataSet.Tables.Count + " tables");
        }

        return dataSet;
    }

    public override DataTable FillDataTable(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        var dataTable = new DataTable();

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(dbCommand);
        }

        var adapter = DataAdapterFactory.CreateDevartMySqlAdapter();
        try
        {
            adapter.SelectCommand = dbCommand;
            adapter.Fill(dataTable);
        }
        finally
        {
            if (adapter != null)
            {
                adapter.Dispose();
            }
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {
            // The summary is the row count, for example "5 rows" after five rows are filled.
            bulkOperation.LogExecutedCommand(dbCommand, dataTable.Rows.Count + " rows");
        }

        return dataTable;
    }

    public override int ExecuteCommand(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(dbCommand);
        }

        var affectedRows = dbCommand.ExecuteNonQuery();

        if (bulkOperation.IsSqlTimingEnabled())
        {
            // The affected row count from ExecuteNonQuery is logged as text and returned
            // unchanged.
            bulkOperation.LogExecutedCommand(dbCommand, affectedRows.ToString());
        }

        return affectedRows;
    }
    #endregion
}
