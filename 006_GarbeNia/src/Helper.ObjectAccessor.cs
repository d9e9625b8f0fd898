/*
 * Turns a dotted path string into a list of named segments, all marked ExactName, which
 * AccessorFactory.ApplyPath walks in order to build member or dictionary accesses. The other
 * classes only hold data through plain properties and run no logic.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using GarbeNia;

internal class MemberPath
{
    internal List<PathSegment> segments;
    /// <summary>
    /// The constructor never sets this, so it stays null until assigned through Filters.
    /// </summary>
    internal List<PathFilter> filters;

    public MemberPath(Type type, string path)
    {
        this.segments = new List<PathSegment>();

        // An ExpandoObject path is kept whole when the ForceExpandoAsDictionaryEntryName setting
        // is on, or when the path contains both a dot and a space. A key such as "Order. Total" is
        // then read as one dictionary entry through the IDictionary indexer instead of being
        // split.
        if (type == typeof(ExpandoObject) && (BulkOperationManager.ForceExpandoAsDictionaryEntryName || (path.Contains(".") && path.Contains(" "))))
        {
            this.segments.Add(new PathSegment() { Name = path, Kind = SourceKind.ExactName });
            return;
        }

        // The path is split on every dot, so "Customer.Address.City" gives three segments in path
        // order.
        string[] items = path.Split(new char[] { '.' });

        for (int i = 0; i < items.Length; i++)
        {
            string item = items[i];

            this.segments.Add(new PathSegment() { Name = item, Kind = SourceKind.ExactName });
        }
    }

    public List<PathSegment> Segments
    {
        get { return this.segments; }
        set { this.segments = value; }
    }

    public List<PathFilter> Filters
    {
        get { return this.filters; }
        set { this.filters = value; }
    }
}

/// <summary>
/// ApplyPath reads only Name and Kind; the list fields start null unless assigned.
/// </summary>
internal class PathSegment
{
    internal List<string> argumentNames;
    internal List<PathSegment> children;
    internal List<PathFilter> filters;
    internal string segmentName;
    internal List<PathArgument> arguments;
    internal SourceKind kind;

    public List<string> ArgumentNames
    {
        get { return argumentNames; }
        set { this.argumentNames = value; }
    }
    public List<PathSegment> Children
    {
        get { return children; }
        set { this.children = value; }
    }
    public List<PathFilter> Filters
    {
        get { return filters; }
        set { this.filters = value; }
    }
    public string Name
    {
        get { return segmentName; }
        set { this.segmentName = value; }
    }
    public List<PathArgument> Arguments
    {
        get { return arguments; }
        set { this.arguments = value; }
    }
    public SourceKind Kind
    {
        get { return kind; }
        set { this.kind = value; }
    }
}

internal class PathFilter
{
    internal bool negated;
    internal ToggleState condition;

    public bool Negated
    {
        get { return negated; }
        set { this.negated = value; }
    }
    public ToggleState Condition
    {
        get { return condition; }
        set { this.condition = value; }
    }
}

internal class PathArgument
{
    internal string name;
    internal string value;

    public string Name
    {
        get { return name; }
        set { this.name = value; }
    }
    public string Value
    {
        get { return this.value; }
        set { this.value = value; }
    }
}
