using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>
/// A set of commands run together on one connection and transaction. A command added with a
/// callback is read and its result set handed to the callback as a DataTable; the others are
/// executed for their effect. The commands run one after another in the order they were added.
/// </summary>
internal class SqlCommandSet
{
    private readonly List<Tuple<DbCommand, Action<DataTable>>> commands = new List<Tuple<DbCommand, Action<DataTable>>>();

    public DbConnection Connection;

    public DbTransaction Transaction;

    public int CommandTimeout;

    /// <summary>When set, every command is written to this operation's log.</summary>
    public BulkOperation LogBulkOperation;

    /// <summary>When set, this operation's cancellation token is checked before each command.</summary>
    public BulkOperation CheckSqlServerBulkOperations;

    public void Add(DbCommand command)
    {
        Add(command, null);
    }

    public void Add(DbCommand command, Action<DataTable> onResult)
    {
        commands.Add(Tuple.Create(command, onResult));
    }

    /// <summary>
    /// runSeparately asks that the commands are not merged into one batch; since each command is
    /// sent on its own here, both values run the same way.
    /// </summary>
    public void Execute(bool runSeparately)
    {
        foreach (var item in commands)
        {
            CheckSqlServerBulkOperations?.CancellationToken.ThrowIfCancellationRequested();

            var command = item.Item1;
            command.Connection = Connection;
            command.Transaction = Transaction;
            command.CommandTimeout = CommandTimeout;

            LogBulkOperation?.Log_AddLogExecutingSqlCommand(command);

            try
            {
                if (item.Item2 == null)
                {
                    var rows = command.ExecuteNonQuery();
                    LogBulkOperation?.Log_AddLogExecutedSqlCommand(command, rows.ToString());
                }
                else
                {
                    var table = new DataTable();

                    using (var reader = command.ExecuteReader())
                    {
                        table.Load(reader);
                    }

                    LogBulkOperation?.Log_AddLogExecutedSqlCommand(command, table.Rows.Count + " rows");
                    item.Item2(table);
                }
            }
            catch (Exception ex)
            {
                LogBulkOperation?.Log_AddLogExecutedSqlCommandException(ex);
                throw;
            }
        }
    }
}
