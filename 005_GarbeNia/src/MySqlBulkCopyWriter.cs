/*
 * Writes each operation context to MySQL through a MySqlBulkCopy object bound at run time with
 * dynamic, and runs the plain commands and data-adapter fills the bulk operation needs.
 * OnItemDefault calls WriteTo, which calls ExecuteBulkCopy with the context's scope connection and
 * active transaction. OnItemFinished opens a fresh ConnectionInitializer scope only to release
 * locks. Each command helper writes an executing log entry before its work and an executed entry
 * after it when IsStopwatchRequired is true.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

internal class MySqlBulkCopyWriter : MySqlBulkOperationProvider2
{
    public MySqlBulkCopyWriter()
    {
        // Statements built for this writer bind parameter types through MySqlParameterSetup.
        StatementBuilder = new MySqlParameterSetup();
    }

    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new ConnectionInitializer(context.BulkOperation);
    }

    public virtual void WriteTo(BulkOperationContext context)
    {
        ExecuteBulkCopy(context, context.ConnectionScope.Connection, context.ActiveTransaction);
    }

    public void ExecuteBulkCopy(BulkOperationContext context, DbConnection connection, DbTransaction transaction)
    {
        int i;
        BulkOperation bulkOperation = context.BulkOperation;

        // This is a fallback for callers that pass no connection; WriteTo always passes the scope
        // connection.
        if (connection is null)
            connection = context.ConnectionScope.Connection;

        // dynamic lets the property sets and the WriteToServer call below resolve at run time
        // against whatever object the binder returns.
        var block1 = ((dynamic)BulkCopyBinder.CreateMySqlBulkCopy(bulkOperation, connection, transaction));
        block1.BulkCopyTimeout = bulkOperation.Context.BatchTimeout;
        block1.DestinationTableName = bulkOperation.Context.DestinationTableName;
        // A plain insert copies the insert columns straight into the table and other operations
        // copy the staging columns; the mapping index i is the ordinal in the reader built below,
        // so both must use the same list in the same order.
        var columnMappingList = !context.BulkOperation.IsBulkInsert ? bulkOperation.Context.StagingColumns : bulkOperation.InsertKeepIdentity ? bulkOperation.Context.InsertColumnsWithIdentity : bulkOperation.Context.InsertColumns;
        // Each mapping pairs reader ordinal i with a destination column name; for example, a list
        // of Id, Name maps 0 to Id and 1 to Name.
        for (i = 0; i < columnMappingList.Count; i++)
        {
            var cp = columnMappingList[i];
            BulkCopyBinder.NewMySqlConnectionAddColumnMapping(bulkOperation, connection, block1, i, cp.DestinationColumn.Name, null);
        }
        // Progress notification is set up only when a batch delay is set, and it fires once per
        // BatchSize rows.
        if (bulkOperation.BatchDelayInterval > 0)
            block1.NotifyAfter = bulkOperation.Context.BatchSize;

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.Log_AddLogExecutingBulkCopy(block1);

        IDataReader reader = null;

        // Select is lazy, but the accessors are taken in the same order as the mappings above.
        var list = columnMappingList.Select(x => x.Accessor);
        reader = context.Iterator.ToDataReader(list, context.BulkOperation.CancellationToken);

        try
        {
            block1.WriteToServer(reader);
        }
        catch (NotSupportedException)
        {
            // This exception is rethrown unchanged so callers can catch it by its type.
            throw;
        }
        catch (Exception ex)
        {
            // A MySQL error with number 3948 also passes through unwrapped; every other failure is
            // wrapped, with the original as the inner exception.
            DbException exceptionAs = ex as DbException;
            if (exceptionAs != null)
                if (CoreExtensions.IsMySqlException(exceptionAs))
                    if (CoreExtensions.GetMySqlErrorNumber(exceptionAs) == 3948)
                        throw;

            throw new Exception("Oops! A general error occurred when trying to use 'MySqlBulkCopy' on the destination table. See the inner exception:", ex);
        }

        // This point is reached only when WriteToServer returns normally.
        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.Log_AddLogExecutedBulkCopy(block1);
    }

    public override DataSet FillDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        DataSet result = new DataSet();

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutingCommand(command);

        // The adapter is disposed after Fill, but the command stays with the caller.
        using (var adapter = DataAdapterFactory.CreateMySqlConnectorAdapter())
        {
            adapter.SelectCommand = command;
            adapter.Fill(result);
        }

        // The executed entry reports how many tables were filled, for example "2 tables".
        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutedCommand(command, result.Tables.Count.ToString() + " tables");

        return result;
    }

    public override DataTable FillDataTable(DbCommand command, BulkOperation bulkOperation)
    {
        DataTable result = new DataTable();

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutingCommand(command);

        using (var adapter = DataAdapterFactory.CreateMySqlConnectorAdapter())
        {
            adapter.SelectCommand = command;
            adapter.Fill(result);
        }

        // Here the count is of rows, for example "15 rows".
        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutedCommand(command, result.Rows.Count.ToString() + " rows");

        return result;
    }

    public override int ExecuteCommand(DbCommand command, BulkOperation bulkOperation)
    {
        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutingCommand(command);

        // The count is whatever ExecuteNonQuery reports; it is logged as text and then returned.
        int result = command.ExecuteNonQuery();

        if (bulkOperation.IsStopwatchRequired())
            bulkOperation.LogExecutedCommand(command, result.ToString());

        return result;
    }

    public override void OnItemDefault(BulkOperationContext context)
    {
        WriteTo(context);
    }

    public override void OnItemFinished(BulkOperationContext context)
    {
        // The scope is disposed as soon as ReleaseLocks returns, even if it throws.
        using (var scope = CreateConnectionScope(context))
            ReleaseLocks(context, scope);
    }
}
