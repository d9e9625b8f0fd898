using System.Collections.Generic;
using System.Dynamic;
using GarbeNia;

/// <summary>
/// A member path split into nodes, one per dot-separated segment.
/// </summary>
internal class PropertyPath
{
    internal List<PathNode> RootNodes;
    internal List<PathCondition> Conditions;

    public PropertyPath(System.Type type, string propertyPath)
    {
        RootNodes = new List<PathNode>();
        if ((type == typeof(ExpandoObject)))
        {
            // ExpandoObject keys may contain dots, so with the global switch on, or a name holding
            // both a dot and a space, the whole path is taken as one key.
            if (BulkOperationManager.ForceExpandoAsDictionaryEntryName || propertyPath.Contains(".") && propertyPath.Contains(" "))
            {
                RootNodes.Add(new PathNode {NodeName = propertyPath, NodeKind = PathKind.Property});
                return;
            }
        }

        // An empty string still yields one node with an empty name.
        var chunks = propertyPath.Split('.');

        for (int i = 0; i < chunks.Length; i++)
        {
            string chunk0 = chunks[i];

            RootNodes.Add(new PathNode {NodeName = chunk0, NodeKind = PathKind.Property});
        }
    }

    public List<PathNode> Nodes
    {
        get => this.RootNodes;
        set => this.RootNodes = value;
    }

    public List<PathCondition> ConditionList
    {
        get => this.Conditions;
        set => this.Conditions = value;
    }
}
