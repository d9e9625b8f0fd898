using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>
/// Runs provider commands for a bulk operation, loading result sets into in-memory tables or
/// returning affected-row counts.
/// </summary>
internal class DbCommandExecutor : ExecutorBase
{
    public DbCommandExecutor()
        : base()
    {
        Statements = new DefaultSettings();
    }

    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new ConnectionInitializerAlt(context.BulkOperation);
    }

    /// <summary>
    /// Gets the ADO.NET <see cref="DataSet"/>.
    /// </summary>
    /// <param name="dbCommand">The database command.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <returns>The ADO.NET <see cref="DataSet"/>.</returns>
    public override DataSet FillDataSet(System.Data.Common.DbCommand dbCommand, BulkOperation bulkOperation)
    {
        DataSet result = new DataSet();

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutingCommand(dbCommand);

        System.Data.Common.DbDataReader dataReader = null;

        // The reader is released in finally so a failure while loading still frees the open result
        // stream before the exception propagates.
        try
        {
            dataReader = dbCommand.ExecuteReader();
            // Every result set the command returns becomes one table in the data set, so a
            // multi-statement command yields several tables.
            DataReaderLoader.ReadAllResultSets(dataReader, result);
        }
        finally
        {
            dataReader?.Dispose();
        }

        // The completion log is written only after a successful load; if the command throws, no
        // executed entry is logged.
        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutedCommand(dbCommand, result.Tables.Count + " tables");

        return result;
    }

    /// <summary>
    /// Gets the ADO.NET <see cref="DataTable"/>.
    /// </summary>
    /// <param name="dbCommand">The database command.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <param name="commandTimeout">The command timeout.</param>
    /// <returns>The ADO.NET <see cref="DataTable"/>.</returns>
    public override DataTable FillDataTable(System.Data.Common.DbCommand dbCommand, BulkOperation bulkOperation, int commandTimeout = 0)
    {
        // Unlike the data set variant, only one result set is loaded here, into a single table.
        DataTable result = new DataTable();

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutingCommand(dbCommand);

        System.Data.Common.DbDataReader dataReader = null;

        try
        {
            dataReader = dbCommand.ExecuteReader();
            DataReaderLoader.ReadResultSetIntoTable(dataReader, result);
        }
        finally
        {
            dataReader?.Dispose();
        }

        // The logged outcome is the row count of the loaded table.
        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutedCommand(dbCommand, result.Rows.Count + " rows");

        return result;
    }

    /// <summary>
    /// Executes the non query ADO.NET command.
    /// </summary>
    /// <param name="dbCommand">The database command.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <param name="commandTimeout">The command timeout.</param>
    /// <returns>An integer equal with the number of rows affected.</returns>
    public override int ExecuteCounted(System.Data.Common.DbCommand dbCommand, BulkOperation bulkOperation, int commandTimeout = 0)
    {
        // Logging before and after runs only when timing is on, so untimed operations pay nothing
        // extra.
        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutingCommand(dbCommand);

        // The returned count is whatever the provider reports for rows affected.
        int result = dbCommand.ExecuteNonQuery();

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutedCommand(dbCommand, result.ToString());

        return result;
    }
}
