/// <summary>
/// Inherits all planning behavior from BulkOperationExecutor4 unchanged and adds no members.
/// </summary>
internal class DefaultBulkExecutor : BulkOperationExecutor4
{
}
