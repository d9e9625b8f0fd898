/*
 * Splits a dotted member path into one PathNode per segment, all of kind Member, for a given
 * starting type. For an ExpandoObject the whole path may instead stay a single node. With the
 * ignore-case prefix, each segment is resolved by reflection against the type reached so far, so
 * the nodes carry the members' declared spelling.
 */
using System.Collections.Generic;
using System.Dynamic;
using GarbeNia;

internal class PropertyPath
{
    internal List<PathNode> RootNodes;
    /// <summary>
    /// The constructor leaves Conditions null.
    /// </summary>
    internal List<PathCondition> Conditions;

    public PropertyPath(System.Type type, string propertyPath)
    {
        RootNodes = new List<PathNode>();
        if ((type == typeof(ExpandoObject)))
        {
            // && binds tighter than ||, so either the flag alone or a path holding both a dot and
            // a space keeps it whole; for example, "Order Date.Year" stays one node.
            if (BulkOperationManager.ForceExpandoAsDictionaryEntryName || propertyPath.Contains(".") && propertyPath.Contains(" "))
            {
                RootNodes.Add(new PathNode {NodeName = propertyPath, NodeKind = PathKind.Member});
                return;
            }
        }

        // A path starting with IgnoreCasePrefix names its members in any case: each segment is
        // replaced by the member of that name on the type reached so far, compared ignoring case.
        var ignoreCase = propertyPath.StartsWith(IgnoreCasePrefix, System.StringComparison.Ordinal);
        propertyPath = WithoutIgnoreCasePrefix(propertyPath);
        var currentType = type;

        var chunks = propertyPath.Split('.');

        for (int i = 0; i < chunks.Length; i++)
        {
            string chunk0 = chunks[i];

            if (ignoreCase && currentType != null)
            {
                var member = currentType.GetMember(chunk0, System.Reflection.MemberTypes.Property | System.Reflection.MemberTypes.Field,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (member.Length > 0)
                {
                    // For "(?i:)address.city" on a type with an Address property whose type has a
                    // City member, the nodes become "Address" and "City".
                    chunk0 = member[0].Name;
                    currentType = member[0] is System.Reflection.PropertyInfo ? ((System.Reflection.PropertyInfo)member[0]).PropertyType : ((System.Reflection.FieldInfo)member[0]).FieldType;
                }
                else
                {
                    // Once a segment matches no property or field, the type is unknown, and the
                    // remaining segments are kept as written.
                    currentType = null;
                }
            }

            RootNodes.Add(new PathNode {NodeName = chunk0, NodeKind = PathKind.Member});
        }
    }

    /// <summary>The prefix a source name takes to be matched ignoring case, e.g. "(?i:)Name".</summary>
    internal const string IgnoreCasePrefix = "(?i:)";

    internal static string WithoutIgnoreCasePrefix(string name)
    {
        // Null and unprefixed names come back unchanged.
        return name != null && name.StartsWith(IgnoreCasePrefix, System.StringComparison.Ordinal) ? name.Substring(IgnoreCasePrefix.Length) : name;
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
