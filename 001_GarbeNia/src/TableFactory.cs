/// <summary>
/// Wires TableSettings and TableSeedCalculator into the base slots.
/// </summary>
internal class TableFactory : SchemaLoader {
	public TableFactory() {
		hma = new TableSettings();
		hmb = new TableSeedCalculator();
	}
}
