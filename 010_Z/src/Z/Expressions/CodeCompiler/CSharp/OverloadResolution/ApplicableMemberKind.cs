using System;

namespace Z.Expressions.CodeCompiler.CSharp.OverloadResolution
{
    /// <summary>
    /// How a candidate member is called; a lower value is preferred when nothing else decides.
    /// </summary>
    [Flags]
    public enum ApplicableMemberKind
    {
        Method = 0,
        GenericMethod = 1,
        ExtensionMethod = 2,
        GenericExtensionMethod = GenericMethod | ExtensionMethod
    }
}
