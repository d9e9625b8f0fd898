using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

internal partial class DataSourceBase : IDataSource, IDisposable
{
    internal object CurrentItem;
    internal IEnumerator Enumerator;
    internal bool HasElements;
    internal bool IsStreamed;
    internal object SourceObject;
    internal IList ItemList;
    internal bool MovePending;
    /// <summary>
    /// -1 means the count is unknown, as it is for a streamed enumerable or a reader that reports
    /// no affected rows.
    /// </summary>
    internal int ItemCount = -1;
    /// <summary>
    /// -1 means the cursor sits before the first item, so the first successful MoveNext sets it to
    /// 0.
    /// </summary>
    internal int CurrentPosition = -1;

    #region FromObject
    /// <summary>
    /// Creates the data source matching the type of the items.
    /// </summary>
    /// <param name="items">The items to set as a data source</param>
    /// <returns>The created data source</returns>
    public static IDataSource FromObject(object items)
    {
        var dataTable = items as DataTable;
        if (dataTable != null)
        {
            return new DataTableSource(dataTable);
        }

        // The IList<DataRow> check must come before the IEnumerable<DataRow> check, so that lists
        // get the indexed, non-streamed row source.
        var dataRowList = items as IList<DataRow>;
        if (dataRowList != null)
        {
            return new DataRowSource(dataRowList);
        }

        var dataRows = items as IEnumerable<DataRow>;
        if (dataRows != null)
        {
            return new DataRowSource(dataRows);
        }

        // A non-generic IList is checked before IEnumerable<object>, so reference-typed lists are
        // wrapped as indexed instead of streamed.
        if (items is IList)
        {
            return new DataSourceBase((IList)items);
        }

        if (items is IEnumerable<object>)
        {
            return new TypedDataSource<object>((IEnumerable<object>)items);
        }

        if (items is IDataReader)
        {
            return new DataReaderSource((IDataReader)items);
        }

        // Anything matching none of the checks above is rejected, including null.
        throw new Exception("Unsupported Source");
    }
    #endregion

    public static IDataSource FromDataRowList(List<DataRow> items)
    {
        return new DataRowSource((IList<DataRow>)items);
    }

    public static IDataSource FromTypedList<T>(IList<T> items) where T : class
    {
        return new TypedDataSource<T>(items);
    }

    public static IDataSource FromTypedEnumerable<T>(IEnumerable<T> items) where T : class
    {
        return new TypedDataSource<T>(items);
    }

    public static IDataSource FromDataTable(DataTable items)
    {
        return new DataTableSource(items);
    }

    internal DataSourceBase()
    {
    }

    #region Constructor
    /// <summary>
    /// Creates a new instance of the DataSourceBase class.
    /// </summary>
    /// <param name="items">The items to set as a data source</param>
    public DataSourceBase(IList items)
    {
        this.SourceObject = items;
        this.ItemList = items;
        this.IsStreamed = false;
        // The count is taken once here, so items added to the list later are not reflected in
        // Count or HasElement.
        this.HasElements = items.Count > 0;
        this.ItemCount = items.Count;
        this.Enumerator = items.GetEnumerator();
    }
    #endregion

    #region Source
    /// <summary>
    /// Gets the source
    /// </summary>
    public virtual object Source
    {
        get
        {
            return this.SourceObject;
        }
    }
    #endregion
    
    #region MoveNext
    /// <summary>
    /// Move to the next element
    /// </summary>
    /// <returns>Return true if the MoveNext operation is successful</returns>
    public virtual bool MoveNext()
    {
        // This call prevent double MoveNext when called from GetValueType and from the entities enumerator
        if (MovePending)
        {
            MovePending = false;
            // The item was already fetched ahead by GetValueType, so it is reported without
            // advancing; the result reflects whether that read found an item.
            return CurrentItem != null;
        }

        bool result = Enumerator.MoveNext();

        // On a failed read, CurrentItem keeps the last item and the position stays put.
        if (result)
        {
            CurrentItem = Enumerator.Current;
            CurrentPosition++;
        }

        return result;
    }
    #endregion

    #region MoveLast
    /// <summary>
    /// Move to the last element
    /// </summary>
    /// <returns>Return true if the MoveLast operation is successful</returns>
    public virtual bool MoveLast()
    {
        throw new Exception("MoveLast is unsupported. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
    }
    #endregion

    #region MoveAt
    /// <summary>
    /// Move to the element at the specified position
    /// </summary>
    /// <returns>Return true if the MoveAt operation is successful</returns>
    public virtual bool MoveAt(int position)
    {
        throw new Exception("MoveAt is unsupported. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
    }
    #endregion

    #region Dispose
    /// <summary>
    /// Dispose the data source
    /// </summary>
    public virtual void Dispose()
    {
    }
    #endregion

    #region IsStreaming
    /// <summary>
    /// Gets if the source is a streaming data source.
    /// </summary>
    public virtual bool IsStreaming
    {
        get
        {
            return this.IsStreamed;
        }
    }
    #endregion
    
    #region HasElement
    /// <summary>
    /// Gets if the source has elements.
    /// </summary>
    public virtual bool HasElement
    {
        get
        {
            if (IsStreamed)
            {
                // A streamed source can answer only when its count was set; without a count,
                // emptiness cannot be known without consuming the stream.
                if (ItemCount != -1)
                {
                    return HasElements;
                }
                else
                {
                    throw new Exception("HasElement is unsupported in streaming iterator. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
                }
            }
            else
            {
                return HasElements;
            }
        }
    }
    #endregion

    #region Count
    /// <summary>
    /// Gets the element count in the source.
    /// </summary>
    public virtual int Count
    {
        get
        {
            return this.ItemCount;
        }
    }
    #endregion
    
    #region Position
    /// <summary>
    /// Gets the position in the source
    /// </summary>
    public virtual int Position
    {
        get
        {
            return this.CurrentPosition;
        }
        set
        {
            // Setting the position is delegated to MoveAt, which this base class rejects.
            MoveAt(value);
        }
    }
    #endregion
    
    #region GetNextBatch
    /// <summary>
    /// Return the next data source batch. The current position must have not been reached. 
    /// </summary>
    /// <param name="batchSize">The size of the batch</param>
    /// <returns>The next batch</returns>
    public virtual IDataSource GetNextBatch(int batchSize)
    {
        // The batch is copied into a new list, so its positions start at 0 no matter how far this
        // cursor has already moved.
        List<object> returnObjects = new List<object>();

        for (int i = 0; i < batchSize; i++)
        {
            if (MoveNext())
            {
                returnObjects.Add(CurrentItem);
            }
            else
            {
                // A short or empty batch is returned once the source runs out; the caller sees
                // Count 0 rather than null.
                break;
            }
        }

        // The enumerable constructor is used, so the batch is streamed and has an ItemCount of -1
        // even though its items sit in memory.
        return new TypedDataSource<object>(returnObjects);
    }
    #endregion
    
    #region GetElementAt
    /// <summary>
    /// Gets the element at the specified ordinal position
    /// </summary>
    /// <param name="ordinal">The ordinal in the source</param>
    /// <returns>The element at the ordinal position</returns>
    public virtual object GetElementAt(int ordinal)
    {
        if (ItemList != null)
        {
            return ItemList[ordinal];
        }
        else
        {
            throw new NotSupportedException();
        }
    }
    #endregion
}
