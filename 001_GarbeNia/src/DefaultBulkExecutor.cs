/// <summary>
/// Reuses BulkExecutor3's sequential batch planning unchanged, adding no members.
/// </summary>
internal class DefaultBulkExecutor : BulkExecutor3
{
}
