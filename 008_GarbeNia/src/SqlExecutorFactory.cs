/*
 * Adds no members to TempTableStrategySelector; SqlProviderFactory uses it as ReadExecutor.
 */
using System.Data.SqlClient;

internal class SqlExecutorFactory : TempTableStrategySelector
{
}
