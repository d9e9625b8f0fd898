/// <summary>
/// An iterator over items of type T.
/// </summary>
internal interface IRowSource<T> : AccessorIteratorBase
{
}
