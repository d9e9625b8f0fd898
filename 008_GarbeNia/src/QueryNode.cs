/// <summary>
/// Plain data holder for one node of a parsed path; the lists stay null until something sets them.
/// </summary>
internal class QueryNode
{
    internal System.Collections.Generic.List<string> SegmentItems;
    
    /// <summary>
    /// Nested nodes; PathParser builds a flat list and never fills this.
    /// </summary>
    internal System.Collections.Generic.List<QueryNode> ChildItems;
    
    internal System.Collections.Generic.List<OrderClause> ClauseItems;
    
    /// <summary>
    /// Set to one segment of the path, or to the whole string for an ExpandoObject key.
    /// </summary>
    internal string NodeName;
    
    internal System.Collections.Generic.List<QueryParameter> ParameterItems;
    
    internal NodeKind KindValue;
    
    public System.Collections.Generic.List<string> Segments
    {
        get
        {
            return SegmentItems;
        }
        set
        {
            SegmentItems = value;
        }
    }
    
    public System.Collections.Generic.List<QueryNode> Children
    {
        get
        {
            return ChildItems;
        }
        set
        {
            ChildItems = value;
        }
    }
    
    public System.Collections.Generic.List<OrderClause> Clauses
    {
        get
        {
            return ClauseItems;
        }
        set
        {
            ClauseItems = value;
        }
    }
    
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
    
    public System.Collections.Generic.List<QueryParameter> Parameters
    {
        get
        {
            return ParameterItems;
        }
        set
        {
            ParameterItems = value;
        }
    }
    
    public NodeKind Kind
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
