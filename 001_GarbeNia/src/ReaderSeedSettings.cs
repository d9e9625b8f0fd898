/// <summary>
/// Derives from OracleBulkProvider; construction sets Operations to a new BulkCommandBuilder3.
/// </summary>
internal class ReaderSeedSettings : OracleBulkProvider {
	public ReaderSeedSettings() {
		Operations = new BulkCommandBuilder3();
	}
}
