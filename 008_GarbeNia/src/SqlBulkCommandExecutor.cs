/*
 * A SQL Server bulk executor that resolves connections with UnwrapInnerConnectionOrInner and
 * transactions with TransactionHelper.mlu, then passes bulk copies to PerformBulkCopy or
 * TryBulkCopy in the base class. Its DataTable method fills a DataSet, using a profiler-wrapped
 * adapter unless the command's type is named SqlCommand, and then merges the result tables. Its
 * non-query method returns the affected row count. Both command methods log through the
 * operation's callbacks when it has any. On a transient DbException with RetryCount above zero,
 * each one calls itself again through RetryOnTransientError.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using GarbeNia.Internal;

internal class SqlBulkCommandExecutor : SqlServerBulkProvider
{
    public override void ExecuteBulkCopy(BulkContext context)
    {
        System.Data.Common.DbConnection connection = ConnectionFactory.UnwrapInnerConnectionOrInner(context.kvd.Connection);
        // When context.kvo is null the transaction is null, so PerformBulkCopy gets no
        // transaction.
        System.Data.Common.DbTransaction transaction = context.kvo != null ? TransactionHelper.mlu(context.kvo) : null;

        this.PerformBulkCopy(context, connection, transaction);
    }

    /// <summary>
    /// Using a command build from a collection of object using bulk level operation (BulkInsert, BulkMerge, BulkUpdate, BulkDelete) as a parameter, executes the reader and obtains a DataTable.
    /// </summary>
    public override System.Data.DataTable ExecuteDataTable(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bulkOperation, int retryCount = 0)
    {
        try
        {
            System.Data.DataSet dataSet = new System.Data.DataSet();

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            // A command whose type is named SqlCommand gets the plain adapter; any other DbCommand
            // type goes to the else branch, where the adapter is wrapped by
            // WrapWithHibernatingProfiler.
            if (command.GetType().IsOfTypeName("SqlCommand"))
            {
                using (System.Data.Common.DbDataAdapter adapter = DataAdapterFactory.CreateSqlAdapterFactory(bulkOperation))
                {
                    adapter.SelectCommand = command;

                    adapter.Fill(dataSet);
                }
            }
            else
            {
                using (System.Data.Common.DbDataAdapter wrappedAdapter = DataAdapterFactory.WrapWithHibernatingProfiler(DataAdapterFactory.CreateSqlAdapterFactory(bulkOperation)))
                {
                    wrappedAdapter.SelectCommand = command;

                    wrappedAdapter.Fill(dataSet);
                }
            }

            // This runs after the using block has disposed the adapter. MergeResultTables reduces
            // the DataSet to the one table returned and also gets retryCount.
            System.Data.DataTable dataTable = this.MergeResultTables(dataSet, command, bulkOperation, retryCount);

            return dataTable;
        }
        catch (System.Data.Common.DbException exception)
        {
            // A retry happens only when len flags the exception and RetryCount is positive. The
            // lambda calls this method again with the new retry value, so repeated transient
            // failures come back through this catch.
            if (TransientErrorDetector.len(exception) && bulkOperation.RetryCount > 0)
                return SqlServerBulkProvider2.RetryOnTransientError<DataTable>(bulkOperation, retryCount, exception, (retry) => ExecuteDataTable(command, bulkOperation, retry));

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogDbError(exception);
            }

            // Other DbExceptions are logged if callbacks exist and then rethrown unchanged;
            // exceptions that are not DbException skip this handler entirely.
            throw;
        }
    }

    /// <summary>
    /// Using a command build from a collection of object using bulk level operation (BulkInsert, BulkMerge, BulkUpdate, BulkDelete) as a parameter, executes an update and obtains the number of rows effected.
    /// </summary>
    public override int ExecuteNonQueryWithRetry(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bulkOperation, int retryCount = 0)
    {
        try
        {
            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            // The count is whatever the provider reports, and when callbacks exist it is also sent
            // to LogExecutedCommand as text.
            System.Int32 rowsAffected = command.ExecuteNonQuery();

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogExecutedCommand(command, rowsAffected.ToString());
            }

            return rowsAffected;
        }
        catch (System.Data.Common.DbException exception)
        {
            // Follows the same retry rule as ExecuteDataTable, and the retry runs ExecuteNonQuery
            // again on the same command object.
            if (TransientErrorDetector.len(exception) && bulkOperation.RetryCount > 0)
                return SqlServerBulkProvider2.RetryOnTransientError<Int32>(bulkOperation, retryCount, exception, (retry) => ExecuteNonQueryWithRetry(command, bulkOperation, retry));

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogDbError(exception);
            }

            throw;
        }
    }

    public override void RunBulkCopy(BulkContext context)
    {
        System.Data.Common.DbConnection connection = ConnectionFactory.UnwrapInnerConnectionOrInner(context.kvd.Connection);
        System.Data.Common.DbTransaction transaction = context.kvo != null ? TransactionHelper.mlu(context.kvo) : null;

        // Differs from ExecuteBulkCopy only in calling TryBulkCopy, with 0 as its last argument.
        this.TryBulkCopy(context, connection, transaction, 0);
    }
}
