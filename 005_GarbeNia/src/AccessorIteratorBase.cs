/*
 * Describes a cursor over a source of items. Callers move it with MoveNext, MoveLast, MoveAt or by
 * setting Position, build IAccessor objects from paths, members or indexes, and then use them to
 * read and write values. SetValue comes with and without a row position. The same items can also
 * be exported as an IDataReader, optionally limited to given accessors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;

internal interface AccessorIteratorBase : IDisposable
{
    bool HasElements { get; }

    bool IsStreaming { get; }

    int Count { get; }

    /// <summary>
    /// Position is settable directly, as well as through MoveAt and MoveNext.
    /// </summary>
    int Position { get; set; }

    object Source { get; }

    bool MoveNext();

    bool MoveLast();

    bool MoveAt(int position);

    AccessorIteratorBase Take(int count);

    object GetItemAt(int position);

    IDataReader ToDataReader();

    IDataReader ToDataReader(IEnumerable<IAccessor> accessors, CancellationToken cancellationToken);

    IDataReader ToDataReader(IEnumerable<IAccessor> accessors, bool option, CancellationToken cancellationToken);

    IAccessor ForPath(string name);

    IAccessor ForMembers(params MemberInfo[] members);

    IAccessor AsAccessor(MemberAccessor memberAccessor);

    IAccessor IndexedPath(int ordinal);

    IAccessor IndexedPath(string name);

    object GetValue(IAccessor accessor);

    Type GetValueType(IAccessor accessor);

    void SetValue(IAccessor accessor, object value);

    void SetValue(int position, IAccessor accessor, object value);
}
