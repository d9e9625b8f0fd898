using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class MemberResolver
{
    /// <summary>The name of a method's type parameter during generic inference.</summary>
    internal sealed class GenericParameterClosure
    {
        internal string Name;

        internal bool MatchesName(ApplicableMemberGenericArgument argument)
        {
            return argument.Name == Name;
        }
    }
}
