/// <summary>
/// Derives from InformationSchemaReader; construction sets Executor to ProviderSettings and Planner
/// to ProviderOptions.
/// </summary>
internal class ProviderFactory : InformationSchemaReader {
	public ProviderFactory() {
		Executor = new ProviderSettings();
		Planner = new ProviderOptions();
	}
}
