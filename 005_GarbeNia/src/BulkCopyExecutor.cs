/*
 * Moves bulk-operation rows to Oracle through BulkCopyBinder's loader call, and runs the side
 * queries and commands around it. Both the copy path and the delete path turn the context's row
 * iterator into a data reader, projected through column accessors, and pass it with a connection
 * and target table to the loader. ExecuteQuery and ExecuteCommand wrap plain ADO.NET execution in
 * optional logging, and only ExecuteQuery retries transient failures. Connection scopes come from
 * ResilientConnectionInitializer.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class BulkCopyExecutor : OracleBulkProvider3
{
    public BulkCopyExecutor()
    {
        this.CommandBuilder = new ParameterSetter();
    }

    public override void ApplyBulkCopy(BulkOperationContext context)
    {
        // Uses the context's own scope connection and active transaction.
        this.ApplyBulkCopy(context, context.ConnectionScope.Connection, context.ActiveTransaction);
    }

    public override void ApplyBulkCopy(BulkOperationContext context, DbConnection connection, DbTransaction transaction)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        // A null connection falls back to the context's scope connection, so callers may pass null
        // to mean the current one.
        if (connection == null)
        {
            connection = context.ConnectionScope.Connection;
        }

        // The reader is built from the iterator with one accessor per staging column, in the same
        // order as the column array, and it observes the operation's cancellation token. The
        // target is the destination table, not context.TableName as in ExecuteBulkDelete.
        BulkCopyBinder.WriteDevartLoader(
            connection,
            bulkOperation.Context.DestinationTableName,
            bulkOperation.Context.StagingColumns.ToArray(),
            context.Iterator.ToDataReader(bulkOperation.Context.StagingColumns.Select(x => x.Accessor), context.BulkOperation.CancellationToken));
    }

    public override DataTable ExecuteQuery(DbCommand command, BulkOperation bulkOperation, int retryCount = 0)
    {
        try
        {
            DataTable dataTable = new DataTable();

            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            using (DbDataAdapter adapter = DataAdapterFactory.CreateDevartOracleAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(dataTable);
            }

            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogExecutedCommand(command, dataTable.Rows.Count.ToString() + " rows");
            }

            return dataTable;
        }
        catch (DbException ex)
        {
            // Transient errors go to the retry helper only when the operation allows retries. The
            // lambda re-enters ExecuteQuery with the helper's next retry count, so on that path
            // the failure is not logged here.
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                return SqlServerMetadataProvider.HandleTransientRetry<DataTable>(bulkOperation, retryCount, ex, x => this.ExecuteQuery(command, bulkOperation, x));
            }

            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogFailedCommand(ex);
            }

            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    public override int ExecuteCommand(DbCommand command, BulkOperation bulkOperation, int retryCount = 0)
    {
        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        // There is no try/catch here, so exceptions from ExecuteNonQuery reach the caller with no
        // retry and no failure logging.
        int result = command.ExecuteNonQuery();

        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutedCommand(command, result.ToString());
        }

        return result;
    }

    public override void ExecuteBulkDelete(BulkOperationContext context)
    {
        this.ExecuteBulkDelete(context, context.ConnectionScope.Connection, context.ActiveTransaction, 0);
    }

    public override bool ExecuteBulkDelete(BulkOperationContext context, DbConnection connection, DbTransaction transaction, int retryCount = 0)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        // A Delete action loads only the delete-key columns, and any other action loads the full
        // staging column set.
        List<ColumnMapping2> columnMappings = bulkOperation.Action == BulkOperationActionType.Delete
            ? bulkOperation.Context.DeleteKeyMappings
            : bulkOperation.Context.StagingColumns;

        if (connection == null)
        {
            connection = context.ConnectionScope.Connection;
        }

        IDataReader reader = context.Iterator.ToDataReader(columnMappings.Select(x => x.Accessor), context.BulkOperation.CancellationToken);
        // Writes to context.TableName rather than to the destination table used by ApplyBulkCopy.
        BulkCopyBinder.WriteDevartLoader(connection, context.TableName, columnMappings.ToArray(), reader);
        return true;
    }

    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new ResilientConnectionInitializer(context.BulkOperation);
    }
}
