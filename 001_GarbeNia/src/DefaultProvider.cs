/// <summary>
/// Uses the inherited BulkCommandBuilder behaviour unchanged, as CommandExecutor's Dispatcher.
/// </summary>
internal class DefaultProvider : BulkCommandBuilder
{
}
