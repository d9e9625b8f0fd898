/*
 * Runs bulk-operation commands against the database. Query results are read into a DataSet or a
 * DataTable, and other commands run as non-queries. When SQL timing is on for the operation, each
 * call logs the command before it runs and logs a short result summary after it runs. DefaultStore
 * adds no members of its own and is installed as the hooks.
 */
using System.Data;
using System.Data.Common;

#region CommandExecutor
internal class CommandExecutor : BulkSynchronizer
{
    public CommandExecutor()
    {
        // Each executor gets its own hooks instance, of a class that only inherits
        // BulkStatementBuilder.
        Hooks = new DefaultStore();
    }

    public override OwnedConnection CreateContext(BulkBatch batch)
    {
        // A new ConnectionOpener is built from the batch's own operation, so each batch gets a
        // separate context.
        return new ConnectionOpener(batch.Operation);
    }

    public override DataSet FillDataSet(DbCommand command, GarbeNia.BulkOperation bulkOperation)
    {
        var dataSet = new DataSet();
        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        // The reader is disposed before the completion log, so the logged count covers every
        // result set that was imported.
        using (var reader = command.ExecuteReader())
        {
            DataReaderImporter.ImportResults(reader, dataSet);
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {
            // The summary is the number of tables, for example "2 tables" when the command returns
            // two result sets.
            bulkOperation.LogExecutedCommand(command, dataSet.Tables.Count + " tables");
        }

        return dataSet;
    }

    public override DataTable FillDataTable(DbCommand command, GarbeNia.BulkOperation bulkOperation, int index = 0)
    {

        var dataTable = new DataTable();
        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        using (var reader = command.ExecuteReader())
        {
            DataReaderImporter.ImportTable(reader, dataTable);
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {
            // The summary is the number of rows, for example "15 rows".
            bulkOperation.LogExecutedCommand(command, dataTable.Rows.Count + " rows");
        }

        return dataTable;
    }

    public override int ExecuteCommand(DbCommand command, GarbeNia.BulkOperation bulkOperation, int index = 0)
    {
        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        // The affected-row count from ExecuteNonQuery is logged as plain text, for example "3",
        // and then returned.
        int result = command.ExecuteNonQuery();

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutedCommand(command, result.ToString());
        }

        return result;
    }
}
#endregion

#region DefaultStore
internal class DefaultStore : BulkStatementBuilder
{
}
#endregion
