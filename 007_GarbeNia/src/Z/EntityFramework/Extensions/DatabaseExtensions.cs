/*
 * Prepares ADO.NET commands for an Entity Framework Database and runs them asynchronously, loading
 * every result set into a DataSet. The CommandSetup classes keep a command's text, type, optional
 * transaction and optional parameters in plain fields, and their Apply copies those values onto a
 * DbCommand. Apply's signature matches the Action<DbCommand> Configure callback that
 * DataSetAsyncMachine calls once it has created the command and set the timeout and transaction.
 * The machine then opens the connection if it is closed and runs the reader through EF's
 * interception dispatcher. It loads each result set into its own table and disposes the reader,
 * command and connection before completing its Task.
 */
namespace Z.EntityFramework.Extensions;

/// <summary>
/// A class that provides extension methods for the database.
/// </summary>
public static partial class DatabaseExtensions
{
    /// <summary>
    /// Holds command settings until a DbCommand exists to receive them. Its type parameter carries
    /// a new() constraint, so any type argument must have a public parameterless constructor.
    /// </summary>
    private sealed class CommandSetupOne<T> where T : new()
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        /// <summary>
        /// A null array makes Apply add no parameters. A non-null array is appended with AddRange
        /// and existing entries are not cleared, so applying the same setup twice to one command
        /// adds its parameters twice.
        /// </summary>
        public System.Data.Common.DbParameter[] Parameters;
        /// <summary>
        /// CommandText and CommandType are always assigned, so a null CommandText overwrites any
        /// text the command already had. Transaction and Parameters are copied only when they are
        /// non-null.
        /// </summary>
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        // A null Transaction is skipped rather than assigned. When Apply runs as the Configure
        // callback in DataSetAsyncMachine, the transaction already taken from GetDbTransaction
        // therefore stays on the command.
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    /// <summary>
    /// Every field starts at its default when constructed, so a caller that sets only CommandText
    /// gets no transaction change and no parameters from Apply.
    /// </summary>
    private sealed class CommandSetupTwo<T> where T : new()
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupTwo()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        // Parameters belong to whichever command they are added to, so one array handed to several
        // commands is shared by reference, not cloned here.
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    /// <summary>
    /// Takes no type argument and can be constructed without one. Its Apply copies the fields
    /// exactly as the generic setups do.
    /// </summary>
    private sealed class CommandSetupThree
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupThree()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupFour<T> where T : new()
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupFour()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupFive<T> where T : new()
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupFive()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    /// <summary>
    /// Behaves the same as the other non-generic setups. Fields left unset keep their defaults, and
    /// Apply leaves the command's transaction and parameters alone.
    /// </summary>
    private sealed class CommandSetupSix
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupSix()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupSeven
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupSeven()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupEight
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupEight()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupNine
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupNine()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupTen
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupTen()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    /// <summary>
    /// Unlike the constrained generic setups, T here has no new() constraint, so abstract types,
    /// interfaces and types without a parameterless constructor are all accepted as type arguments.
    /// </summary>
    private sealed class CommandSetupEleven<T>
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupEleven()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    /// <summary>
    /// Like CommandSetupEleven, T is unconstrained. The fields and Apply behave as in every other
    /// setup.
    /// </summary>
    private sealed class CommandSetupTwelve<T>
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupTwelve()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupThirteen
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupThirteen()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    /// <summary>
    /// Takes a type argument that must have a public parameterless constructor. Apparently this is
    /// another setup that reads nothing from T.
    /// </summary>
    private sealed class CommandSetupFourteen<T> where T : new()
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupFourteen()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupFifteen<T> where T : new()
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupFifteen()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupSixteen<T> where T : new()
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupSixteen()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupSeventeen<T> where T : new()
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupSeventeen()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupEighteen
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupEighteen()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupNineteen
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupNineteen()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupTwenty
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupTwenty()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupTwentyOne
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupTwentyOne()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupTwentyTwo
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupTwentyTwo()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    private sealed class CommandSetupTwentyThree
    {
        public string CommandText;
        public System.Data.CommandType CommandType;
        public System.Data.Common.DbTransaction Transaction;
        public System.Data.Common.DbParameter[] Parameters;
        public CommandSetupTwentyThree()
        {
        }
        internal void Apply(System.Data.Common.DbCommand command)
         {
        command.CommandText = CommandText;
        command.CommandType = CommandType;
        if (Transaction!=null)
        command.Transaction = Transaction;
        if (Parameters!=null)
        command.Parameters.AddRange(Parameters);
}
    }
    /// <summary>
    /// Produces a DataSet asynchronously for one command. It creates the connection and command,
    /// configures them, awaits OpenAsync and then the interception reader, and loads the results.
    /// MoveNext can suspend at two points and resume where it left off, so every value needed after
    /// a suspension lives in a field rather than a local.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct DataSetAsyncMachine : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        /// <summary>
        /// Any value other than 0 or 1 makes MoveNext start from the beginning. It is set to 0
        /// before suspending on OpenAsync, to 1 before suspending on the reader, and to -2 once a
        /// result or exception has been stored.
        /// </summary>
        public int State;
        /// <summary>
        /// Owns the returned Task&lt;DataSet&gt;. AwaitUnsafeOnCompleted schedules MoveNext to run
        /// again when an awaited task finishes, and SetResult or SetException completes the task.
        /// </summary>
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<System.Data.DataSet> Builder;
        public System.Data.Entity.Database Database;
        /// <summary>
        /// Called once, after timeout and transaction are applied and before the connection opens,
        /// so it can replace either of them or add parameters. If it is null or throws, the catch
        /// faults the task after the command and connection are disposed.
        /// </summary>
        public System.Action<System.Data.Common.DbCommand> Configure;
        /// <summary>
        /// Passed to both OpenAsync and ReaderAsync. Cancellation observed there surfaces as an
        /// exception that reaches the catch block.
        /// </summary>
        public System.Threading.CancellationToken Token;
        /// <summary>
        /// Connection and Command are created only on the first pass. They must be kept in fields
        /// because a resumed MoveNext skips their creation and reuses these values.
        /// </summary>
        private Z.EntityFramework.Extensions.EntityConnectionContainer Connection;
        private System.Data.Common.DbCommand Command;
        private System.Data.DataSet DataSet;
        /// <summary>
        /// Parks the pending open operation across a suspension in state 0. On resume it is read
        /// back and reset to default so the completed task is no longer referenced.
        /// </summary>
        private System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter ConnectionAwaiter;
        private System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Data.Common.DbDataReader>.ConfiguredTaskAwaiter ReaderAwaiter;
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            // Works on a local copy so the finally blocks can tell a suspension (0 or 1) from
            // normal or failed completion (-1). Disposal runs only in the latter case.
            int state = this.State;
            System.Data.DataSet result;
            try
            {
                // On resume in state 0 or 1 the stored container is reused. Creating a second one
                // would leave the command bound to the first.
                if (state != 0 && state != 1)
                {
                    this.Connection = new EntityConnectionContainer(DatabaseExtensions.GetDbContext(this.Database));
                }
                try
                {
                    // Each resource gets its own try/finally, so on exit the reader is disposed
                    // first, then the command, then the connection, and only those that were
                    // actually created.
                    if (state != 0 && state != 1)
                    {
                        this.Command = this.Connection.CreateCommand();
                    }
                    try
                    {
                        System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Data.Common.DbDataReader>.ConfiguredTaskAwaiter readerAwaiter;
                        // Resuming after the reader wait: reclaim the awaiter and go straight to
                        // GetResult, because the DataSet and command were already prepared before
                        // suspending.
                        if (state == 1)
                        {
                            readerAwaiter = this.ReaderAwaiter;
                            this.ReaderAwaiter = default(System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Data.Common.DbDataReader>.ConfiguredTaskAwaiter);
                            // Resetting both copies to -1 means the finally blocks dispose
                            // resources if anything after this point completes or throws.
                            state = -1;
                            this.State = -1;
                        }
                        else
                        {
                            if (state == 0)
                            {
                                System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter connectionAwaiter = this.ConnectionAwaiter;
                                this.ConnectionAwaiter = default(System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                                state = -1;
                                this.State = -1;
                                // Rethrows any failure from OpenAsync. The exception passes
                                // through the finally blocks, which dispose the command and
                                // connection, and then faults the task.
                                connectionAwaiter.GetResult();
                            }
                            else
                            {
                                // The timeout is nullable. When it is null the provider's default
                                // timeout stays, and when it is set to 60 the command gets 60
                                // seconds.
                                if (this.Database.CommandTimeout != null)
                                {
                                    this.Command.CommandTimeout = this.Database.CommandTimeout.Value;
                                }
                                // Enlists the command in the context's current transaction, if
                                // any. Otherwise the raw command would run outside a transaction
                                // that the context's connection already holds.
                                if (DatabaseExtensions.GetDbTransaction(this.Database) != null)
                                {
                                    this.Command.Transaction = DatabaseExtensions.GetDbTransaction(this.Database);
                                }
                                this.Configure(this.Command);
                                // Only a Closed connection is opened here. A connection that is
                                // already open, for example one the context opened itself, is used
                                // as it is.
                                if (this.Connection.State == System.Data.ConnectionState.Closed)
                                {
                                    // ConfigureAwait(false) lets the continuation run without
                                    // returning to the caller's synchronization context.
                                    System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter connectionAwaiter = this.Connection.OpenAsync(this.Token).ConfigureAwait(false).GetAwaiter();
                                    // If opening finished synchronously, execution continues
                                    // without suspending. Otherwise the machine records state 0
                                    // and returns, and the finally blocks then see state 0 and
                                    // keep the connection and command alive.
                                    if (!connectionAwaiter.IsCompleted)
                                    {
                                        state = 0;
                                        this.State = 0;
                                        this.ConnectionAwaiter = connectionAwaiter;
                                        this.Builder.AwaitUnsafeOnCompleted(ref connectionAwaiter, ref this);
                                        return;
                                    }
                                    connectionAwaiter.GetResult();
                                }
                            }
                            // Both the fresh path and the path resumed from state 0 arrive here
                            // with an open connection before the DataSet is created.
                            this.DataSet = new System.Data.DataSet();
                            // The interception context is built from the context's ObjectContext,
                            // so registered EF command interceptors observe this command as they
                            // would a command EF issued itself.
                            System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext interceptionContext = new System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext(InterceptionContextFactory.Create(DbContextExtensions.GetObjectContext(DatabaseExtensions.GetDbContext(this.Database))));
                            // The reader is executed through DbInterception's dispatcher rather
                            // than by calling ExecuteReaderAsync directly, so interceptors run
                            // around the execution.
                            readerAwaiter = System.Data.Entity.Infrastructure.Interception.DbInterception.Dispatch.Command.ReaderAsync(this.Command, interceptionContext, this.Token).ConfigureAwait(false).GetAwaiter();
                            if (!readerAwaiter.IsCompleted)
                            {
                                state = 1;
                                this.State = 1;
                                this.ReaderAwaiter = readerAwaiter;
                                this.Builder.AwaitUnsafeOnCompleted(ref readerAwaiter, ref this);
                                return;
                            }
                        }
                        // Returns the reader, or rethrows an execution failure, which then passes
                        // through the command and connection cleanup.
                        System.Data.Common.DbDataReader reader = readerAwaiter.GetResult();
                        try
                        {
                            // DataTable.Load reads one result set, then moves to the next and
                            // closes the reader after the last one. A batch of "SELECT 1; SELECT
                            // 2" therefore yields Tables[0] and Tables[1], and the loop stops when
                            // the reader closes.
                            while (!reader.IsClosed)
                            {
                                System.Data.DataTable table = new System.Data.DataTable();
                                table.Load(reader);
                                this.DataSet.Tables.Add(table);
                            }
                        }
                        finally
                        {
                            // State is -1 once the reader has been obtained, so the reader is
                            // disposed whether loading succeeded or threw.
                            if (state < 0)
                            {
                                if (reader != null)
                                {
                                    ((System.IDisposable)reader).Dispose();
                                }
                            }
                        }
                        // The result is captured inside the try blocks, so the command and
                        // connection are disposed before SetResult hands the DataSet to awaiting
                        // code.
                        result = this.DataSet;
                    }
                    finally
                    {
                        // When the machine suspends, state is 0 or 1 and disposal is skipped,
                        // because the command is still needed when MoveNext resumes.
                        if (state < 0)
                        {
                            if (this.Command != null)
                            {
                                ((System.IDisposable)this.Command).Dispose();
                            }
                        }
                    }
                }
                finally
                {
                    // The connection container is disposed last, after the reader and command that
                    // depend on it.
                    if (state < 0)
                    {
                        if (this.Connection != null)
                        {
                            ((System.IDisposable)this.Connection).Dispose();
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                // Marking -2 before SetException means the machine is never resumed again. An
                // OperationCanceledException passed to the builder leaves the task cancelled
                // instead of faulted.
                this.State = -2;
                this.Builder.SetException(exception);
                return;
            }
            this.State = -2;
            this.Builder.SetResult(result);
        }
        /// <summary>
        /// Hands the builder the boxed copy of this struct, so continuations after an await call
        /// MoveNext on that same instance and its field values persist.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            this.Builder.SetStateMachine(stateMachine);
        }
    }
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private partial struct DataTableAsyncMachine : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        /// <summary>
        /// Holds the progress marker of this machine. The field set mirrors DataSetAsyncMachine's.
        /// </summary>
        public int State;
        /// <summary>
        /// Completes a Task&lt;DataTable&gt; rather than a Task&lt;DataSet&gt;, so the result is a
        /// single table instead of a collection of tables.
        /// </summary>
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<System.Data.DataTable> Builder;
        public System.Data.Entity.Database Database;
        /// <summary>
        /// The command-configuration callback, with the same Action&lt;DbCommand&gt; shape that
        /// every setup's Apply matches.
        /// </summary>
        public System.Action<System.Data.Common.DbCommand> Configure;
        /// <summary>
        /// Plays the role that Token plays in DataSetAsyncMachine; only the name differs.
        /// </summary>
        public System.Threading.CancellationToken Cancellation;
        /// <summary>
        /// Kept in fields alongside Command so both remain available across suspensions, as in
        /// DataSetAsyncMachine.
        /// </summary>
        private Z.EntityFramework.Extensions.EntityConnectionContainer Connection;
        private System.Data.Common.DbCommand Command;
        /// <summary>
        /// Holds the single table this machine produces, in place of the DataSet field of the other
        /// machine.
        /// </summary>
        private System.Data.DataTable DataTable;
        /// <summary>
        /// Awaiter slots parked across suspensions: one for the connection open and one for the
        /// DbDataReader task.
        /// </summary>
        private System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter ConnectionAwaiter;
        private System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Data.Common.DbDataReader>.ConfiguredTaskAwaiter ReaderAwaiter;
    }
}
