using GarbeNia;

/// <summary>
/// The licence rule behind the Single[Action] limit. This part carries no licence validator and
/// no key is valid here, so a Single action never runs on more than one row.
/// </summary>
internal static class ServerBulkPolicy
{
    internal static bool AllowsMultipleRows(ProviderType provider, bool isEntityFramework, bool isDapperPlus, bool isLinqToSql, bool isTrial)
    {
        return false;
    }
}
