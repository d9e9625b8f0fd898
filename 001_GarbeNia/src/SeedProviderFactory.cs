/// <summary>
/// Wires ReaderSeedSettings and SeedOptions into the base slots.
/// </summary>
internal class SeedProviderFactory : SchemaLoaderBase {
	public SeedProviderFactory() {
		hma = new ReaderSeedSettings();
		hmb = new SeedOptions();
	}
}
