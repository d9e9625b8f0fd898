/// <summary>
/// Derives from MySqlDialect; construction sets WriteExecutor to ReaderBulkExecutor and
/// ReadExecutor to ReaderOptions.
/// </summary>
internal class ReaderFactory : MySqlDialect {
	public ReaderFactory() {
		WriteExecutor = new ReaderBulkExecutor();
		ReadExecutor = new ReaderOptions();
	}
}
