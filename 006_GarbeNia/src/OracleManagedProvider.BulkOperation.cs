/*
 * Runs Oracle non-query bulk commands with array binding, logs them, and supplies the parameter
 * settings and connection container used for this provider. When the mapping has a batch count,
 * ExecuteNonQuery sets ArrayBindCount on the command, or on the unwrapped inner command, before
 * executing.
 */
using System.Data.Common;
using ReflectionHelpers;
using GarbeNia;

internal class OracleNonQueryExecutor : OracleActionExecutor
{
    /// <summary>
    /// When BatchCount is non-zero, it is set as the command's ArrayBindCount so one execution
    /// binds that many rows. For example, 500 binds 500 rows from the array parameters. A zero
    /// count leaves the command as a single execution.
    /// </summary>
    public override int ExecuteNonQuery(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
    {
        if (bulkOperation.mappingTable.BatchCount != 0)
        {
            // A provider-supplied setter takes precedence, so custom providers never reach the
            // reflection paths below.
            if (bulkOperation.CustomProvider?.SetArrayBindCount != null)
            {
                bulkOperation.CustomProvider.SetArrayBindCount.Invoke(command, bulkOperation.mappingTable.BatchCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle ||
                bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged ||
                bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                // For these wrapped provider types, the property is set on the command returned by
                // UnwrapCommand, not on the wrapper passed in.
                DbCommand wrapper = SqlCeCommandHelper.UnwrapCommand(command);
                wrapper.GetType().GetPropertyCore("ArrayBindCount").SetValue(wrapper, bulkOperation.mappingTable.BatchCount, null);
            }
            else
            {
                // Using reflection, no dependency on library ODP.NET, Devart.Data.Oracle
                command.GetType().GetPropertyCore("ArrayBindCount").SetValue(command, bulkOperation.mappingTable.BatchCount, null);
            }
        }

        if (bulkOperation.OnWriteCommand != null || bulkOperation.Diagnostic)
            bulkOperation.LogCommandStart(command);

        // The returned count is whatever the driver reports and is logged as text only when
        // logging is active.
        int result = command.ExecuteNonQuery();

        if (bulkOperation.OnWriteCommand != null || bulkOperation.Diagnostic)
            bulkOperation.LogCommandComplete(command, result.ToString());

        return result;
    }

    public OracleNonQueryExecutor()
    {
        // Every executor builds its commands with OracleParameterSettings2.
        BulkHelper = new OracleParameterSettings2();
    }

    public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
    {
        // Returns a new container for the operation on each call.
        return new StringConnectionOpenerFive(action.Operation);
    }
}

internal class OracleParameterSettings2 : BulkCommandBuilder
{
    public OracleParameterSettings2()
    {
        // Values are bound through the managed Oracle setter, and parameters use the ":" prefix of
        // Oracle bind variables.
        bindParameterValue = ProviderParameterSetters.SetOracleManagedDbType;
        parameterPrefix = ":";
        outputTypeCode = 112;
    }
}
