/// <summary>
/// Uses the inherited BulkOperationExecutor behaviour unchanged, adding no members.
/// </summary>
internal class DefaultBulkContext : BulkOperationExecutor
{
}
