/// <summary>
/// Derives from SchemaLoader; construction sets Executor to ReaderSeedSettings and Planner to
/// SeedOptions.
/// </summary>
internal class SeedProviderFactory : SchemaLoader {
	public SeedProviderFactory() {
		Executor = new ReaderSeedSettings();
		Planner = new SeedOptions();
	}
}
