/// <summary>
/// A result mode that has only one value, Default.
/// </summary>
internal enum ResultMode
{
    Default,
}
