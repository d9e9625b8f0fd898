/*
 * Runs a prepared bulk command through ExecuteNonQuery after setting its array bind count, and
 * returns the count that ExecuteNonQuery reports. The count comes from the operation context and
 * is applied in one of three ways: a custom provider delegate, reflection on the unwrapped inner
 * command for the listed providers, or reflection on the command itself. Executing and executed
 * log entries are written only when the operation needs a stopwatch.
 */
using System.Data.Common;

using GarbeNia;
using GarbeNia.Internal;

internal class ArrayBindCommandExecutor : OracleBulkProvider2
{
    public ArrayBindCommandExecutor()
    {
        OracleHelper = new OracleParameterBinder();
    }

    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new StrictConnectionInitializer(context.BulkOperation);
    }

    public override int ExecuteBulkCommand(DbCommand cmd, BulkOperation bulkOperation, int retryAttempts = 0)
    {
        // A count of zero leaves the command's ArrayBindCount property untouched.
        if (bulkOperation.Context.ArrayBindCount != 0)
        {
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.SetArrayBindCount != null)
            {
                bulkOperation.CustomProvider.SetArrayBindCount.Invoke(cmd, bulkOperation.Context.ArrayBindCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle
                || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
                || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                // For these providers the property is set on the command returned by
                // UnwrapCommand, not on the command passed in.
                DbCommand innerCommand = DbCommandUnwrapper.UnwrapCommand(cmd);
                CoreExtensions.GetPropertyCore(innerCommand.GetType(), "ArrayBindCount").SetValue(innerCommand, bulkOperation.Context.ArrayBindCount, null);
            }
            else
            {
                CoreExtensions.GetPropertyCore(cmd.GetType(), "ArrayBindCount").SetValue(cmd, bulkOperation.Context.ArrayBindCount, null);
            }
        }

        if (bulkOperation.IsStopwatchRequired()) bulkOperation.LogExecutingCommand(cmd);

        int total = cmd.ExecuteNonQuery();

        if (bulkOperation.IsStopwatchRequired()) bulkOperation.LogExecutedCommand(cmd, total.ToString());

        return total;
    }
}
