/*
 * Executes a bulk operation's database commands through ADO.NET, and logs before and after each
 * call when the operation asks for logging. The constructor sets a DefaultProvider as Dispatcher,
 * and each connection context is built from the batch's operation. The three methods follow one
 * pattern and differ only in what they return: a DataSet of loaded result sets, one DataTable, or
 * the affected-row count.
 */
using System.Data.Common;
using GarbeNia;

internal class CommandExecutor : BulkOperationHandler
{
    public CommandExecutor()
    {
        Dispatcher = new DefaultProvider();
    }

    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        return new ConnectionSetup(batch.Operation);
    }

    public override System.Data.DataSet FillDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        System.Data.DataSet dataSet = new System.Data.DataSet();

        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandExecuting(command);
        }

        // If loading throws, the using block still disposes the reader, and the exception skips
        // the completion log.
        using (var reader = command.ExecuteReader())
        {
            ResultSetLoader.LoadDataSet(reader, dataSet);
        }

        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandCompleted(command, dataSet.Tables.Count + " tables");
        }

        return dataSet;
    }

    public override System.Data.DataTable FillDataTable(DbCommand command, BulkOperation bulkOperation, int index = 0)
    {
        System.Data.DataTable dataTable = new System.Data.DataTable();

        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandExecuting(command);
        }
        using (var reader = command.ExecuteReader())
        {
            ResultSetLoader.LoadDataTable(reader, dataTable);
        }

        if (bulkOperation.IsLoggingRequired())
        {
            // The log summary is the row count as text, for example "42 rows".
            bulkOperation.LogCommandCompleted(command, dataTable.Rows.Count + " rows");
        }

        return dataTable;
    }

    public override int ExecuteCommand(DbCommand command, BulkOperation bulkOperation, int index = 0)
    {
        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandExecuting(command);
        }

        // The provider's affected-row count is both returned and written to the completion log.
        int executeNonQuery = command.ExecuteNonQuery();

        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandCompleted(command, executeNonQuery.ToString());
        }

        return executeNonQuery;
    }
}
