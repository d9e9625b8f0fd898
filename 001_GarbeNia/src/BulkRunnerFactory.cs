/// <summary>
/// Construction sets Executor to a BulkCommandRunner and Planner to a BulkRunnerOptions.
/// </summary>
internal class BulkRunnerFactory : RetryPolicy {
	public BulkRunnerFactory() {
		Executor = new BulkCommandRunner();
		Planner = new BulkRunnerOptions();
	}
}
