using System;
using System.Collections.Generic;
using System.Linq;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class MemberResolver
{
    /// <summary>The parameter position FindBestMember is looking at.</summary>
    internal sealed class ScanState
    {
        internal GroupingContext Grouping;

        internal int Index;

        /// <summary>
        /// At this position the argument matches exactly, its type is the parameter type of some
        /// candidate, and another candidate matches exactly with a parameter of another type.
        /// </summary>
        internal bool IsAmbiguousAtIndex(ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>> group)
        {
            var parameter = group.Parameters[Index];

            return parameter.Power == 0
                && Grouping.Groups.Any(other => other.Parameters[Index].MethodParameter.ParameterType == parameter.ValueType)
                && Grouping.Groups.Any(other => other.Parameters[Index].Power == 0 && other.Parameters[Index].MethodParameter.ParameterType != parameter.ValueType);
        }

        internal Type ValueTypeAtIndex(ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>> group)
        {
            return group.Parameters[Index].ValueType;
        }
    }
}
