/*
 * Overrides SqlBulkOperationExecutor to run bulk copy, table queries, non-query commands and
 * batched merges. BulkCopy and ExecuteBatch unwrap the context connection with
 * UnwrapToBaseConnection and any active transaction with UnwrapProfiledTransaction, then hand both
 * to base helpers. ExecuteTable and ExecuteCommand log when the operation asks for it, then run
 * the command. On a transient DbException with RetryCount above zero, they pass the failure to
 * RetryPolicy.Retry along with a callback into the same method. Other DbExceptions are logged and
 * rethrown.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

internal class EntityBatchExecutor : SqlBulkOperationExecutor {
	public override void BulkCopy(BulkBatch batch) {
		var connection = ConnectionFactory.UnwrapToBaseConnection(batch.Context.Connection);
		var dbTransaction = batch.ActiveTransaction != null ? TransactionUnwrapper.UnwrapProfiledTransaction(batch.ActiveTransaction) : null;
		PerformBulkCopy(batch, connection, dbTransaction);
	}

	public override DataTable ExecuteTable(DbCommand command, BulkOperation operation, int tryNumber = 0) {
		try {
			// ds collects every result set the adapter returns, and MergeResultTables turns it
			// into the DataTable that is returned.
			var ds = new DataSet();
			if (operation.IsLoggingRequired()) {
				operation.LogCommandExecuting(command);
			}

			if (CoreExtensions.IsOfTypeName(command.GetType(), "SqlCommand")) {
				using (var adapter = AdapterFactory.CreateDataAdapter()) {
					adapter.SelectCommand = command;
					adapter.Fill(ds);
				}
			} else {
				using (var adapter = AdapterFactory.CreateDataAdapter()) {
					adapter.SelectCommand = command;
					adapter.Fill(ds);
				}
			}

			return MergeResultTables(ds, command, operation, tryNumber);
		} catch (DbException dbException) {
			if (TransientErrorExtensions.IsTransientError(dbException) && operation.RetryCount > 0) {
				// Each retry re-enters ExecuteTable with the try number r supplied by Retry, so
				// logging and the transient check run again.
				return RetryPolicy.Retry<DataTable>(operation, tryNumber, dbException, r => ExecuteTable(command, operation, r));
			}

			if (operation.IsLoggingRequired()) {
				operation.LogCommandError(dbException);
			}

			throw;
		}
	}

	public override int ExecuteCommand(DbCommand command, BulkOperation operation, int tryNumber = 0) {
		try {
			if (operation.IsLoggingRequired()) {
				operation.LogCommandExecuting(command);
			}

			// value is the affected-row count from ExecuteNonQuery; it is logged as text and
			// returned unchanged.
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

			// Non-transient errors, or transient ones when RetryCount is zero, are rethrown with
			// their original stack trace.
			throw;
		}
	}

	public override void ExecuteBatch(BulkBatch batch) {
		var connection = ConnectionFactory.UnwrapToBaseConnection(batch.Context.Connection);
		// Without an active transaction dbTransaction is null and no unwrapping is attempted.
		var dbTransaction = batch.ActiveTransaction != null ? TransactionUnwrapper.UnwrapProfiledTransaction(batch.ActiveTransaction) : null;
		ExecuteBatchedMerge(batch, connection, dbTransaction, 0);
	}
}
