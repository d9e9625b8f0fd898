/// <summary>
/// Adds no members to TempTableStrategySelector; BulkProviderFactory uses it as ReadExecutor.
/// </summary>
internal class DefaultExecutorFactory : TempTableStrategySelector
{
}
