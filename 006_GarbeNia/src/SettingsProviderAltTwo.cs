/// <summary>
/// Declares no members, so all of its behaviour is inherited from BulkOperationRunner.
/// </summary>
internal class SettingsProviderAltTwo : BulkOperationRunner
{
}
