/*
 * Runs a prepared bulk command either as one array-bound batch or as a single plain non-query, and
 * returns the affected count. When Metadata.ArrayBindCount is nonzero, it prefers the custom
 * provider's ExecuteArray delegate; otherwise it calls an ExecuteArray(Int32) method found by
 * reflection on the command. For three provider types it first unwraps the command and calls that
 * method on the inner command. Start and completion are logged when a Log delegate is set or
 * UseLogDump is on.
 */
using System;
using System.Data.Common;
using GarbeNia;

internal class ArrayBindingExecutor : OracleActionExecutor
{
    // Constructors
    public ArrayBindingExecutor()
    {
        this.BulkHelper = new OracleParameterSettings();
    }

    // Methods
    public override int ExecuteNonQuery(System.Data.Common.DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
    {
        Action<string> tracer = bulkOperation.Log;
        if (tracer != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(command);
        }

        int count = 0;
        // ArrayBindCount is written by BulkCommandBuilder.BindArrayValues with the number of rows
        // bound. Zero means no arrays were bound, so the command runs once with whatever scalar
        // values its parameters hold.
        if (bulkOperation.Metadata.ArrayBindCount != 0)
        {
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.ExecuteArray != null)
            {
                count = bulkOperation.CustomProvider.ExecuteArray(command, bulkOperation.Metadata.ArrayBindCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle
                || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
                || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt
                )
            {
                // The reflective lookup below uses the unwrapped command's own type, not the
                // wrapper's type.
                var commandOdp = SqlCeCommandHelper.UnwrapCommand(command);

                count = (Int32)ReflectionHelpers.CoreExtensions.GetMethodCore(commandOdp.GetType(), "ExecuteArray", new Type[] { typeof(Int32) }).Invoke(commandOdp, new Object[] { bulkOperation.Metadata.ArrayBindCount });
            }
            else
            {
                count = (Int32)ReflectionHelpers.CoreExtensions.GetMethodCore(command.GetType(), "ExecuteArray", new Type[] { typeof(Int32) }).Invoke(command, new Object[] { bulkOperation.Metadata.ArrayBindCount });
            }
        }
        else
        {
            count = command.ExecuteNonQuery();
        }

        if (bulkOperation.Log != null || bulkOperation.UseLogDump)
        {
            // The count is logged as text, for example "5" after five array rows.
            bulkOperation.LogCommandComplete(command, count.ToString());
        }

        return count;
    }

    public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
    {
        return new StringConnectionOpenerFour(action.Operation);
    }
}
