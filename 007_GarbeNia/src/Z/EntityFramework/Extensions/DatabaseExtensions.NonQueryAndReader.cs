using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Data.Entity.Infrastructure.Interception;
using System.Threading;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Extension methods to execute commands on a database.
    /// </summary>
    public static partial class DatabaseExtensions
    {
        #region Methods

            #region ExecuteNonQuery

            /// <summary>
            /// Creates a DbCommand and executes it asynchronously without returning a result set.
            /// </summary>
            /// <param name="database">The database.</param>
            /// <param name="commandConfigAction">A delegate to configure the DbCommand.</param>
            /// <param name="cancellationToken">A cancellation token.</param>
            /// <returns>A task returning the number of rows affected.</returns>
            public static async System.Threading.Tasks.Task<int> ExecuteNonQueryAsync(this Database database, Action<DbCommand> commandConfigAction, CancellationToken cancellationToken)
            {
                // The command is disposed before the connection container because the using blocks
                // are nested, and both are disposed even when configuration, opening or execution
                // throws.
                using (var connection = new EntityConnectionContainer(database.GetDbContext()))
                using (DbCommand command = connection.CreateCommand())
                {
                    // The database-level timeout is applied first, so a timeout set inside
                    // commandConfigAction takes precedence over it.
                    if (database.CommandTimeout != null)
                        command.CommandTimeout = (int)database.CommandTimeout;

                    // Enlisting the command in the context's current transaction keeps it inside
                    // that transaction's scope. The caller may still replace it in
                    // commandConfigAction.
                    if (database.GetDbTransaction() != null)
                        command.Transaction = database.GetDbTransaction();

                    // The caller sets the command text, type and parameters here. Any exception
                    // thrown here leaves the connection unopened.
                    commandConfigAction(command);

                    // The connection is opened only when closed. An already open connection, such
                    // as one held by an active transaction, is reused as it is.
                    if (connection.State == System.Data.ConnectionState.Closed)
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                    // The interception context is built from the same DbContext, so registered
                    // interceptors can see which context issued the command.
                    DbCommandInterceptionContext commandInterceptionContext =
                     new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(database.GetDbContext().GetObjectContext()));

                    // Executing through DbInterception instead of calling the command directly
                    // lets registered command interceptors observe or alter the call and its
                    // result.
                    return await DbInterception.Dispatch.Command.NonQueryAsync(command, commandInterceptionContext,
                        cancellationToken).ConfigureAwait(false);
                }
            }

            #endregion

            #region ExecuteReader

            /// <summary>
            /// Creates a DbCommand that can be executed to return a result set asynchronously.
            /// </summary>
            /// <param name="database">The database.</param>
            /// <param name="commandConfigAction">A delegate to configure the DbCommand.</param>
            /// <param name="cancellationToken">A cancellation token.</param>
            /// <returns>A task representing the asynchronous operation.</returns>
            public static async System.Threading.Tasks.Task<IEnumerable<object>> ExecuteReaderAsync(this Database database, Action<DbCommand> commandConfigAction, CancellationToken cancellationToken)
            {
                using (var connection = new EntityConnectionContainer(database.GetDbContext()))
                using (DbCommand command = connection.CreateCommand())
                {
                    if (database.CommandTimeout != null)
                        command.CommandTimeout = (int)database.CommandTimeout;

                    if (database.GetDbTransaction() != null)
                        command.Transaction = database.GetDbTransaction();

                    // Runs after the timeout and transaction defaults, so the caller's settings
                    // take precedence.
                    commandConfigAction(command);

                    // Reuses an open connection and opens a closed one.
                    if (connection.State == System.Data.ConnectionState.Closed)
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                    DbCommandInterceptionContext commandInterceptionContext =
                     new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(database.GetDbContext().GetObjectContext()));

                    // The reader is disposed before the command and the connection container.
                    using (DbDataReader dataReader = await DbInterception.Dispatch.Command.ReaderAsync(command, commandInterceptionContext, cancellationToken)
                               .ConfigureAwait(false))
                    {
                        // All rows are read while the reader is still open. The returned sequence
                        // therefore does not depend on the reader, command or connection after
                        // they are disposed.
                        return await DataReaderExtensions.ReadExpandoListAsync(dataReader, cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            /// <summary>
            /// Creates a DbCommand, executes it asynchronously and passes the resulting reader to a delegate.
            /// </summary>
            /// <param name="database">The database.</param>
            /// <param name="commandConfigAction">A delegate to configure the DbCommand.</param>
            /// <param name="cancellationToken">A cancellation token.</param>
            /// <param name="readerAction">A delegate that consumes the DbDataReader.</param>
            /// <returns>A task representing the asynchronous operation.</returns>
            public static async System.Threading.Tasks.Task ExecuteReaderAsync(this Database database, Action<DbCommand> commandConfigAction, CancellationToken cancellationToken, Func<DbDataReader, Task> readerAction)
            {
                using (var connection = new EntityConnectionContainer(database.GetDbContext()))
                using (DbCommand command = connection.CreateCommand())
                {
                    if (database.CommandTimeout != null)
                        command.CommandTimeout = (int)database.CommandTimeout;

                    if (database.GetDbTransaction() != null)
                        command.Transaction = database.GetDbTransaction();

                    // Runs after the timeout and transaction defaults, so the caller's settings
                    // take precedence.
                    commandConfigAction(command);

                    // Reuses an open connection and opens a closed one.
                    if (connection.State == System.Data.ConnectionState.Closed)
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                    DbCommandInterceptionContext commandInterceptionContext =
                     new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(database.GetDbContext().GetObjectContext()));

                    using (DbDataReader dataReader = await DbInterception.Dispatch.Command.ReaderAsync(command, commandInterceptionContext, cancellationToken)
                               .ConfigureAwait(false))
                    {
                        // The reader is disposed as soon as the returned task completes. The
                        // delegate must finish all reading before completing and must not keep the
                        // reader for later use.
                        await readerAction(dataReader).ConfigureAwait(false);
                    }
                }
            }

            #endregion

            #region ExecuteScalar

            /// <summary>
            /// Creates a DbCommand that can be executed to return the first column of the first row in the result set returned by executing the command.
            /// </summary>
            /// <param name="database">The database.</param>
            /// <param name="commandConfigAction">A delegate to configure the DbCommand.</param>
            /// <param name="cancellationToken">A cancellation token.</param>
            /// <returns>The first column of the first row converted to T0.</returns>
            public static async System.Threading.Tasks.Task<T0> ExecuteScalarAsync<T0>(this Database database,
                Action<DbCommand> commandConfigAction, CancellationToken cancellationToken)
            {
                using (var connection = new EntityConnectionContainer(database.GetDbContext()))
                using (DbCommand command = connection.CreateCommand())
                {
                    if (database.CommandTimeout != null)
                        command.CommandTimeout = (int)database.CommandTimeout;

                    if (database.GetDbTransaction() != null)
                        command.Transaction = database.GetDbTransaction();

                    // Runs after the timeout and transaction defaults, so the caller's settings
                    // take precedence.
                    commandConfigAction(command);

                    // Reuses an open connection and opens a closed one.
                    if (connection.State == System.Data.ConnectionState.Closed)
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                    DbCommandInterceptionContext commandInterceptionContext =
                     new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(database.GetDbContext().GetObjectContext()));

                    // The raw value is the first column of the first row, returned through any
                    // registered scalar interceptors.
                    object obj = await DbInterception.Dispatch.Command.ScalarAsync(command, commandInterceptionContext, cancellationToken)
                               .ConfigureAwait(false);

                    // Converting to T0 is left to CastTo, so how an empty or DBNull result maps to
                    // T0 depends on that method.
                    return ObjectExtensions.CastTo<T0>(obj);
                }
            }
            #endregion
        #endregion
    }
}
