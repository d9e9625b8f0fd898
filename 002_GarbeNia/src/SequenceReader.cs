/*
 * Walks a list, enumerable or enumerator one item at a time and holds the current item and its
 * position for the accessor iterator. A list gives a counted, index-based reader that can also
 * step back or jump. An enumerable or enumerator gives a forward-only stream with no count.
 * MoveNext prefers the enumerator whenever one is set, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

internal class SequenceReader<T> : AccessorIterator, ISequence<T>, AccessorIteratorBase, IDisposable
{
	internal System.Collections.Generic.IEnumerator<T> Enumerator;
	internal System.Collections.Generic.IEnumerable<T> Enumerable;
	internal System.Collections.Generic.IList<T> List;

	internal SequenceReader ()
	{
	}

	public SequenceReader (System.Collections.Generic.IList<T> source)
	{
		SourceObject = source;
		List = source;
		IsStreaming = false;
		HasItems = source.Count > 0;
		TotalCount = source.Count;
	}

	public SequenceReader (System.Collections.Generic.IEnumerable<T> source)
	{
		SourceObject = source;
		IsStreaming = true;
		Enumerator = source.GetEnumerator ();
	}

	public SequenceReader (System.Collections.Generic.IEnumerator<T> source)
	{
		// The enumerator is used as given, so this reader advances and disposes it rather than
		// starting it afresh.
		SourceObject = source;
		IsStreaming = true;
		Enumerator = source;
	}

	public virtual void SetValue (int position, Accessor accessor, object value)
	{
		// Needs List, which the enumerable and enumerator constructors leave null.
		var item = List [position];
		accessor.SetValue (item, value);
	}

	public override bool MoveNext()
	{
		if (PendingFirstRead) {
			PendingFirstRead = false;
			return currentItem != null;
		}
		if (CancelToken.IsCancellationRequested) {
			CancelToken.ThrowIfCancellationRequested ();
		}
		// Any non-null enumerator wins over the list.
		if (Enumerator != null) {
			bool hasValue = Enumerator.MoveNext ();
			if (hasValue) {
				currentItem = Enumerator.Current;
				CurrentIndex++;
			}
			return hasValue;
		}
		// For TotalCount 3, CurrentIndex 1 moves to 2 and returns true; at 2 it returns false and
		// the position stays.
		if (CurrentIndex + 1 < TotalCount) {
			CurrentIndex++;
			currentItem = List [CurrentIndex];
			return true;
		}
		return false;
	}

	public override bool MoveLast()
	{
		if (Enumerator != null) {
			throw new System.Exception ("MoveLast require a not null enumerator. " + ExceptionMessage.GeneralException);
		}
		// Steps back one item rather than moving to the end; index 0 is the floor.
		if (CurrentIndex > 0) {
			CurrentIndex--;
			currentItem = List [CurrentIndex];
			return true;
		}
		return false;
	}

	public override bool MoveAt(int rowIndex)
	{
		if (Enumerator != null) {
			throw new System.Exception ("MoveAt require a not null enumerator. " + ExceptionMessage.GeneralException);
		}
		if (rowIndex >= 0 && rowIndex < TotalCount) {
			CurrentIndex = rowIndex;
			currentItem = List [CurrentIndex];
			return true;
		}
		return false;
	}

	public override void Dispose()
	{
		Enumerator?.Dispose ();
		Enumerator = null;
		List = null;
	}
}
