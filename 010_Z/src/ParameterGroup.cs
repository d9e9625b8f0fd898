/// <summary>
/// A member with its parameters, as MemberResolver compares overloads position by position.
/// </summary>
internal sealed class ParameterGroup<TMember, TParameters>
{
    internal ParameterGroup(TMember member, TParameters parameters)
    {
        Member = member;
        Parameters = parameters;
    }

    internal TMember Member { get; }

    internal TParameters Parameters { get; }
}
