using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Data source over a typed list or sequence.
/// </summary>
internal class TypedDataSource<T> : DataSourceBase, ITypedSource<T>, IDataSource, IDisposable
{
    internal IEnumerator<T> TypedEnumerator;
    internal IEnumerable<T> TypedEnumerable;
    internal IList<T> TypedList;

    internal TypedDataSource()
    { }

    #region Constructor
    /// <summary>
    /// Creates a new instance of the TypedDataSource class.
    /// </summary>
    /// <param name="items">The items to set as a data source</param>
    public TypedDataSource(IList<T> items)
    {
        this.SourceObject = items;
        this.TypedList = items;
        this.IsStreamed = false;
        this.HasElements = items.Count > 0;
        this.ItemCount = items.Count;
    }
    #endregion

    /// <summary>
    /// Creates a new instance of the TypedDataSource class.
    /// </summary>
    /// <param name="items">The items to set as a data source</param>
    public TypedDataSource(IEnumerable<T> items)
    {
        // No count is set for an enumerable, so ItemCount stays -1 and HasElement throws on this
        // source.
        this.SourceObject = items;
        this.IsStreamed = true;
        this.TypedEnumerator = items.GetEnumerator();
    }

    /// <summary>
    /// Set a new value of the accessor
    /// </summary>
    /// <param name="position">The position of the item</param>
    /// <param name="accessor">The accessor</param>
    /// <param name="value">The value to be set</param>
    public new virtual void SetValue(int position, IAccessor accessor, object value)
    {
        // This works only for sources built from a list; the enumerable constructor leaves
        // TypedList null.
        var t = TypedList[position];
        accessor.SetValue(t, value);
    }

    /// <summary>
    /// Move to the next element
    /// </summary>
    /// <returns>Return true if the MoveNext operation is successful</returns>
    public override bool MoveNext()
    {
        if (MovePending)
        {
            MovePending = false;
            return CurrentItem != null;
        }

        // The enumerator takes precedence over the list whenever both are set, as DataTableSource
        // does.
        if (TypedEnumerator != null)
        {
            bool result = TypedEnumerator.MoveNext();

            if (result)
            {
                CurrentItem = TypedEnumerator.Current;
                CurrentPosition++;
            }

            return result;
        }

        // The list is walked by index; for example, with ItemCount 3 the positions 0, 1 and 2 are
        // visited and the fourth call returns false.
        if (CurrentPosition + 1 < ItemCount)
        {
            CurrentPosition++;
            CurrentItem = TypedList[CurrentPosition];
            return true;
        }

        return false;
    }

    /// <summary>
    /// Move to the previous element
    /// </summary>
    /// <returns>Return true if the MoveLast operation is successful</returns>
    public override bool MoveLast()
    {
        if (TypedEnumerator != null)
        {
            throw new Exception("MoveLast require a not null enumerator. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
        }
        else
        {
            // Stepping back from position 0 or from before the start fails and leaves the cursor
            // where it is.
            if (CurrentPosition <= 0)
            {
                return false;
            }

            CurrentPosition--;
            CurrentItem = TypedList[CurrentPosition];
            return true;
        }
    }

    /// <summary>
    /// Move to the element at the specified position
    /// </summary>
    /// <returns>Return true if the MoveAt operation is successful</returns>
    public override bool MoveAt(int position)
    {
        if (TypedEnumerator != null)
        {
            throw new Exception("MoveAt require a not null enumerator. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
        }
        else
        {
            // Positions outside 0 to ItemCount-1 return false without moving the cursor.
            if (position < 0 || position >= ItemCount)
            {
                return false;
            }

            this.CurrentPosition = position;
            CurrentItem = TypedList[CurrentPosition];
            return true;
        }
    }

    /// <summary>
    /// Dispose the data source
    /// </summary>
    public override void Dispose()
    {
        var tempIEnumerator = this.TypedEnumerator;

        if (tempIEnumerator != null)
        {
            tempIEnumerator.Dispose();
        }

        // The fields are cleared after disposal, so any later MoveNext or SetValue by position
        // will fail.
        this.TypedEnumerator = null;
        this.TypedList = null;    
    }
}
