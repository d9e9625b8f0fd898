/// <summary>
/// Adds nothing to DefaultTableSchemaLoader; TableFactory assigns it as Planner.
/// </summary>
internal class TableSeedCalculator : DefaultTableSchemaLoader {
}
