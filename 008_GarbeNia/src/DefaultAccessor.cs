/*
 * An accessor with no members that is marked as holding a fixed value.
 */
using System.Reflection;

internal class DefaultAccessor : MemberAccessor
{
    #region Constructors

    public DefaultAccessor()
        : base(new MemberInfo[0])
    {
        HasFixedValue = true;
    }

    #endregion
}
