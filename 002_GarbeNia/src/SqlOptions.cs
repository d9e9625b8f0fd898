/// <summary>
/// Adds nothing to MappingBulkExecutor; all behavior comes from the base.
/// </summary>
internal class SqlOptions : MappingBulkExecutor
{
}
