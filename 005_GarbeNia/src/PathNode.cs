/*
 * Describes one step of a property path: its name and kind, plus lists of aliases, child nodes,
 * conditions and typed members. Each is exposed through a read-write property over the matching
 * internal field.
 */
using System.Collections.Generic;

internal class PathNode
{
    /// <summary>
    /// None of the lists has an initializer, so each stays null until assigned; PropertyPath's
    /// constructor sets only NodeName and NodeKind.
    /// </summary>
    internal List<string> AliasList;
    internal List<PathNode> ChildNodes;

    internal List<PathCondition> ConditionNodes;
    internal string NodeName;
    internal List<TypedMember> TypeInfoList;
    internal PathKind NodeKind;

    public List<string> Aliases
    {
        get => this.AliasList;
        set => this.AliasList = value;
    }

    public List<PathNode> Children
    {
        get => this.ChildNodes;
        set => this.ChildNodes = value;
    }

    public List<PathCondition> Conditions
    {
        get => this.ConditionNodes;
        set => this.ConditionNodes = value;
    }

    public string Name
    {
        get => this.NodeName;
        set => this.NodeName = value;
    }

    public List<TypedMember> TypeInfos
    {
        get => this.TypeInfoList;
        set => this.TypeInfoList = value;
    }

    public PathKind Kind
    {
        get => this.NodeKind;
        set => this.NodeKind = value;
    }
}
