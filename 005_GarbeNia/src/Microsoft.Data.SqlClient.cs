using System.Data;
using System.Data.Common;
using GarbeNia;

internal class PrimaryStoreProvider : OracleArrayExecutor
{
    public PrimaryStoreProvider()
    {
        OracleHelper = new ParameterBinder2();
    }
}

internal class SecondaryStoreProvider : DefaultBulkExecutor
{
}

internal class StoreContainer : OracleSchemaReader
{
    public StoreContainer()
    {
        // The writer and the planner are set here, so the container never depends on defaults from
        // its base class.
        Writer = new PrimaryStoreProvider();
        Planner = new SecondaryStoreProvider();
    }
}

/// <summary>
/// Executor that runs the commands of a BulkOperation without retry.
/// </summary>
internal class SimpleCommandExecutor : MySqlBulkOperationProvider2
{
    /// <summary>
    /// Executes a command and returns a DataSet as a result.
    /// </summary>
    public override DataSet FillDataSet(DbCommand cmd, BulkOperation operation)
    {
        // This method has no catch block, so a database error goes straight to the caller and is
        // neither retried nor logged as failed.
        var result = new DataSet();

        if (operation.IsStopwatchRequired())
        {
            operation.LogExecutingCommand(cmd);
        }

        using (var adapter = DataAdapterFactory.WrapWithHibernatingRhinos(DataAdapterFactory.CreateMySqlAdapter()))
        {
            adapter.SelectCommand = cmd;
            adapter.Fill(result);
        }

        if (operation.IsStopwatchRequired())
        {
            // The log shows the number of tables that were filled; a query that returns no result
            // set logs "0 tables".
            operation.LogExecutedCommand(cmd, result.Tables.Count.ToString() + " tables");
        }

        return result;
    }

    /// <summary>
    /// Executes a command and returns a DataTable as a result.
    /// </summary>
    public override DataTable FillDataTable(DbCommand cmd, BulkOperation operation)
    {
        var result = new DataTable();

        if (operation.IsStopwatchRequired())
        {
            operation.LogExecutingCommand(cmd);
        }

        using (var adapter = DataAdapterFactory.WrapWithHibernatingRhinos(DataAdapterFactory.CreateMySqlAdapter()))
        {
            adapter.SelectCommand = cmd;
            // Filling a DataTable keeps only the first result set that the command returns.
            adapter.Fill(result);
        }

        if (operation.IsStopwatchRequired())
        {
            // The log shows the number of rows that were read, so an empty result is logged as "0
            // rows".
            operation.LogExecutedCommand(cmd, result.Rows.Count.ToString() + " rows");
        }

        return result;
    }

    /// <summary>
    /// Executes the command and returns the number of affected rows
    /// </summary>
    public override int ExecuteCommand(DbCommand cmd, BulkOperation operation)
    {
        if (operation.IsStopwatchRequired())
        {
            operation.LogExecutingCommand(cmd);
        }

        // There is no retry here, so a transient error also reaches the caller.
        var result1 = cmd.ExecuteNonQuery();

        if (operation.IsStopwatchRequired())
        {
            operation.LogExecutedCommand(cmd, result1.ToString());
        }

        return result1;
    }
}

internal class ResultCodeMapper : ListExecutor
{
}

internal class SimpleExecutorProvider : MySqlDialect
{
    public SimpleExecutorProvider()
    {
        // Connects the executor that runs without retry to the list executor that maps result
        // codes.
        bulkExecutor = new SimpleCommandExecutor();
        listExecutor = new ResultCodeMapper();
    }
}

internal class ValueProvider : OracleBulkProvider2
{
    public ValueProvider()
    {
        OracleHelper = new OracleBulkCommandBuilder();
    }
}

internal class ValueSource : BulkOperationExecutor4
{
}

internal class ValueContainer : OracleSchemaProvider
{
    public ValueContainer()
    {
        // The writer builds the Oracle bulk commands and the planner is the empty ValueSource
        // subclass.
        Writer = new ValueProvider();
        Planner = new ValueSource();
    }
}

internal class TableProvider : ArrayBindCommandExecutor
{
    public TableProvider()
    {
        OracleHelper = new OracleParameterBinder();
    }
}

internal class TableSource : OracleSchemaHelper
{
}

internal class TableContainer : OracleTableSchemaProvider
{
    public TableContainer()
    {
        // The writer binds Oracle parameters and the planner is the empty TableSource subclass.
        Writer = new TableProvider();
        Planner = new TableSource();
    }
}
