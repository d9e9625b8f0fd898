using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using SelnoRen.Plus;

/// <summary>
/// Maps one application member to a database column; each constructor fills only the fields its
/// arguments cover and leaves the rest at their defaults.
/// </summary>
internal class ColumnMap
{
    /// <summary>Instantiates the <see cref="ColumnMap"/>.</summary>
    public ColumnMap(bool isKey, bool isIdentity, DestinationType destination = DestinationType.None)
    {
        // This form sets no name, column name or member, so ToString needs Name or MemberPath to
        // be set later.
        IsKey = isKey;
        IsIdentity = isIdentity;
        Destination = destination;
    }

    /// <summary>Instantiates the <see cref="ColumnMap"/>.</summary>
    public ColumnMap(string name, string columnName, DestinationType destination = DestinationType.None)
    {
        Name = name;
        ColumnName = columnName;
        Destination = destination;
    }

    /// <summary>Instantiates the <see cref="ColumnMap"/>.</summary>
    public ColumnMap(ReadOnlyCollection<MemberInfo> memberPath, DestinationType destination = DestinationType.None)
    {
        MemberPath = memberPath;
        // The last member on the path is the one whose value is mapped, e.g. path [Address, City]
        // gives City. An empty path leaves Member null.
        Member = memberPath.LastOrDefault();
        Destination = destination;
    }

    /// <summary>Instantiates the <see cref="ColumnMap"/>.</summary>
    public ColumnMap(MemberInfo member, DestinationType destination = DestinationType.None)
    {
        // A null member leaves MemberPath and Member null, and Destination stays None even when
        // another destination is passed.
        if (member is not null)
        {
            // Wraps the single member as a one-step path so code that reads MemberPath handles
            // direct and nested members alike.
            MemberPath = new ReadOnlyCollection<MemberInfo>([
                member
            ]);
            Member = member;
            Destination = destination;
        }
    }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>The name.</value>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the name of the column.
    /// </summary>
    /// <value>The name of the column.</value>
    public string ColumnName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the column is a key.
    /// </summary>
    /// <value><c>true</c> if the column is a key; otherwise, <c>false</c>.</value>
    public bool IsKey { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the column is an identity.
    /// </summary>
    /// <value><c>true</c> if the column is an identity; otherwise, <c>false</c>.</value>
    public bool IsIdentity { get; set; }

    /// <summary>
    /// Gets or sets the default value.
    /// </summary>
    /// <value>The default value.</value>
    public object DefaultValue { get; set; }

    /// <summary>
    /// Gets or sets the value converter.
    /// </summary>
    public Func<object, object> ValueConverter { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the column is nullable.
    /// </summary>
    /// <value><c>true</c> if the column is nullable; otherwise, <c>false</c>.</value>
    public bool IsNullable { get; set; }

    /// <summary>
    /// Gets or sets the member path.
    /// </summary>
    public ReadOnlyCollection<MemberInfo> MemberPath { get; internal set; }

    /// <summary>
    /// Gets or sets the member information.
    /// </summary>
    public MemberInfo Member { get; set; }

    /// <summary>
    /// Returns <see cref="Name"/> or the joined names of <see cref="MemberPath"/>.
    /// </summary>
    public override string ToString()
    {
        // A non-empty Name takes precedence. Otherwise the path is joined with dots, e.g.
        // [Address, City] gives "Address.City". This branch needs MemberPath to be non-null.
        return !string.IsNullOrEmpty(Name)
            ? Name
            : string.Join(".",
                MemberPath.Select(i => i.Name).ToArray());
    }

    /// <summary>
    /// Gets or sets the destination.
    /// </summary>
    /// <value>The destination.</value>
    public DestinationType Destination { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the column is ignored.
    /// </summary>
    /// <value><c>true</c> if the column is ignored; otherwise, <c>false</c>.</value>
    public bool IsIgnored { get; set; }

    /// <summary>
    /// Gets or sets the column action.
    /// </summary>
    /// <value>The column action.</value>
    internal Action<GarbeNia.ColumnMapping> ColumnAction { get; set; }
}
