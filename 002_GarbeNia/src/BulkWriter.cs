/*
 * Carries out the Oracle side of a bulk operation: it reads query results into a DataTable, runs
 * counted non-queries, and streams source rows through BulkCopyFactory into either the destination
 * table or a temporary table. Each command can be wrapped in before-and-after logging, gated by
 * ShouldUseStopwatchTiming. FillTable retries transient DbExceptions by calling itself with the
 * next attempt number. The overloads that take a connection fall back to the OperationContext's
 * ConnectionScope connection when given null.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class BulkWriter : OracleBulkOperationProvider
{
    public BulkWriter()
    {
        // Installs the provider-specific parameter helper on the base class when the writer is
        // constructed.
        SqlHelper = new ProviderParameterSetter();
    }

    public override DataTable FillTable(DbCommand dbCommand, BulkOperation bulkOperation, int retryAttempt = 0)
    {
        try
        {
            DataTable dataTable = new DataTable();

            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutingSqlCommand(dbCommand);
            // The adapter is disposed once Fill completes, but the filled DataTable does not
            // depend on it and is returned.
            using (var sqlDataAdapter = ProviderAdapterFactory.CreateDevartOracleAdapter())
            {
                sqlDataAdapter.SelectCommand = dbCommand;
                sqlDataAdapter.Fill(dataTable);
            }
            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutedSqlCommand(dbCommand, dataTable.Rows.Count + " rows");

            return dataTable;
        }
        catch (DbException ex)
        {
            // A retry happens only when the error is classed as transient and the operation allows
            // retries. The lambda re-enters FillTable with the attempt number supplied by the
            // retry helper.
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                return SchemaLoader.RetryOnTransientError(bulkOperation, retryAttempt, ex, (attempt) =>
                {
                    return FillTable(dbCommand, bulkOperation, attempt);
                });
            }
            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutedSqlCommandException(ex);
            // An error that is not retried is logged and rethrown with a bare throw, which keeps
            // the original stack trace.
            throw;
        }
    }

    public override int ExecuteCounted(DbCommand dbCommand, BulkOperation bulkOperation, int retryAttempt = 0)
    {
        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutingSqlCommand(dbCommand);
        // The provider's affected-row count is both returned and logged.
        int retval = dbCommand.ExecuteNonQuery();
        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutedSqlCommand(dbCommand, retval.ToString());
        return retval;
    }

    public override void BulkCopy(OperationContext mergeExecuteParameter)
    {
        // Uses the context's own connection and transaction.
        BulkCopy(mergeExecuteParameter, mergeExecuteParameter.ConnectionScope.Connection, mergeExecuteParameter.Transaction);
    }

    public override void BulkCopy(OperationContext mergeExecuteParameter, DbConnection dbConnection, DbTransaction dbTransaction)
    {
        BulkOperation bulkOperation = mergeExecuteParameter.BulkOperation;

        if (dbConnection == null)
        {
            dbConnection = mergeExecuteParameter.ConnectionScope.Connection;
        }

        // The reader projects Source through each mapping's Accessor in mapping order, so its
        // fields line up with the mapping array passed alongside it. The operation's cancellation
        // token is handed to the reader.
        BulkCopyFactory.LoadDevartOracle(dbConnection, bulkOperation.context.DestinationTableName, bulkOperation.context.ColumnMappings.ToArray(), mergeExecuteParameter.Source.ToDataReader(bulkOperation.context.ColumnMappings.Select(i => i.Accessor), mergeExecuteParameter.BulkOperation.CancellationToken));
    }

    public override void BulkDelete(OperationContext mergeExecuteParameter)
    {
        // The boolean result of the full overload is discarded.
        BulkDelete(mergeExecuteParameter, mergeExecuteParameter.ConnectionScope.Connection, mergeExecuteParameter.Transaction, 0);
    }

    public override bool BulkDelete(OperationContext mergeExecuteParameter, DbConnection dbConnection, DbTransaction dbTransaction, int retryAttempt = 0)
    {
        var bulkOperation = mergeExecuteParameter.BulkOperation;
        // A Delete action only needs the key columns to identify rows, while any other action
        // stages the full staging column set.
        var columns = bulkOperation.ActionType == BulkOperationActionType.Delete ? bulkOperation.context.PrimaryKeyColumns : bulkOperation.context.StagingColumns;

        if (dbConnection == null)
        {
            dbConnection = mergeExecuteParameter.ConnectionScope.Connection;
        }

        IDataReader dataReader = mergeExecuteParameter.Source.ToDataReader(columns.Select(i => i.Accessor), mergeExecuteParameter.BulkOperation.CancellationToken);
        // Rows are loaded into the context's temporary table, not the destination. The method
        // deletes nothing itself and returns true once the load finishes.
        BulkCopyFactory.LoadDevartOracle(dbConnection, mergeExecuteParameter.TemporaryTableName, columns.ToArray(), dataReader);

        return true;
    }

    public override DisposableConnectionBase CreateSessionContext(OperationContext i)
    {
        // Each session context is a new ReadyConnectionOpener bound to the operation.
        return new ReadyConnectionOpener(i.BulkOperation);
    }
}
