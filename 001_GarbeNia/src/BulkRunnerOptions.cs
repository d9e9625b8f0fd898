/// <summary>
/// Adds nothing to TempTableSelector; BulkRunnerFactory assigns it as Planner.
/// </summary>
internal class BulkRunnerOptions : TempTableSelector {
}
