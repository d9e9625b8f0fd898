/*
 * Executes bulk commands, using array-bound execution when the operation's context sets
 * ArrayBindCount and a plain non-query otherwise, with optional logging before and after. The
 * constructor supplies a ParameterConfigurator as the command builder, and batch connections come
 * from ConnectionInitializer05.
 */
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

internal class NonQueryExecutor : OracleBulkProvider
{
	public NonQueryExecutor()
	{
		Operations = new ParameterConfigurator();
	}

	public override int ExecuteBatch(DbCommand command, BulkOperation bulkOperation, int rowToInsert = 0)
	{
		if (bulkOperation.IsLoggingRequired())
		{
			bulkOperation.LogCommandExecuting(command);
		}

		int rowAffected = 0;

		// A nonzero ArrayBindCount selects array execution, where the first matching branch wins:
		// a custom ExecuteArray delegate, then unwrapped commands for the listed providers, then
		// reflection on the command itself.
		if (bulkOperation.Context.ArrayBindCount != 0)
		{
			if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.ExecuteArray != null)
			{
				rowAffected = bulkOperation.CustomProvider.ExecuteArray(command, bulkOperation.Context.ArrayBindCount);
			}
			else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle
				|| bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
			{
				// The command is unwrapped first so that reflection looks for ExecuteArray(int) on
				// the inner provider command rather than on a wrapper.
				var devArtCommand = CommandUnwrapper.UnwrapCommand(command);
				rowAffected = (int)devArtCommand.GetType().GetMethodCore("ExecuteArray", new[] { typeof(int) }).Invoke(devArtCommand, new object[] { bulkOperation.Context.ArrayBindCount });
			}
			else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
			{
				var managedCommand = CommandUnwrapper.UnwrapCommand(command);
				rowAffected = (int)managedCommand.GetType().GetMethodCore("ExecuteArray", new[] { typeof(int) }).Invoke(managedCommand, new object[] { bulkOperation.Context.ArrayBindCount });
			}
			else
			{
				rowAffected = (int)command.GetType().GetMethodCore("ExecuteArray", new[] { typeof(int) }).Invoke(command, new object[] { bulkOperation.Context.ArrayBindCount });
			}
		}
		else
		{
			rowAffected = command.ExecuteNonQuery();
		}

		if (bulkOperation.IsLoggingRequired())
		{
			// The affected-row count is logged as text.
			bulkOperation.LogCommandCompleted(command, rowAffected.ToString());
		}

		return rowAffected;
	}

	public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
	{
		return new ConnectionInitializer05(batch.Operation);
	}
}
