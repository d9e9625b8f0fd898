/// <summary>One segment of a member path: a member name, read or written in turn.</summary>
internal class ContentSection
{
    public string Name;
    public ExecutionPhase Kind;
}
