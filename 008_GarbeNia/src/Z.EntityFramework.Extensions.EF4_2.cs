internal class PathParser
{
    /// <summary>
    /// Splits a dotted member path into one Property node per segment; "A.B" gives two nodes, A and
    /// B.
    /// </summary>
    public PathParser(System.Type i, string s)
    {
        NodeItems = new System.Collections.Generic.List<QueryNode>();
        // For an ExpandoObject, the whole string stays one dictionary key when forced globally or
        // when it holds both a dot and a space.
        if (i == typeof (System.Dynamic.ExpandoObject) && (GarbeNia.BulkOperationManager.ForceExpandoAsDictionaryEntryName || (s.Contains(".") && s.Contains(" "))))
        {
            NodeItems.Add(new QueryNode(){NodeName = s, KindValue = NodeKind.Property});
            return ;
        }
        string[] parts = s.Split(new char[]{'.'});
        for (int index = 0; index < parts.Length; index += 1)
        {
            string part = parts[index];
            NodeItems.Add(new QueryNode(){NodeName = part, KindValue = NodeKind.Property});
        }
    }
    
    internal System.Collections.Generic.List<QueryNode> NodeItems;
    
    internal System.Collections.Generic.List<OrderClause> OrderItems;
    
    public System.Collections.Generic.List<QueryNode> Nodes
    {
        get
        {
            return NodeItems;
        }
        set
        {
            NodeItems = value;
        }
    }
    
    public System.Collections.Generic.List<OrderClause> Orderings
    {
        get
        {
            return OrderItems;
        }
        set
        {
            OrderItems = value;
        }
    }
}
