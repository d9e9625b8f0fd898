using System.Data.Common;
using GarbeNia;

/// <summary>
/// Creates the data adapters that fill result tables. DbDataAdapter fills from any provider's
/// command (and from a profiler's wrapped command), so one adapter serves every provider.
/// </summary>
internal static class AdapterFactory
{
    public static DbDataAdapter CreateDataAdapter()
    {
        return new CommandDataAdapter();
    }

    public static DbDataAdapter CreateDataAdapter(BulkOperation bulkOperation, DbCommand command)
    {
        return CreateDataAdapter(command);
    }

    public static DbDataAdapter CreateDataAdapter(DbCommand command)
    {
        return new CommandDataAdapter { SelectCommand = command };
    }

    private sealed class CommandDataAdapter : DbDataAdapter
    {
    }
}
