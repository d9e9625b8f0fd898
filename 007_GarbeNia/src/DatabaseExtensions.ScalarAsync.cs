using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Z.EntityFramework.Extensions;

/// <summary>
/// A class that represents entity framework database extensions.
/// </summary>
public static partial class DatabaseExtensions
{
    /// <summary>
    /// Executes the command asynchronously
    /// </summary>
    /// <returns>The scalar result of the command.</returns>
    /// <param name="this">The database object operate</param>
    /// <param name="action">The action to executed within the command</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    public static async Task<object> ExecuteScalarAsync(this Database @this, Action<DbCommand> action, CancellationToken cancellationToken)
    {
        // The container is disposed when this method returns, together with anything it opened for
        // this call.
        using (var container = new EntityConnectionContainer(@this.GetDbContext()))
        {
            using (var command = container.CreateCommand())
            {
                // The timeout is applied only when the context sets one. Otherwise the command
                // keeps the provider's default.
                if (@this.CommandTimeout != null)
                {
                    command.CommandTimeout = @this.CommandTimeout.Value;
                }

                // The command joins the context's current transaction, if one exists, so the query
                // sees uncommitted work in that transaction and runs under its isolation.
                if (@this.GetDbTransaction() != null)
                {
                    command.Transaction = @this.GetDbTransaction();
                }

                // The caller's action runs before the connection is opened. It should only set up
                // the command (text, parameters, type), not expect a live connection.
                action(command);

                // A connection that is already open is used as it is. It is opened here only when
                // it is closed.
                if (container.State == ConnectionState.Closed)
                {
                    await container.OpenAsync(cancellationToken).ConfigureAwait(false);
                }

                // The interception context is built from the DbContext's object context, so Entity
                // Framework interceptors see which context issued the command.
                var interceptContext = new System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(@this.GetDbContext().GetObjectContext()));

                // Dispatching through DbInterception rather than calling the command directly lets
                // registered interceptors and logging observe or change the scalar call.
                return await
                    System.Data.Entity.Infrastructure.Interception.DbInterception
                      .Dispatch.Command.ScalarAsync(command, interceptContext, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Executes the command asynchronously and converts the result
    /// </summary>
    /// <returns>The scalar result of the command converted to the requested type.</returns>
    /// <typeparam name="T">The type of the result</typeparam>
    /// <param name="this">The database object operate</param>
    /// <param name="action">The action to executed within the command</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    public static async Task<T> ExecuteScalarAsync<T>(this Database @this, Action<DbCommand> action, CancellationToken cancellationToken)
    {
        // The container is disposed when this method returns.
        using (var container = new EntityConnectionContainer(@this.GetDbContext()))
        {
            using (var command = container.CreateCommand())
            {
                // The timeout is applied only when the context sets one.
                if (@this.CommandTimeout != null)
                {
                    command.CommandTimeout = @this.CommandTimeout.Value;
                }

                // The command joins the context's current transaction, if one exists.
                if (@this.GetDbTransaction() != null)
                {
                    command.Transaction = @this.GetDbTransaction();
                }

                // The action runs before the connection is opened, so it should only configure the
                // command.
                action(command);

                // An already open connection is left open. It is opened only when closed.
                if (container.State == ConnectionState.Closed)
                {
                    await container.OpenAsync(cancellationToken).ConfigureAwait(false);
                }

                var interceptContext = new System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(@this.GetDbContext().GetObjectContext()));

                // The command is sent through the Entity Framework interception pipeline, the same
                // way as in the untyped overload.
                var result = await
                    System.Data.Entity.Infrastructure.Interception.DbInterception
                      .Dispatch.Command.ScalarAsync(command, interceptContext, cancellationToken).ConfigureAwait(false);

                // A null or DBNull scalar, such as from an empty result, is passed to ConvertTo as
                // it is, so the outcome for T depends on that conversion.
                return ObjectExtensions.ConvertTo<T>(result);
            }
        }
    }

    /// <summary>
    /// Executes the command and returns results as an XmlReader asynchronously
    /// </summary>
    /// <returns>An XmlReader object that is positioned on the first node of the
    /// first XML document fragment in the results.</returns>
    /// <param name="this">The database object operate</param>
    /// <param name="action">The action to executed within the command</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    public static async Task<XmlReader> ExecuteXmlReaderAsync(this Database @this,
        Action<DbCommand> action, CancellationToken cancellationToken)
    {
        // The check compares the type name only, so a connection wrapped in another class is
        // rejected even if it wraps a SqlConnection.
        if (@this.Connection.GetType().Name != "SqlConnection")
        {
            throw new Exception("Unsupported Database");
        }

        using (var container = new EntityConnectionContainer(@this.GetDbContext()))
        {
            using (var command = container.CreateCommand())
            {
                if (@this.CommandTimeout != null)
                {
                    command.CommandTimeout = @this.CommandTimeout.Value;
                }

                if (@this.GetDbTransaction() != null)
                {
                    command.Transaction = @this.GetDbTransaction();
                }

                action(command);

                if (container.State == ConnectionState.Closed)
                {
                    await container.OpenAsync(cancellationToken).ConfigureAwait(false);
                }

                // The cast relies on the check above. Only SqlCommand offers
                // ExecuteXmlReaderAsync, so other providers cannot reach this call.
                // The results are copied into memory so the returned reader stays usable after the
                // container closes the connection.
                using (var xmlReader = await ((SqlCommand)command).ExecuteXmlReaderAsync(cancellationToken).ConfigureAwait(false))
                using (var text = new StringWriter())
                {
                    using (var writer = XmlWriter.Create(text, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                    {
                        writer.WriteNode(xmlReader, true);
                    }

                    return XmlReader.Create(new StringReader(text.ToString()), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
                }
            }
        }
    }
}
