/// <summary>
/// Adds no members, so it behaves exactly as BulkOperationRunner does.
/// </summary>
internal class SqlCommandOptions : BulkOperationRunner
{
}
