/// <summary>
/// Pairs the Glimpse-unwrapping runner with its options in the base slots.
/// </summary>
internal class BulkRunnerFactory : RetryPolicy {
	public BulkRunnerFactory() {
		gtn = new BulkCommandRunner();
		gto = new BulkRunnerOptions();
	}
}
