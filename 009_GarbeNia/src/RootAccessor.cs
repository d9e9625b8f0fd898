/*
 * An accessor with no members, marked as a computed value from construction.
 */
using System.Reflection;

internal class RootAccessor : MemberAccessor
{
    public RootAccessor()
        : base(new MemberInfo[0])
    {
        this.IsComputedValue = true;
    }
}
