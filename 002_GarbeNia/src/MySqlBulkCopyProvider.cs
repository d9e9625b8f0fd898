/*
 * Writes rows to a MySQL table through MySqlConnector's MySqlBulkCopy, which BulkCopyFactory
 * creates and configures dynamically, and runs SQL commands for the base processor. OnNoneAction
 * forwards to Write, which uses the context's scoped connection and transaction. OnActionFailed
 * opens a ConnectionInitializer session only to release locks. Each Execute* method adds executing
 * and executed log entries around its command when stopwatch timing is on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

internal class MySqlBulkCopyProvider : MySqlBulkProcessor
{
    public MySqlBulkCopyProvider()
    {
        // Parameter values get their types from the MySqlConnector DbType setter.
        CommandBuilder = new ParameterBinder();
    }

    public override DisposableConnectionBase CreateSessionContext(OperationContext context)
    {
        // Sessions wrap the bulk operation's connection through ConnectionInitializer, and
        // OnActionFailed uses one of these to release locks.
        return new ConnectionInitializer(context.BulkOperation);
    }

    public virtual void Write(OperationContext context)
    {
        ExecuteBulkCopy(context, context.ConnectionScope.Connection, context.Transaction);
    }

    public void ExecuteBulkCopy(OperationContext context, DbConnection connection, DbTransaction transaction)
    {
        // A null connection falls back to the context's scoped connection, while the transaction
        // argument is used as given, even if it is null.
        if (connection is null)
        {
            connection = context.ConnectionScope.Connection;
        }

        // MySqlBulkCopy
        dynamic bulkCopy = BulkCopyFactory.CreateMySqlBulkCopy(context.BulkOperation, connection, transaction);
        // bulkCopy is dynamic, so these assignments are resolved at run time, and a missing member
        // throws only when this line runs.
        bulkCopy.BulkCopyTimeout = context.BulkOperation.context.CommandTimeout;
        bulkCopy.DestinationTableName = context.BulkOperation.context.DestinationTableName;

        // Add mapping
        List<ColumnMapping2> columns = context.BulkOperation.IsKeepIdentity
            ? context.BulkOperation.context.InsertColumnsWithIdentity
            : context.BulkOperation.context.InsertColumns;

        // The mapping index is the column's position in the list, so the third insert column maps
        // source ordinal 2 to its DestinationColumn.Name, the same position it has in the reader
        // built below from the same list.
        for (int index = 0; index < columns.Count; index++)
        {
            var column = columns[index];

            connection.GetType().Assembly.GetType("MySqlConnector.MySqlBulkCopyColumnMapping");

            BulkCopyFactory.NewMySqlConnectionAddColumnMapping(
                    context.BulkOperation,
                    connection,
                    bulkCopy,
                    index,
                    column.DestinationColumn.Name,
                    null);
        }

        // Notify
        if (context.BulkOperation.BatchDelayInterval > 0)
        {
            // NotifyAfter is set only when a batch delay is configured, and it uses BatchSize as
            // the row interval.
            bulkCopy.NotifyAfter = context.BulkOperation.context.BatchSize;
        }

        // Log
        if (context.BulkOperation.ShouldUseStopwatchTiming())
        {
            // These logging hooks bracket WriteToServer and receive the bulk copy object before
            // and after the write.
            context.BulkOperation.CheckInternalExecutionPerforming(bulkCopy);
        }

        // The reader exposes columns in the same order as the mappings and observes the
        // operation's cancellation token.
        IDataReader dataReader = context.Source.ToDataReader(columns.Select(x => x.Accessor), context.BulkOperation.CancellationToken);

        try
        {
            // Execute
            bulkCopy.WriteToServer(dataReader);
        }
        catch (NotSupportedException)
        {
            // A NotSupportedException propagates unchanged instead of being wrapped.
            throw;
        }
        catch (Exception ex)
        {
            // MySQL error 3948 is also rethrown with its original type and number, and every other
            // exception is wrapped with the original kept as InnerException.
            if (ex is DbException mySqlEx && CoreExtensions.IsMySqlException(mySqlEx) && CoreExtensions.GetMySqlErrorNumber(mySqlEx) == 3948)
            {
                throw;
            }
            throw new Exception("Oops! A general error occurred when trying to use 'MySqlBulkCopy' on the destination table. See the inner exception:", ex);
        }

        if (context.BulkOperation.ShouldUseStopwatchTiming())
        {
            context.BulkOperation.CheckInternalExecutionPerformed(bulkCopy);
        }
    }

    public override DataSet ExecuteDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        // The command's reader fills this DataSet, and the executed log entry records how many
        // tables it holds.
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
        // This follows the same flow as ExecuteDataSet, but the log records the row count instead.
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

        // The affected-row count from ExecuteNonQuery is both returned and written to the log.
        var result = command.ExecuteNonQuery();

        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutedSqlCommand(command, result.ToString());
        }

        return result;
    }

    public override void OnNoneAction(OperationContext context)
    {
        Write(context);
    }

    public override void OnActionFailed(OperationContext context)
    {
        // A fresh session is created and disposed only to release the locks held for this context.
        using (DisposableConnectionBase connection = CreateSessionContext(context))
        {
            ReleaseLocks(context, connection);
        }
    }
}
