/// <summary>
/// Construction sets Executor to an EntityBatchExecutor and Planner to an EntityExecutorOptions.
/// </summary>
internal class EntityFactory : RetryPolicy {
	public EntityFactory() {
		Executor = new EntityBatchExecutor();
		Planner = new EntityExecutorOptions();
	}
}
