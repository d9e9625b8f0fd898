/// <summary>
/// Adds no members, so it behaves exactly as OracleDefaultOptions does.
/// </summary>
internal class SqlCommandSettings : OracleDefaultOptions
{
}
