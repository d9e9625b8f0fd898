/*
 * Runs Oracle commands either as a single non-query or as an array-bound batch through an
 * ExecuteArray method found by reflection, and hands out a connection scope per operation context.
 * The constructor installs OracleParameterSetup as the SQL builder. Logging around execution
 * happens only when the bulk operation asks for stopwatch timing.
 */
using System;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Oracle.
/// </summary>
internal class NonQueryExecutor : OracleBulkOperationProvider2
{
    public NonQueryExecutor()
    {
        SqlBuilder = new OracleParameterSetup();
    }

    #region Methods

    /// <summary>
    /// Execute a command, with array binding when a batch size is set, and return the number of rows.
    /// </summary>
    /// <param name="command">The command to execute.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <param name="commandTimeout">The SQL command timeout.</param>
    /// <returns>The number of rows affected.</returns>
    public override int ExecuteWithArrayBind(DbCommand command, BulkOperation bulkOperation, int commandTimeout = 0)
    {
        if (bulkOperation.ShouldUseStopwatchTiming()) {
            bulkOperation.Log_AddLogExecutingSqlCommand(command);
        }

        int result = 0;

        // A batch size of zero means no array binding, so the command runs once through
        // ExecuteNonQuery.
        if (bulkOperation.context.BatchSize != 0)
        {
            // A custom provider's ExecuteArray delegate takes priority over the reflection lookup
            // below.
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.ExecuteArray != null)
            {
                result = bulkOperation.CustomProvider.ExecuteArray(command, bulkOperation.context.BatchSize);
            }
            else
            {
                switch (bulkOperation.Provider)
                {
                    case ProviderType.HibernatingRhinosAppenderOracle:
                    case ProviderType.HibernatingRhinosAppenderOracleDevArt:
                    case ProviderType.HibernatingRhinosAppenderOracleManaged:
                        {
                            // For these provider types the passed command is first unwrapped to
                            // the provider's own command, and ExecuteArray(int) is looked up and
                            // invoked on that object.
                            var providerCommand = CommandFactory.GetProviderCommand(command);
                            result = (int)providerCommand.GetType().GetMethodCore("ExecuteArray", new Type[] { typeof(int) })
                                .Invoke(providerCommand, new object[] { bulkOperation.context.BatchSize });
                        }
                        break;
                    default:
                        {
                            // Here ExecuteArray(int) is looked up on the command itself, and its
                            // return value is cast to int as the row count.
                            result = (int)command.GetType().GetMethodCore("ExecuteArray", new Type[] { typeof(int) })
                                .Invoke(command, new object[] { bulkOperation.context.BatchSize });
                        }
                        break;
                }
            }
        }
        else
        {
            result = command.ExecuteNonQuery();
        }

        if (bulkOperation.ShouldUseStopwatchTiming()) {
            bulkOperation.Log_AddLogExecutedSqlCommand(command, result.ToString());
        }

        return result;
    }

    public override DisposableConnectionBase CreateSessionContext(OperationContext context)
    {
        // Each context gets a new ReadyConnectionOpener built from the context's own bulk
        // operation.
        return new ReadyConnectionOpener(context.BulkOperation);
    }

    #endregion
}
