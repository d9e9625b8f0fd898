using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System;

/// <summary>
/// Provides an abstraction to manage list with accessors.
/// </summary>
internal class AccessorIterator : BulkDataWriter, IDisposable
{
    public object CurrentItem { get; set; }

    internal IEnumerator Enumerator;
    internal bool HasElements;
    internal bool IsStreaming;
    internal object Source;
    internal IList Items;
    internal bool IsCurrentPending;
    public CancellationToken CancellationToken;

    #region Constructors

    /// <summary>
    /// Creates a AccessorIterator that suits with the data source.
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    public static BulkDataWriter Create(object source)
    {
        // Order matters: DataTable and DataRow sources are tested before the general IList and
        // IEnumerable cases that would also match them.
        if (source is DataTable)
            return new DataTableCursor((DataTable)source);

        if (source is IList<DataRow>)
            return new DataRowCursor((IList<DataRow>)source);

        if (source is IEnumerable<DataRow>)
            return new DataRowCursor((IEnumerable<DataRow>)source);

        if (source is IList)
            return new AccessorIterator((IList)source);

        if (source is IEnumerable<object>)
            return new SequenceCursor<object>((IEnumerable<object>)source);

        // Readers are tested after IEnumerable<object>, so a reader that is also an object
        // sequence is iterated as a sequence.
        if (source is IDataReader)
            return new DataReaderCursor((IDataReader)(source));

        if (source is IEnumerator<object>)
            return new SequenceCursor<object>((IEnumerator<object>)source);

        throw new Exception("Unsupported Source");
    }

    /// <summary>
    /// Creates a AccessorIterator to manage a list.
    /// </summary>
    /// <param name="list"></param>
    /// <returns></returns>
    public static BulkDataWriter Create(List<DataRow> list)
    {
        return new DataRowCursor(list);
    }

    /// <summary>
    /// Creates a AccessorIterator to manage a list.
    /// </summary>
    /// <param name="list"></param>
    /// <returns></returns>
    public static BulkDataWriter Create<T>(IList<T> list) where T : class
    {
        return new SequenceCursor<T>(list);
    }

    /// <summary>
    /// Creates a AccessorIterator to manage a list.
    /// </summary>
    /// <param name="list"></param>
    /// <returns></returns>
    public static BulkDataWriter Create<T>(IEnumerable<T> list) where T : class
    {
        return new SequenceCursor<T>(list);
    }

    /// <summary>
    /// Creates a AccessorIterator to manage a DataTable.
    /// </summary>
    /// <param name="dt"></param>
    /// <returns></returns>
    public static BulkDataWriter Create(DataTable dt)
    {
        return new DataTableCursor(dt);
    }

    internal int ElementCount = -1;
    internal int Position = -1;

    internal AccessorIterator()
    {
    }

    public AccessorIterator(IList list)
    {
        this.Source = list;

        this.Items = list;
        this.IsStreaming = false;
        // A list source knows its count up front, so HasElement is always allowed for it.
        this.HasElements = list.Count > 0;
        this.ElementCount = list.Count;
        this.Enumerator = list.GetEnumerator();
    }
    #endregion

    #region Accessors

    /// <summary>
    /// Defines an accessor with a property name.
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public virtual ColumnValue CreateAccessor(string propertyName)
    {
        return new MemberAccessor(propertyName);
    }

    /// <summary>
    /// Defines an accessor with a property path.
    /// </summary>
    /// <param name="memberAccesses"></param>
    /// <returns></returns>
    public virtual ColumnValue CreateAccessor(params System.Reflection.MemberInfo[] memberAccesses)
    {
        return new MemberAccessor(memberAccesses);
    }

    /// <summary>
    /// Defines an accessor from another accessor.
    /// </summary>
    /// <param name="accessor"></param>
    /// <returns></returns>
    public virtual ColumnValue CreateAccessor(MemberAccessor accessor)
    {
        return accessor;
    }

    /// <summary>
    /// Defines an accessor from a property index.
    /// </summary>
    /// <param name="propertyIndex"></param>
    /// <returns></returns>
    public virtual ColumnValue CreateIndexAccessor(int propertyIndex)
    {
        // Index accessors use a bracketed member name, for example "[3]" for index 3.
        return new MemberAccessor("[" + propertyIndex + "]");
    }

    /// <summary>
    /// Defines an accessor from a property index.
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public virtual ColumnValue CreateIndexAccessor(string propertyName)
    {
        return new MemberAccessor("[" + propertyName + "]");
    }

    #endregion

    /// <summary>
    /// Gets the value in the data source using the accessors.
    /// </summary>
    /// <param name="accessor"></param>
    /// <returns></returns>
    public virtual object GetValue(ColumnValue accessor)
    {
        if (accessor.CanCache)
        {
            if (accessor is RootAccessor)
            {
                // The row-number accessor returns the zero-based position of the current item.
                return Position;
            }
        }
        if (this.CurrentItem != null)
        {
            if (accessor.IsKey)
            {
                var value = accessor.GetValue(this.CurrentItem);
                if (value != null && value != DBNull.Value)
                {
                    if (accessor.Size > 0)
                    {
                        var text = value.ToString();
                        // For example, "abcdef" with a MaxLength of 4 becomes "abcd", and shorter
                        // text is returned whole.
                        return text.Substring(0, Math.Min(text.Length, accessor.Size));
                    }
                    return value;
                }
                else
                {
                    return value;
                }
            }
            else
            {
                return accessor.GetValue(this.CurrentItem);
            }
        }
        // A null item in the source is rejected when its first column is read.
        throw new Exception($"The item at position {Position2} is null. The DataSource cannot contains null DataRow/Entity (AccessorIterator.GetValue)." + global::GarbeNia.ExceptionMessage.ContactUsForMoreInformation());
    }

