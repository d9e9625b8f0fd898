/// <summary>
/// Subclass of DefaultBulkExecutor2 that adds no members and inherits all its behavior.
/// </summary>
internal class DefaultBulkProvider : DefaultBulkExecutor2
{
}
