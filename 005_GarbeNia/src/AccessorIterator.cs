/*
 * Wraps a data source in a forward-only cursor that reads and writes row members through IAccessor
 * objects. Create picks a cursor class from the source's runtime type; this class handles an
 * IList, with the count known up front and items walked through the list's enumerator. MoveNext
 * updates CurrentItem and PositionValue, which GetValue, GetValueType and SetValue read, and
 * GetValueType may load the first row early so that the next MoveNext returns it without
 * advancing. ToDataReader builds a data reader over this cursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Reflection;
using GarbeNia;

internal class AccessorIterator : AccessorIteratorBase, IDisposable
{
    internal object CurrentItem;
    internal IEnumerator Enumerator;

    internal bool AnyItems;
    internal bool StreamMode;

    internal int CountValue = -1;
    /// <summary>
    /// Starts at -1 before the first row; the first successful MoveNext makes it 0.
    /// </summary>
    internal int PositionValue = -1;

    /// <summary>
    /// Set when GetValueType has already moved to the first row; the next MoveNext consumes the
    /// flag instead of moving.
    /// </summary>
    internal bool PendingFirst;

    internal object SourceObject;
    internal IList ItemList = null;
    public CancellationToken CancelToken;
    
    /// <summary>
    /// Checks run top to bottom, so order decides the cursor: a DataTable or a collection of
    /// DataRow is caught before the general IList check, and a List&lt;object&gt; comes to this
    /// class as an IList rather than going to RowCursor. A source of no listed type throws.
    /// </summary>
    public static AccessorIteratorBase Create(object source)
    {
        if (source is System.Data.DataTable) return new DataTableCursor((System.Data.DataTable)source);
        if (source is IList<System.Data.DataRow>) return new DataRowCursor((IList<System.Data.DataRow>)source);
        if (source is IEnumerable<System.Data.DataRow>) return new DataRowCursor((IEnumerable<System.Data.DataRow>)source);
        if (source is IList) return new AccessorIterator((IList)source); 
        if (source is IEnumerable<object>) return new RowCursor<object>((IEnumerable<object>)source);
        if (source is IDataReader) return new DataReaderWrapper((IDataReader)source);
        if (source is IEnumerator<object>) return new RowCursor<object>((IEnumerator<object>)source); 

        throw new Exception("Unsupported Source");
    }

    public static AccessorIteratorBase FromDataRows(List<System.Data.DataRow> source)
    {
        return new DataRowCursor(source);
    }

    public static AccessorIteratorBase FromList<T>(IList<T> source)
        where T : class
    {
        return new RowCursor<T>(source);
    }

    public static AccessorIteratorBase FromEnumerable<T>(IEnumerable<T> source)
        where T : class
    {
        return new RowCursor<T>(source);
    }

    public static AccessorIteratorBase FromDataTable(DataTable source)
    {
        return new DataTableCursor(source);
    }
    
    public virtual IAccessor ForPath(string accessor)
    {
        return new MemberAccessor(accessor);
    }

    public virtual IAccessor ForMembers(params MemberInfo[] accessor)
    {
        return new MemberAccessor(accessor);
    }

    public virtual IAccessor AsAccessor(MemberAccessor accessor)
    {
        return accessor;
    }

    /// <summary>
    /// Builds an indexer path such as [2] or [Name] for MemberAccessor to resolve.
    /// </summary>
    public virtual IAccessor IndexedPath(int ordinal)
    {
        return new MemberAccessor("[" + ordinal + "]");
    }

    public virtual IAccessor IndexedPath(string ordinal)
    {
        return new MemberAccessor("[" + ordinal + "]");
    }

    #region Base 

    public virtual object GetValue(IAccessor accessor)
    {
        // Answered from the cursor itself, so it works even when no row is loaded.
        if (accessor.IsPosition && accessor is EmptyAccessor)
        {
            return this.PositionValue;
        }

        if (this.CurrentItem != null)
        {
            if (accessor.IsStringDataType)
            {
                object value = accessor.GetValue(this.CurrentItem);

                if (value != null && value != DBNull.Value)
                {
                    if (accessor.TruncateLength > 0)
                    {
                        string stringValue = value.ToString();
                        return stringValue.Substring(0, Math.Min(stringValue.Length, accessor.TruncateLength));
                    }
                }

                return value;
            }
            else
            {
                return accessor.GetValue(this.CurrentItem);
            }
        }
        else
        {
            throw new Exception("The item at position " + this.Position + " is null. The DataSource cannot contains null DataRow/Entity (AccessorIterator.GetValue)." + ExceptionMessage.ContactUsForMoreInformation());
        }
    }

    public virtual Type GetValueType(IAccessor accessor)
    {
        if (accessor.IsPosition && accessor is EmptyAccessor)
        {
            return typeof(int);
        }

        // Peeks at the first row when none is loaded; PendingFirst then makes the following
        // MoveNext return true for this same row, so the caller still sees position 0. On an empty
        // list CurrentItem stays null and the method throws.
        if (this.CurrentItem == null)
        {
            MoveNext();
            this.PendingFirst = true;
        }
        
        if (this.CurrentItem != null)
        {
            // The type comes from the member value; a null value carries no type, so object is
            // returned for it.
            var value = accessor.GetValue(this.CurrentItem);
            return value == null || value == DBNull.Value ? typeof(object) : value.GetType();
        }
        else
        {
            throw new Exception("The item at position " + this.Position + " is null. The DataSource cannot contains null DataRow/Entity (AccessorIterator.GetValueType)." + ExceptionMessage.ContactUsForMoreInformation());
        }
    }

    public virtual void SetValue(IAccessor accessor, object value)
    {
        if (this.CurrentItem != null)
        {
            accessor.SetValue(this.CurrentItem, value);
        }
        else
        {
            throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
        }
    }

    public virtual void SetValue(int position, IAccessor accessor, object value)
    {
        // Reads by index from ItemList, independent of the cursor position; ItemList is set only
        // by the IList constructor.
        object row = ItemList[position];
            
        if (row != null)
        {
            accessor.SetValue(row, value);
        }
        else
        {
            throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
        }
    }
    #endregion

    internal AccessorIterator()
    {
    }

    public AccessorIterator(IList source)
    {
        this.SourceObject = source;

        this.StreamMode = false;
        this.CountValue = source.Count;
        this.ItemList = source;
        this.AnyItems = source.Count > 0;
        this.Enumerator = source.GetEnumerator();
    }

    #region IAccessorIterator

    public virtual object Source
    {
        get
        {
            return this.SourceObject;
        }
    }

    public virtual IDataReader ToDataReader()
    {
        throw new Exception("ToDataReader require accessors. " + ExceptionMessage.GeneralException);
    }

    public virtual IDataReader ToDataReader(IEnumerable<IAccessor> accessors, System.Threading.CancellationToken cancellationToken)
    {
        this.CancelToken = cancellationToken;
        return new AccessorDataReaderBase(this, accessors);
    }

    /// <summary>
    /// convertValues selects SpatialDataReader, which rewrites geometry and SqlBytes values;
    /// otherwise the plain AccessorDataReaderBase is used.
    /// </summary>
    public virtual IDataReader ToDataReader(IEnumerable<IAccessor> accessors, bool convertValues, System.Threading.CancellationToken cancellationToken)
    {
        this.CancelToken = cancellationToken;

        if (!convertValues)
        {
            return new AccessorDataReaderBase(this, accessors);
        }
        else
        {
            return new SpatialDataReader(this, accessors);
        }
    }

    public virtual bool MoveNext()
    {
        // Returns the peeked row once without touching the enumerator; a null CurrentItem means
        // the peek found nothing.
        if (this.PendingFirst)
        {
            this.PendingFirst = false;
            return this.CurrentItem != null;
        }
        else
        {
            bool result = Enumerator.MoveNext();

            // At the end of the list CurrentItem and PositionValue keep their last values: with
            // three items the positions run 0, 1, 2, and the fourth call returns false with
            // PositionValue still 2.
            if (result == true)
            {
                this.CurrentItem = Enumerator.Current;
                this.PositionValue++;
            }

            // Checked after each advance, so a cancelled token throws OperationCanceledException
            // even when a row was just read.
            if (this.CancelToken.IsCancellationRequested)
            {
                this.CancelToken.ThrowIfCancellationRequested();
            }

            return result;
        }
    }

    public virtual bool MoveLast()
    {
        throw new Exception("MoveLast is unsupported. " + ExceptionMessage.GeneralException);
    }

    public virtual bool MoveAt(int offset)
    {
        throw new Exception("MoveAt is unsupported. " + ExceptionMessage.GeneralException);
    }

    public virtual void Dispose()
    {
        
    }

    public virtual bool IsStreaming
    {
        get
        {
            return StreamMode;
        }
    }

    public virtual bool HasElements
    {
        get
        {
            // Only a streaming cursor with an unknown count refuses; this class sets StreamMode to
            // false, so it answers from AnyItems.
            if (this.StreamMode && this.CountValue == -1)
            {
                throw new Exception("HasElement is unsupported in streaming iterator. " + ExceptionMessage.GeneralException);
            }

            return AnyItems;
        }
    }

    public virtual int Count
    {
        get
        {
            return this.CountValue;
        }
    }

    public virtual int Position
    {
        get
        {
            return this.PositionValue;
        }
        set
        {
            // MoveAt throws in this class, so setting the position always fails here.
            this.MoveAt(value);
        }
    }

    /// <summary>
    /// Consumes up to numberOfRows further rows into a new RowCursor, leaving this cursor advanced;
    /// Take(0) reads nothing and a short source yields fewer rows.
    /// </summary>
    public virtual AccessorIteratorBase Take(int numberOfRows)
    {
        int index = default(int);

        List<object> rows = new List<object>();

        while (index < numberOfRows && this.MoveNext() == true)
        {
            rows.Add(this.CurrentItem);
            index ++;
        }

        return new RowCursor<object>(rows);
    }

    /// <summary>
    /// Indexes the list directly, so the cursor does not move.
    /// </summary>
    public virtual object GetItemAt(int ordinal)
    {
        if (this.ItemList != null)
        {
            return this.ItemList[ordinal];
        }
        else
        {
            throw new NotImplementedException();
        }
    }

    #endregion
}