    /// <summary>
    /// Gets the type of the property for a specific accessor.
    /// </summary>
    /// <param name="accessor"></param>
    /// <returns></returns>
    public virtual Type GetValueType(ColumnValue accessor)
    {
        if (accessor.CanCache)
        {
            if (accessor is RootAccessor)
            {
                return typeof(int);
            }
        }
        if (this.CurrentItem == null)
        {
            // Reads ahead one item to learn the runtime type. IsCurrentPending makes the next
            // MoveNext return this item instead of skipping it.
            MoveNext();
            IsCurrentPending = true;
        }
        if (this.CurrentItem != null)
        {
            // The type comes from the current value; a null value gives the object type.
            var value = accessor.GetValue(this.CurrentItem);
            return value != null ? value.GetType() : typeof(object);
        }
        throw new Exception($"The item at position {Position2} is null. The DataSource cannot contains null DataRow/Entity (AccessorIterator.GetValueType)." + global::GarbeNia.ExceptionMessage.ContactUsForMoreInformation());
    }

    /// <summary>
    /// Sets the value of a property to a specific value.
    /// </summary>
    /// <param name="accessor"></param>
    /// <param name="value"></param>
    public virtual void SetValue(ColumnValue accessor, object value)
    {
        if (this.CurrentItem != null)
        {
            accessor.SetValue(this.CurrentItem, value);
        }
        else
        {
            throw new Exception("Value cannot be set on null object. " + global::GarbeNia.ExceptionMessage.GeneralException);
        }
    }

    /// <summary>
    /// Sets the value of a property to a specific value.
    /// </summary>
    /// <param name="position"></param>
    /// <param name="accessor"></param>
    /// <param name="value"></param>
    public virtual void SetValue(int position, ColumnValue accessor, object value)
    {
        // Works only for list sources, because Items is set only by the list constructor.
        var obj = this.Items[position];
        if (obj != null)
        {
            accessor.SetValue(obj, value);
        }
        else
        {
            throw new Exception("Value cannot be set on null object. " + global::GarbeNia.ExceptionMessage.GeneralException);
        }
    }

    #region IDataReader

    /// <summary>
    /// Gets the data source as IDataReader
    /// </summary>
    /// <returns></returns>
    public virtual IDataReader ToDataReader()
    {
        throw new Exception("ToDataReader require accessors. " + GarbeNia.ExceptionMessage.GeneralException);
    }

    /// <summary>
    /// Gets the data source as IDataReader.
    /// </summary>
    /// <param name="accessors"></param>
    /// <returns></returns>
    public virtual IDataReader ToDataReader(IEnumerable<ColumnValue> accessors, CancellationToken cancellationToken)
    {
        CancellationToken = cancellationToken;
        return new AccessorReaderBase(this, accessors);
    }

    /// <summary>
    /// Gets the data source as IDataReader.
    /// </summary>
    /// <param name="accessors"></param>
    /// <returns></returns>
    public virtual IDataReader ToDataReader(IEnumerable<ColumnValue> accessors, bool ignoreMax, CancellationToken cancellationToken)
    {
        CancellationToken = cancellationToken;
        return ignoreMax 
            ? (IDataReader)new AccessorDataReaderWithSpatial(this, accessors) 
            : new AccessorReaderBase(this, accessors);
    }
    #endregion

    public virtual object Source2
    {
        get
        {
            return Source;
        }
    }

    public virtual bool MoveNext()
    {
        // Replays the item fetched by GetValueType without advancing Position a second time.
        if (IsCurrentPending)
        {
            IsCurrentPending = false;
            return CurrentItem != null;
        }

        var result = Enumerator.MoveNext();
        if (result)
        {
            // get the next element
            CurrentItem = Enumerator.Current;
            Position++;
        }

        // check if cancellation is requested
        if (CancellationToken.IsCancellationRequested)
        {
            // cancel the request
            CancellationToken.ThrowIfCancellationRequested();
        }
        return result;

    }

    public virtual bool MoveLast()
    {
        throw new Exception("MoveLast is unsupported. " + GarbeNia.ExceptionMessage.GeneralException);
    }

    public virtual bool MoveAt(int index)
    {
        throw new Exception("MoveAt is unsupported. " + GarbeNia.ExceptionMessage.GeneralException);
    }

    public virtual void Dispose()
    {
        // nothing to do.
    }

    public virtual bool IsStreaming2
    {
        get { return IsStreaming; }
    }

    public virtual bool HasElement
    {
        get
        {
            // A streaming source that has not counted its elements cannot answer whether it has
            // any.
            if (IsStreaming && ElementCount == -1)
            {
                throw new Exception("HasElement is unsupported in streaming iterator. " + GarbeNia.ExceptionMessage.GeneralException);
            }
            return HasElements;
        }
    }

    public virtual int Count
    {
        get
        {
            return ElementCount;
        }
    }

    public virtual int Position2
    {
        get
        {
            return Position;
        }

        set
        {
            MoveAt(value);
        }
    }

    /// <summary>
    /// Pulls up to maximum further items into a new in-memory sequence, advancing this iterator.
    /// With a maximum of 0 or less nothing is taken.
    /// </summary>
    public virtual BulkDataWriter Take(int maximum)
    {
        List<object> list = new List<object>();

        int No = 0;
        for (; No < maximum; No++)
        {
            if (this.MoveNext() == false)
                break;

            list.Add(this.CurrentItem);
        }

        return new SequenceCursor<object>(list);
    }

    public virtual object GetItemAt(int index)
    {
        if (Items != null)
        {
            return Items[index];
        }
        // Only list-backed sources support indexed access.
        throw new NotImplementedException();
    }
}
