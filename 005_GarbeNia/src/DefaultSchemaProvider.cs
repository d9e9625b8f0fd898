/// <summary>
/// Schema read executor with no members of its own beyond BulkOperationExecutor.
/// </summary>
internal class DefaultSchemaProvider : BulkOperationExecutor
{
}
