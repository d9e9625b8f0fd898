using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

/// <summary>
/// Represent a read only forward only DataSource that allow mapping and value conversion
/// A DataSource the return redirected value to bulk insert
/// </summary>
internal class AccessorIterator : AccessorIteratorBase, IDisposable
{
    internal object currentItem;
    internal IEnumerator enumerator;
    internal bool HasItems;
    internal bool IsStreaming;
    internal object SourceObject;

    internal IList SourceList;

    /// <summary>
    /// Set when GetValueType had to read the first item early; the next MoveNext then reports that
    /// item instead of advancing.
    /// </summary>
    internal bool PendingFirstRead;

    public CancellationToken CancelToken;

    /// <summary>
    /// Get an iterator for a supported source
    /// </summary>
    /// <param name="source">Object to iterate</param>
    /// <returns>The iterator</returns>
    public static AccessorIteratorBase CreateIterator(object source)
    {
        // Order matters: DataRow lists are tested before IList and IEnumerable<object>, which they
        // would also match, and IDataReader before IEnumerator.
        if (source is DataTable)
            return new DataTableReader((DataTable)source);

        if (source is IList<DataRow>)
            return new DataRowListReader((IList<DataRow>)source);

        if (source is IEnumerable<DataRow>)
            return new DataRowListReader((IEnumerable<DataRow>)source);

        if (source is IList)
            return new AccessorIterator((IList)source);

        if (source is IEnumerable<object>)
            return new SequenceReader<object>((IEnumerable<object>)source);

        if (source is IDataReader)
            return new DataReaderSource((IDataReader)source);

        if (source is IEnumerator<object>)
            return new SequenceReader<object>((IEnumerator<object>)source);

        throw new Exception("Unsupported Source");
    }

    /// <summary>
    /// Get an iterator from a list of DataRow
    /// </summary>
    /// <param name="dataRowList">Rows to iterate</param>
    /// <returns>The iterator</returns>
    public static AccessorIteratorBase FromDataRows(List<DataRow> dataRowList)
    {
        return new DataRowListReader(dataRowList);
    }

    /// <summary>
    /// Get an iterator from a list
    /// </summary>
    /// <typeparam name="T">Item type</typeparam>
    /// <param name="list">List to iterate</param>
    /// <returns>The iterator</returns>
    public static AccessorIteratorBase FromList<T>(IList<T> list) where T : class
    {
        return new SequenceReader<T>(list);
    }

    /// <summary>
    /// Get an iterator from an enumerable
    /// </summary>
    /// <typeparam name="T">Item type</typeparam>
    /// <param name="enumerable">Enumerable to iterate.</param>
    /// <returns>The iterator</returns>
    public static AccessorIteratorBase FromEnumerable<T>(IEnumerable<T> enumerable) where T : class
    {
        return new SequenceReader<T>(enumerable);
    }

    /// <summary>
    /// Get an iterator from a datatable
    /// </summary>
    /// <param name="table">Table to iterate</param>
    /// <returns>The iterator</returns>
    public static AccessorIteratorBase FromDataTable(DataTable table)
    {
        return new DataTableReader(table);
    }

    /// <summary>
    /// Get an accessor on a member of the current entity.
    /// </summary>
    /// <param name="memberName">The property, member name from which we will create the accessor</param>
    /// <returns>The new create accessor</returns>
    public virtual Accessor CreateAccessor(string memberName)
    {
        return new MemberAccessor(memberName);
    }

    /// <summary>
    /// Get an accessor on a member path of the current entity.
    /// </summary>
    /// <param name="memberNames"></param>
    /// <returns></returns>
    public virtual Accessor CreateAccessor(params MemberInfo[] memberNames)
    {
        return new MemberAccessor(memberNames);
    }

    /// <summary>
    /// Return the accessor as it is
    /// </summary>
    /// <param name="ca">Accessor to return</param>
    /// <returns>The same accessor</returns>
    public virtual Accessor CreateAccessor(MemberAccessor ca)
    {
        return ca;
    }

    /// <summary>
    /// Get a ColumnAccessor from an index
    /// </summary>
    /// <param name="index">Column</param>
    /// <returns>ColumnAccessor</returns>
    public virtual Accessor CreateIndexAccessor(int index)
    {
        return new MemberAccessor("[" + index + "]");
    }

    /// <summary>
    /// Get a ColumnAccessor from an index
    /// </summary>
    /// <param name="columnName">Column</param>
    /// <returns>ColumnAccessor</returns>
    public virtual Accessor CreateIndexAccessor(string columnName)
    {
        return new MemberAccessor("[" + columnName + "]");
    }

