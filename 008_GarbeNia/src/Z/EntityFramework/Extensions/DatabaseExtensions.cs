namespace Z.EntityFramework.Extensions
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Data.SqlClient;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// A class that represent a Database.
    /// </summary>
    public static partial class DatabaseExtensions
    {
        /// <summary>
        /// A task that represents the asynchronous execute reader operation and return a <see cref="T:System.Collections.Generic.IEnumerable{ dynamic}"/>.
        /// </summary>
        /// <param name="database">The database to use.</param>
        /// <param name="commandAction">A action to customize the command.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>A task that represents the asynchronous execute reader operation and return a <see cref="T:System.Collections.Generic.IEnumerable{ dynamic}"/>.</returns>
        public static async Task<IEnumerable<dynamic>> ExecuteStoreQueryAsync(this Database database, Action<DbCommand> commandAction, CancellationToken cancellationToken)
        {
            // The container wraps the context's connection, so the command runs on the same
            // connection the context uses and is released when this block ends.
            using (var conn = new EntityConnectionContainer(DatabaseExtensions.GetDbContext(database)))
            {
                using (var cmd = conn.CreateCommand())
                {
                    // The context timeout is copied only when one is set; otherwise the command
                    // keeps the provider default.
                    if (((IObjectContextAdapter)DatabaseExtensions.GetDbContext(database)).ObjectContext.CommandTimeout.HasValue)
                    {
                        cmd.CommandTimeout = ((IObjectContextAdapter)DatabaseExtensions.GetDbContext(database)).ObjectContext.CommandTimeout.Value;
                    }

                    // Attaching the context's open transaction keeps the command inside it; a
                    // command on a connection with an active transaction but no transaction
                    // assigned is rejected by providers such as SqlClient.
                    if (DatabaseExtensions.GetDbTransaction(database) != null)
                    {
                        cmd.Transaction = DatabaseExtensions.GetDbTransaction(database);
                    }

                    // The callback runs after the timeout and transaction are set, so it can
                    // override either; it must set the command text, since nothing here does.
                    commandAction(cmd);

                    // The check avoids reopening a connection that the context has already opened,
                    // for example while a transaction is active; only a closed connection is
                    // opened here.
                    if (conn.State == ConnectionState.Closed)
                    {
                        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }

                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // The rows are fully read into a list before the reader is disposed, so
                        // the returned sequence stays usable after the connection container is
                        // closed.
                        return await EntityReaderMapper.ToExpandoListAsync(reader, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// A task that represents the asynchronous execute non query operation and return the number of rows affected.
        /// </summary>
        /// <param name="database">The database to use.</param>
        /// <param name="commandAction">A action to customize the command.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>A task that represents the asynchronous execute non query operation and return the number of rows affected.</returns>
        public static async Task<int> ExecuteStoreCommandAsync(this Database database, Action<DbCommand> commandAction, CancellationToken cancellationToken)
        {
            using (var conn = new EntityConnectionContainer(DatabaseExtensions.GetDbContext(database)))
            {
                using (var cmd = conn.CreateCommand())
                {
                    if (((IObjectContextAdapter)DatabaseExtensions.GetDbContext(database)).ObjectContext.CommandTimeout.HasValue)
                    {
                        cmd.CommandTimeout = ((IObjectContextAdapter)DatabaseExtensions.GetDbContext(database)).ObjectContext.CommandTimeout.Value;
                    }

                    if (DatabaseExtensions.GetDbTransaction(database) != null)
                    {
                        cmd.Transaction = DatabaseExtensions.GetDbTransaction(database);
                    }

                    // As in the query methods, the callback comes after the timeout and
                    // transaction are set and may replace them.
                    commandAction(cmd);

                    if (conn.State == ConnectionState.Closed)
                    {
                        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }

                    // The count follows the provider's rules for affected rows and may be -1 for
                    // statements that affect no rows, such as DDL.
                    return await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// A task that represents the asynchronous execute reader operation.
        /// </summary>
        /// <param name="database">The database to use.</param>
        /// <param name="readerAction">A action to handle each values of the reader.</param>
        /// <param name="commandAction">A action to customize the command.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>A task that represents the asynchronous execute reader operation.</returns>
        public static async Task ExecuteStoreQueryAsync(this Database database, Func<DbDataReader, Task> readerAction, Action<DbCommand> commandAction, CancellationToken cancellationToken)
        {
            using (var conn = new EntityConnectionContainer(DatabaseExtensions.GetDbContext(database)))
            {
                using (var cmd = conn.CreateCommand())
                {
                    if (((IObjectContextAdapter)DatabaseExtensions.GetDbContext(database)).ObjectContext.CommandTimeout.HasValue)
                    {
                        cmd.CommandTimeout = ((IObjectContextAdapter)DatabaseExtensions.GetDbContext(database)).ObjectContext.CommandTimeout.Value;
                    }

                    if (DatabaseExtensions.GetDbTransaction(database) != null)
                    {
                        cmd.Transaction = DatabaseExtensions.GetDbTransaction(database);
                    }

                    commandAction(cmd);

                    if (conn.State == ConnectionState.Closed)
                    {
                        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }

                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // The callback must finish reading before its task completes, because the
                        // reader is disposed as soon as this await returns and cannot be used
                        // afterwards.
                        await readerAction(reader).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// A task that represents the asynchronous execute scalar operation.
        /// </summary>
        /// <typeparam name="T0">The return type.</typeparam>
        /// <param name="database">The database to use.</param>
        /// <param name="commandAction">A action to customize the command.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>A task that represents the asynchronous execute scalar operation and return the scalar value converted to <typeparamref name="T0"/>.</returns>
        public static async Task<T0> ExecuteStoreScalarAsync<T0>(this Database database, Action<DbCommand> commandAction, CancellationToken cancellationToken)
        {
            using (var conn = new EntityConnectionContainer(DatabaseExtensions.GetDbContext(database)))
            {
                using (var cmd = conn.CreateCommand())
                {
                    if (((IObjectContextAdapter)DatabaseExtensions.GetDbContext(database)).ObjectContext.CommandTimeout.HasValue)
                    {
                        cmd.CommandTimeout = ((IObjectContextAdapter)DatabaseExtensions.GetDbContext(database)).ObjectContext.CommandTimeout.Value;
                    }

                    if (DatabaseExtensions.GetDbTransaction(database) != null)
                    {
                        cmd.Transaction = DatabaseExtensions.GetDbTransaction(database);
                    }

                    commandAction(cmd);

                    if (conn.State == ConnectionState.Closed)
                    {
                        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }

                    // ExecuteScalarAsync yields null when the query returns no rows and DBNull
                    // when the first column is null; CastTo receives either of these as they come,
                    // so T0 must suit what the query can return.
                    return ObjectConversionExtensions.CastTo<T0>(await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
                }
            }
        }
    }
}
