/// <summary>
/// Accessor with no members, marked read-only when constructed.
/// </summary>
internal class EmptyAccessor : MemberAccessor
{
    public EmptyAccessor() : base([])
    {
        this.ReadOnly = true;
    }
}
