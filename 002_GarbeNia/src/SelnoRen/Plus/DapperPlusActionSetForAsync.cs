namespace SelnoRen.Plus;

/// <summary>The action set an asynchronous Bulk* call completes with.</summary>
public class DapperPlusActionSetForAsync<TEntity> : BaseDapperPlusActionSet
{
    internal DapperPlusActionSetForAsync(BaseDapperPlusActionSet actionSet)
        : base(actionSet.Context, actionSet.Connection, actionSet.Transaction)
    {
        BulkOptionsBuilder = actionSet.BulkOptionsBuilder;
        CancellationToken = actionSet.CancellationToken;
        juh = actionSet.juh;
    }
}
