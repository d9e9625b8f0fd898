/// <summary>
/// Adds no members, so it behaves exactly as TempTableOperationRunner does.
/// </summary>
internal class DefaultBulkOptions : TempTableOperationRunner
{
}
