/// <summary>
/// Declares no members, so everything it does is inherited from BulkOperationExecutor.
/// </summary>
internal class SqlServerBulkHelper : BulkOperationExecutor
{
}
