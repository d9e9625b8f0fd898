/*
 * Supplies the bulk-copy, query and command hooks for a SQL bulk provider, plus a helper that
 * rewrites merge formulas. BulkCopy and BulkInsert unwrap the operation's connection and any
 * transaction, then hand off to the base core routines. FetchDataTable and
 * ExecuteNonQueryWithRetry log the command and execute it. On a transient DbException with a
 * positive RetryCount, they call themselves again through InvokeWithRetry with the next attempt
 * number. The factory sets this executor as the writer and an empty TempTableBulkExecutor subclass
 * as the reader.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Plus;
using Z.EntityFramework.Extensions;

internal class BulkOperationExecutor : BulkCopyProvider
{
    public override void BulkCopy(BulkContext context)
    {
        // The connection is unwrapped before the core copy runs. When the context has no
        // transaction, null is passed instead of a wrapped one.
        DbConnection connection = ConnectionUnwrapper2.UnwrapConnection(context.Operation.Connection);
        DbTransaction transaction = context.Transaction != null ? TransactionHelper.GetWrappedTransaction(context.Transaction) : null;
        BulkCopyCore(context, connection, transaction);
    }

    public override DataTable FetchDataTable(DbCommand command, BulkOperation operation, int retryAttempt = 0)
    {
        DataTable table;
        try
        {
            var dataSet = new DataSet();

            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuting(command);
            }

            // The profiler is read by reflection from a non-public instance field named _profiler
            // on the connection's runtime type. If the command has no connection or that type has
            // no such field, the profiler stays null and is passed on as null.
            object profiler = null;
            if (command.Connection != null)
            {
                FieldInfo profilerField = command.Connection.GetType().GetField("_profiler", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (profilerField != null)
                {
                    profiler = profilerField.GetValue(command.Connection);
                }
            }

            using (DbDataAdapter adapter = DataAdapterFactory.CreateProfiledAdapter(DataAdapterFactory.CreateMicrosoftSqlAdapter(operation), profiler))
            {
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
            }

            // Fill can produce several tables in the dataset. MergeResultTables combines them into
            // one result and also receives the current retry attempt.
            table = MergeResultTables(dataSet, command, operation, retryAttempt);
        }
        catch (DbException ex)
        {
            // Only transient errors with a positive RetryCount are retried. Each retry runs this
            // whole method again, so logging and the profiler lookup repeat. Any other error is
            // logged when logging is on, then rethrown by the bare throw with its original stack
            // trace.
            if (DbExceptionExtensions.IsTransientDbError(ex) && operation.RetryCount > 0)
            {
                return SqlBulkProvider.InvokeWithRetry<DataTable>(operation, retryAttempt, ex, attempt => FetchDataTable(command, operation, attempt));
            }

            if (operation.IsLoggingEnabled())
            {
                operation.LogError(ex);
            }

            throw;
        }

        return table;
    }

    public override int ExecuteNonQueryWithRetry(DbCommand command, BulkOperation operation, int retryAttempt = 0)
    {
        int result;
        try
        {
            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuting(command);
            }

            int affectedRows = command.ExecuteNonQuery();

            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuted(command, affectedRows.ToString());
            }

            result = affectedRows;
        }
        catch (DbException ex)
        {
            // Same retry rule as FetchDataTable: the lambda re-enters this method with the attempt
            // number that InvokeWithRetry supplies.
            if (DbExceptionExtensions.IsTransientDbError(ex) && operation.RetryCount > 0)
            {
                return SqlBulkProvider.InvokeWithRetry<int>(operation, retryAttempt, ex, attempt => ExecuteNonQueryWithRetry(command, operation, attempt));
            }

            if (operation.IsLoggingEnabled())
            {
                operation.LogError(ex);
            }

            throw;
        }

        return result;
    }

    public override void BulkInsert(BulkContext context)
    {
        DbConnection connection = ConnectionUnwrapper2.UnwrapConnection(context.Operation.Connection);
        DbTransaction transaction = context.Transaction != null ? TransactionHelper.GetWrappedTransaction(context.Transaction) : null;
        BulkInsertCore(context, connection, transaction, 0);
    }
}

/// <summary>
/// Adds no members, so all reader behaviour comes from TempTableBulkExecutor.
/// </summary>
internal class DefaultBulkContext : TempTableBulkExecutor
{
}

internal class BulkOperationFactory : SqlBulkProvider
{
    public BulkOperationFactory()
    {
        BulkWriter = new BulkOperationExecutor();
        BulkReader = new DefaultBulkContext();
    }
}

internal class StagingFormulaResolver
{
    internal static string ResolveStagingFormula(string formula, string columnName, string replacement)
    {
        string result = formula;

        // These lines cover dotted, bracketed and double-quoted spellings of the staging prefix,
        // each also in lowercase with a lowercased column. Most of them strip quotes from
        // columnName first, while the later ones keep columnName as given, so a quoted column name
        // is matched either way.
        result = result.Replace("StagingTable." + columnName.Replace("\"", ""), replacement);
        result = result.Replace("[StagingTable]." + columnName.Replace("\"", ""), replacement);
        result = result.Replace("[StagingTable].[" + columnName.Replace("\"", "") + "]", replacement);
        result = result.Replace("StagingTable.[" + columnName.Replace("\"", "") + "]", replacement);
        result = result.Replace("stagingtable." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("[stagingtable]." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("[stagingtable].[" + columnName.Replace("\"", "").ToLowerInvariant() + "]", replacement);
        result = result.Replace("stagingtable.[" + columnName.Replace("\"", "").ToLowerInvariant() + "]", replacement);
        result = result.Replace("\"StagingTable\"." + columnName.Replace("\"", ""), replacement);
        result = result.Replace("\"StagingTable\"." + columnName, replacement);
        result = result.Replace("StagingTable." + columnName, replacement);
        result = result.Replace("\"stagingtable\"." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("\"stagingtable\"." + columnName.ToLowerInvariant(), replacement);
        result = result.Replace("stagingtable." + columnName.ToLowerInvariant(), replacement);

        // Destination prefixes are removed entirely, leaving bare column names that point at the
        // destination side.
        result = result.Replace("[DestinationTable].", "");
        result = result.Replace("\"DestinationTable\".", "");
        result = result.Replace("DestinationTable.", "");
        result = result.Replace("[destinationtable].", "");
        result = result.Replace("\"destinationtable\".", "");
        result = result.Replace("destinationtable.", "");

        // The check ignores case, so any leftover reference throws. This includes a staging column
        // other than columnName, such as "StagingTable.Price" when the column is "Qty", or a
        // mixed-case spelling like "Stagingtable.Qty".
        if (result.ToLowerInvariant().Contains("stagingtable") || result.ToLowerInvariant().Contains("destinationtable"))
        {
            throw new Exception("The current formula is invalid. Make sure to use the name `StagingTable` and `DestinationTable` (case sensitive)." + ExceptionMessage.PleaseReportTheIssue3());
        }

        return result;
    }
}
