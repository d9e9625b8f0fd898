/*
 * Runs the bulk steps of an operation against an Oracle connection. Direct and temporary-table
 * copies turn the entities into a data reader over a chosen column list and pass it, with the same
 * columns, to a bulk loader. Command helpers run queries and non-queries, logging around them when
 * OnInformationMessage is set or IncludeLogMessages is true. ExecuteDataTable alone retries, and
 * only on a transient SqlException, through a shared retry helper that calls it back. The
 * constructor sets SqlBuilder, and GetConnectionContainer wraps the operation in a new connection
 * holder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using GarbeNia;

namespace GarbeNia
{
    internal class OracleBulkOperationExecutor : OracleBulkResolver
    {

        /// <summary>
        /// Forwards the schema's connection and the context's transaction to the full overload.
        /// </summary>
        public override void ExecuteBulkCopyTableDirect(BulkOperationContext action)
        {
            ExecuteBulkCopyTableDirect(action, action.Schema.Connection, action.Transaction);
        }
        public override void ExecuteBulkCopyTableDirect(BulkOperationContext action, DbConnection connection, DbTransaction transaction)
        {
            BulkOperation bulkOperation = action.Operation;

            // A null connection falls back to the schema connection, so callers may pass null to
            // mean "use the default".
            if (connection == null)
                connection = action.Schema.Connection;
            // The loader's column array and the reader's accessors both come from Table.Columns in
            // the same order, so reader fields line up by position with loader columns.
            BulkLoaders.WriteWithDevartLoader(connection, bulkOperation.Table.Name, bulkOperation.Table.Columns.ToArray(), action.Entities.ToDataReader(bulkOperation.Table.Columns.Select(c => c.Accessor)));
        }

        public override DataTable ExecuteDataTable(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
        {
            try
            {
                DataTable dataTable = new DataTable();
                // Logging is optional, and this check is repeated before each log call in the
                // file.
                if (bulkOperation.OnInformationMessage != null || bulkOperation.IncludeLogMessages)
                    bulkOperation.LogCommandStart(command);
                // The adapter is disposed after Fill, but the command it used stays owned by the
                // caller.
                using (DbDataAdapter adap = DataAdapterFactory.CreateDevartOracleAdapter())
                {
                    adap.SelectCommand = command;
                    adap.Fill(dataTable);
                }
                if (bulkOperation.OnInformationMessage != null || bulkOperation.IncludeLogMessages)
                    bulkOperation.LogCommandComplete(command, string.Concat(dataTable.Rows.Count, " rows"));
                return dataTable;
            }
            catch (SqlException ex)
            {
                // On a transient error the retry helper receives the current count and a callback
                // that reruns this method with whatever count it supplies, and its result is
                // returned. A non-transient error is logged and then rethrown.
                if (TransientErrorExtensions.IsTransient(ex))
                    return SqlServerBulkProvider2.InvokeWithRetry(bulkOperation, nbRetry, ex
                                                     , (nRetry) => ExecuteDataTable(command, bulkOperation, nRetry));
                else
                {
                    if (bulkOperation.OnInformationMessage != null || bulkOperation.IncludeLogMessages)
                        bulkOperation.LogSqlExceptionComplete(ex);
                }
                // Reached only on the non-transient path, and "throw;" keeps the original stack
                // trace.
                throw;
            }
        }

        /// <summary>
        /// Unlike ExecuteDataTable, this method has no catch, so a failure propagates without an
        /// error log or a retry.
        /// </summary>
        public override Int32 ExecuteNonQuery(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
        {
            if (bulkOperation.OnInformationMessage != null || bulkOperation.IncludeLogMessages)
                bulkOperation.LogCommandStart(command);

            int returnInt = command.ExecuteNonQuery();

            if (bulkOperation.OnInformationMessage != null || bulkOperation.IncludeLogMessages)
                bulkOperation.LogCommandComplete(command, returnInt.ToString());

            return returnInt;
        }

        public override void ExecuteTemporaryTableInsert(BulkOperationContext action)
        {
            // Starts with a retry count of 0 and discards the boolean result.
            ExecuteTemporaryTableInsert(action, action.Schema.Connection, action.Transaction, 0);
        }

        public override bool ExecuteTemporaryTableInsert(BulkOperationContext action, DbConnection connection, DbTransaction transaction, int nbRetry = 0)
        {
            BulkOperation bulkOperation = action.Operation;

            List<ColumnDescriptor> temporaryTableColumns = null;
            // Update operations stage ColumnsUpdate, and every other action type stages
            // ColumnsLight.
            switch (bulkOperation.ActionType)
            {
                default:
                    temporaryTableColumns = bulkOperation.Table.ColumnsLight;
                    break;
                case BulkOperationActionType.Update:
                    temporaryTableColumns = bulkOperation.Table.ColumnsUpdate;
                    break;
            }
            if (connection == null)
                connection = action.Schema.Connection;

            IDataReader reader = action.Entities.ToDataReader(temporaryTableColumns.Select(c => c.Accessor));
            // Writes into action.BaseTableName, not the operation's table name, using the same
            // columns that built the reader.
            BulkLoaders.WriteWithDevartLoader(connection, action.BaseTableName, temporaryTableColumns.ToArray(), reader);
            // Returns true whenever the loader returns, so a failure shows up only as an
            // exception.
            return true;
        }

        public OracleBulkOperationExecutor()
        {
            SqlBuilder = new OracleDecimalProvider();
        }

        public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
        {
            return new StringConnectionOpenerFour(action.Operation);
        }
    }
}
