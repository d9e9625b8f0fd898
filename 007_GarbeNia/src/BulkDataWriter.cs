using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Threading;
using GarbeNia.Internal;

/// <summary>
/// Extends IDisposable, so whoever creates an instance should dispose it when done.
/// </summary>
internal interface BulkDataWriter : System.IDisposable
{
    bool IsOpen { get; }
    bool IsClosed { get; }
    int Count { get; }
    /// <summary>
    /// Settable, so the cursor can be repositioned directly as well as through MoveNext or SkipTo.
    /// </summary>
    int CurrentIndex { get; set; }
    object CurrentItem { get; }
    bool MoveNext();
    bool NextResult();
    bool IsValidAt(int source);
    /// <summary>
    /// Returns a BulkDataWriter, so calls can be chained.
    /// </summary>
    BulkDataWriter SkipTo(int source);
    object GetItemAt(int position);
    IDataReader GetDataReader();
    IDataReader GetDataReader(System.Collections.Generic.IEnumerable<ColumnValue> accessors, CancellationToken cancellationToken);
    IDataReader GetDataReader(System.Collections.Generic.IEnumerable<ColumnValue> accessors, bool autoMap, CancellationToken cancellationToken);
    ColumnValue FindAccessor(string name);
    ColumnValue FindAccessor(params MemberInfo[] metaData);
    ColumnValue FindAccessor(MemberAccessor expression);
    ColumnValue LookupAccessor(int position);
    ColumnValue LookupAccessor(string name);
    /// <summary>
    /// Gets the value of the specified field.
    /// </summary>
    /// <param name="accessor"></param>
    /// <returns></returns>
    object GetValue(ColumnValue accessor);
    Type GetAccessorType(ColumnValue accessor);
    /// <summary>
    /// Sets the value of the specified field.
    /// </summary>
    /// <param name="accessor"></param>
    /// <param name="value"></param>
    void SetValue(ColumnValue accessor, object value);
    /// <summary>Set the value.</summary>
    /// <param name="position"></param>
    /// <param name="accessor"></param>
    /// <param name="value"></param>
    void SetValue(int position, ColumnValue accessor, object value);
}
