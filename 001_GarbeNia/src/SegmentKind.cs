/// <summary>A path segment reads a member, or a dictionary entry by key.</summary>
internal enum SegmentKind
{
    Member,
    Dictionary,
}
