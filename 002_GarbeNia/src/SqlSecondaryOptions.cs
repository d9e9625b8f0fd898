/// <summary>
/// Adds nothing to BulkOperationExecutor4; all behavior comes from the base.
/// </summary>
internal class SqlSecondaryOptions : BulkOperationExecutor4
{
}
