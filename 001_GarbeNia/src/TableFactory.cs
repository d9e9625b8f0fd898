/// <summary>
/// Derives from SchemaLoader; construction sets Executor to TableSettings and Planner to
/// TableSeedCalculator.
/// </summary>
internal class TableFactory : SchemaLoader {
	public TableFactory() {
		Executor = new TableSettings();
		Planner = new TableSeedCalculator();
	}
}
