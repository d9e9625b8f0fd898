/// <summary>
/// Holds a member name and a type name as two strings, each exposed through a read-write property.
/// </summary>
internal class TypedMember
{
    internal string MemberName;
    internal string TypeIdentifier;

    public string Name
    {
        get => this.MemberName;
        set => this.MemberName = value;
    }

    public string TypeName
    {
        get => this.TypeIdentifier;
        set => this.TypeIdentifier = value;
    }
}
