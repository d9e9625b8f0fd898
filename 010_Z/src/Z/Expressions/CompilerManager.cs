namespace Z.Expressions
{
    /// <summary>
    /// Information about the evaluator, set when EvalContext is first used.
    /// </summary>
    internal static class CompilerManager
    {
        /// <summary>The version of this assembly, as ", version: x.y.z.w".</summary>
        internal static string InternalZInfo;
    }
}
