/*
 * Supplies an Oracle bulk executor that sets array binding on a command before running it, plus a
 * SQL generator set up for Devart Oracle parameters. AppenderCommandExecutor takes the bind count
 * from Context.ColumnOrdinal, opens contexts through FactoryOpenSetup and binds statements with
 * OracleParameterBinder.
 */
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

internal class AppenderCommandExecutor : OracleBulkProvider
{
    public override int ExecuteBulkCommand(DbCommand command, BulkOperation bulkOperation, int retry = 0)
    {
        DbCommand dbCommand = null;
        // A ColumnOrdinal of 0 leaves ArrayBindCount untouched, and a CustomProvider hook, when
        // set, is used instead of reflection.
        if (bulkOperation.Context.ColumnOrdinal != 0)
        {
            if (bulkOperation.CustomProvider?.SetArrayBindCount != null)
            {
                bulkOperation.CustomProvider.SetArrayBindCount(command, bulkOperation.Context.ColumnOrdinal);
            }
            else
            {
                switch (bulkOperation.Provider)
                {
                    case ProviderType.HibernatingRhinosAppenderOracle:
                    case ProviderType.HibernatingRhinosAppenderOracleManaged:
                    case ProviderType.HibernatingRhinosAppenderOracleDevArt:
                        // These providers wrap the command, so ArrayBindCount is looked up by name
                        // and set on the unwrapped inner command.
                        dbCommand = CommandFactory.UnwrapCommand(command);
                        CoreExtensions.GetPropertyCore(dbCommand.GetType(), "ArrayBindCount")
                            .SetValue(dbCommand, bulkOperation.Context.ColumnOrdinal, null);
                        break;
                    default:
                        CoreExtensions.GetPropertyCore(command.GetType(), "ArrayBindCount")
                            .SetValue(command, bulkOperation.Context.ColumnOrdinal, null);
                        break;
                }
            }
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        // Errors from the command propagate without being caught, logged or retried here.
        var result = command.ExecuteNonQuery();
        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutedCommand(command, result.ToString());
        }

        return result;
    }

    public AppenderCommandExecutor()
    {
        Statements = new OracleParameterBinder();
    }

    public override OwnedConnection CreateContext(BulkBatch batch)
    {
        return new FactoryOpenSetup(batch.Operation);
    }
}

internal class ParameterConfiguration : BulkSqlGenerator
{
    public ParameterConfiguration()
    {
        ParameterValueSetter = DbParameterBinder.SetDevartOracleDbType;
        ParameterPrefix = "";
        ParameterDbTypeCode = 19;
    }
}
