/*
 * Collects database commands, each with an optional callback that receives a result table, and
 * runs them as fewer combined commands on one connection and transaction. Combine packs queued
 * commands into batches, up to MaxParameters per batch. Each batch's text is its commands' text
 * joined line by line, and its parameters are all of theirs. Combine also removes every packed
 * command from Commands. Execute then runs each batch: batches with callbacks are filled through a
 * data adapter and their tables handed to the callbacks in order, and the rest run as non-queries.
 * Connection must be set first, since batches are created from it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace GarbeNia.Internal.Data.SqlClient
{
    using System.Data;
    using System.Data.SqlClient;

    public class SqlCommandSet
    {
        /// <summary>
        /// Upper bound on the parameters in one combined command; a single command above it can
        /// never be batched and makes Combine throw.
        /// </summary>
        public const int MaxParameters = 2098;
        public DbConnection Connection;
        public List<Tuple<DbCommand, Action<DataTable>>> Commands = new List<Tuple<DbCommand, Action<DataTable>>>();
        public int CommandTimeout = 120;
        /// <summary>
        /// When true, a command that does not fit ends the current batch so batches keep Add order;
        /// when false, it is skipped and later, smaller commands may fill the batch first.
        /// </summary>
        public bool PreserveOrder = true;
        public BulkOperation LogBulkOperation;
        public BulkOperation CheckSqlServerBulkOperations;
        public DbTransaction Transaction;

        public void Execute(bool isForceOutputFromUnmodifiedRow = false)
        {
            // Combine empties Commands, so a second Execute runs nothing unless commands are added
            // again.
            foreach (var command in Combine())
            {
                DbCommand dbCommand = command.Item1;
                dbCommand.Transaction = this.Transaction;
                dbCommand.Connection = Connection;
                dbCommand.CommandTimeout = CommandTimeout;
                if (this.LogBulkOperation != null)
                {
                    LogBulkOperation.LogExecutingCommand(dbCommand);
                }

                if (isForceOutputFromUnmodifiedRow && dbCommand.CommandText.IndexOf("DECLARE @isForceOutputFromUnmodifiedRow INT;") != -1)
                {
                    // Every copy of the declaration is removed and one is put at the top, since a
                    // batch can repeat it once per command and T-SQL rejects declaring the same
                    // variable twice in one batch.
                    string newCommandText = dbCommand.CommandText.Replace("DECLARE @isForceOutputFromUnmodifiedRow INT;", "");
                    dbCommand.CommandText = "DECLARE @isForceOutputFromUnmodifiedRow INT;" + System.Environment.NewLine + newCommandText;
                }

                // Only non-null callbacks are collected, so a batch with any callback is read as
                // result sets and one with none runs as a non-query.
                if (command.Item2.Count > 0)
                {
                    DataSet dataSet = new DataSet();
                    using (var dataAdapter = DataAdapterFactory.CreateSqlAdapterForCommand(CheckSqlServerBulkOperations, dbCommand))
                    {
                        dataAdapter.Fill(dataSet);
                    }

                    var dataTables = new List<DataTable>();
                    foreach (DataTable dataTable in dataSet.Tables)
                    {
                        // Tables without a ZZZ_Index column are dropped, and callbacks and the
                        // remaining tables are matched by position: the k-th callback gets the
                        // k-th table that has that column.
                        if (dataTable.Columns.Contains("ZZZ_Index") == false)
                        {
                            dataTables.Add(dataTable);
                        }
                    }

                    dataTables.ForEach(i => dataSet.Tables.Remove(i));

                    for (int index = 0; index < command.Item2.Count; index++)
                    {
                        command.Item2[index](dataSet.Tables[index]);
                    }

                    if (this.LogBulkOperation != null)
                    {
                        LogBulkOperation.LogExecutedCommand(dbCommand, (dataSet.Tables.Count + " DataTable(s)"));
                    }
                }
                else
                {
                    int affected = dbCommand.ExecuteNonQuery();
                    if (this.LogBulkOperation != null)
                    {
                        LogBulkOperation.LogExecutedCommand(dbCommand, (affected + " Row Affected(s)"));
                    }
                }
            }
        }

        public void Add(DbCommand command)
        {
            this.Commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, null));
        }

        public void Add(DbCommand command, Action<DataTable> callbackAction)
        {
            this.Commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, callbackAction));
        }

        public List<Tuple<DbCommand, List<Action<DataTable>>>> Combine()
        {
            var combines = new List<Tuple<DbCommand, List<Action<DataTable>>>>();

            // This is the Commands list itself, not a copy, so removing packed commands below also
            // empties Commands.
            var commandsToProcess = this.Commands;

            while (commandsToProcess.Count > 0)
            {
                var batchCommand = Connection.CreateCommand();
                var commandText = new StringBuilder();
                var callbackActions = new List<Action<DataTable>>();

                var usedInBatchCommands = new List<Tuple<DbCommand, Action<DataTable>>>();
                foreach (Tuple<DbCommand, Action<DataTable>> sqlCommand in commandsToProcess)
                {
                    DbCommand command = sqlCommand.Item1;
                    // With pending commands of 2000, 200 and 50 parameters, the 200 would bring
                    // the batch to 2200; with PreserveOrder the batch stops at the 2000, otherwise
                    // the 50 joins it and the 200 starts the next batch.
                    if (batchCommand.Parameters.Count + command.Parameters.Count > MaxParameters)
                    {
                        if (PreserveOrder)
                        {
                            break;
                        }

                        continue;
                    }

                    commandText.AppendLine(command.CommandText);

                    foreach (DbParameter parameter in command.Parameters)
                    {
                        batchCommand.Parameters.Add(Extension.Clone(parameter, batchCommand));
                    }

                    if (sqlCommand.Item2 != null)
                    {
                        callbackActions.Add(sqlCommand.Item2);
                    }

                    usedInBatchCommands.Add(sqlCommand);
                    // A batch at exactly the cap stops scanning, since any further command with
                    // parameters would exceed it.
                    if (batchCommand.Parameters.Count == MaxParameters)
                    {
                        break;
                    }
                }

                // Empty text means no pending command fit; throwing here keeps the while loop from
                // repeating forever with nothing removed.
                if (commandText.Length == 0)
                {
                    if (batchCommand.Parameters.Count > 0)
                    {
                        throw new Exception("CommandText is missing for one of your commands.");
                    }
                    else if (this.Commands[0].Item1.Parameters.Count > MaxParameters)
                    {
                        throw new Exception(
                            "A command is limited to 2098 parameters, one of your command contains " +
                                            this.Commands[0].Item1.Parameters.Count + " parameters");
                    }
                    else
                    {
                        throw new Exception("A general error occured. Please report information to help us to debug this error at: support@vendor.example");
                    }
                }

                batchCommand.CommandText = commandText.ToString();

                // Removing exactly the tuples taken keeps skipped commands queued for the next
                // pass of the loop.
                usedInBatchCommands.ForEach(i => commandsToProcess.Remove(i));

                combines.Add(new Tuple<DbCommand, List<Action<DataTable>>>(batchCommand, callbackActions));
            }

            return combines;
        }
    }
}
