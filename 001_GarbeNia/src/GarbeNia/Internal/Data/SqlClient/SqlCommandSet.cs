/*
 * Batches queued database commands into as few round trips as possible. Add queues each command
 * with an optional callback. Combine merges queued commands into combined commands that join their
 * texts and carry cloned copies of their parameters. Execute runs each combined command on the
 * shared Connection and Transaction. A batch with callbacks is read through a data adapter, and
 * each callback gets one result table; any other batch runs as a non-query. Combine empties the
 * Commands list, so the queued commands run once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Transactions;
using GarbeNia;
using Z.EntityFramework.Extensions;
using TransactionScopeOption = System.Transactions.TransactionScopeOption;

namespace GarbeNia.Internal.Data.SqlClient
{
	public class SqlCommandSet
	{
	  public int CommandTimeout = 120;

	  public List<Tuple<DbCommand, Action<DataTable>>> Commands = new List<Tuple<DbCommand, Action<DataTable>>>();

	  public DbConnection Connection;

	  public BulkOperation LogBulkOperation;

	  public BulkOperation CheckSqlServerBulkOperations;

	  /// <summary>
	  /// Upper bound on the parameters in one combined command; Combine stops filling a batch when
	  /// it reaches this count.
	  /// </summary>
	  public const int MaxParameters = 2098;

	  /// <summary>
	  /// When true, a command that would pass the limit ends the current batch, which keeps the
	  /// order. When false, that command is skipped and later commands can still fill the batch.
	  /// </summary>
	  public bool PreserveOrder = true;

	  public DbTransaction Transaction;

	  public void Execute(bool isForceOutputFromUnmodifiedRow = false)
	  {
		var combine = Combine();

		foreach (var item in combine)
		{
		  var command = item.Item1;
		  command.CommandTimeout = this.CommandTimeout;
		  command.Connection = this.Connection;
		  command.Transaction = this.Transaction;
		  LogBulkOperation?.LogCommandExecuting(command);

		  if (isForceOutputFromUnmodifiedRow
			  && command.CommandText.IndexOf("DECLARE @isForceOutputFromUnmodifiedRow INT;") != -1)
		  {
			// Removes every copy of this declaration carried by the merged texts and puts a single
			// one at the top of the batch.
			string commandText = command.CommandText.Replace("DECLARE @isForceOutputFromUnmodifiedRow INT;", "");
			command.CommandText = "DECLARE @isForceOutputFromUnmodifiedRow INT;" + Environment.NewLine + commandText;
		  }

		  if (item.Item2.Count > 0)
		  {
			DataSet dataSet = new DataSet();
			using (var adapter = AdapterFactory.CreateDataAdapter(command))
			{
			  adapter.Fill(dataSet);
			}

			var dataTables = new List<DataTable>();
			foreach (DataTable dataTable in dataSet.Tables)
			  if (!dataTable.Columns.Contains("ZZZ_Index"))
				dataTables.Add(dataTable);
			// Only tables that have a ZZZ_Index column are kept, and callback i receives the i-th
			// of them.
			dataTables.ForEach(i => dataSet.Tables.Remove(i));

			for (var i = 0; i < item.Item2.Count; i++) item.Item2[i](dataSet.Tables[i]);

			LogBulkOperation?.LogCommandCompleted(command, dataSet.Tables.Count + " DataTable(s)");
		  }
		  else
		  {
			var rows = command.ExecuteNonQuery();
			LogBulkOperation?.LogCommandCompleted(command, rows + " Row Affected(s)");
		  }
		}
	  }

	  public void Add(DbCommand command)
	  {
		Commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, null));
	  }

	  public void Add(DbCommand command, Action<DataTable> callbackAction)
	  {
		Commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, callbackAction));
	  }

	  public List<Tuple<DbCommand, List<Action<DataTable>>>> Combine()
	  {
		var returnCommands = new List<Tuple<DbCommand, List<Action<DataTable>>>>();
		var commands = Commands;

		// Each pass builds one combined command and removes its members from Commands, so the loop
		// ends once every command is placed.
		while (commands.Count > 0)
		{
		  var command = Connection.CreateCommand();
		  var commandTextBuilder = new StringBuilder();
		  var actions = new List<Action<DataTable>>();
		  var combineCommands = new List<Tuple<DbCommand, Action<DataTable>>>();

		  foreach (var item in commands)
		  {
			var subCommand = item.Item1;
			// Example: with 1000, 1000 and 500 parameters, the first two merge to 2000. The third
			// would make 2500, so it goes to the next batch.
			if (command.Parameters.Count + subCommand.Parameters.Count > MaxParameters)
			{
			  if (PreserveOrder) break;
			  continue;
			}
			commandTextBuilder.AppendLine(subCommand.CommandText);
			foreach (DbParameter p in subCommand.Parameters) command.Parameters.Add(ParameterBinding.Clone(p, command));
			if (item.Item2 != null) actions.Add(item.Item2);
			combineCommands.Add(item);
			if (command.Parameters.Count == MaxParameters) break;
		  }

		  // Nothing was merged in this pass, so the first remaining command cannot fit. Throwing
		  // here stops an endless loop.
		  if (commandTextBuilder.Length == 0)
		  {
			if (command.Parameters.Count > 0)
			  throw new Exception("CommandText is missing for one of your commands.");
			if (commands[0].Item1.Parameters.Count > MaxParameters)
			  throw new Exception(string.Format(
				"A command is limited to 2098 parameters, one of your command contains {0} parameters",
				commands[0].Item1.Parameters.Count));

			throw new Exception(
			  "A general error occured. Please report information to help us to debug this error at: support@company.example");
		  }

		  command.CommandText = commandTextBuilder.ToString();
		  combineCommands.ForEach(i => commands.Remove(i));
		  returnCommands.Add(new Tuple<DbCommand, List<Action<DataTable>>>(command, actions));
		}

		return returnCommands;
	  }
	}

}
