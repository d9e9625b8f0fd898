/*
 * Runs MySQL commands for a bulk operation and logs around them when SQL timing is enabled. The
 * two query methods fill through a MySQL adapter wrapped by WrapWithHibernatingProfiler, and the
 * third calls ExecuteNonQuery directly. None of the methods catches exceptions, so a failing
 * command propagates with no retry and no failed-command log.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class DefaultCommandExecutor : MySqlBulkProvider
{
    public override DataSet CreateDataSet(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        var dataSet = new DataSet();

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(dbCommand);
        }

        // The using block disposes the wrapped adapter right after Fill, so the returned DataSet
        // holds only the loaded tables.
        using (var dataAdapter = DataAdapterFactory.WrapWithHibernatingProfiler(DataAdapterFactory.CreateMySqlAdapter()))
        {
            dataAdapter.SelectCommand = dbCommand;
            dataAdapter.Fill(dataSet);
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {
            // The executed-command log reports the number of result tables, such as "2 tables" for
            // a batch with two selects.
            bulkOperation.LogExecutedCommand(dbCommand, dataSet.Tables.Count + " tables");
        }

        return dataSet;
    }

    public override DataTable FillDataTable(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        var dataTable = new DataTable();

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(dbCommand);
        }

        using (var dataAdapter = DataAdapterFactory.WrapWithHibernatingProfiler(DataAdapterFactory.CreateMySqlAdapter()))
        {
            dataAdapter.SelectCommand = dbCommand;
            dataAdapter.Fill(dataTable);
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {
            // Here the log reports rows loaded into the single table, such as "0 rows" for an
            // empty result.
            bulkOperation.LogExecutedCommand(dbCommand, dataTable.Rows.Count + " rows");
        }

        return dataTable;
    }

    public override int ExecuteCommand(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(dbCommand);
        }

        // The logged result is whatever ExecuteNonQuery returns as the affected-row count.
        int result = dbCommand.ExecuteNonQuery();

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutedCommand(dbCommand, result.ToString());
        }

        return result;
    }
}
