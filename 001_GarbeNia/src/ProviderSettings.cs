/// <summary>
/// Derives from NonQueryExecutor; construction sets Operations to a new ParameterConfigurator.
/// </summary>
internal class ProviderSettings : NonQueryExecutor {
	public ProviderSettings() {
		Operations = new ParameterConfigurator();
	}
}
