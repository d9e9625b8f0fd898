/// <summary>
/// Adds nothing to SimpleBulkExecutor; all behavior comes from the base.
/// </summary>
internal class SecondaryOptions : SimpleBulkExecutor
{
}
