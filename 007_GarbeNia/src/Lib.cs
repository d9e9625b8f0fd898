/*
 * Plugs provider-specific executors into base provider types. Each composing class sets its writer
 * and reader (or helper) slots in its constructor, and several subclasses add nothing to their
 * base. The two bulk-copy executors unwrap the context's connection and, if there is one, its
 * transaction before calling the base BulkCopyCore or BulkInsertCore. They also wrap query and
 * non-query execution with optional logging and retry on transient DbException. The MySQL executor
 * fills a DataSet or DataTable from a data reader and logs a count, with no retry. Each retry
 * recurses through InvokeWithRetry with the same command object.
 */
using System.Data.Common;
using System.Data;
using GarbeNia;
using GarbeNia.Internal;
internal class BulkOperationExecutor2 : BulkCopyProvider
{
    public override void BulkCopy(BulkContext context)
    {
        var connection = ConnectionUnwrapper2.UnwrapConnection(context.ConnectionHandle.Connection);
        // A null transaction stays null and never reaches the unwrapper. A present one is
        // unwrapped so the core call gets the same layer as the unwrapped connection.
        var transaction = context.Transaction != null ? TransactionHelper.UnwrapGlimpseTransaction(context.Transaction) : null;
        BulkCopyCore(context, connection, transaction);
    }
    public override DataTable FetchDataTable(DbCommand command, BulkOperation operation, int retryAttempt = 0)
    {
        try
        {
            var dataSet = new DataSet();
            // Every log call checks IsLoggingEnabled first, so message building is skipped when
            // logging is off.
            if (operation.IsLoggingEnabled()) operation.LogCommandExecuting(command);
            // The SQL adapter is wrapped by the Glimpse adapter factory, and Fill runs through
            // that wrapper.
            var adapter = DataAdapterFactory.CreateGlimpseAdapter(DataAdapterFactory.CreateMicrosoftSqlAdapter(operation));
            try
            {
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
            }
            finally
            {
                // Disposal sits in finally so the adapter is released even when Fill throws. That
                // DbException then reaches the retry handler below.
                if (adapter != null) adapter.Dispose();
            }
            // The filled set may hold several tables; it goes with the current attempt number to
            // MergeResultTables, whose table is returned.
            return MergeResultTables(dataSet, command, operation, retryAttempt);
        }
        catch (DbException ex)
        {
            // Retries happen only for transient errors when RetryCount is positive.
            // InvokeWithRetry gets the current attempt and the exception and calls back with the
            // next attempt number. A non-transient error, or RetryCount 0, is logged and rethrown
            // by bare throw, keeping its stack.
            if (DbExceptionExtensions.IsTransientDbError(ex) && operation.RetryCount > 0)
                return SqlBulkProvider.InvokeWithRetry<DataTable>(operation, retryAttempt, ex, (nextAttempt) => FetchDataTable(command, operation, nextAttempt));
            if (operation.IsLoggingEnabled()) operation.LogError(ex);
            throw;
        }
    }
    public override int ExecuteNonQueryWithRetry(DbCommand command, BulkOperation operation, int retryAttempt = 0)
    {
        try
        {
            if (operation.IsLoggingEnabled()) operation.LogCommandExecuting(command);
            // Only DbException is caught, so other exceptions leave unlogged and are never
            // retried.
            var result = command.ExecuteNonQuery();
            // The logged result is the affected-row count as text, such as "3".
            if (operation.IsLoggingEnabled()) operation.LogCommandExecuted(command, result.ToString());
            return result;
        }
        catch (DbException ex)
        {
            if (DbExceptionExtensions.IsTransientDbError(ex) && operation.RetryCount > 0)
                return SqlBulkProvider.InvokeWithRetry<int>(operation, retryAttempt, ex, (nextAttempt) => ExecuteNonQueryWithRetry(command, operation, nextAttempt));
            if (operation.IsLoggingEnabled()) operation.LogError(ex);
            throw;
        }
    }
    public override void BulkInsert(BulkContext context)
    {
        var connection = ConnectionUnwrapper2.UnwrapConnection(context.ConnectionHandle.Connection);
        // Same null-guarded transaction unwrap as BulkCopy, before BulkInsertCore is called with a
        // fixed 0 as its last argument.
        var transaction = context.Transaction != null ? TransactionHelper.UnwrapGlimpseTransaction(context.Transaction) : null;
        BulkInsertCore(context, connection, transaction, 0);
    }
}
internal class DefaultExecutorOptions : TempTableBulkExecutor
{
}
internal class BulkExecutorFactory : SqlBulkProvider
{
    /// <summary>
    /// The reader slot gets DefaultExecutorOptions, which adds nothing to TempTableBulkExecutor.
    /// </summary>
    public BulkExecutorFactory()
    {
        BulkWriter = new BulkOperationExecutor2();
        BulkReader = new DefaultExecutorOptions();
    }
}
internal static class ConnectionUnwrapper
{
    public static DbConnection UnwrapConnection(DbConnection connection)
    {
        // Delegates to ConnectionUnwrapper2, so both unwrapper classes return the same result for
        // the same connection.
        return ConnectionUnwrapper2.UnwrapConnection(connection);
    }
}
internal class BatchSettings : BulkCommandExecutor2
{
    public BatchSettings()
    {
        // The helper slot must be set here because BatchSettings adds no other members to its
        // base.
        Helper = new ParameterBinder3();
    }
}
internal class BatchOptions : PlainBulkOperationRunner
{
}
internal class BatchContext : InformationSchemaProvider
{
    public BatchContext()
    {
        // Pairs the parameter-binding writer with a reader that adds nothing to
        // PlainBulkOperationRunner.
        Writer = new BatchSettings();
        Reader = new BatchOptions();
    }
}
internal class MySqlCommandExecutor : BulkSqlProvider
{
    public override DataSet RunDataSetQuery(DbCommand command, BulkOperation operation)
    {
        var dataSet = new DataSet();
        if (operation.IsLoggingEnabled()) operation.LogCommandExecuting(command);
        // The using block disposes the reader once Fill returns or throws, so it is closed before
        // the count is logged.
        using (var reader = command.ExecuteReader()) GarbeNia.MySqlDataAdapter.Fill(reader, dataSet);
        // The logged text is the table count, such as "2 tables". It comes after the reader is
        // closed.
        if (operation.IsLoggingEnabled()) operation.LogCommandExecuted(command, dataSet.Tables.Count + " tables");
        return dataSet;
    }
    public override DataTable RunDataTableQuery(DbCommand command, BulkOperation operation)
    {
        var table = new DataTable();
        if (operation.IsLoggingEnabled()) operation.LogCommandExecuting(command);
        using (var reader = command.ExecuteReader()) GarbeNia.MySqlDataAdapter.Fill(reader, table);
        // Logs the filled row count, such as "0 rows" for an empty result.
        if (operation.IsLoggingEnabled()) operation.LogCommandExecuted(command, table.Rows.Count + " rows");
        return table;
    }
    public override int RunNonQuery(DbCommand command, BulkOperation operation)
    {
        if (operation.IsLoggingEnabled()) operation.LogCommandExecuting(command);
        // There is no try/catch here, so failures propagate without an error log or retry.
        var result = command.ExecuteNonQuery();
        if (operation.IsLoggingEnabled()) operation.LogCommandExecuted(command, result.ToString());
        return result;
    }
}
internal class DefaultMySqlOptions : BulkOperationInvoker
{
}
internal class MySqlExecutorFactory : MySqlDialect
{
    public MySqlExecutorFactory()
    {
        // Only the writer slot gets custom behaviour; DefaultMySqlOptions adds nothing to
        // BulkOperationInvoker.
        ItemWriter = new MySqlCommandExecutor();
        ItemReader = new DefaultMySqlOptions();
    }
}
internal class CommandSettings : OracleBulkProvider
{
    public CommandSettings()
    {
        // The helper slot is the only thing CommandSettings changes on OracleBulkProvider.
        Helper = new CommandSettingsStore();
    }
}
internal class CommandOptions : BulkOperationRunner2
{
}
internal class CommandContext : OracleSchemaReader
{
    public CommandContext()
    {
        // Writer and reader are created fresh for each CommandContext instance.
        Writer = new CommandSettings();
        Reader = new CommandOptions();
    }
}
internal class ReaderSettings : ArrayBindWriter
{
    public ReaderSettings()
    {
        // ReaderSettings only sets the array-bind writer's helper.
        Helper = new ParameterBinding();
    }
}
internal class ReaderOptions : FallbackSchemaProvider
{
}
internal class ReaderContext : TableSchemaProvider
{
    public ReaderContext()
    {
        // Pairs the binding writer with a reader that adds nothing to FallbackSchemaProvider.
        Writer = new ReaderSettings();
        Reader = new ReaderOptions();
    }
}
/// <summary>
/// Same flow as BulkOperationExecutor2 but uses the ConnectionUnwrapper2 and TransactionHelper unwrappers for the connection and
/// transaction.
/// </summary>
internal class TypedBulkOperationExecutor : BulkCopyProvider
{
    public override void BulkCopy(BulkContext context)
    {
        var connection = ConnectionUnwrapper2.UnwrapConnection(context.ConnectionHandle.Connection);
        // Unlike BulkOperationExecutor2, the transaction goes through UnwrapProfiledTransaction
        // instead of UnwrapGlimpseTransaction.
        var transaction = context.Transaction != null ? TransactionHelper.UnwrapProfiledTransaction(context.Transaction) : null;
        BulkCopyCore(context, connection, transaction);
    }
    public override DataTable FetchDataTable(DbCommand command, BulkOperation operation, int retryAttempt = 0)
    {
        try
        {
            var dataSet = new DataSet();
            if (operation.IsLoggingEnabled()) operation.LogCommandExecuting(command);
            // The adapter is chosen by the command's runtime type name. A type whose name matches
            // "SqlCommand" uses the plain SQL adapter; any other command type gets that adapter
            // wrapped by the HibernatingRhinos factory.
            if (command.GetType().IsOfTypeName("SqlCommand"))
            {
                var sqlAdapter = DataAdapterFactory.CreateMicrosoftSqlAdapter(operation);
                try
                {
                    sqlAdapter.SelectCommand = command;
                    sqlAdapter.Fill(dataSet);
                }
                finally
                {
                    // Both branches dispose their adapter in finally, so a failed Fill still
                    // releases it before the retry check.
                    if (sqlAdapter != null) sqlAdapter.Dispose();
                }
            }
            else
            {
                var wrappedAdapter = DataAdapterFactory.CreateHibernatingRhinosAdapter(DataAdapterFactory.CreateMicrosoftSqlAdapter(operation));
                try
                {
                    wrappedAdapter.SelectCommand = command;
                    wrappedAdapter.Fill(dataSet);
                }
                finally
                {
                    if (wrappedAdapter != null) wrappedAdapter.Dispose();
                }
            }
            // Both adapter branches lead here, so merging and retry behave alike whichever adapter
            // ran.
            return MergeResultTables(dataSet, command, operation, retryAttempt);
        }
        catch (DbException ex)
        {
            // The retry rule matches BulkOperationExecutor2: retry only when the error is
            // transient and RetryCount is positive; otherwise log and rethrow.
            if (DbExceptionExtensions.IsTransientDbError(ex) && operation.RetryCount > 0)
                return SqlBulkProvider.InvokeWithRetry<DataTable>(operation, retryAttempt, ex, (nextAttempt) => FetchDataTable(command, operation, nextAttempt));
            if (operation.IsLoggingEnabled()) operation.LogError(ex);
            throw;
        }
    }
    public override int ExecuteNonQueryWithRetry(DbCommand command, BulkOperation operation, int retryAttempt = 0)
    {
        try
        {
            if (operation.IsLoggingEnabled()) operation.LogCommandExecuting(command);
            var result = command.ExecuteNonQuery();
            if (operation.IsLoggingEnabled()) operation.LogCommandExecuted(command, result.ToString());
            return result;
        }
        catch (DbException ex)
        {
            if (DbExceptionExtensions.IsTransientDbError(ex) && operation.RetryCount > 0)
                return SqlBulkProvider.InvokeWithRetry<int>(operation, retryAttempt, ex, (nextAttempt) => ExecuteNonQueryWithRetry(command, operation, nextAttempt));
            if (operation.IsLoggingEnabled()) operation.LogError(ex);
            throw;
        }
    }
    public override void BulkInsert(BulkContext context)
    {
        var connection = ConnectionUnwrapper2.UnwrapConnection(context.ConnectionHandle.Connection);
        // The null guard keeps a missing transaction null; the profiled unwrap is used only when
        // one exists.
        var transaction = context.Transaction != null ? TransactionHelper.UnwrapProfiledTransaction(context.Transaction) : null;
        BulkInsertCore(context, connection, transaction, 0);
    }
}
internal class OracleDefaultOptions : TempTableBulkExecutor
{
}
internal class OracleExecutorFactory : SqlBulkProvider
{
    public OracleExecutorFactory()
    {
        // This is the only composing class in the file that uses TypedBulkOperationExecutor, and
        // its reader adds nothing to TempTableBulkExecutor.
        BulkWriter = new TypedBulkOperationExecutor();
        BulkReader = new OracleDefaultOptions();
    }
}
internal static class OracleConnectionUnwrapper
{
    /// <summary>
    /// Uses the ConnectionUnwrapper2 unwrapper, matching TypedBulkOperationExecutor rather than ConnectionUnwrapper.
    /// </summary>
    public static DbConnection UnwrapConnection(DbConnection connection)
    {
        return ConnectionUnwrapper2.UnwrapConnection(connection);
    }
}
