using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// Provides methods for bulk database operations using the provider's Oracle bulk loader.
/// </summary>
internal class FlowHelper : OracleBulkSynchronizer
{
	#region Shared

    /// <summary>Saves the rows using the context's database ADO.NET connection.</summary>
    /// <param name="args">The bulk database arguments.</param>
    public override void SaveRows(BulkContext args)
    {
        SaveRows(args, args.Context.Database.Connection, args.Transaction);
    }

    /// <summary>Saves the rows using the specified database ADO.NET connection.</summary>
    /// <param name="args">The bulk database arguments.</param>
    /// <param name="connection">The database connection.</param>
    /// <param name="transaction">The database transaction.</param>
    public override void SaveRows(BulkContext args, DbConnection connection, DbTransaction transaction)
    {
        var operation = args.Operation;

        // A null connection falls back to the context's connection, so callers may pass null to
        // mean the default.
        if (connection == null) connection = args.Context.Database.Connection;

        ProviderBulkCopyHelper.WriteDevartOracleLoader(
            connection,
            operation.Context.TargetName,
            operation.Context.SizedColumns.ToArray(),
            args.DataSource.ToDataReader(operation.Context.SizedColumns.Select(x => x.Reference), args.Operation.CancellationToken));
    }

	/// <summary>Executes a database command and returns the resulting data table.</summary>
	/// <param name="cmd">The database command.</param>
	/// <param name="operation">The bulk operation.</param>
	/// <param name="currentRetryCount">The current retry count.</param>
	/// <returns>The resulting data table.</returns>
	public override DataTable ReadTable(DbCommand cmd, BulkOperation operation, int currentRetryCount = 0)
    {
        try
        {
            var data = new DataTable();

            if (operation.IsLoggingEnabled()) operation.LogCommandExecuting(cmd);

            using (DbDataAdapter da = DataAdapterFactory.CreateDevartOracleAdapter())
            {
                da.SelectCommand = cmd;
                da.Fill(data);
            }

            // Logging is checked again after the fill, so the row count is only built when it will
            // be written.
            if (operation.IsLoggingEnabled()) operation.LogCommandExecuted(cmd, data.Rows.Count + " rows");

            return data;
        }
        catch (DbException ex)
        {
            // Only transient errors are retried, and only when the operation allows retries; any
            // other DbException is logged and rethrown unchanged.
            if (DbExceptionExtensions.IsTransientDbError(ex) && operation.RetryCount > 0)
            {
                // Each retry calls ReadTable again with the count handed back by InvokeWithRetry,
                // so the retry limit and any delay are governed there rather than here.
                return SqlBulkProvider.InvokeWithRetry<DataTable>(operation, currentRetryCount, ex, r => ReadTable(cmd, operation, r));
            }

            if (operation.IsLoggingEnabled()) operation.LogError(ex);

            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>Executes a database command without returning a result.</summary>
    /// <param name="cmd">The database command.</param>
    /// <param name="operation">The bulk operation.</param>
    /// <param name="currentRetryCount">The current retry count.</param>
    /// <returns>Number of rows affected.</returns>
    public override int ExecuteCommand(DbCommand cmd, BulkOperation operation, int currentRetryCount = 0)
    {
        if (operation.IsLoggingEnabled()) operation.LogCommandExecuting(cmd);

        // Unlike ReadTable, this method never retries and lets any database error reach the
        // caller.
        var result = cmd.ExecuteNonQuery();

        if (operation.IsLoggingEnabled()) operation.LogCommandExecuted(cmd, result.ToString());

        return result;
    }

	#endregion

	#region Sync

	/// <summary>Deletes the rows using the context's database connection.</summary>
	/// <param name="args">The bulk database arguments.</param>
	public override void DeleteRows(BulkContext args)
    {
        DeleteRowsWithConnection(args, args.Context.Database.Connection, args.Transaction, 0);
    }

    /// <summary>Deletes the rows using the specified database connection.</summary>
    /// <param name="args">The bulk database arguments.</param>
    /// <param name="connection">The database connection.</param>
    /// <param name="transaction">The database transaction.</param>
    /// <param name="currentRetryCount">The current retry count.</param>
    public override bool DeleteRowsWithConnection(BulkContext args, DbConnection connection, DbTransaction transaction, int currentRetryCount = 0)
    {
        var operation = args.Operation;
        // A plain delete loads only the columns needed to find the rows, while other action types
        // load the merge columns.
        var columnMappings = operation.ActionType == BulkOperationActionType.Delete ? operation.Context.ReorderedColumns : operation.Context.AddedColumns;

        if (connection == null) connection = args.Context.Database.Connection;

        var dataReader = args.DataSource.ToDataReader(columnMappings.Select(x => x.Reference), args.Operation.CancellationToken);

        // Rows go to the temporary table named by TableNameTmp, not to the target table. The
        // method always returns true once the loader returns, because any failure surfaces as an
        // exception.
        ProviderBulkCopyHelper.WriteDevartOracleLoader(connection, args.TemporaryTableName, columnMappings.ToArray(), dataReader);

        return true;
    }

    #endregion

	/// <summary>Initializes a new instance of the <see cref="FlowHelper"/> class.</summary>
    public FlowHelper()
    {
        Statements = new ParameterBinder4();
    }

	/// <summary>Creates the connection handle used by the bulk operation.</summary>
	/// <returns>A new connection handle.</returns>
	public override ConnectionHolder CreateConnectionHandle(BulkContext args)
    {
        // Each bulk operation gets its own connection handle.
        return new ManagedConnectionOpener(args.Operation);
    }
}
