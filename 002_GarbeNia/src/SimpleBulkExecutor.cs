/// <summary>
/// Adds nothing to BulkOperationExecutor4, so it plans with parallel and staging turned off.
/// </summary>
internal class SimpleBulkExecutor : BulkOperationExecutor4
{
}
