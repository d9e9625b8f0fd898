/*
 * Declares a cursor over a set of items. Position and MoveNext select the current item, TakeBatch
 * takes a batch of a given length, and ToDataReader exposes the data as an IDataReader. The
 * Create*Accessor methods build Accessor objects, which GetValue, GetValueType and SetValue then
 * apply to items. The interface extends IDisposable, so callers dispose it when finished.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;

internal interface DataSource2 : IDisposable
{
    int Count { get; }

    int Position { get; set; }

    object Current { get; }

    object Source { get; }

    bool IsStreaming { get; }

    bool HasElement { get; }

    bool MoveNext();

    DataSource2 TakeBatch(int length);

    object GetItemAt(int position);

    IDataReader ToDataReader();

    IDataReader ToDataReader(IEnumerable<Accessor> accessors, CancellationToken cancellationToken);

    IDataReader ToDataReader(IEnumerable<Accessor> accessors, bool returnValue, CancellationToken cancellationToken);

    Accessor CreateAccessor(string name);

    Accessor CreateAccessor(params MemberInfo[] members);

    Accessor CreateAccessor(MemberAccessor accessor);

    Accessor CreateIndexAccessor(int index);

    Accessor CreateKeyAccessor(string key);

    object GetValue(Accessor accessor);

    Type GetValueType(Accessor accessor);

    void SetValue(Accessor accessor, object value);

    void SetValue(int position, Accessor accessor, object value);
}
