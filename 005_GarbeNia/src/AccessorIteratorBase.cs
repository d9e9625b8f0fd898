using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;

/// <summary>
/// This is disposable, so the iterator should be disposed once iteration or reading ends.
/// </summary>
internal interface AccessorIteratorBase : IDisposable
{
    bool IsEmpty { get; }

    bool IsReadOnly { get; }

    int Count { get; }

    /// <summary>
    /// Position is settable directly, as well as through Seek and MoveNext.
    /// </summary>
    int Position { get; set; }

    object Current { get; }

    bool MoveNext();

    bool Read();

    bool Seek(int position);

    AccessorIteratorBase Skip(int count);

    object GetValueAt(int position);

    IDataReader Execute();

    IDataReader Execute(IEnumerable<IAccessor> accessors, CancellationToken cancellationToken);

    IDataReader Execute(IEnumerable<IAccessor> accessors, bool option, CancellationToken cancellationToken);

    IAccessor GetMember(string name);

    /// <summary>
    /// Because of params, a member chain can be passed as separate arguments.
    /// </summary>
    IAccessor GetMember(params MemberInfo[] members);

    IAccessor GetMember(MemberAccessor memberAccessor);

    /// <summary>
    /// A column can be looked up by ordinal or by name.
    /// </summary>
    IAccessor GetColumn(int ordinal);

    IAccessor GetColumn(string name);

    object GetValue(IAccessor accessor);

    Type GetMemberType(IAccessor accessor);

    void SetValue(IAccessor accessor, object value);

    void SetValue(int position, IAccessor accessor, object value);
}
