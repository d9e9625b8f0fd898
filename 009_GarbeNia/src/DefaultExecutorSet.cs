/// <summary>
/// Pairs DefaultCommandExecutor as Writer with DefaultCommandLogger as Reader on BacktickDialect.
/// </summary>
internal class DefaultExecutorSet : BacktickDialect
{
    public DefaultExecutorSet()
    {
        Writer = new DefaultCommandExecutor();
        Reader = new DefaultCommandLogger();
    }
}
