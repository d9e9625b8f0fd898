using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;

/// <summary>
/// Cursor over source rows. Position and the Move methods select the current row, and accessors
/// read or write its members.
/// </summary>
internal interface DataSource2 : IDisposable
{
    bool IsOpen { get; }

    bool IsClosed { get; }

    int Count { get; }

    int Position { get; set; }

    object Current { get; }

    bool MoveFirst();

    bool MoveNext();

    bool HasColumn(int index);

    DataSource2 GetColumnAt(int index);

    object GetValueAt(int index);

    IDataReader GetDataReader();

    IDataReader GetDataReader(IEnumerable<Accessor> accessors, CancellationToken cancellationToken);

    IDataReader GetDataReader(IEnumerable<Accessor> accessors, bool flag, CancellationToken cancellationToken);

    Accessor GetAccessor(string name);

    Accessor GetAccessor(params MemberInfo[] members);

    Accessor GetAccessor(MemberAccessor memberAccessor);

    Accessor GetMemberAt(int index);

    Accessor GetMemberAt(string name);

    object GetValue(Accessor accessor);

    Type GetMemberType(Accessor accessor);

    void SetValue(Accessor accessor, object value);

    void SetValue(int position, Accessor accessor, object value);
}
