/// <summary>
/// Adds no members, so it behaves exactly as SchemaFetcher does.
/// </summary>
internal class DefaultCommandLogger : SchemaFetcher
{
}
