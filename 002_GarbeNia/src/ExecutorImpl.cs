/*
 * Runs database commands on behalf of a bulk operation and shapes their output. The constructor
 * installs a DefaultSchemaProvider2 as command builder, and each session context comes from a
 * ConnectionInitializerV2 built on the operation. FetchDataSet, FetchDataTable and ExecuteCommand
 * share one pattern: log the command when the operation's timing check passes, run it, then log
 * again with a result summary in tables, rows or affected count.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class ExecutorImpl : SynchronizeProvider
{
    public ExecutorImpl()
    {
        CommandBuilder = new DefaultSchemaProvider2();
    }

    public override DisposableConnectionBase CreateSessionContext(OperationContext operationContext)
    {
        return new ConnectionInitializerV2(operationContext.BulkOperation);
    }

    public override DataSet FetchDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        var resultsValues = new DataSet();

        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutingSqlCommand(command);

        // The reader is disposed before the second log call, so the summary counts tables already
        // loaded into the DataSet.
        using (var dr = command.ExecuteReader())
            ReaderDataSetLoader.LoadDataSet(dr, resultsValues);

        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutedSqlCommand(command, resultsValues.Tables.Count.ToString() + " tables");

        return resultsValues;
    }

    public override DataTable FetchDataTable(DbCommand command, BulkOperation bulkOperation, int timeoutResult = 0)
    {
        var results = new DataTable();

        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutingSqlCommand(command);

        using (var dr = command.ExecuteReader())
            ReaderDataSetLoader.ReadTable(dr, results);

        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutedSqlCommand(command, results.Rows.Count.ToString() + " rows");

        return results;
    }

    public override int ExecuteCommand(DbCommand command, BulkOperation bulkOperation, int timeoutResult = 0)
    {
        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutingSqlCommand(command);

        // The count is returned and also logged as plain text, so three changed rows log as "3".
        var affectedRows = command.ExecuteNonQuery();

        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutedSqlCommand(command, affectedRows.ToString());

        return affectedRows;
    }
}
