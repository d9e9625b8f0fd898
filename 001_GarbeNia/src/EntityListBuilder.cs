using System.Collections;
using System.Collections.Generic;

/// <summary>Copies the items a WhereContains or WhereBulkContains call receives into one list.</summary>
internal static class EntityListBuilder
{
    /// <summary>The items in order, nulls kept; a null sequence gives an empty list.</summary>
    internal static List<object> ToObjectList(IEnumerable items)
    {
        var list = new List<object>();
        if (items == null)
        {
            return list;
        }

        foreach (var item in items)
        {
            list.Add(item);
        }

        return list;
    }
}
