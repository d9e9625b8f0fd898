/// <summary>
/// Adds nothing to DefaultBulkExecutor; ProviderFactory assigns it as Planner.
/// </summary>
internal class ProviderOptions : DefaultBulkExecutor {
}
