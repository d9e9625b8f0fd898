/*
 * Runs a bulk command once with array binding. When the context's ColumnCount is nonzero, that
 * count is set as ArrayBindCount on the command. The setter comes from the custom provider's
 * delegate if it has one; for three provider types it is set by reflection on the inner command
 * that CommandCloner returns; otherwise it is set by reflection on the command itself. The command
 * then runs through ExecuteNonQuery, with logging before and after. ParameterBinder4 sets up a SQL
 * builder with an empty parameter prefix and a default type value of 19.
 */
using System;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

#region ArrayBindWriter
class ArrayBindWriter : OracleBulkProvider
{
    public override int ExecuteBulkCommand(DbCommand command, BulkOperation bulkOperation, int retryAttempt = 0)
    {
        DbCommand cmd;

        // A ColumnCount of zero skips array binding entirely, and the command runs as a single
        // plain execution.
        if (bulkOperation.Context.ColumnCount != 0)
        {
            if (bulkOperation.CustomProvider?.SetArrayBindCount != null)
            {
                bulkOperation.CustomProvider.SetArrayBindCount(command, bulkOperation.Context.ColumnCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle ||
                     bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged ||
                     bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                // For these providers the command passed in wraps another command, so the property
                // must be set on the inner one that actually executes.
                cmd = CommandCloner.GetInnerCommand(command);
                CoreExtensions.GetPropertyCore(cmd.GetType(), "ArrayBindCount").SetValue(cmd, bulkOperation.Context.ColumnCount, null);
            }
            else
            {
                CoreExtensions.GetPropertyCore(command.GetType(), "ArrayBindCount").SetValue(command, bulkOperation.Context.ColumnCount, null);
            }
        }

        if (bulkOperation.IsLoggingEnabled())
            bulkOperation.LogCommandExecuting(command);

        // The row count from ExecuteNonQuery is logged as text and then returned unchanged to the
        // caller.
        var result = command.ExecuteNonQuery();

        if (bulkOperation.IsLoggingEnabled())
            bulkOperation.LogCommandExecuted(command, result.ToString());

        return result;
    }

    #region Constructors
    public ArrayBindWriter()
    {
        Helper = new ParameterBinding();
    }
    #endregion

    public override ConnectionHolder CreateConnectionHandle(BulkContext context)
    {
        return new DefaultConnectionOpener(context.Operation);
    }
}
#endregion

#region ParameterBinder4
class ParameterBinder4 : BulkSqlBuilder4
{
    public ParameterBinder4()
    {
        ParameterValueSetter = ProviderParameterSetters.SetDevartOracleDbType;
        ParameterPrefix = "";
        DefaultDbTypeValue = 19;
    }
}
#endregion
