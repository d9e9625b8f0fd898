/// <summary>
/// What a SyntaxFixupRules handler gets for one parser step: the state it looks at, and the result
/// it gives when it takes the step over (Found).
/// </summary>
internal class ParserCallback<TState, TResult>
{
    internal TState State;
    internal TResult Result;
    internal bool Found;
}
