/// <summary>
/// Plain data holder for one node of a parsed path.
/// </summary>
internal class QueryNode
{
    /// <summary>
    /// Set to one segment of the path, or to the whole string for an ExpandoObject key.
    /// </summary>
    internal string NodeName;
    
    internal AccessorKind KindValue;
    
    public string Name
    {
        get
        {
            return NodeName;
        }
        set
        {
            NodeName = value;
        }
    }
    
    public AccessorKind Kind
    {
        get
        {
            return KindValue;
        }
        set
        {
            KindValue = value;
        }
    }
}
