/*
 * Queues SqlCommands with optional callbacks; Execute then merges them through Combine into as few
 * batches as the 2098-parameter limit allows and runs each batch on the shared Connection and
 * Transaction. Batches with callbacks are read into a DataSet and each callback receives one
 * result table, while the rest run as non-queries. Combine drains the Commands list as it goes, so
 * a second Execute runs only commands added since.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Z.Data.SqlClient
{
  public class SqlCommandSet
  {
    public const int MaxParameters = 2098;
    public List<Tuple<SqlCommand, Action<DataTable>>> Commands = new List<Tuple<SqlCommand, Action<DataTable>>>();
    public int CommandTimeout = 120;
    public SqlConnection Connection;
    public GarbeNia.BulkOperation LogBulkOperation;
    public bool PreserveOrder = true;
    public SqlTransaction Transaction;

    public void Execute()
    {
      foreach (var combineSqlCommand in Combine())
      {
        var cmd = combineSqlCommand.Item1;
        cmd.Connection = Connection;
        cmd.Transaction = Transaction;

        cmd.CommandTimeout = CommandTimeout;
        if (LogBulkOperation != null)
          LogBulkOperation.LogCommandStart(cmd);

        if (combineSqlCommand.Item2.Count > 0)
        {
          var ds = new DataSet();

          using (var da = new SqlDataAdapter(cmd))
            da.Fill(ds);

          var listToDelete = new List<DataTable>();

          // Only tables carrying a ZZZ_Index column are kept, and the i-th callback then gets the
          // i-th kept table in result order; removal is deferred so ds.Tables is not changed while
          // it is being enumerated.
          foreach (DataTable dt in ds.Tables)
            if (!dt.Columns.Contains("ZZZ_Index"))
              listToDelete.Add(dt);

          listToDelete.ForEach(x => ds.Tables.Remove(x));

          for (var i = 0; i < combineSqlCommand.Item2.Count; i++)
            combineSqlCommand.Item2[i](ds.Tables[i]);

          if (LogBulkOperation != null)
            LogBulkOperation.LogCommandComplete(cmd, ds.Tables.Count + " DataTable(s)");
        }
        else
        {
          var rowsAffected = cmd.ExecuteNonQuery();

          if (LogBulkOperation != null)
            LogBulkOperation.LogCommandComplete(cmd, rowsAffected + " Row Affected(s)");
        }
      }
    }

    public void Add(SqlCommand command)
    {
      Commands.Add(new Tuple<SqlCommand, Action<DataTable>>(command, null));
    }

    public void Add(SqlCommand command, Action<DataTable> callbackAction)
    {
      Commands.Add(new Tuple<SqlCommand, Action<DataTable>>(command, callbackAction));
    }

    public List<Tuple<SqlCommand, List<Action<DataTable>>>> Combine()
    {
      // This is the same list as Commands, not a copy, so consumed entries are removed from
      // Commands itself.
      var commandsToProcess = Commands;
      var list = new List<Tuple<SqlCommand, List<Action<DataTable>>>>();

      while (commandsToProcess.Count > 0)
      {
        var newCmd = new SqlCommand();

        var listActions = new List<Action<DataTable>>();

        var commandText = new StringBuilder();

        var listToRemove = new List<Tuple<SqlCommand, Action<DataTable>>>();

        foreach (var sqlCommand in commandsToProcess)
        {
          var cmd = sqlCommand.Item1;

          // With PreserveOrder a command that would overflow closes the batch; otherwise it is
          // skipped and later, smaller commands may still fill the space. Example: 2000 parameters
          // already taken and a 200-parameter command next gives 2200 > 2098.
          if (newCmd.Parameters.Count + cmd.Parameters.Count > MaxParameters)
          {
            if (PreserveOrder)
              break;

            continue;
          }

          commandText.AppendLine(cmd.CommandText);

          foreach (SqlParameter parameter in cmd.Parameters)
            newCmd.Parameters.Add(parameter.Clone());

          if (sqlCommand.Item2 != null)
            listActions.Add(sqlCommand.Item2);

          listToRemove.Add(sqlCommand);

          if (newCmd.Parameters.Count == MaxParameters)
            break;
        }

        // An empty batch means no queued command fit, as when the first remaining one alone
        // exceeds the limit; throwing here also keeps the while loop from repeating forever.
        if (commandText.Length == 0)
        {
          if (newCmd.Parameters.Count > 0)
            throw new Exception("CommandText is missing for one of your commands.");

          if (commandsToProcess[0].Item1.Parameters.Count > MaxParameters)
            throw new Exception(
              string.Format(
                "A command is limited to 2098 parameters, one of your command contains {0} parameters",
                commandsToProcess[0].Item1.Parameters.Count));

          throw new Exception(
            "A general error occured. Please report information to help us to debug this error at: sales@vendor.example");
        }

        newCmd.CommandText = commandText.ToString();

        listToRemove.ForEach(x => commandsToProcess.Remove(x));

        list.Add(new Tuple<SqlCommand, List<Action<DataTable>>>(newCmd, listActions));
      }

      return list;
    }
  }
}
