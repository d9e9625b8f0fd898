using System.Collections.Generic;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class MemberResolver
{
    /// <summary>The candidates of FindBestMember with their parameters, and those it keeps.</summary>
    internal sealed class GroupingContext
    {
        internal List<ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>>> Groups;

        internal List<ApplicableMember> SelectedMembers;

        internal bool IsSelected(ApplicableMember member)
        {
            return SelectedMembers.Contains(member);
        }
    }
}
