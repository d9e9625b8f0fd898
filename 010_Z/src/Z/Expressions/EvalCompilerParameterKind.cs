namespace Z.Expressions
{
    /// <summary>
    /// How the values of a compiled expression are handed in: none, a dictionary of "{0}", "{1}"...
    /// values, one dictionary whose entries are the variables, one object whose members are the
    /// variables, or the dictionary EvalLinq builds.
    /// </summary>
    public enum EvalCompilerParameterKind
    {
        None,
        Dictionary,
        SingleDictionary,
        Untyped,
        Linq
    }
}
