/*
 * Batches queued database commands into as few combined commands as a parameter limit allows, then
 * runs each batch on a shared connection and transaction. Add queues a command with an optional
 * callback. Execute calls Combine, which drains the Commands list into merged batches by joining
 * command texts line by line and copying each parameter onto the new command with Extension.Clone.
 * Batches that carry callbacks are filled through a data adapter, and each result table with a
 * ZZZ_Index column goes to the callbacks in order; the other batches run as non-queries.
 * Connection must be set before Execute, because Combine creates every batch command from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text;

namespace GarbeNia.Internal.Data.SqlClient
{

    /// <summary>
    /// DbCommand extensions methods.
    /// </summary>
    public static class Extension
    {
        #region Clone

        /// <summary>Clone a DB command and parameter to another command.</summary>
        /// <param name="this">The parameter to clone.</param>
        /// <param name="command">The command to use to clone the parameter.</param>
        /// <returns>DbParameter cloned.</returns>
        public static DbParameter Clone(this DbParameter @this, DbCommand command)
        {
            // The copy is created by the target command, so its provider type matches that
            // command.
            var parameter = command.CreateParameter();
            object[] parameters;

            // The non-public CopyTo is tried first; it takes any DbParameter and is called on the
            // source parameter, so it writes the source's settings into the new one.
            var method = CoreExtensions.GetMethodCore(parameter.GetType(), "CopyTo", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(DbParameter) }, null);
            if (method != null)
            {
                parameters = new object[] { parameter };
                method.Invoke(@this, parameters);
            }
            else
            {
                // The fallback is a non-public CloneHelper whose argument is the concrete
                // parameter type, invoked the same way on the source parameter.
                method = CoreExtensions.GetMethodCore(parameter.GetType(), "CloneHelper", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { parameter.GetType() }, null);
                parameters = new object[] { parameter };
                method.Invoke(@this, parameters);
            }

            return parameter;
        }

        #endregion
    }

    /// <summary>
    /// Represent a SqlCommandSet class.
    /// </summary>
    public class SqlCommandSet
    {
        #region Constants

        /// <summary>
        /// This is the upper bound on parameters in one combined batch; Combine ends a batch on
        /// reaching it exactly, and a single command above it can never be placed.
        /// </summary>
        public const int MaxParameters = 2098;

        #endregion

        #region Attributes

        /// <summary>
        /// These seconds are applied to every combined command before it runs.
        /// </summary>
        public int CommandTimeout = 120;
        public DbConnection Connection;
        /// <summary>
        /// Combine removes entries from this queue as it batches them, so the list is empty after
        /// Execute.
        /// </summary>
        public List<Tuple<DbCommand, Action<DataTable>>> Commands = new List<Tuple<DbCommand, Action<DataTable>>>();
        /// <summary>
        /// When true, the first command that would overflow a batch ends that batch, which keeps
        /// the queued order; when false, that command is skipped and smaller later commands may run
        /// ahead of it.
        /// </summary>
        public bool PreserveOrder = true;
        public BulkOperation LogBulkOperation;
        public BulkOperation CheckSqlServerBulkOperations;
        public DbTransaction Transaction;

        #endregion

        #region Methods

        /// <summary>
        /// Executes the current order to the destination.
        /// </summary>
        /// <param name="isForceOutputFromUnmodifiedRow">
        /// The is force output.
        /// </param>
        /// <exception cref="Exception">
        /// </exception>
        public void Execute(bool isForceOutputFromUnmodifiedRow = false)
        {
            DbCommand command;
            int index;
            foreach (var item in Combine())
            {
                command = item.Item1;
                command.CommandTimeout = CommandTimeout;
                command.Transaction = Transaction;
                command.Connection = Connection;

                // Extension to log the bulk operation
                if (LogBulkOperation != null)
                    LogBulkOperation.LogExecutingCommand(command);

                // The DECLARE may appear once per joined text, so every copy is removed and a
                // single one is placed at the top, declaring the variable once and before any use.
                if (isForceOutputFromUnmodifiedRow && command.CommandText.IndexOf("DECLARE @isForceOutputFromUnmodifiedRow INT;") != -1)
                {
                    //  move the declare at the top
                    string temp = command.CommandText.Replace("DECLARE @isForceOutputFromUnmodifiedRow INT;", "");
                    command.CommandText = "DECLARE @isForceOutputFromUnmodifiedRow INT;" + Environment.NewLine + temp;
                }

                // Item2 holds only non-null callbacks, so a batch made only of commands added
                // without a callback takes the non-query path.
                if (item.Item2.Count > 0)
                {
                    var dataSet = new DataSet();

                    var dataAdapter = DataAdapterFactory.CreateSqlAdapter(CheckSqlServerBulkOperations, command);
                    try
                    {
                        dataAdapter.Fill(dataSet);
                    }
                    finally
                    {
                        if (dataAdapter != null)
                            dataAdapter.Dispose();
                    }

                    #region Remove not needed table

                    var toRemove = new List<DataTable>();

                    // Only result sets that carry the ZZZ_Index column are kept, so the remaining
                    // table positions line up with the callbacks.
                    foreach (DataTable dt in dataSet.Tables)
                        if (!dt.Columns.Contains("ZZZ_Index"))
                            toRemove.Add(dt);

                    toRemove.ForEach(dt => dataSet.Tables.Remove(dt));

                    #endregion

                    // Callback i receives table i, so each command with a callback must yield
                    // exactly one ZZZ_Index table, in queue order.
                    for (index = 0; index < item.Item2.Count; index++)
                        item.Item2[index].Invoke(dataSet.Tables[index]);

                    if (LogBulkOperation != null)
                        LogBulkOperation.LogExecutedCommand(command, dataSet.Tables.Count + " DataTable(s)");
                }
                else
                {
                    var rowCount = command.ExecuteNonQuery();

                    if (LogBulkOperation != null)
                        LogBulkOperation.LogExecutedCommand(command, rowCount + " Row Affected(s)");
                }
            }
        }

        /// <summary>
        /// Add a DBCommand to the list to be executed.
        /// </summary>
        /// <param name="command">Command to be add.</param>
        public void Add(DbCommand command)
        {
            this.Commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, null));
        }

        /// <summary>
        /// Add a DBCommand to the list to be executed with a action to return value.
        /// </summary>
        /// <param name="command">Command to be add.</param>
        /// <param name="callbackAction">Action will be invoked when the command will be excuted.</param>
        public void Add(DbCommand command, Action<DataTable> callbackAction)
        {
            this.Commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, callbackAction));
        }

        /// <summary>
        /// Combine commands by 2098.
        /// </summary>
        /// <returns>List of commands combine.</returns>
        public List<Tuple<DbCommand, List<Action<DataTable>>>> Combine()
        {
            // commands refers to this.Commands itself, so removing taken items below empties the
            // public queue.
            var combines = new List<Tuple<DbCommand, List<Action<DataTable>>>>();
            var commands = this.Commands;

            DbCommand command;  // Initiate empty command
            StringBuilder commandTextBuilder;
            List<Action<DataTable>> callbackActions;
            List<Tuple<DbCommand, Action<DataTable>>> takenCommands;

            // Each pass builds one batch, and the loop ends once every queued command has been
            // taken.
            while (commands.Count > 0)
            {
                command = this.Connection.CreateCommand();
                commandTextBuilder = new StringBuilder();
                callbackActions = new List<Action<DataTable>>();
                takenCommands = new List<Tuple<DbCommand, Action<DataTable>>>();

                foreach (Tuple<DbCommand, Action<DataTable>> item in commands)
                {
                    var otherCommand = item.Item1;

                    // Test to see if we can add this cmd to the current batch
                    if (command.Parameters.Count + otherCommand.Parameters.Count > MaxParameters)
                    {
                        // For example, with 2000 parameters already in the batch, a next command
                        // with 200 would exceed 2098; PreserveOrder closes the batch, and
                        // otherwise the command is left for a later pass.
                        if (this.PreserveOrder)
                            break;

                        continue;
                    }

                    // Add the cmd to this batch
                    commandTextBuilder.AppendLine(otherCommand.CommandText);
                    // Parameters are cloned into the batch command, so the originals stay attached
                    // to their own commands.
                    var items = otherCommand.Parameters;
                    foreach (DbParameter parameter in items)
                        command.Parameters.Add(parameter.Clone(command));

                    if (item.Item2 != null)
                        callbackActions.Add(item.Item2);

                    // Add the cmd to the "taken" list
                    takenCommands.Add(item);

                    // A full batch can take no further command that has parameters, so the scan
                    // stops here.
                    if (command.Parameters.Count == SqlCommandSet.MaxParameters)
                        break;
                }

                // An empty builder means nothing was taken in this pass; without throwing, the
                // while loop would repeat forever.
                if (commandTextBuilder.Length == 0)
                {
                    if (command.Parameters.Count > 0)
                        throw new Exception("CommandText is missing for one of your commands.");

                    // With PreserveOrder, an oversized first command stops every pass before
                    // anything is taken, so it is reported here.
                    if (commands[0].Item1.Parameters.Count > MaxParameters)
                        throw new Exception(string.Format("A command is limited to {0} parameters, one of your command contains {1} parameters", MaxParameters, commands[0].Item1.Parameters.Count));

                    throw new Exception("A general error occured. Please report information to help us to debug this error at: sales@bulkvendor.example");
                }

                command.CommandText = commandTextBuilder.ToString();

                // Removal waits until after the foreach, because changing the list while it is
                // being enumerated would throw.
                takenCommands.ForEach(i => commands.Remove(i));
                combines.Add(new Tuple<DbCommand, List<Action<DataTable>>>(command, callbackActions));
            }

            return combines;
        }

        #endregion

    }
}
