/// <summary>
/// Adds nothing to BulkExecutor3; SeedProviderFactory assigns it as Planner.
/// </summary>
internal class SeedOptions : BulkExecutor3 {
}
