/// <summary>
/// The kind of a segment of a member path. ExpressionBuilder resolves Member segments, by name, to
/// a property, a field or a dictionary entry.
/// </summary>
internal enum PathKind
{
    Member,
}
