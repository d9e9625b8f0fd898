/*
 * Runs a BulkOperation's bulk copies and commands on an unwrapped profiled connection. The copy
 * entry points unwrap the connection and any transaction with UnwrapProfiled before calling
 * inherited copy routines. FetchDataTable picks its adapter from the command's runtime type, and
 * both command methods call themselves again through SchemaLoader.RetryOnTransientError on
 * transient DbException while op.RetryCount is positive.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Provides Sql Server commands for executing a <see cref="GarbeNia.BulkOperation"/> for Inserting, Updating or Deleting entities.
/// </summary>
internal class OleDbBulkExecutor : BulkOperationProvider
{
    /// <summary>
    /// Copies rows through the inherited ExecuteBulkCopy, with no retry counter, unlike
    /// BulkCopyToTable.
    /// </summary>
    public override void ExecuteInsert(OperationContext context)
    {
        DbConnection connection = ConnectionBuilder.UnwrapProfiledConnection(context.ConnectionScope.Connection);
        // Transactions go through UnwrapProfiled here; only a non-null transaction is unwrapped,
        // otherwise null is passed on.
        DbTransaction transaction = context.Transaction != null ? TransactionUnwrapper.UnwrapProfiled(context.Transaction) : null;
        ExecuteBulkCopy(context, connection, transaction);
    }

    public override void BulkCopyToTable(OperationContext context)
    {
        DbConnection connection = ConnectionBuilder.UnwrapProfiledConnection(context.ConnectionScope.Connection);
        DbTransaction transaction = context.Transaction != null ? TransactionUnwrapper.UnwrapProfiled(context.Transaction) : null;
        // Starts the attempt count at zero for BulkCopyWithRetry.
        BulkCopyWithRetry(context, connection, transaction, 0);
    }

    #region InternalExecute

    #region Internal Execute DataTable

    /// <summary>
    /// Runs the command against the database.
    /// </summary>
    /// <returns>The result set returned by the database.</returns>
    public override DataTable FetchDataTable(DbCommand command, BulkOperation op, int retryAttempt = 0)
    {
        try
        {
            DataSet dataSet = new DataSet();

            if (op.ShouldUseStopwatchTiming())
                op.Log_AddLogExecutingSqlCommand(command);

            // Example: a command whose type IsOfTypeName matches to SqlCommand is filled by the
            // plain SqlClient adapter; any other command type gets that adapter wrapped by
            // CreateHibernatingProfiledAdapter.
            if (CoreExtensions.IsOfTypeName(command.GetType(), "SqlCommand"))
            {
                // Each branch disposes its outer adapter through using once Fill returns.
                using (DbDataAdapter adapter = ProviderAdapterFactory.CreateSqlClientAdapter(op))
                {
                    adapter.SelectCommand = command;
                    adapter.Fill(dataSet);
                }
            }
            else
            {
                using (DbDataAdapter adapter = ProviderAdapterFactory.CreateHibernatingProfiledAdapter(ProviderAdapterFactory.CreateSqlClientAdapter(op)))
                {
                    adapter.SelectCommand = command;
                    adapter.Fill(dataSet);
                }
            }

            // MergeResultTables receives the filled DataSet and the current attempt and produces
            // the returned table.
            return MergeResultTables(dataSet, command, op, retryAttempt);
        }
        catch (DbException ex)
        {
            // The lambda re-enters this method with the attempt number RetryOnTransientError
            // supplies, so the same command and operation are retried.
            if (DbExceptionExtensions.IsTransientError(ex) && op.RetryCount > 0)
                return SchemaLoader.RetryOnTransientError<DataTable>(op, retryAttempt, ex, retry => FetchDataTable(command, op, retry));

            // Reached for non-transient errors, or when RetryCount is zero or less; timing logs
            // record the exception only when ShouldUseStopwatchTiming is true.
            if (op.ShouldUseStopwatchTiming())
                op.Log_AddLogExecutedSqlCommandException(ex);

            // The bare throw keeps the original stack for callers.
            throw;
        }
    }
    #endregion Internal Execute DataTable

    #region Internal Execute NonQuery

    public override int ExecuteCommandWithRetry(DbCommand command, BulkOperation op, int retryAttempt = 0)
    {
        try
        {
            if (op.ShouldUseStopwatchTiming())
                op.Log_AddLogExecutingSqlCommand(command);

            // Rows-affected count is both logged, when timing is on, and returned to the caller.
            var rowsAffected = command.ExecuteNonQuery();

            if (op.ShouldUseStopwatchTiming())
                op.Log_AddLogExecutedSqlCommand(command, rowsAffected.ToString());

            return rowsAffected;
        }
        catch (DbException ex)
        {
            // Same retry rule as FetchDataTable, re-entering with the attempt number
            // RetryOnTransientError supplies.
            if (DbExceptionExtensions.IsTransientError(ex) && op.RetryCount > 0)
                return SchemaLoader.RetryOnTransientError<int>(op, retryAttempt, ex, retry => ExecuteCommandWithRetry(command, op, retry));

            if (op.ShouldUseStopwatchTiming())
                op.Log_AddLogExecutedSqlCommandException(ex);

            throw;
        }
    }
    #endregion Internal Execute NonQuery

    #endregion InternalExecute
}
