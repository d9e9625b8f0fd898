/*
 * Lets the shared iterator walk a list, a sequence or an enumerator. A list gives a known count
 * and indexed moves: forward, back one step, or to a given position. A sequence or enumerator is
 * read forward only through enumerator2, and indexed moves refuse to run while it is set. MoveNext
 * checks the cancellation token every 1000 positions, and Dispose releases the enumerator.
 */
using System;
using System.Collections.Generic;
using GarbeNia;

internal class CollectionReader<T> : AccessorIterator, ICollectionReader<T>, BulkDataReaderFactory, IDisposable
{
    /// <summary>
    /// A non-null enumerator2 selects the streaming path in MoveNext and makes MoveLast and MoveAt
    /// throw.
    /// </summary>
    internal IEnumerator<T> enumerator2;
    internal IEnumerable<T> enumerable;
    internal IList<T> list2;

    /// <summary>
    /// Leaves every field unset so that derived readers can choose list or streaming mode
    /// themselves.
    /// </summary>
    internal CollectionReader()
    {
    }

    public CollectionReader(IList<T> item)
    {
        source = item;
        list2 = item;
        isStreaming = false;

        // knownCount bounds the list path of MoveNext and the range that MoveAt accepts.
        knownCount = item.Count;
        hasElements = item.Count > 0;
    }

    public CollectionReader(IEnumerable<T> item)
    {
        source = item;

        isStreaming = true;
        enumerator2 = item.GetEnumerator();
    }

    public CollectionReader(IEnumerator<T> item)
    {
        source = item;

        isStreaming = true;
        enumerator2 = item;
    }

    public virtual void SetValue(int position, ValueAccessor accessor, object value)
    {
        var item = list2[position];
        accessor.SetValue(item, value);
    }

    public override bool MoveNext()
    {
        // A pending rewind makes this call report the current item again instead of advancing, and
        // it succeeds only if there is a current item.
        if (rewindPending)
        {
            rewindPending = false;
            return current != null;
        }

        // Cancellation is checked only at multiples of 1000 (0, 1000, 2000, …), which keeps the
        // per-row cost low.
        if (currentIndex % 1000 == 0)
            cancellationToken.ThrowIfCancellationRequested();

        if (enumerator2 != null)
        {
            var moved = enumerator2.MoveNext();

            if (moved)
            {
                current = enumerator2.Current;
                currentIndex++;
            }

            return moved;
        }

        // With knownCount 3, the list path moves through indexes up to 2, and the next call
        // returns false without changing current.
        if (currentIndex + 1 < knownCount)
        {
            currentIndex++;
            current = list2[currentIndex];
            return true;
        }

        return false;
    }

    public override bool MoveLast()
    {
        if (enumerator2 != null)
            throw new Exception("MoveLast require a not null enumerator. " + ExceptionMessage.GeneralException);

        // At index 0 this returns false and leaves the position and current item unchanged.
        if (currentIndex > 0)
        {
            currentIndex--;
            current = list2[currentIndex];
            return true;
        }

        return false;
    }

    public override bool MoveAt(int i)
    {
        if (enumerator2 != null)
            throw new Exception("MoveAt require a not null enumerator. " + ExceptionMessage.GeneralException);

        // An out-of-range index returns false and keeps the current position.
        if (i >= 0 && i < knownCount)
        {
            currentIndex = i;
            current = list2[currentIndex];
            return true;
        }

        return false;
    }

    public override void Dispose()
    {
        if (enumerator2 != null)
            enumerator2.Dispose();

        enumerator2 = null;
        list2 = null;
    }
}
