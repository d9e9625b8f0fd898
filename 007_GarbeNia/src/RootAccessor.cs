using System.Reflection;

/// <summary>
/// Represent a cacheable mapping without members.
/// </summary>
internal class RootAccessor : MemberAccessor
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RootAccessor" /> class.
    /// </summary>
    public RootAccessor() : base(new MemberInfo[0])
    {
        // With no members to walk, this mapping gives the same result for every use, so it is
        // marked cacheable.
        this.IsCacheable = true;
    }
}
