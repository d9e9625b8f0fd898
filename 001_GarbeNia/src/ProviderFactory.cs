/// <summary>
/// Wires ProviderSettings and ProviderOptions into the base slots.
/// </summary>
internal class ProviderFactory : InformationSchemaReader {
	public ProviderFactory() {
		hma = new ProviderSettings();
		hmb = new ProviderOptions();
	}
}
