/// <summary>
/// Adds nothing to BulkOperationExecutor; all behavior comes from the base.
/// </summary>
internal class OleDbExecutorDefaults : BulkOperationExecutor
{
}
