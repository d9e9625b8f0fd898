using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using GarbeNia;

/// <summary>
/// Represents an IEnumerable to an IDataReader to an accessors.
/// </summary>
internal partial class AccessorIterator : BulkDataReaderFactory, IDisposable
{
    internal object current;
    internal IEnumerator enumerator;
    internal bool isStreaming;
    internal bool hasElements;
    internal bool rewindPending;
    internal object source;

    /// <summary>
    /// -1 means the size is unknown, which only streaming sources leave unset.
    /// </summary>
    internal int knownCount = -1;
    /// <summary>
    /// Starts at -1 so the first successful MoveNext makes it 0.
    /// </summary>
    internal int currentIndex = -1;
    internal IList list;

    public CancellationToken cancellationToken;

    /// <summary>
    /// Gets the source.
    /// </summary>
    /// <value>The source.</value>
    public virtual object Source
    {
        get { return source; }
    }

    /// <summary>
    /// Moves to next.
    /// </summary>
    /// <returns><c>true</c> if there a row[entity] to read otherwise <c>false</c>.</returns>
    public virtual bool MoveNext()
    {
        // Set after GetAccessorType reads ahead to inspect the first row; that row is then handed
        // out again instead of skipping it.
        if (rewindPending)
        {
            rewindPending = false;
            return current != null;
        }

        bool next = enumerator.MoveNext();

        if (next)
        {
            // Move to the next element
            current = enumerator.Current;
            // The index advances only on success, so at the end it stays on the last row.
            currentIndex++;
        }

        // Cancellation is checked on rows 0, 1000, 2000 and so on to keep the check off every row;
        // at the end an unchanged index that is a multiple of 1000 checks again.
        if (currentIndex % 1000 == 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
        
        return next;
    }
    
    /// <summary>
    /// Moves the last or the precedent entity/object
    /// </summary>
    /// <returns>Never returns.</returns>
    /// <exception cref="System.Exception">
    /// </exception>
    public virtual bool MoveLast()
    {
        throw new System.Exception("MoveLast is unsupported. " + ExceptionMessage.GeneralException);
    }

    /// <summary>
    /// Moves the specified index.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <exception cref="System.Exception">
    /// </exception>
    public virtual bool MoveAt(int index)
    {
        throw new System.Exception("MoveAt is unsupported. " + ExceptionMessage.GeneralException);
    }

    /// <summary>
    /// Disposes this instance.
    /// </summary>
    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Gets a value indicating whether this instance is streaming.
    /// </summary>
    /// <value><c>true</c> if this instance is streaming; otherwise, <c>false</c>.</value>
    public virtual bool IsStreaming
    {
        get { return isStreaming; }
    }

    /// <summary>Gets a value indicating whether this instance has elements.</summary>
    /// <value><c>true</c> if this instance has elements; otherwise, <c>false</c>.</value>
    public virtual bool HasElements
    {
        get
        {
            // Streaming sources cannot tell emptiness without consuming a row, so the question is
            // refused unless a count is known.
            if (isStreaming && knownCount == -1)
            {
                throw new System.Exception("HasElement is unsupported in streaming iterator. " + ExceptionMessage.GeneralException);
            }

            return hasElements;
        }
    }

    /// <summary>Gets the count.</summary>
    /// <value>The count.</value>
    public virtual int Count
    {
        // ReSharper disable once ConvertToAutoPropertyWhenPossible
        get { return knownCount; }
    }

    /// <summary>Gets the position of the current element in the enumerator. Not supported by DataReader.</summary>
    /// <value>The position.</value>
    public virtual int Position
    {
        // ReSharper disable once ConvertToAutoPropertyWhenPossible
        get { return currentIndex; }
        // Setting the position always throws here, because MoveAt is not supported.
        set { MoveAt(value); }
    }

    /// <summary>Takes the next elements, up to the specified count.</summary>
    /// <param name="count">The maximum number of elements.</param>
    /// <returns>BulkDataReaderFactory.</returns>
    public virtual BulkDataReaderFactory TakeBatch(int count)
    {
        int i = 0;
        List<object> list = new List<object>();
        while (i < count)
        {
            if (!MoveNext())
            {
                break;
            }

            // The batch holds references to the same objects, so values set through it change the
            // source items.
            list.Add(current);
            i++;
        }

        return new CollectionReader<object>(list);
    }
    
    /// <summary>
    /// Gets the value at the specified position.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <returns>Entity.</returns>
    /// <exception cref="System.NotImplementedException"></exception>
    public virtual object GetListItem(int position)
    {
        if (list != null)
        {
            return list[position];
        }

        throw new System.NotImplementedException();
    }
}
