/*
 * Runs the same command, fill and lock-release steps as MySqlBulkCopyWriter, but with
 * connection-string scopes and a different MySQL data adapter. It does not override OnItemDefault,
 * so default item handling comes from the base class. Logging around each command uses the same
 * IsStopwatchRequired check.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class StandardBulkExecutor : MySqlBulkOperationProvider2
{
    public StandardBulkExecutor()
    {
        // ParameterBindingConfig takes the place of MySqlParameterSetup as the statement builder.
        StatementBuilder = new ParameterBindingConfig();
    }

    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        // Scopes here come from ConnectionStringInitializer rather than ConnectionInitializer.
        return new ConnectionStringInitializer(context.BulkOperation);
    }

    public override DataSet FillDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        DataSet result = new DataSet();

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutingCommand(command);

        // The adapter is disposed after Fill; the command is left to the caller.
        using (var adapter = DataAdapterFactory.CreateDevartMySqlAdapter())
        {
            adapter.SelectCommand = command;
            adapter.Fill(result);
        }

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutedCommand(command, result.Tables.Count.ToString() + " tables");

        return result;
    }

    public override DataTable FillDataTable(DbCommand command, BulkOperation bulkOperation)
    {
        DataTable result = new DataTable();

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutingCommand(command);

        using (var adapter = DataAdapterFactory.CreateDevartMySqlAdapter())
        {
            adapter.SelectCommand = command;
            adapter.Fill(result);
        }

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutedCommand(command, result.Rows.Count.ToString() + " rows");

        return result;
    }

    public override int ExecuteCommand(DbCommand command, BulkOperation bulkOperation)
    {
        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutingCommand(command);

        // Returns the count from ExecuteNonQuery unchanged after logging it as text.
        int result = command.ExecuteNonQuery();

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutedCommand(command, result.ToString());

        return result;
    }

    public override void OnItemFinished(BulkOperationContext context)
    {
        // A new scope is opened only to release locks and is disposed when ReleaseLocks returns or
        // throws.
        using (var scope = CreateConnectionScope(context))
            ReleaseLocks(context, scope);
    }
}
