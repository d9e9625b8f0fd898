/// <summary>
/// Values run 0 to 3, and Ascending is the default value.
/// </summary>
internal enum PathKind
{
    Ascending,
    Descending,
    Random,
    Unordered,
}
