using System;
using System.Collections.Generic;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class MemberResolver
{
    /// <summary>An argument type at the position ScanState looks at.</summary>
    internal sealed class TypeCandidate
    {
        internal ScanState Scan;

        internal Type ValueType;

        /// <summary>The candidate's parameter at this position is exactly the argument's type.</summary>
        internal bool IsExactAtIndex(ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>> group)
        {
            var parameter = group.Parameters[Scan.Index];

            return parameter.Power == 0 && parameter.MethodParameter.ParameterType == ValueType && parameter.ValueType == ValueType;
        }
    }
}
