using System.Collections.Generic;
using System.Linq;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class MemberResolver
{
    /// <summary>The parameters of every candidate of FindBestMember.</summary>
    internal sealed class ParameterCollector
    {
        internal List<ApplicableMemberParameter> Parameters;

        /// <summary>
        /// An argument that matches its parameter exactly, while an argument of the same type
        /// matches a parameter of another type exactly in some candidate.
        /// </summary>
        internal bool IsAmbiguousParameter(ApplicableMemberParameter parameter)
        {
            return parameter.Power == 0
                && parameter.ValueType == parameter.MethodParameter.ParameterType
                && Parameters.Any(other => other.Power == 0 && other.ValueType == parameter.ValueType && parameter.MethodParameter.ParameterType != other.MethodParameter.ParameterType);
        }
    }
}