    /// <summary>
    /// Get the value of the accessor on the current item of the collection
    /// </summary>
    /// <param name="accessor">Accessor with cache</param>
    /// <returns>Value of the accessor</returns>
    public virtual object GetValue(Accessor accessor)
    {
        // The row-index accessor returns the current position even when the current item is null.
        if (accessor.IsReadOnly && accessor is EmptyAccessor)
        {
            return this.CurrentIndex;
        }

        if (this.currentItem != null)
        {
            if (accessor.HasLength)
            {
                var value = accessor.GetValue(this.currentItem);

                // Same truncation rule as the data reader: only non-null values with MaxLength
                // above zero are cut to MaxLength characters.
                if (value != null && value != DBNull.Value && accessor.MaxLength > 0)
                {
                    string valueAsString = value.ToString();
                    return valueAsString.Substring(0, Math.Min(valueAsString.Length, accessor.MaxLength));
                }
                return value;
            }

            return accessor.GetValue(this.currentItem);
        }

        // A null element in the source is rejected with its position; null rows cannot be written.
        throw new Exception(message: string.Format(format: @"The item at position {0} is null. The DataSource cannot contains null DataRow/Entity (AccessorIterator.GetValue)." + GarbeNia.ExceptionMessage.ContactUsForMoreInformation(), arg0: this.Position));
    }

    /// <summary>
    /// Get the type of an accessor
    /// </summary>
    /// <param name="accessor">ColumnAccessor/MemberAccessor</param>
    /// <returns>Type of the member for the accessor from the source on the current row</returns>
    public virtual Type GetValueType(Accessor accessor)
    {
        // Reading a type may consume the first item, so this must be called before enumeration
        // starts or the PendingFirstRead replay is lost.
        if (accessor.IsReadOnly && accessor is EmptyAccessor)
            return typeof(int);

        // move next if not already used
        if (this.currentItem == null)
        {
            this.MoveNext();
            this.PendingFirstRead = true;
        }

        if (this.currentItem != null)
            return accessor.GetValue(this.currentItem)?.GetType() ?? typeof(object);

        throw new Exception(message: string.Format(format: @"The item at position {0} is null. The DataSource cannot contains null DataRow/Entity (AccessorIterator.GetValueType)." + GarbeNia.ExceptionMessage.ContactUsForMoreInformation(), arg0: this.Position));
    }

    /// <summary>
    /// Set a value for an accessor
    /// </summary>
    /// <param name="accessor">Accessor with cache</param>
    /// <param name="value">Value to set</param>
    public virtual void SetValue(Accessor accessor, object value)
    {
        if (this.currentItem != null)
        {
            accessor.SetValue(this.currentItem, value);
        }
        else
        {
            throw new Exception(message: "Value cannot be set on null object. " + GarbeNia.ExceptionMessage.GeneralException);
        }
    }

    /// <summary>
    /// Set a value for an accessor
    /// </summary>
    /// <param name="position">Position of the element to set</param>
    /// <param name="accessor">Accessor with cache</param>
    /// <param name="value">Value to set</param>
    public virtual void SetValue(int position, Accessor accessor, object value)
    {
        // Works only when the source is a list; SourceList is null for streamed sources.
        object item = this.SourceList[index: position];

        if (item != null)
        {
            accessor.SetValue(item, value);
        }
        else
        {
            throw new Exception(message: "Value cannot be set on null object. " + GarbeNia.ExceptionMessage.GeneralException);
        }
    }

    /// <summary>
    /// Unsupported without accessors
    /// </summary>
    /// <returns>Never returns</returns>
    public virtual IDataReader ToDataReader()
    {
        throw new Exception(message: "ToDataReader require accessors. " + GarbeNia.ExceptionMessage.GeneralException);
    }

    /// <summary>
    /// Create a new DataReader with accessors on a subset of columns
    /// </summary>
    /// <param name="accessors">Column chooser</param>
    /// <returns>A filtered DataReader</returns>
    public virtual IDataReader ToDataReader(IEnumerable<Accessor> accessors, CancellationToken cancellationToken)
    {
        // The token is checked on every MoveNext, so cancelling stops the bulk write between rows.
        this.CancelToken = cancellationToken;
        return new EnumerableDataReader(this, accessors);
    }

    /// <summary>
    /// Create a new DataReader with accessors on a subset of columns
    /// </summary>
    /// <param name="accessors">Accessors</param>
    /// <param name="withConvert">Whether to convert spatial and binary values</param>
    /// <returns>A converted filtered DataReader</returns>
    public virtual IDataReader ToDataReader(IEnumerable<Accessor> accessors, bool withConvert, CancellationToken cancellationToken)
    {
        this.CancelToken = cancellationToken;

        if (withConvert == false)
            return new EnumerableDataReader(this, accessors);

        // Chosen when the target needs spatial values and SqlBytes turned into provider-ready
        // forms.
        return new SpatialAccessorDataReader(this, accessors);
    }

