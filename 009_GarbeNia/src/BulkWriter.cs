/*
 * Writes batch rows by turning the batch mappings into a data reader and streaming it into
 * BulkCopyCompiler.WriteDevartOracleLoader. Inserts send the context's ChildTables columns to
 * MappedName; the changed-rows path sends Fallbacks for deletes, or Overrides otherwise, to the
 * batch TableName. Query and non-query helpers wrap commands in optional SQL timing logs. A table
 * fill that fails with a transient DbException is retried through
 * SqlServerBulkProvider2.InvokeWithRetry when RetryCount is above zero. The constructor installs
 * ParameterConfiguration as the statement builder.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

internal class BulkWriter : BulkOperationProvider {
    public override void BulkInsertRows(BulkBatch bulkInfo) {
        BulkInsertRows(bulkInfo, bulkInfo.Adapter.Connection, bulkInfo.Transaction);
    }

    public override void BulkInsertRows(BulkBatch bulkInfo, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction) {
        BulkOperation bulkOperation = bulkInfo.Operation;

        // A null connection falls back to the adapter's connection.
        if (connection == null) {
            connection = bulkInfo.Adapter.Connection;
        }
        System.Data.Common.DbConnection sqlConnection = connection;

        string tableSchema = bulkOperation.Context.MappedName;

        BulkColumnInfo[] idTypeArray = bulkOperation.Context.ChildTables.ToArray();
        DataSource2 providerFactory = bulkInfo.Mappings;

        // The reader projects each row through the Converter of each ChildTables column, in the
        // same order as idTypeArray, so reader fields line up with the target columns;
        // OperationCancellation is passed through to the reader.
        BulkCopyCompiler.WriteDevartOracleLoader(sqlConnection, tableSchema, idTypeArray, providerFactory.ToDataReader(bulkOperation.Context.ChildTables.Select(s => s.Converter), bulkInfo.Operation.OperationCancellation));
    }

    public override System.Data.DataTable FillTableWithRetry(System.Data.Common.DbCommand command, BulkOperation bulkOperation, int commandTimeout = 0) {
        try {
            var readerTable = new System.Data.DataTable();
            if (bulkOperation.IsSqlTimingEnabled()) {
                bulkOperation.LogExecutingCommand(command);
            }
            using (var dataAdapter = DataAdapterFactory.CreateDevartOracleAdapter()) {
                dataAdapter.SelectCommand = command;
                dataAdapter.Fill(readerTable);
            }
            if (bulkOperation.IsSqlTimingEnabled()) {
                bulkOperation.LogExecutedCommand(command, readerTable.Rows.Count.ToString() + " rows");
            }
            return readerTable;
        } catch (DbException ex) {
            // Only transient errors are retried, and only when the operation allows at least one
            // retry.
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0) {
                // The retry helper receives a callback that reruns this same method with the
                // timeout the helper supplies, so a retried fill goes through the same transient
                // check again.
                System.Data.DataTable result = SqlServerBulkProvider2.InvokeWithRetry<System.Data.DataTable>(bulkOperation, commandTimeout, ex, i => this.FillTableWithRetry(command, bulkOperation, i));
                return result;
            } else {
                // Non-transient errors, or any error when RetryCount is zero, are logged when
                // timing is on and rethrown with the original stack.
                if (bulkOperation.IsSqlTimingEnabled()) {
                    bulkOperation.LogFailedCommand(ex);
                }
                throw;
            }
        }
    }

    public override int ExecuteNonQueryTracked(System.Data.Common.DbCommand command, BulkOperation bulkOperation, int commandTimeout = 0) {
        if (bulkOperation.IsSqlTimingEnabled()) {
            bulkOperation.LogExecutingCommand(command);
        }
        int result = command.ExecuteNonQuery();
        if (bulkOperation.IsSqlTimingEnabled()) {
            bulkOperation.LogExecutedCommand(command, result.ToString());
        }
        return result;
    }

    public override void BulkWriteChangedRows(BulkBatch bulkInfo) {
        // Passes a timeout of 0 and discards the bool result.
        BulkWriteChangedRows(bulkInfo, bulkInfo.Adapter.Connection, bulkInfo.Transaction, 0);
    }

    public override bool BulkWriteChangedRows(BulkBatch bulkInfo, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, int commandTimeout = 0) {
        BulkOperation bulkOperation = bulkInfo.Operation;
        // Delete operations write the Fallbacks columns; every other action type writes the
        // Overrides columns.
        System.Collections.Generic.List<BulkColumnInfo> targetColumnList = bulkOperation.ActionType == BulkOperationActionType.Delete ? bulkOperation.Context.Fallbacks : bulkOperation.Context.Overrides;
        if (connection == null) {
            connection = bulkInfo.Adapter.Connection;
        }

        DataSource2 providerFactory = bulkInfo.Mappings;

        System.Data.IDataReader dataReader = providerFactory.ToDataReader(targetColumnList.Select(s => s.Converter), bulkInfo.Operation.OperationCancellation);

        BulkColumnInfo[] idTypeArray = targetColumnList.ToArray();
        BulkCopyCompiler.WriteDevartOracleLoader(connection, bulkInfo.TableName, idTypeArray, dataReader);
        // Returns true whenever the loader call returns.
        return true;
    }

    public BulkWriter() {
        Statements = new ParameterConfiguration();
    }

    public override OwnedConnection CreateContext(BulkBatch bulkInfo) {
        return new ConnectionStringSetup(bulkInfo.Operation);
    }
}
