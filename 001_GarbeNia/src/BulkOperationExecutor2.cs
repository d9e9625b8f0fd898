using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class BulkOperationExecutor2 : BulkOperationExecutor3
{
    public BulkOperationExecutor2()
    {
        Helpers = new ParameterBinder2();
    }

    public override void ExecuteBulkCopyDirect(BulkBatch batch)
    {
        WriteAllColumns(batch, batch.Context.Connection, batch.ActiveTransaction);
    }

    /// <summary>
    /// Loads every mapped column of the operation straight into the destination table.
    /// </summary>
    public void WriteAllColumns(BulkBatch batch, DbConnection connection, DbTransaction transaction)
    {
        var operation = batch.Operation;
        if (connection == null)
        {
            connection = batch.Context.Connection;
        }

        var tableName = operation.Context.TableName;
        var columns = operation.Context.AllColumns.ToArray();
        // The reader yields only the bindings of the context columns, in the same order as the
        // columns array passed to the loader.
        var reader = batch.Mappings.CreateDataReader(operation.Context.AllColumns.Select(x => x.Binding), batch.Operation.DataSource);

        // The final true flag is passed here for the destination table, while the temporary table
        // load passes false.
        ProviderBulkCopyAdapters.LoadPgSql(connection, tableName, columns, reader, true);
    }

    public override void ExecuteTemporaryTableInsert(BulkBatch batch)
    {
        WriteKeyRows(batch, batch.Context.Connection, batch.ActiveTransaction, 0);
    }

    /// <summary>
    /// Loads the columns needed by the operation into the temporary table.
    /// </summary>
    public bool WriteKeyRows(BulkBatch batch, DbConnection connection, DbTransaction transaction, int index = 0)
    {
        var operation = batch.Operation;
        // A delete needs only the delete columns in the temporary table, while other actions use
        // the full temporary table column set.
        var columns = operation.ActionType == BulkOperationActionType.Delete ? operation.Context.DeleteColumns : operation.Context.TemporaryTableColumns;
        if (connection == null)
        {
            connection = batch.Context.Connection;
        }

        var reader = batch.Mappings.CreateDataReader(columns.Select(x => x.Binding), batch.Operation.DataSource);
        // The table name is lowercased before loading; the reader and the columns array come from
        // the same column sequence, so their order matches.
        ProviderBulkCopyAdapters.LoadPgSql(connection, batch.TableName.ToLowerInvariant(), columns.ToArray(), reader, false);
        return true;
    }

    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        return new ConnectionInitializer07(batch.Operation);
    }

    /// <summary>
    /// Executes a SQL query against the database and returns a DataSet.
    /// </summary>
    /// <param name="command">The DbCommand to execute.</param>
    /// <param name="bulkOperationInfo">The BulkOperation context for tracing and debugging.</param>
    /// <returns>A DataSet containing the results of the query.</returns>
    public override DataSet FillDataSet(DbCommand command, BulkOperation bulkOperationInfo, int timeout = 0)
    {
        DataSet ds = new DataSet();

        // Logging happens before the pre-execute actions, so the logged command is the one seen
        // before those actions run.
        if (bulkOperationInfo.IsLoggingRequired())
            bulkOperationInfo.LogCommandExecuting(command);

        FeatureFlags.PerformPreExecuteActions(command);
        // The adapter takes the caller's command as its select command and is disposed here; the
        // command itself is left for the caller to dispose.
        using (var adp = AdapterFactory.CreateDataAdapter())
        {
            adp.SelectCommand = command;
            adp.Fill(ds);
        }

        if (bulkOperationInfo.IsLoggingRequired())
            bulkOperationInfo.LogCommandCompleted(command, ds.Tables.Count.ToString() + " tables");

        return ds;
    }

    /// <summary>
    /// Executes a SQL query against the database and returns a DataTable.
    /// </summary>
    /// <param name="command">The DbCommand to execute.</param>
    /// <param name="bulkOperationInfo">The BulkOperation context for tracing and debugging.</param>
    /// <returns>A DataTable containing the results of the query.</returns>
    public override DataTable FillDataTable(DbCommand command, BulkOperation bulkOperationInfo, int timeout = 0)
    {
        DataTable dt = new DataTable();

        if (bulkOperationInfo.IsLoggingRequired())
            bulkOperationInfo.LogCommandExecuting(command);

        // The timeout argument is not applied to the command here.
        FeatureFlags.PerformPreExecuteActions(command);
        using (var adp = AdapterFactory.CreateDataAdapter())
        {
            adp.SelectCommand = command;
            adp.Fill(dt);
        }

        if (bulkOperationInfo.IsLoggingRequired())
            bulkOperationInfo.LogCommandCompleted(command, dt.Rows.Count.ToString() + " rows");

        return dt;
    }

    /// <summary>
    /// Executes a SQL command that doesn't return data, such as an INSERT, UPDATE, or DELETE statement.
    /// </summary>
    /// <param name="command">The DbCommand to execute.</param>
    /// <param name="bulkOperationInfo">The BulkOperation context for tracing and debugging.</param>
    /// <returns>The number of rows affected by the command.</returns>
    public override int ExecuteCommand(DbCommand command, BulkOperation bulkOperationInfo, int timeout = 0)
    {
        if (bulkOperationInfo.IsLoggingRequired())
            bulkOperationInfo.LogCommandExecuting(command);

        FeatureFlags.PerformPreExecuteActions(command);
        // The completion log records the affected-row count returned by ExecuteNonQuery.
        var executed = command.ExecuteNonQuery();

        if (bulkOperationInfo.IsLoggingRequired())
            bulkOperationInfo.LogCommandCompleted(command, executed.ToString());

        return executed;
    }
}
