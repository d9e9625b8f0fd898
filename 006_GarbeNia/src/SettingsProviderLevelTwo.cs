/// <summary>
/// Declares no members, so all of its behaviour is inherited from OracleConnectionHelper.
/// </summary>
internal class SettingsProviderLevelTwo : OracleConnectionHelper
{
}
