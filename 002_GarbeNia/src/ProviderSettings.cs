/// <summary>
/// Inherits DefaultBulkExecutor unchanged; SchemaReader2 installs an instance as its ActionPlanner.
/// </summary>
internal class ProviderSettings : DefaultBulkExecutor
{
}
