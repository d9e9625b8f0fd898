/*
 * Runs a DbCommand as a non-query through Entity Framework's interception dispatcher, in async and
 * sync forms. Each form opens the context's connection if needed and closes it afterwards only
 * when it opened it.
 */
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Interception;
using System.Threading;
using System.Threading.Tasks;

internal static class CommandExtensions
{
    internal static async Task<int> ExecuteNonQueryAsync(this DbContext context, DbCommand command, CancellationToken cancellationToken)
    {
        // This flag means "opened here", so a connection the caller already opened is left open
        // for them.
        var isOpen = false;

        try
        {
            if (context.Database.Connection.State != System.Data.ConnectionState.Open)
            {
                isOpen = true;
                await context.Database.Connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            }

            // Building the interception context from the object context ties this command to the
            // context for any registered interceptors.
            var commandInterceptionContext = new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(context.GetObjectContext()));

            return await DbInterception.Dispatch.Command.NonQueryAsync(command, commandInterceptionContext, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // This runs even if the command throws. It closes only a connection this method opened
            // that isn't already closed.
            if (isOpen)
                if (context.Database.Connection.State != System.Data.ConnectionState.Closed)
                    context.Database.Connection.Close();

        }
    }
    /// <summary>
    /// Same flow as the async version, with a blocking Open and NonQuery.
    /// </summary>
    internal static int ExecuteNonQuery(this DbContext context, DbCommand command)
    {
        var isOpen = false;

        try
        {
            if (context.Database.Connection.State != System.Data.ConnectionState.Open)
            {
                isOpen = true;
                context.Database.Connection.Open();
            }

            var commandInterceptionContext = new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(context.GetObjectContext()));

            return DbInterception.Dispatch.Command.NonQuery(command, commandInterceptionContext);
        }
        finally
        {
            if (isOpen)
                if (context.Database.Connection.State != System.Data.ConnectionState.Closed)
                    context.Database.Connection.Close();

        }
    }
}
