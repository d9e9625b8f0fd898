/// <summary>An iterator over a typed sequence of items.</summary>
internal interface ISequence<T> : AccessorIteratorBase
{
}
