/*
 * Executes bulk commands for Oracle, using array binding when the operation's context has a
 * nonzero ArrayBindCount and a plain ExecuteNonQuery otherwise. The array call goes through a
 * custom provider delegate if one is set, and otherwise through reflection on the command's
 * ExecuteArray(int) method. Logging around execution depends on the operation's stopwatch flag.
 */
using System;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

internal class OracleArrayExecutor : OracleBulkProvider2
{
    public OracleArrayExecutor()
    {
        this.OracleHelper = new ParameterBinder2();
    }

    public override int ExecuteBulkCommand(DbCommand command, BulkOperation bulkOperation, int retryCount = 0)
    {
        DbCommand sqlCommand = null;

        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        int result = 0;

        // With ArrayBindCount 500, ExecuteArray receives 500 as its count. With 0, the command
        // runs once as a normal non-query.
        if (bulkOperation.Context.ArrayBindCount != 0)
        {
            if (bulkOperation.CustomProvider?.ExecuteArray != null)
            {
                result = bulkOperation.CustomProvider.ExecuteArray(command, bulkOperation.Context.ArrayBindCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle
                     || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt
                     || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                // For these three provider types, ExecuteArray is looked up and invoked on the
                // unwrapped inner command rather than on the wrapper.
                sqlCommand = DbCommandUnwrapper.UnwrapCommand(command);
                result = (int)sqlCommand.GetType().GetMethodCore("ExecuteArray", new Type[] { typeof(int) }).Invoke(sqlCommand, new object[] { bulkOperation.Context.ArrayBindCount });
            }
            else
            {
                result = (int)command.GetType().GetMethodCore("ExecuteArray", new Type[] { typeof(int) }).Invoke(command, new object[] { bulkOperation.Context.ArrayBindCount });
            }
        }
        else
        {
            result = command.ExecuteNonQuery();
        }

        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutedCommand(command, result.ToString());
        }

        return result;
    }

    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new ResilientConnectionInitializer(context.BulkOperation);
    }
}
