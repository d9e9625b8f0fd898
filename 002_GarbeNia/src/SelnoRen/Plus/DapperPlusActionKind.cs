namespace SelnoRen.Plus;

/// <summary>The kind of bulk action an action set runs.</summary>
public enum DapperPlusActionKind
{
    Insert,
    Update,
    Delete,
    Merge,
    Synchronize,
}
