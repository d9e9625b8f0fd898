/*
 * Overrides MySqlBulkProvider to run commands through a data reader. Results are copied into a
 * DataSet or DataTable by MySqlDataAdapter.Fill, or a non-query count is returned. There is no
 * catch or retry, so any failure propagates unlogged.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class ReaderBulkExecutor : MySqlBulkProvider {
	public override DataSet ExecuteDataSet(DbCommand command, BulkOperation operation) {
		var dt = new DataSet();
		if (operation.IsLoggingRequired()) {
			operation.LogCommandExecuting(command);
		}

		// The reader is disposed before completion is logged, and the log records how many tables
		// were filled.
		using (var dr = command.ExecuteReader()) {
			MySqlDataAdapter.Fill(dr, dt);
		}

		if (operation.IsLoggingRequired()) {
			operation.LogCommandCompleted(command, dt.Tables.Count + " tables");
		}

		return dt;
	}

	public override DataTable ExecuteDataTable(DbCommand command, BulkOperation operation) {
		var dt = new DataTable();
		if (operation.IsLoggingRequired()) {
			operation.LogCommandExecuting(command);
		}

		using (var dr = command.ExecuteReader()) {
			MySqlDataAdapter.Fill(dr, dt);
		}

		if (operation.IsLoggingRequired()) {
			// Completion is logged as the row count, for example "12 rows".
			operation.LogCommandCompleted(command, dt.Rows.Count + " rows");
		}

		return dt;
	}

	public override int ExecuteCommand(DbCommand command, BulkOperation operation) {
		if (operation.IsLoggingRequired()) {
			operation.LogCommandExecuting(command);
		}

		// The ExecuteNonQuery result is logged as text and returned as is.
		var value = command.ExecuteNonQuery();

		if (operation.IsLoggingRequired()) {
			operation.LogCommandCompleted(command, value.ToString());
		}

		return value;
	}
}
