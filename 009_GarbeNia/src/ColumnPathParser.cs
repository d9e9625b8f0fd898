internal class ColumnPathParser
{
    /// <summary>
    /// Splits a dotted member path into one Property node per segment; "A.B" gives two nodes, A and
    /// B.
    /// </summary>
    public ColumnPathParser(System.Type i, string s)
    {
        columns = new System.Collections.Generic.List<QueryNode>();
        // For an ExpandoObject, the whole string stays one dictionary key when forced globally or
        // when it holds both a dot and a space.
        if (i == typeof (System.Dynamic.ExpandoObject) && (GarbeNia.BulkOperationManager.ForceExpandoAsDictionaryEntryName || (s.Contains(".") && s.Contains(" "))))
        {
            columns.Add(new QueryNode(){NodeName = s, KindValue = AccessorKind.Property});
            return ;
        }
        string[] parts = s.Split(new char[]{'.'});
        for (int index = 0; index < parts.Length; index += 1)
        {
            string part = parts[index];
            columns.Add(new QueryNode(){NodeName = part, KindValue = AccessorKind.Property});
        }
    }
    
    internal System.Collections.Generic.List<QueryNode> columns;
}
