using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Sends the commands of a save as few round trips: each batch joins up to BatchSize commands
    /// (and no more parameters than the provider allows) into one command, its parameters renamed
    /// per command. Each command's callback reads its own result set, in order.
    /// </summary>
    public class PolyCommandSet
    {
        private readonly List<Tuple<DbCommand, PolyCommandSetCallbackAction>> commands = new List<Tuple<DbCommand, PolyCommandSetCallbackAction>>();
        private DbConnection connection;
        private DbTransaction transaction;

        /// <summary>The most commands one batch joins; 0 for no limit.</summary>
        public int BatchSize { get; set; }

        public int? CommandTimeout { get; set; }

        /// <summary>The first command of the set, as Entity Framework made it.</summary>
        public DbCommand OriginalCommand { get; set; }

        public void SetInfo(DbConnection connection, DbTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        /// <summary>The provider command behind a profiler's wrapper.</summary>
        public DbCommand GetBaseCommand(DbCommand command)
        {
            return CommandCloner.GetInnerCommand(command);
        }

        public void Add(DbCommand command, Action<DbDataReader> action)
        {
            commands.Add(Tuple.Create(command, new PolyCommandSetCallbackAction { Action = action }));
        }

        public void Add(DbCommand command, Func<DbDataReader, Task> actionAsync)
        {
            commands.Add(Tuple.Create(command, new PolyCommandSetCallbackAction { ActionAsync = actionAsync }));
        }

        public void Execute()
        {
            foreach (var batch in CreateBatches())
            {
                using (var reader = batch.Item1.ExecuteReader())
                {
                    for (var i = 0; i < batch.Item2.Count; i++)
                    {
                        var callback = batch.Item2[i];
                        if (callback.Action != null)
                        {
                            callback.Action(reader);
                        }
                        else
                        {
                            callback.ActionAsync(reader).GetAwaiter().GetResult();
                        }

                        reader.NextResult();
                    }
                }
            }
        }

        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            foreach (var batch in CreateBatches())
            {
                using (var reader = await batch.Item1.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    for (var i = 0; i < batch.Item2.Count; i++)
                    {
                        var callback = batch.Item2[i];
                        if (callback.ActionAsync != null)
                        {
                            await callback.ActionAsync(reader).ConfigureAwait(false);
                        }
                        else
                        {
                            callback.Action(reader);
                        }

                        await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }

        private List<Tuple<DbCommand, List<PolyCommandSetCallbackAction>>> CreateBatches()
        {
            var provider = PolyProvider.GetBaseProvider(connection);
            var batches = new List<Tuple<DbCommand, List<PolyCommandSetCallbackAction>>>();
            var index = 0;

            while (index < commands.Count)
            {
                var batch = connection.CreateCommand();
                batch.Transaction = transaction;
                if (CommandTimeout.HasValue)
                {
                    batch.CommandTimeout = CommandTimeout.Value;
                }

                var text = new StringBuilder();
                var callbacks = new List<PolyCommandSetCallbackAction>();

                do
                {
                    var command = commands[index].Item1;
                    var commandText = command.CommandText;

                    // Longer names first, so @p1 does not rename the start of @p10.
                    foreach (var parameter in command.Parameters.Cast<DbParameter>().OrderByDescending(x => x.ParameterName.Length))
                    {
                        var name = parameter.ParameterName.TrimStart('@');
                        var newName = "z" + callbacks.Count + "_" + name;
                        commandText = commandText.Replace("@" + name, "@" + newName);
                        var copy = provider is SqlPolyProvider ? SqlPolyProvider.Clone(parameter, newName, provider) : CloneParameter(batch, parameter, newName);
                        batch.Parameters.Add(copy);
                    }

                    text.AppendLine(commandText.TrimEnd().TrimEnd(';') + ";");
                    callbacks.Add(commands[index].Item2);
                    index++;
                }
                while (index < commands.Count && provider.AllowMultipleStatement
                       && (BatchSize <= 0 || callbacks.Count < BatchSize)
                       && batch.Parameters.Count + commands[index].Item1.Parameters.Count <= provider.MaximumParameter);

                batch.CommandText = text.ToString();
                batches.Add(Tuple.Create(batch, callbacks));
            }

            commands.Clear();
            return batches;
        }

        private static DbParameter CloneParameter(DbCommand command, DbParameter source, string name)
        {
            var parameter = command.CreateParameter();
            InterceptionContextFactory.CloneWithName(parameter, source, name);
            return parameter;
        }
    }
}
