using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>
/// Provides MySql commands for executing a <see cref="GarbeNia.BulkOperation"/> for Inserting, Updating or Deleting entities.
/// </summary>
internal class BulkSqlExecutor : MySqlBulkProcessor
{
    #region InternalExecute

    #region Internal Execute DataTable

    /// <summary>
    /// Runs the command against the database.
    /// </summary>
    /// <returns>The result sets returned by the database.</returns>
    public override DataSet ExecuteDataSet(DbCommand command, BulkOperation op)
    {
        DataSet dataSet = new DataSet();

        // Executing is raised only when stopwatch timing is on, so no listener sees a call that
        // timing has switched off.
        if (op.ShouldUseStopwatchTiming())
            op.Log_AddLogExecutingSqlCommand(command);

        // The reader is disposed before Executed is raised, so the reported table count reflects a
        // fully read result.
        using (DbDataReader reader = command.ExecuteReader())
        {
            // Every result set from the reader becomes its own table in the data set; zero result
            // sets leave it empty.
            GarbeNia.MySqlDataAdapter.Fill(reader, dataSet);
        }

        if (op.ShouldUseStopwatchTiming())
            op.Log_AddLogExecutedSqlCommand(command, dataSet.Tables.Count.ToString() + " tables");

        return dataSet;
    }

    /// <summary>
    /// Runs the command against the database.
    /// </summary>
    /// <returns>The result set returned by the database.</returns>
    public override DataTable ExecuteDataTable(DbCommand command, BulkOperation op)
    {
        DataTable dataTable = new DataTable();

        if (op.ShouldUseStopwatchTiming())
            op.Log_AddLogExecutingSqlCommand(command);

        using (DbDataReader reader = command.ExecuteReader())
        {
            // Only the rows of the reader go into this single table; the caller receives an empty
            // table when nothing comes back.
            GarbeNia.MySqlDataAdapter.Fill(reader, dataTable);
        }

        if (op.ShouldUseStopwatchTiming())
            op.Log_AddLogExecutedSqlCommand(command, dataTable.Rows.Count.ToString() + " rows");

        return dataTable;
    }
    #endregion Internal Execute DataTable

    #region Internal Execute NonQuery

    /// <summary>
    /// Runs a command that returns no rows and reports the affected count through the Executing and
    /// Executed events.
    /// </summary>
    public override int ExecuteCommand(DbCommand command, BulkOperation op)
    {
        if (op.ShouldUseStopwatchTiming())
            op.Log_AddLogExecutingSqlCommand(command);

        var rowsAffected = command.ExecuteNonQuery();

        if (op.ShouldUseStopwatchTiming())
            op.Log_AddLogExecutedSqlCommand(command, rowsAffected.ToString());

        return rowsAffected;
    }
    #endregion Internal Execute NonQuery

    #endregion InternalExecute
}
