/*
 * Runs bulk copies, non-query commands and data-table loads for a bulk operation on top of
 * SqlServerBulkProvider. The two bulk entry points pass the context's connection and any active
 * transaction through unwrapping helpers, then hand them to the inherited copy routines. The two
 * command methods log through the operation only when IsStopwatchRequired is true. On a transient
 * DbException with RetryCount above zero, they delegate to HandleTransientRetry with a lambda that
 * re-enters the same method at the attempt index the helper supplies.
 */
using System.Data;
using System.Data.Common;
using System.Reflection;
using GarbeNia;

internal class BulkDbExecutor : SqlServerBulkProvider
{
    public override void ExecuteBulkInsert(BulkOperationContext context)
    {
        // A null ActiveTransaction stays null; otherwise the copy receives whatever
        // TransactionUnwrapper returns for it.
        var connection = ConnectionFactory.UnwrapWrappedConnection(context.ConnectionScope.Connection);
        var transaction = context.ActiveTransaction == null ? null : TransactionUnwrapper.GetWrappedTransaction(context.ActiveTransaction);

        BulkCopyToServer(context, connection, transaction);
    }

    public override DataTable LoadDataTable(DbCommand command, BulkOperation operation, int i = 0)
    {
        try
        {
            var ds = new DataSet();

            if (operation.IsStopwatchRequired())
                operation.LogExecutingCommand(command);

            // The profiler stays null when the command has no connection or the connection's type
            // has no non-public instance field named _profiler, and the adapter is still wrapped
            // with that null.
            object profiler = null;
            if (command.Connection != null)
            {
                var fi = command.Connection.GetType().GetField("_profiler", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                if (fi != null)
                    profiler = fi.GetValue(command.Connection);
            }

            using (var dataAdapter = DataAdapterFactory.WrapWithMiniProfiler(DataAdapterFactory.CreateSqlAdapter(operation), profiler))
            {
                dataAdapter.SelectCommand = command;
                dataAdapter.Fill(ds);
            }

            // MergeDataTables builds the returned table from every table the fill produced,
            // together with the command, the operation and the attempt index.
            return MergeDataTables(ds, command, operation, i);
        }
        catch (DbException e)
        {
            if (DbExceptionExtensions.IsTransientError(e) && operation.RetryCount > 0)
            {
                // The same command object is re-executed on each attempt, and the attempt index
                // comes from the helper rather than from i.
                return SqlServerMetadataProvider.HandleTransientRetry<DataTable>(operation, i, e, x => LoadDataTable(command, operation, x));
            }

            if (operation.IsStopwatchRequired())
                operation.LogFailedCommand(e);
            // A bare throw rethrows the non-transient failure, or one with no retries left, with
            // its original stack.
            throw;
        }
    }

    public override int ExecuteNonQuery(DbCommand command, BulkOperation operation, int i = 0)
    {
        int num;

        try
        {
            if (operation.IsStopwatchRequired())
                operation.LogExecutingCommand(command);

            // The affected-row count is logged as text and returned unchanged.
            num = command.ExecuteNonQuery();

            if (operation.IsStopwatchRequired())
                operation.LogExecutedCommand(command, num.ToString());
        }
        catch (DbException e)
        {
            if (DbExceptionExtensions.IsTransientError(e) && operation.RetryCount > 0)
            {
                return SqlServerMetadataProvider.HandleTransientRetry<int>(operation, i, e, x => ExecuteNonQuery(command, operation, x));
            }

            if (operation.IsStopwatchRequired())
                operation.LogFailedCommand(e);
            throw;
        }

        return num;
    }

    public override void ExecuteBulkCopyOnce(BulkOperationContext context)
    {
        var connection = ConnectionFactory.UnwrapWrappedConnection(context.ConnectionScope.Connection);
        var transaction = context.ActiveTransaction == null ? null : TransactionUnwrapper.GetWrappedTransaction(context.ActiveTransaction);

        // Makes a single copy attempt with the attempt index set to 0.
        TryBulkCopy(context, connection, transaction, 0);
    }
}
