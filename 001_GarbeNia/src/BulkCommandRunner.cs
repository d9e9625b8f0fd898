/*
 * Overrides SqlBulkOperationExecutor to run bulk copy, table queries, non-query commands and
 * batched merges on a connection unwrapped by ConnectionFactory.UnwrapInnerConnection. BulkCopy
 * and ExecuteBatch unwrap the context connection and any active transaction, then hand both to
 * base helpers. ExecuteTable and ExecuteCommand share one pattern: optional logging, then
 * execution. On a transient DbException with RetryCount above zero, they call RetryPolicy.Retry
 * with a callback into the same method.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class BulkCommandRunner : SqlBulkOperationExecutor {
	public override void BulkCopy(BulkBatch batch) {
		var connection = ConnectionFactory.UnwrapInnerConnection(batch.Context.Connection);
		// dbTransaction stays null when the batch has no active transaction; only a non-null one
		// is unwrapped.
		var dbTransaction = batch.ActiveTransaction != null ? TransactionUnwrapper.UnwrapGlimpseTransaction(batch.ActiveTransaction) : null;
		PerformBulkCopy(batch, connection, dbTransaction);
	}

	public override DataTable ExecuteTable(DbCommand command, BulkOperation operation, int tryNumber = 0) {
		try {
			var ds = new DataSet();
			if (operation.IsLoggingRequired()) {
				operation.LogCommandExecuting(command);
			}

			// The adapter is disposed once Fill has loaded every result set into ds.
			using (var adapter = AdapterFactory.CreateDataAdapter()) {
				adapter.SelectCommand = command;
				adapter.Fill(ds);
			}

			return MergeResultTables(ds, command, operation, tryNumber);
		} catch (DbException dbException) {
			if (TransientErrorExtensions.IsTransientError(dbException) && operation.RetryCount > 0) {
				// The lambda re-enters ExecuteTable with the try number r that Retry supplies, so
				// the logging and retry checks repeat on each attempt.
				return RetryPolicy.Retry<DataTable>(operation, tryNumber, dbException, r => ExecuteTable(command, operation, r));
			}

			if (operation.IsLoggingRequired()) {
				operation.LogCommandError(dbException);
			}

			// A bare throw keeps the original stack trace; exceptions other than DbException skip
			// this handler and are not logged here.
			throw;
		}
	}

	public override int ExecuteCommand(DbCommand command, BulkOperation operation, int tryNumber = 0) {
		try {
			if (operation.IsLoggingRequired()) {
				operation.LogCommandExecuting(command);
			}

			var value = command.ExecuteNonQuery();

			if (operation.IsLoggingRequired()) {
				operation.LogCommandCompleted(command, value.ToString());
			}

			return value;
		} catch (DbException dbException) {
			if (TransientErrorExtensions.IsTransientError(dbException) && operation.RetryCount > 0) {
				return RetryPolicy.Retry<int>(operation, tryNumber, dbException, r => ExecuteCommand(command, operation, r));
			}

			if (operation.IsLoggingRequired()) {
				operation.LogCommandError(dbException);
			}

			throw;
		}
	}

	public override void ExecuteBatch(BulkBatch batch) {
		var connection = ConnectionFactory.UnwrapInnerConnection(batch.Context.Connection);
		var dbTransaction = batch.ActiveTransaction != null ? TransactionUnwrapper.UnwrapGlimpseTransaction(batch.ActiveTransaction) : null;
		ExecuteBatchedMerge(batch, connection, dbTransaction, 0);
	}
}
