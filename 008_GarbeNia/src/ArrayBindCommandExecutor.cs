/*
 * Runs one batched non-query on a DbCommand. It first tells the provider how many array-bound rows
 * the parameters carry, then executes with logging before and after the call. The row count comes
 * from the operation's context, and the connection scope for a batch is built from the same
 * context type.
 */
using System.Data.Common;
using GarbeNia.Internal;

internal class ArrayBindCommandExecutor : OracleBulkProvider
{
    public override int ExecuteBatch(DbCommand command, GarbeNia.BulkOperation bulkOperation, int retryCount = 0)
    {
        // Set ArrayBindCount
        if (bulkOperation.Context.lfw != 0)
        {
            // The count is set only when lfw is non-zero. A custom SetArrayBindCount delegate
            // takes precedence over the reflection paths below.
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.SetArrayBindCount != null)
            {
                bulkOperation.CustomProvider.SetArrayBindCount(command, bulkOperation.Context.lfw);
            }
            else
            {
                if (bulkOperation.Provider == GarbeNia.ProviderType.HibernatingRhinosAppenderOracle)
                {
                    // For these three provider types the property is set on the command returned
                    // by CommandAccessors.UnwrapCommand, looked up by name through reflection.
                    var innerCommand = CommandAccessors.UnwrapCommand(command);
                    innerCommand.GetType().GetPropertyCore("ArrayBindCount").SetValue(innerCommand, bulkOperation.Context.lfw, null);
                }
                else if (bulkOperation.Provider == GarbeNia.ProviderType.HibernatingRhinosAppenderOracleManaged)
                {
                    var innerCommand = CommandAccessors.UnwrapCommand(command);
                    innerCommand.GetType().GetPropertyCore("ArrayBindCount").SetValue(innerCommand, bulkOperation.Context.lfw, null);
                }
                else if (bulkOperation.Provider == GarbeNia.ProviderType.HibernatingRhinosAppenderOracleDevArt)
                {
                    var innerCommand = CommandAccessors.UnwrapCommand(command);
                    innerCommand.GetType().GetPropertyCore("ArrayBindCount").SetValue(innerCommand, bulkOperation.Context.lfw, null);
                }
                else
                {
                    // For any other provider the ArrayBindCount property is looked up by name on
                    // the passed command itself.
                    command.GetType().GetPropertyCore("ArrayBindCount").SetValue(command, bulkOperation.Context.lfw, null);
                }
            }
        }

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        // The affected-row count is returned unchanged and is also passed as text to the
        // executed-command log.
        var result = command.ExecuteNonQuery();

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutedCommand(command, result.ToString());
        }

        return result;
    }

    public ArrayBindCommandExecutor()
    {
        this.Helpers = new SqlParameterConfigurator();
    }

    public override DisposableConnection CreateConnectionScope(BulkContext context)
    {
        return new ExceptionConnectionOpener(context.kvc);
    }
}
