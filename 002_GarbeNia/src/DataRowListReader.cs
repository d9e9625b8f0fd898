/*
 * Exposes a collection of DataRows to the accessor iterator and reads column values by name or
 * index with ColumnValueAccessor. The IList constructor gives a counted, indexable reader that
 * SequenceReader walks by index. The IEnumerable constructor stores an enumerator, which
 * SequenceReader.MoveNext then prefers, and it sets neither TotalCount nor HasItems.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Data;
using GarbeNia;
using GarbeNia.Internal;

internal class DataRowListReader : SequenceReader<DataRow>
{
	public IEnumerable<DataRow> Rows;

	public DataRowListReader(IList<DataRow> rows)
	{
		Rows = rows;
		SourceObject = rows;
		List = rows;
		IsStreaming = false;
		TotalCount = rows.Count;
		HasItems = rows.Count > 0;
	}

	public DataRowListReader(IEnumerable<DataRow> rows)
	{
		Rows = rows;
		SourceObject = rows;
		Enumerable = rows;
		IsStreaming = true;
		Enumerator = rows.GetEnumerator ();
	}

	public override object GetValue(Accessor accessor)
	{
		// A read-only EmptyAccessor returns the position; every other accessor reads from the
		// current DataRow.
		int providerFlag;
		if (accessor.IsReadOnly) {
			providerFlag = 0;
		} else {
			providerFlag = 1;
		}
		if (providerFlag == 0) {
			int emptyFlag;
			if (accessor is EmptyAccessor) {
				emptyFlag = 0;
			} else {
				emptyFlag = 1;
			}
			if (emptyFlag == 0) {
				return CurrentIndex;
			}
		}
		return accessor.GetValue (currentItem);
	}

	public override Accessor CreateAccessor(string name)
	{
		return CreateIndexAccessor (name);
	}

	public override Accessor CreateIndexAccessor(int index)
	{
		return new ColumnValueAccessor (index);
	}

	public override Accessor CreateAccessor(MemberAccessor name)
	{
		return CreateIndexAccessor (name.ToString ());
	}

	public override Accessor CreateIndexAccessor(string name)
	{
		return new ColumnValueAccessor (name);
	}
}
