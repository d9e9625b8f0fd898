/// <summary>
/// A builder subclass with only an empty constructor; the executor's constructor assigns it as its
/// statements.
/// </summary>
internal class DefaultSettings : BulkSqlBuilder2
{
    public DefaultSettings()
    {
    }
}
