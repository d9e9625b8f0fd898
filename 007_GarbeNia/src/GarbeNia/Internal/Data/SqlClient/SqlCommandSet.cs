using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace GarbeNia.Internal.Data.SqlClient
{
    /// <summary>
    /// Runs a list of commands as few round trips: the commands are joined into batches of at most
    /// MaxParameters parameters. The result tables of a batch (those holding a ZZZ_Index column)
    /// go, in order, to the callbacks of its commands.
    /// </summary>
    public class SqlCommandSet
    {
        /// <summary>The most parameters one joined command holds.</summary>
        public const int MaxParameters = 2098;

        public int CommandTimeout = 120;
        public DbConnection Connection;
        public DbTransaction Transaction;
        public List<Tuple<DbCommand, Action<DataTable>>> Commands = new List<Tuple<DbCommand, Action<DataTable>>>();

        /// <summary>When true, a command that does not fit ends the batch, so the commands keep their order.</summary>
        public bool PreserveOrder = true;

        /// <summary>The operation whose log receives the commands.</summary>
        public BulkOperation LogBulkOperation;

        /// <summary>The operation that chooses the SQL Server client a SQL Server command is read with.</summary>
        public BulkOperation CheckSqlServerBulkOperations;

        public void Add(DbCommand command)
        {
            Commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, null));
        }

        public void Add(DbCommand command, Action<DataTable> callbackAction)
        {
            Commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, callbackAction));
        }

        public void Execute(bool isForceOutputFromUnmodifiedRow = false)
        {
            foreach (var item in Combine())
            {
                var command = item.Item1;
                command.CommandTimeout = CommandTimeout;
                command.Transaction = Transaction;
                command.Connection = Connection;

                LogBulkOperation?.LogCommandExecuting(command);

                // A joined batch declares the variable once, at its top.
                const string declare = "DECLARE @isForceOutputFromUnmodifiedRow INT;";
                if (isForceOutputFromUnmodifiedRow && command.CommandText.IndexOf(declare, StringComparison.Ordinal) != -1)
                {
                    command.CommandText = declare + Environment.NewLine + command.CommandText.Replace(declare, "");
                }

                if (item.Item2.Count > 0)
                {
                    var tables = ReadTables(command);

                    // Only the result tables carrying ZZZ_Index pair with the callbacks.
                    tables.RemoveAll(x => !x.Columns.Contains("ZZZ_Index"));
                    for (var index = 0; index < item.Item2.Count; index++)
                    {
                        item.Item2[index](tables[index]);
                    }

                    LogBulkOperation?.LogCommandExecuted(command, tables.Count + " DataTable(s)");
                }
                else
                {
                    var rowCount = command.ExecuteNonQuery();
                    LogBulkOperation?.LogCommandExecuted(command, rowCount + " Row Affected(s)");
                }
            }
        }

        private List<DataTable> ReadTables(DbCommand command)
        {
            var dataSet = new DataSet();
            var typeName = command.GetType().FullName;

            if (CheckSqlServerBulkOperations != null && (typeName == "System.Data.SqlClient.SqlCommand" || typeName == "Microsoft.Data.SqlClient.SqlCommand"))
            {
                using (var dataAdapter = DataAdapterFactory.CreateMicrosoftSqlAdapterFromCommand(CheckSqlServerBulkOperations, command))
                {
                    dataAdapter.Fill(dataSet);
                }
            }
            else
            {
                using (var reader = command.ExecuteReader())
                {
                    // Each Load reads one result set and moves the reader to the next one.
                    while (!reader.IsClosed)
                    {
                        var table = new DataTable();
                        table.Load(reader);
                        dataSet.Tables.Add(table);
                    }
                }
            }

            var tables = new List<DataTable>();
            foreach (DataTable table in dataSet.Tables)
            {
                tables.Add(table);
            }

            return tables;
        }

        /// <summary>Joins the commands into batches of at most MaxParameters parameters.</summary>
        public List<Tuple<DbCommand, List<Action<DataTable>>>> Combine()
        {
            var combines = new List<Tuple<DbCommand, List<Action<DataTable>>>>();

            while (Commands.Count > 0)
            {
                var command = Connection.CreateCommand();
                var commandText = new StringBuilder();
                var callbacks = new List<Action<DataTable>>();
                var taken = new List<Tuple<DbCommand, Action<DataTable>>>();

                foreach (var item in Commands)
                {
                    var other = item.Item1;
                    if (command.Parameters.Count + other.Parameters.Count > MaxParameters)
                    {
                        if (PreserveOrder)
                        {
                            break;
                        }

                        continue;
                    }

                    commandText.AppendLine(other.CommandText);
                    foreach (DbParameter parameter in other.Parameters)
                    {
                        command.Parameters.Add(parameter.Clone(command));
                    }

                    if (item.Item2 != null)
                    {
                        callbacks.Add(item.Item2);
                    }

                    taken.Add(item);

                    if (command.Parameters.Count == MaxParameters)
                    {
                        break;
                    }
                }

                if (commandText.Length == 0)
                {
                    if (Commands[0].Item1.Parameters.Count > MaxParameters)
                    {
                        throw new Exception(string.Format("A command is limited to {0} parameters, one of your command contains {1} parameters", MaxParameters, Commands[0].Item1.Parameters.Count));
                    }

                    throw new Exception("CommandText is missing for one of your commands.");
                }

                command.CommandText = commandText.ToString();
                taken.ForEach(x => Commands.Remove(x));
                combines.Add(new Tuple<DbCommand, List<Action<DataTable>>>(command, callbacks));
            }

            return combines;
        }
    }
}
