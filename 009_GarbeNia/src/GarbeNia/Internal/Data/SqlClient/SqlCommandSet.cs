/*
 * Queues database commands and merges them into as few batches as the parameter limit allows, then
 * runs each batch on the shared connection and transaction. Combine builds each batch from queued
 * command texts and cloned parameters, and removes queued commands as it uses them. Execute either
 * fills a DataSet and passes result tables to callbacks, or runs a non-query. Connection must be
 * set first, since batches are created from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia.Internal;

namespace GarbeNia.Internal.Data.SqlClient
{
    /// <summary>
    ///     Represents a set of SQLCommands and a connection to a database with automatic batching of commands.
    /// </summary>
    public class SqlCommandSet
    {
        public const int MaxParameters = 2098;
        public int CommandTimeout = 120;
        public DbConnection Connection;
        /// <summary>
        /// Each pending command is paired with an optional callback for its result table. Combine
        /// removes entries from this same list as it batches them.
        /// </summary>
        public List<Tuple<DbCommand, Action<DataTable>>> Commands = new List<Tuple<DbCommand, Action<DataTable>>>();
        public BulkOperation LogBulkOperation;
        public BulkOperation CheckSqlServerBulkOperations;
        /// <summary>
        /// When true, a batch closes at the first command that does not fit. When false, that
        /// command is skipped and picked up by a later batch.
        /// </summary>
        public bool PreserveOrder = true;
        public DbTransaction Transaction;

        /// <summary>
        ///     Execute all commands inside the SqlCommandSet
        /// </summary>
        public void Execute(bool isForceOutputFromUnmodifiedRow = false)
        {
            // Combine drains Commands, so a second Execute with no new commands runs nothing.
            foreach (var item in Combine())
            {
                var command = item.Item1;
                command.Connection = Connection;
                command.Transaction = Transaction;
                command.CommandTimeout = CommandTimeout;

                if (LogBulkOperation != null)
                    LogBulkOperation.LogExecutingCommand(command);

                // Merged batches may repeat this declaration. Every copy is stripped and a single
                // one is placed at the top, so the variable is declared once before any use.
                if (isForceOutputFromUnmodifiedRow &&
                    command.CommandText.IndexOf("DECLARE @isForceOutputFromUnmodifiedRow INT;") != -1)
                {
                    var commandText = command.CommandText.Replace("DECLARE @isForceOutputFromUnmodifiedRow INT;", "");
                    command.CommandText = "DECLARE @isForceOutputFromUnmodifiedRow INT;" + Environment.NewLine + commandText;
                }

                // HasReader
                if (item.Item2.Count > 0)
                {
                    // A batch with any callback goes through a data adapter so that every result
                    // set becomes a table.
                    var ds = new DataSet();
                    using (var adapter = DataAdapterFactory.CreateSqlAdapterFromCommand(CheckSqlServerBulkOperations, command))
                        adapter.Fill(ds);

                    // First remove all table without the custom column "ZZZ_Index"
                    var list = new List<DataTable>();
                    // Only tables carrying the ZZZ_Index column are results meant for
                    // callbacks; the others are dropped so indexes line up with callbacks.
                    foreach (DataTable table in ds.Tables)
                        if (!table.Columns.Contains("ZZZ_Index"))
                            list.Add(table);

                    // Tables are removed after the loop so ds.Tables is not changed while it is
                    // being enumerated.
                    list.ForEach(x => ds.Tables.Remove(x));

                    // Callbacks and kept tables pair by position: the i-th callback of this batch
                    // receives the i-th table that has ZZZ_Index.
                    for (var i = 0; i < item.Item2.Count; i++)
                        item.Item2[i](ds.Tables[i]);

                    if (LogBulkOperation != null)
                        LogBulkOperation.LogExecutedCommand(command, ds.Tables.Count + " DataTable(s)");
                }
                else
                {
                    var rows = command.ExecuteNonQuery();
                    if (LogBulkOperation != null)
                        LogBulkOperation.LogExecutedCommand(command, rows + " Row Affected(s)");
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
            var result = new List<Tuple<DbCommand, List<Action<DataTable>>>>();
            // This is an alias, not a copy, so removals here empty Commands itself.
            var queue = Commands;
            while (queue.Count > 0)
            {
                var command = Connection.CreateCommand();
                var sb = new StringBuilder();
                var commands = new List<Action<DataTable>>();
                var items = new List<Tuple<DbCommand, Action<DataTable>>>();
                // Parameters maximum of 2100
                foreach (var queueItem in queue)
                {
                    var item = queueItem.Item1;
                    // For example, with 2000 parameters already in the batch, a command with 150
                    // would reach 2150, which is over 2098, so it is not added.
                    if (command.Parameters.Count + item.Parameters.Count > MaxParameters)
                    {
                        if (PreserveOrder)
                            break;

                        // A skipped command stays in the queue and is retried in a later pass.
                        continue;
                    }

                    sb.AppendLine(item.CommandText);
                    foreach (DbParameter parameter in item.Parameters)
                        command.Parameters.Add(parameter.Clone(command));
                    if (queueItem.Item2 != null)
                        commands.Add(queueItem.Item2);
                    items.Add(queueItem);

                    // Once the batch is exactly full, no further command that has parameters can
                    // fit.
                    if (command.Parameters.Count == MaxParameters)
                        break;
                }

                // No command was taken in this pass. Without throwing, the queue would never
                // shrink and the while loop would never end.
                if (sb.Length == 0)
                {
                    if (command.Parameters.Count > 0)
                        throw new Exception("CommandText is missing for one of your commands.");

                    // This reports the case where the first queued command alone is over the
                    // limit.
                    if (queue[0].Item1.Parameters.Count > MaxParameters)
                        throw new Exception(
                            string.Format(
                                "A command is limited to 2098 parameters, one of your command contains {0} parameters",
                                queue[0].Item1.Parameters.Count));

                    throw new Exception(
                        "A general error occured. Please report information to help us to debug this error at: sales@bulkvendor.example");
                }

                command.CommandText = sb.ToString();
                // Only the commands that were taken are removed, and only after the foreach has
                // finished.
                items.ForEach(x => queue.Remove(x));

                result.Add(new Tuple<DbCommand, List<Action<DataTable>>>(command, commands));
            }

            return result;
        }
    }
}
