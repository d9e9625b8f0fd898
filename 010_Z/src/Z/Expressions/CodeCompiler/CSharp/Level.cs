namespace Z.Expressions.CodeCompiler.CSharp
{
    /// <summary>
    /// The overflow checking of a scope: set by the checked and unchecked keywords, None elsewhere.
    /// </summary>
    internal enum Level
    {
        None,
        Checked,
        Unchecked
    }
}
