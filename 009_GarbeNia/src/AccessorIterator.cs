/*
 * Picks a reader for an arbitrary source by type, and lets an `AccessorIterator` walk an `IList`
 * forward one item at a time. The partial class files share `Current` and `CurrentPosition`:
 * `MoveNext` sets them, and the value, type and write methods read the item they point to.
 * `ResetPending` lets one item read ahead be handed out again by the next `MoveNext`. `TakeBatch`
 * consumes the iterator into a separate list reader.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Threading;
using GarbeNia;

/// <summary>
/// Represents the AccessorIterator.
/// </summary>
internal partial class AccessorIterator : DataSource2, IDisposable
{
	internal object Current;
	internal IEnumerator Enumerator;
	internal bool HasItems;
	internal bool ElementsPending;
	internal object SourceObject;
	internal IList Items;
	/// <summary>
	/// Set after an item was read ahead so the next `MoveNext` returns that same item instead of
	/// advancing past it.
	/// </summary>
	internal bool ResetPending;
	public CancellationToken CancellationToken;
	/// <summary>
	/// -1 means the count is unknown; the `IList` constructor sets the real list count.
	/// </summary>
	internal int TotalCount = -1;
	/// <summary>
	/// Starts at -1, so the first successful `MoveNext` gives position 0.
	/// </summary>
	internal int CurrentPosition = -1;

	object DataSource2.Current => Current;

	/// <summary>
	/// Order of the tests matters: a `List&lt;DataRow&gt;` matches the `IList&lt;DataRow&gt;` case
	/// before the general `IList` one, and a list of entities becomes an `AccessorIterator` rather
	/// than an `EnumerableReader`; unmatched sources throw.
	/// </summary>
	public static DataSource2 Wrap(object source)
	{
		if (source is DataTable)
		{
			return new GarbeNia.DataTableReader((DataTable) source);
		}

		if (source is IList<DataRow>)
		{
			return new DataRowListReader((IList<DataRow>) source);
		}

		if (source is IEnumerable<DataRow>)
		{
			return new DataRowListReader((IEnumerable<DataRow>) source);
		}

		if (source is IList)
		{
			return new AccessorIterator((IList) source);
		}

		if (source is IEnumerable<object>)
		{
			return new EnumerableReader<object>((IEnumerable<object>) source);
		}

		if (source is IDataReader)
		{
			return new DataReaderWrapper((IDataReader) source);
		}

		if (source is IEnumerator<object>)
		{
			return new EnumerableReader<object>((IEnumerator<object>) source);
		}

		throw new Exception("Unsupported Source");
	}

	public static DataSource2 FromDataRows(List<DataRow> source)
	{
		return new DataRowListReader(source);
	}

	public static DataSource2 FromList<T>(IList<T> source) where T : class
	{
		return new EnumerableReader<T>(source);
	}

	public static DataSource2 FromEnumerable<T>(IEnumerable<T> source) where T : class
	{
		return new EnumerableReader<T>(source);
	}

	public static DataSource2 FromDataTable(DataTable source)
	{
		return new GarbeNia.DataTableReader(source);
	}

	public virtual Accessor CreateAccessor(string name)
	{
		return new MemberAccessor(name);
	}

	public virtual Accessor CreateAccessor(params MemberInfo[] members)
	{
		return new MemberAccessor(members);
	}

	public virtual Accessor CreateAccessor(MemberAccessor accessor)
	{
		return accessor;
	}

	public virtual Accessor CreateIndexAccessor(int index)
	{
		// For example, index 3 yields the member path "[3]".
		return new MemberAccessor(string.Concat("[", index, "]"));
	}

	public virtual Accessor CreateKeyAccessor(string key)
	{
		return new MemberAccessor("[" + key + "]");
	}

	internal AccessorIterator()
	{
	}
	
	public AccessorIterator(IList source)
	{
		SourceObject = source;
		HasItems = source.Count > 0;
		TotalCount = source.Count;
		Enumerator = source.GetEnumerator();
		ElementsPending = false;
		Items = source;
	}

	public virtual object Source => SourceObject;

	public virtual bool MoveNext()
	{
		// Replays the item read ahead, reporting true only if that read actually loaded an item.
		if (ResetPending)
		{
			ResetPending = false;
			return Current != null;
		}

		var hasNext = Enumerator.MoveNext();
		if (hasNext)
		{
			Current = Enumerator.Current;
			CurrentPosition++;
		}

		// Positions 0, 1000, 2000 and so on run the check; before any item is read, -1 % 1000 is
		// -1 in C#, so no check happens.
		if (CurrentPosition % 1000 == 0)
		{
			CancellationToken.ThrowIfCancellationRequested();
		}
		return hasNext;
	}

	public virtual bool MoveLast()
	{
		throw new Exception("MoveLast is unsupported. " + ExceptionMessage.GeneralException);
	}

	public virtual bool MoveAt(int position)
	{
		throw new Exception("MoveAt is unsupported. " + ExceptionMessage.GeneralException);
	}

	public virtual void Dispose()
	{
	}

	public virtual bool IsStreaming => ElementsPending;

	public virtual bool HasElement
	{
		get
		{
			// The `IList` constructor clears `ElementsPending`, so such an iterator answers with
			// `HasItems`.
			if (ElementsPending && TotalCount == -1)
			{
				throw new Exception("HasElement is unsupported in streaming iterator. " + ExceptionMessage.GeneralException);
			}
			return HasItems;
		}
	}

	public virtual int Count => TotalCount;

	public virtual int Position
	{
		get => CurrentPosition;
		// The setter goes through `MoveAt`, so assigning `Position` throws here.
		set => MoveAt(value);
	}

	/// <summary>
	/// Reads up to length further items; with length 3 and two items left, the batch holds 2 and
	/// the iterator is exhausted.
	/// </summary>
	public virtual DataSource2 TakeBatch(int length)
	{
		List<object> list = new List<object>();
		var i = 0;
		while (i < length)
		{
			if (!MoveNext())
			{
				break;
			}
			list.Add(Current);
			i++;
		}

		return new EnumerableReader<object>(list);
	}

	public virtual object GetItemAt(int position)
	{
		if (Items != null)
		{
			// Random access by index, independent of `Current`; `Items` is set only by the `IList`
			// constructor.
			return Items[position];
		}
		throw new NotSupportedException();
	}
}
