/*
 * Runs raw SQL asynchronously on the DbContext's own connection for Entity Framework Database
 * extensions. Every method follows the same steps: wrap the context in an
 * EntityConnectionContainer, create a command, copy the ObjectContext command timeout when one is
 * set, enlist the context's current transaction when there is one, let the caller's delegate fill
 * in the command, open the connection only if it is closed, then execute. The methods differ only
 * in how they execute and shape the result: a reader streamed to a callback, a scalar returned
 * raw, cast or converted, or XML copied into memory. The container and command are disposed as
 * each method finishes.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Data.Entity.Infrastructure;
using System.Xml;
using System.Xml.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Z.EntityFramework.Extensions
{
    public static partial class DatabaseExtensions
    {
        /// <summary>
        /// Hands the reader to the async callback and disposes it once the callback's task
        /// completes, so all reading must happen inside action; the reader cannot be kept or used
        /// after this method returns.
        /// </summary>
        public static async Task FromSqlQueryExecuteAsync(this Database database, Func<DbDataReader, Task> action, Action<DbCommand> command, CancellationToken cancellationToken)
        {
            using (var container = new EntityConnectionContainer(database.GetDbContext()))
            {
                using (var cmd = container.CreateCommand())
                {
                    // A null CommandTimeout on the ObjectContext leaves the provider's default
                    // command timeout in place.
                    if (((IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.HasValue)
                    {
                        cmd.CommandTimeout = ((IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.Value;
                    }

                    // Enlisting the context's transaction keeps the command inside work already
                    // begun on the context; SqlClient throws when a command runs without its
                    // Transaction set on a connection that has a pending local transaction.
                    if (database.GetDbTransaction() != null)
                    {
                        cmd.Transaction = database.GetDbTransaction();
                    }

                    // The caller's delegate runs after timeout and transaction are assigned, so it
                    // can override either, and before the connection is opened, so it cannot rely
                    // on an open connection.
                    command(cmd);

                    // Opening only when closed means a connection the context already holds open
                    // is reused as it is.
                    if (container.State == ConnectionState.Closed)
                    {
                        await container.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }

                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        await action(reader).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row, passed through ObjectExtensions.CastTo;
        /// ExecuteScalarAsync yields null when no rows come back and DBNull.Value for a SQL NULL,
        /// and both reach CastTo unchanged.
        /// </summary>
        public static async Task<T> SqlQueryExcuteScalarAsync<T>(this Database database, Action<DbCommand> action, CancellationToken cancellationToken)
        {
            using (var container = new EntityConnectionContainer(database.GetDbContext()))
            {
                using (var command = container.CreateCommand())
                {
                    if (((IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.HasValue)
                    {
                        command.CommandTimeout = ((IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.Value;
                    }

                    if (database.GetDbTransaction() != null)
                    {
                        command.Transaction = database.GetDbTransaction();
                    }

                    action(command);

                    if (container.State == ConnectionState.Closed)
                    {
                        await container.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }

                    return ObjectExtensions.CastTo<T>(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
                }
            }
        }

        /// <summary>
        /// Untyped variant that returns the scalar exactly as the provider gives it, including null
        /// or DBNull.Value, with no cast or conversion.
        /// </summary>
        public static async Task<object> SqlQueryExcuteScalarAsync(this Database database, Action<DbCommand> action, CancellationToken cancellationToken)
        {
            using (var container = new EntityConnectionContainer(database.GetDbContext()))
            {
                using (var command = container.CreateCommand())
                {
                    if (((IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.HasValue)
                    {
                        command.CommandTimeout = ((IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.Value;
                    }

                    if (database.GetDbTransaction() != null)
                    {
                        command.Transaction = database.GetDbTransaction();
                    }

                    action(command);

                    if (container.State == ConnectionState.Closed)
                    {
                        await container.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }

                    return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Identical to the generic SqlQueryExcuteScalarAsync except that the scalar goes through
        /// ObjectExtensions.ConvertValue instead of CastTo.
        /// </summary>
        public static async Task<T> SqlQueryExcuteScalarConvertAsync<T>(this Database database, Action<DbCommand> action, CancellationToken cancellationToken)
        {
            using (var container = new EntityConnectionContainer(database.GetDbContext()))
            {
                using (var command = container.CreateCommand())
                {
                    if (((IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.HasValue)
                    {
                        command.CommandTimeout = ((IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.Value;
                    }

                    if (database.GetDbTransaction() != null)
                    {
                        command.Transaction = database.GetDbTransaction();
                    }

                    action(command);

                    if (container.State == ConnectionState.Closed)
                    {
                        await container.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }

                    return ObjectExtensions.ConvertValue<T>(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
                }
            }
        }

        public static async Task<XmlReader> SqlQueryExcuteXmlReaderAsync(this Database database, Action<DbCommand> action, CancellationToken cancellationToken)
        {
            using (var container = new EntityConnectionContainer(database.GetDbContext()))
            {
                using (var command = container.CreateCommand())
                {
                    if (((IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.HasValue)
                    {
                        command.CommandTimeout = ((IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.Value;
                    }

                    if (database.GetDbTransaction() != null)
                    {
                        command.Transaction = database.GetDbTransaction();
                    }

                    action(command);

                    if (container.State == ConnectionState.Closed)
                    {
                        await container.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }

                    // ExecuteXmlReaderAsync exists only on SqlCommand, so this cast throws
                    // InvalidCastException for any provider other than SQL Server.
                    // The content is copied into memory so the returned reader does not depend on
                    // the connection, which is released when this method returns.
                    using (var xmlReader = await ((SqlCommand)command).ExecuteXmlReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // The return sits inside the using block, so the SqlClient XML reader is
                        // disposed only after CopyXmlToMemory has finished with it.
                        return CopyXmlToMemory(xmlReader);
                    }
                }
            }
        }
    }
}
