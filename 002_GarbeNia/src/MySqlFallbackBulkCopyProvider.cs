/*
 * Runs logged SQL commands and releases locks on failure, like MySqlBulkCopyProvider, but builds
 * parameters with ParameterActionInitializer and opens sessions through NewConnectionOpener. Each
 * Execute* method logs before and after its command only when stopwatch timing is on.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class MySqlFallbackBulkCopyProvider : MySqlBulkProcessor
{
    public MySqlFallbackBulkCopyProvider()
    {
        // Parameters are prepared by ParameterActionInitializer rather than by the MySqlConnector
        // DbType setter.
        CommandBuilder = new ParameterActionInitializer();
    }

    public override void OnActionFailed(OperationContext context)
    {
        // On failure, a session from CreateSessionContext is opened just to release locks and is
        // disposed right afterwards.
        using (DisposableConnectionBase connection = CreateSessionContext(context))
        {
            ReleaseLocks(context, connection);
        }
    }

    public override DisposableConnectionBase CreateSessionContext(OperationContext context)
    {
        // Each session comes from NewConnectionOpener instead of ConnectionInitializer.
        return new NewConnectionOpener(context.BulkOperation);
    }

    public override DataSet ExecuteDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        // The reader fills the DataSet, and the log reports the table count.
        var table = new DataSet();

        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutingSqlCommand(command);
        }

        using (var reader = command.ExecuteReader())
        {
            MySqlDataAdapter.Fill(reader, table);
        }

        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutedSqlCommand(command, $"{table.Tables.Count} tables");
        }

        return table;
    }

    public override DataTable ExecuteDataTable(DbCommand command, BulkOperation bulkOperation)
    {
        // The reader fills the DataTable, and the log reports the row count.
        var table = new DataTable();

        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutingSqlCommand(command);
        }

        using (var reader = command.ExecuteReader())
        {
            MySqlDataAdapter.Fill(reader, table);
        }

        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutedSqlCommand(command, $"{table.Rows.Count} rows");
        }

        return table;
    }

    public override int ExecuteCommand(DbCommand command, BulkOperation bulkOperation)
    {
        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutingSqlCommand(command);
        }

        // The affected-row count is returned and also written to the log as text.
        var result = command.ExecuteNonQuery();

        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutedSqlCommand(command, result.ToString());
        }

        return result;
    }
}
