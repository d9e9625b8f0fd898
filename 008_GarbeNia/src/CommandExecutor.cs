using System;
using System.Data;
using System.Data.SqlClient;
using GarbeNia;
using GarbeNia.Internal;

internal class CommandExecutor : MySqlBulkOperationProvider
{
    /// <summary>
    /// Using a command built in a bulk level operation (BulkInsert, BulkMerge, BulkUpdate, BulkDelete) as a parameter, executes the reader and obtains a DataSet.
    /// </summary>
    public override System.Data.DataSet __nb50c70715eb4c08cb9cacfe3(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bulkOperation)
    {
        System.Data.DataSet dataSet = new System.Data.DataSet();

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        using (System.Data.Common.DbDataAdapter adapter = DataAdapterFactory.WrapWithHibernatingProfiler(DataAdapterFactory.CreateMySqlAdapter()))
        {
            adapter.SelectCommand = command;

            adapter.Fill(dataSet);
        }

        if (bulkOperation.HasActionCallbacks())
        {
            // The log reports the number of result tables, not the number of rows.
            bulkOperation.LogExecutedCommand(command, dataSet.Tables.Count.ToString() + " tables");
        }

        return dataSet;
    }

    /// <summary>
    /// Using a command built in a bulk level operation (BulkInsert, BulkMerge, BulkUpdate, BulkDelete) as a parameter, executes the reader and obtains a DataTable.
    /// </summary>
    public override System.Data.DataTable ExecuteToDataTable(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bulkOperation)
    {
        System.Data.DataTable dataTable = new System.Data.DataTable();

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        using (System.Data.Common.DbDataAdapter adapter = DataAdapterFactory.WrapWithHibernatingProfiler(DataAdapterFactory.CreateMySqlAdapter()))
        {
            adapter.SelectCommand = command;

            // Only the first result set lands in this table when the command returns several.
            adapter.Fill(dataTable);
        }

        if (bulkOperation.HasActionCallbacks())
        {
            // The log reports the number of rows filled.
            bulkOperation.LogExecutedCommand(command, dataTable.Rows.Count.ToString() + " rows");
        }

        return dataTable;
    }

    /// <summary>
    /// Using a command built in a bulk level operation (BulkInsert, BulkMerge, BulkUpdate, BulkDelete) as a parameter, executes an update and obtains the number of rows effected.
    /// </summary>
    public override System.Int32 ExecuteCountedNonQuery(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        // Failures are not caught, so LogDbError is never called from here.
        System.Int32 rowsAffected = command.ExecuteNonQuery();

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutedCommand(command, rowsAffected.ToString());
        }

        return rowsAffected;
    }
}
