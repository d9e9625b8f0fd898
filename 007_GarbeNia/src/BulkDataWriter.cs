/*
 * Disposable contract for a positioned sequence of items: Count and a settable position, moves
 * that report success as a bool, and Take, which returns another writer with the same contract.
 * ColumnValue accessors are built from a property name, a chain of members, a MemberAccessor or an
 * index. They are then used to read, type and write values, or to expose the items as an
 * IDataReader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Threading;
using GarbeNia.Internal;

internal interface BulkDataWriter : System.IDisposable
{
    int Count { get; }
    object CurrentItem { get; }
    int Position2 { get; set; }
    bool IsStreaming2 { get; }
    bool HasElement { get; }
    object Source2 { get; }
    bool MoveNext();
    bool MoveLast();
    bool MoveAt(int index);
    BulkDataWriter Take(int maximum);
    object GetItemAt(int index);
    IDataReader ToDataReader();
    IDataReader ToDataReader(System.Collections.Generic.IEnumerable<ColumnValue> accessors, CancellationToken cancellationToken);
    IDataReader ToDataReader(System.Collections.Generic.IEnumerable<ColumnValue> accessors, bool ignoreMax, CancellationToken cancellationToken);
    ColumnValue CreateAccessor(string propertyName);
    ColumnValue CreateAccessor(params MemberInfo[] memberAccesses);
    ColumnValue CreateAccessor(MemberAccessor accessor);
    ColumnValue CreateIndexAccessor(int propertyIndex);
    ColumnValue CreateIndexAccessor(string propertyName);
    object GetValue(ColumnValue accessor);
    Type GetValueType(ColumnValue accessor);
    void SetValue(ColumnValue accessor, object value);
    void SetValue(int position, ColumnValue accessor, object value);
}
