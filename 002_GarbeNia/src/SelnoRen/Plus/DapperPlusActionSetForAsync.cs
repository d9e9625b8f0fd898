namespace SelnoRen.Plus;

/// <summary>The action set an asynchronous Bulk* call completes with.</summary>
public class DapperPlusActionSetForAsync<TEntity> : BaseDapperPlusActionSet
{
    internal DapperPlusActionSetForAsync(BaseDapperPlusActionSet actionSet) : base(actionSet)
    {
    }
}
