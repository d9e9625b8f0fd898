using System.Threading;

/// <summary>
/// A forward-only source of items (entities, DataRows or reader rows) read through accessors.
/// </summary>
internal interface AccessorIteratorBase : IDisposable
{
    int Count { get; }

    int Position { get; set; }

    object Source { get; }

    bool IsStreaming2 { get; }

    bool MoveNext();

    object GetValue(Accessor accessor);

    void SetValue(Accessor accessor, object value);

    void SetValue(int position, Accessor accessor, object value);

    Type GetValueType(Accessor accessor);

    object GetItemAt(int index);

    Accessor CreateAccessor(string memberName);

    Accessor CreateAccessor(MemberAccessor memberAccessor);

    Accessor CreateIndexAccessor(int index);

    Accessor CreateIndexAccessor(string columnName);

    AccessorIteratorBase TakeBatch(int count);

    IDataReader ToDataReader(IEnumerable<Accessor> accessors, CancellationToken cancellationToken);

    IDataReader ToDataReader(IEnumerable<Accessor> accessors, bool withConvert, CancellationToken cancellationToken);
}
