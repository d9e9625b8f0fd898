using System;

internal partial class MemberResolver
{
    /// <summary>A generic parameter type that generic inference matches an argument's interfaces against.</summary>
    internal sealed class ParameterClosure
    {
        internal Type ParameterType;

        /// <summary>A generic interface of the same generic name, e.g. IEnumerable`1.</summary>
        internal bool MatchesInterface(Type type)
        {
            return TypeHelper.IsGenericType(type) && type.Name == ParameterType.Name;
        }
    }
}
