/*
 * Generic cursor that walks items from a list, with a known count and indexed moves in both
 * directions, or from an enumerator, forward only. MoveNext uses the enumerator when one is set
 * and otherwise steps through the list, updating PositionValue and CurrentItem together. MoveLast
 * and MoveAt work only on the list. Dispose releases the enumerator and drops both sources.
 */
using System;
using System.Collections.Generic;
using GarbeNia;

internal class RowCursor<T> : AccessorIterator, IRowSource<T>, AccessorIteratorBase, IDisposable
{
    internal IEnumerator<T> enumerator;
    internal IEnumerable<T> enumerable;
    internal IList<T> list;

    #region Constructor

    /// <summary>
    /// Lets derived cursors assign their own sources.
    /// </summary>
    internal RowCursor()
    {
    }

    public RowCursor(IList<T> list)
    {
        this.SourceObject = list;
        this.CountValue = list.Count;
        this.list = list;
        this.AnyItems = list.Count > 0;
        this.StreamMode = false;
    }

    public RowCursor(IEnumerable<T> enumerable)
    {
        this.SourceObject = enumerable;
        this.enumerator = enumerable.GetEnumerator();
        this.StreamMode = true;
    }

    /// <summary>
    /// The cursor keeps the caller's enumerator and disposes it in Dispose.
    /// </summary>
    public RowCursor(IEnumerator<T> enumerator)
    {
        this.SourceObject = enumerator;
        this.enumerator = enumerator;
        this.StreamMode = true;
    }

    #endregion

    #region SetValue

    /// <summary>
    /// Indexes list directly, so it needs a list-backed cursor and a position inside the list.
    /// </summary>
    public virtual void SetValue(int position, IAccessor accessor, object value)
    {
        T item = this.list[position];
        accessor.SetValue(item, value);
    }

    #endregion

    #region Move

    /// <summary>
    /// PendingFirst reports the current item without advancing; after that, cancellation is checked
    /// before each step.
    /// </summary>
    public override bool MoveNext()
    {
        if (this.PendingFirst)
        {
            this.PendingFirst = false;
            return this.CurrentItem != null;
        }

        if (this.CancelToken.IsCancellationRequested)
        {
            this.CancelToken.ThrowIfCancellationRequested();
        }

        if (this.enumerator != null)
        {
            var moved = this.enumerator.MoveNext();
            if (moved)
            {
                this.CurrentItem = this.enumerator.Current;
                this.PositionValue++;
            }
            return moved;
        }

        // List path: with CountValue 3, a call at Position 1 moves to 2 and loads list[2]; the
        // next call returns false and leaves Position at 2.
        if (this.PositionValue + 1 < this.CountValue)
        {
            this.PositionValue++;
            this.CurrentItem = this.list[this.PositionValue];
            return true;
        }

        return false;
    }

    public override bool MoveLast()
    {
        if (this.enumerator != null)
        {
            throw new Exception("MoveLast require a not null enumerator. " + ExceptionMessage.GeneralException);
        }

        // Steps back one item; at Position 0 or below it returns false and keeps the current item.
        if (this.PositionValue > 0)
        {
            this.PositionValue--;
            this.CurrentItem = this.list[this.PositionValue];
            return true;
        }

        return false;
    }

    public override bool MoveAt(int index)
    {
        if (this.enumerator != null)
        {
            throw new Exception("MoveAt require a not null enumerator. " + ExceptionMessage.GeneralException);
        }

        // An index outside 0 to CountValue - 1 returns false and leaves Position and CurrentItem
        // unchanged.
        if (index >= 0 && index < this.CountValue)
        {
            this.PositionValue = index;
            this.CurrentItem = this.list[this.PositionValue];
            return true;
        }

        return false;
    }

    #endregion

    #region Dispose

    /// <summary>
    /// After Dispose both sources are null, so the cursor must not be moved again.
    /// </summary>
    public override void Dispose()
    {
        if (this.enumerator != null)
        {
            this.enumerator.Dispose();
        }
        this.list = null;
        this.enumerator = null;
    }

    #endregion
}
