/// <summary>
/// Adds nothing to TempTableSelector; EntityFactory assigns it as Planner.
/// </summary>
internal class EntityExecutorOptions : TempTableSelector {
}
