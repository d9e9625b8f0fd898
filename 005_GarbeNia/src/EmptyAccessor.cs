/*
 * Member-less accessor whose only setup marks it as a position value.
 */
using System.Reflection;

internal class EmptyAccessor : MemberAccessor
{
    public EmptyAccessor() : base(new MemberInfo[0])
    {
        IsPositionValue = true;
    }
}
