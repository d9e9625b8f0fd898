/// <summary>
/// Adds no members, so it acts exactly as BulkSqlBuilder.
/// </summary>
internal class DefaultExecutor : BulkSqlBuilder
{
}
