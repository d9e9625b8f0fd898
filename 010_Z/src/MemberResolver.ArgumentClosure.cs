using System;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class MemberResolver
{
    /// <summary>The type arguments of a generic parameter type during generic inference.</summary>
    internal sealed class ArgumentClosure
    {
        internal Type[] ParameterTypeArguments;

        internal bool MatchesFirstArgument(ApplicableMemberGenericArgument argument)
        {
            return argument.Name == ParameterTypeArguments[0].Name;
        }
    }
}