    /// <summary>
    /// -1 means the total is unknown, as for a streamed source.
    /// </summary>
    internal int TotalCount = -1;

    /// <summary>
    /// Starts at -1 so the first successful MoveNext yields index 0.
    /// </summary>
    internal int CurrentIndex = -1;

    #region Constructor

    internal AccessorIterator()
    {
    }

    /// <summary>
    /// AccessorIterator constructor
    /// </summary>
    /// <param name="collection">Collection to iterate</param>
    public AccessorIterator(IList collection)
    {
        this.SourceObject = collection;
        this.SourceList = collection;
        this.TotalCount = collection.Count;
        this.enumerator = collection.GetEnumerator();
        this.IsStreaming = false;
        // Count is read once here; later changes to the list are not reflected in TotalCount or
        // HasItems.
        this.HasItems = collection.Count > 0;
    }

    #endregion Constructor

    /// <summary>
    /// Get the underlying inner source collection
    /// </summary>
    public virtual object Source => this.SourceObject;

    /// <summary>
    /// Get the next item of the collection
    /// </summary>
    /// <returns>True if there is a next item, otherwise false</returns>
    public virtual bool MoveNext()
    {
        // Replays the item already read by GetValueType rather than skipping it.
        if (this.PendingFirstRead)
        {
            this.PendingFirstRead = false;
            return this.currentItem != null;
        }

        bool next = this.enumerator.MoveNext();

        if (next)
        {
            this.currentItem = this.enumerator.Current;
            this.CurrentIndex++;
        }

        // Checked after the move, so a cancelled token throws even when the source has just ended.
        if (this.CancelToken.IsCancellationRequested)
        {
            this.CancelToken.ThrowIfCancellationRequested();
        }

        return next;
    }

    /// <summary>
    /// Not implemented. Move the last item of the source
    /// </summary>
    public virtual bool MoveLast()
    {
        throw new Exception(message: "MoveLast is unsupported. " + GarbeNia.ExceptionMessage.GeneralException);
    }

    /// <summary>
    /// Not implemented. Move to an index item
    /// </summary>
    /// <param name="index"></param>
    public virtual bool MoveAt(int index)
    {
        throw new Exception(message: "MoveAt is unsupported. " + GarbeNia.ExceptionMessage.GeneralException);
    }

    /// <summary>
    /// Dispose
    /// </summary>
    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Indicates whether the iterator reads a stream
    /// </summary>
    public virtual bool IsStreaming2 => this.IsStreaming;

    /// <summary>
    /// Indicates whether the iterator has any row
    /// </summary>
    /// <returns>True if there is element, otherwise false.</returns>
    public virtual bool HasElement
    {
        get
        {
            if (this.IsStreaming && this.TotalCount == -1) // streaming
                throw new Exception(message: "HasElement is unsupported in streaming iterator. " + GarbeNia.ExceptionMessage.GeneralException);

            return this.HasItems;
        }
    }

    /// <summary>
    /// Indicates the Count element. If the data source is a stream, -1 will be return.
    /// </summary>
    public virtual int Count => this.TotalCount;

    /// <summary>
    /// Indicates the current position of the iterator
    /// </summary>
    public virtual int Position
    {
        get => this.CurrentIndex;
        // Setting the position always throws, since MoveAt is not supported.
        set => this.MoveAt(value);
    }

    /// <summary>
    /// Take a limited count of item to create a new iterator
    /// </summary>
    /// <param name="count">Count element to take</param>
    /// <returns>A partial source</returns>
    public virtual AccessorIteratorBase TakeBatch(int count)
    {
        int index = 0;
        List<object> items = new List<object>();

        // Stops at count items or at the end of the source; the items are moved out of this
        // iterator, which keeps its position after the last one taken.
        while (index < count && this.MoveNext())
        {
            items.Add(item: this.currentItem);
            index++;
        }

        // The batch holds references to the same items, not copies, and its indexes start again at
        // zero.
        return new SequenceReader<object>(items);
    }

    /// <summary>
    /// Get an element from the underlying collection
    /// </summary>
    /// <param name="index">Element position</param>
    /// <returns>The element if the underlying collection is a list</returns>
    public virtual object GetItemAt(int index)
    {
        if (this.SourceList != null)
            return this.SourceList[index: index];

        throw new NotImplementedException();
    }
}
