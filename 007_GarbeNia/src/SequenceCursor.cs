using System;
using System.Collections.Generic;
using GarbeNia;

/// <summary>Provides access to an enumerable list as a cursor.</summary>
/// <typeparam name="T">Generic type parameter.</typeparam>
internal class SequenceCursor<T> : AccessorIterator, IRandomCursor<T>, BulkDataWriter, IDisposable
{
    #region Members

    /// <summary>Enumerator used when the source is read forward only.</summary>
    internal IEnumerator<T> Enumerator2;

    /// <summary>Enumerable source.</summary>
    internal IEnumerable<T> Enumerable;

    /// <summary>List source.</summary>
    internal IList<T> List;

    #endregion

    #region Constructors

    internal SequenceCursor()
    {
    }

    /// <summary>Constructor for IList.</summary>
    /// <param name="items">IList items to be used as read-only</param>
    public SequenceCursor(IList<T> items)
    {
        // The list constructor sets a known element count, so MoveNext walks List by index and
        // MoveLast and MoveAt can move freely.
        Source = items;
        List = items;
        IsStreaming = false;
        ElementCount = items.Count;
        HasElements = items.Count > 0;
    }

    /// <summary>Constructor for custom IEnumerable.</summary>
    /// <param name="items">IEnumerable items to be used as read-only</param>
    public SequenceCursor(IEnumerable<T> items)
    {
        // Enumerable and enumerator sources are read forward only; with Enumerator2 set, MoveLast
        // and MoveAt throw.
        Source = items;
        Enumerator2 = items.GetEnumerator();
        IsStreaming = true;
    }

    /// <summary>Constructor for a custom IEnumerator.</summary>
    /// <param name="items">IEnumerator items to be used as read-only</param>
    public SequenceCursor(IEnumerator<T> items)
    {
        Source = items;
        Enumerator2 = items;
        IsStreaming = true;
    }

    #endregion

    #region Methods

    /// <summary>Sets a value for a property/field name.</summary>
    /// <param name="position">Position of the item.</param>
    /// <param name="accessor">Property/field accessor.</param>
    /// <param name="value">Value to set.</param>
    public virtual void SetValue(int position, ColumnValue accessor, object value)
    {
        // Reads List directly, so this only works for a cursor built from a list; for a streaming
        // source List is null.
        T t = List[position];
        accessor.SetValue(t, value);
    }

    /// <summary>
    /// Advances the cursor to the next item in the list.
    /// </summary>
    public override bool MoveNext()
    {
        // A pending current item is returned once without advancing, so the item already read is
        // not skipped.
        if (IsCurrentPending)
        {
            IsCurrentPending = false;
            return CurrentItem != null;
        }

        CancellationToken.ThrowIfCancellationRequested();

        if (Enumerator2 != null)
        {
            bool result = Enumerator2.MoveNext();
            if (result)
            {
                CurrentItem = Enumerator2.Current;
                // Position starts where the base class sets it and counts the items read, so the
                // first item gets the next index.
                Position++;
            }
            return result;
        }
        // With a count of 3 and Position at 1, one more step reaches index 2; at 2 the cursor
        // stops.
        if (Position + 1 < ElementCount)
        {
            Position++;
            CurrentItem = List[Position];
            return true;
        }

        return false;
    }

    /// <summary>Moves the cursor to the previous item.</summary>
    /// <returns>true if there is an item, false otherwise.</returns>
    public override bool MoveLast()
    {
        if (Enumerator2 != null)
        {
            throw new Exception("MoveLast require a not null enumerator. " + ExceptionMessage.GeneralException);
        }

        // Position 0 is the first item, so there is no previous item and the cursor stays put.
        if (Position > 0)
        {
            Position--;
            CurrentItem = List[Position];
            return true;
        }

        return false;
    }

    /// <summary>Moves the cursor at the position requested.</summary>
    /// <param name="i">Position to move the cursor to.</param>
    /// <returns>true if there are items, false if the position is incorrect.</returns>
    public override bool MoveAt(int i)
    {
        if (Enumerator2 != null)
        {
            throw new Exception("MoveAt require a not null enumerator. " + ExceptionMessage.GeneralException);
        }

        if (i >= 0 && i < ElementCount)
        {
            Position = i;
            CurrentItem = List[Position];
            return true;
        }
        return false;
    }

    /// <summary>
    /// Disposes the enumerator and releases the list.
    /// </summary>
    public override void Dispose()
    {
        Enumerator2?.Dispose();
        // Dropping the list and enumerator makes any later move fail instead of reading a released
        // source.
        List = null;
        Enumerator2 = null;
    }

    #endregion
}
