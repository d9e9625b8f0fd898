/*
 * Runs commands for a MySQL bulk batch, using ConnectionInitializer02 for connections and
 * ParameterBinder for parameters. Each execution can be logged before and after, and the
 * completion message depends on what kind of result the method returns.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class DefaultBulkWriter : MySqlBulkProvider
{
    public DefaultBulkWriter()
    {
        SqlHelper = new ParameterBinder();
    }

    public override void RestorePendingColumns(BulkBatch batch)
    {
        // The holder is disposed once the table locks are released, even if releasing them throws.
        using (var connectionHolder = CreateConnectionContext(batch))
            ReleaseTableLocks(batch, connectionHolder);
    }

    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        return new ConnectionInitializer02(batch.Operation);
    }

    public override DataSet ExecuteDataSet(DbCommand cmd, BulkOperation bulkOperation)
    {
        DataSet table = new DataSet();
        // Logging is checked before and after execution, so a command that throws is logged as
        // executing but never as completed.
        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandExecuting(cmd);

        using (var result = cmd.ExecuteReader())
        {
            MySqlDataAdapter.Fill(result, table);
        }

        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandCompleted(cmd, table.Tables.Count + " tables");

        return table;
    }

    public override DataTable ExecuteDataTable(DbCommand cmd, BulkOperation bulkOperation)
    {
        DataTable table = new DataTable();
        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandExecuting(cmd);

        using (var result = cmd.ExecuteReader())
        {
            MySqlDataAdapter.Fill(result, table);
        }

        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandCompleted(cmd, table.Rows.Count + " rows");

        return table;
    }

    public override int ExecuteCommand(DbCommand cmd, BulkOperation bulkOperation)
    {
        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandExecuting(cmd);

        var result = cmd.ExecuteNonQuery();

        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandCompleted(cmd, result.ToString());

        return result;
    }
}
