namespace Z.EntityFramework.Plus
{
    /// <summary>The FOR SYSTEM_TIME clause a temporal table query uses.</summary>
    public enum TemporalTableFilterKind
    {
        All,
        AsOf,
        FromTo,
        Between,
        ContainedIn,
    }
}
