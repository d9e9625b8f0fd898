/*
 * Copies the table's rows into List at construction and takes the row count at the same moment, so
 * rows added to the table later are not walked. ToDataReader exposes this reader as a
 * DataRowReader over the given schema.
 */
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Linq;
using System.Data;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Wraps a DataTable as a row list. Enumerator stays null, so MoveNext, MoveLast and MoveAt work
/// by index on the list.
/// </summary>
internal class DataTableReader : SequenceReader<DataRow>
{
	internal DataTable Table;

	public DataTableReader(System.Data.DataTable dataTable)
	{
		SourceObject = dataTable;
		Table = dataTable;
		List = System.Linq.Enumerable.ToList (CoreExtensions.AsEnumerableCore (dataTable));
		IsStreaming = false;
		TotalCount = dataTable.Rows.Count;
	}

	public override Accessor CreateAccessor(string name)
	{
		return CreateIndexAccessor (name);
	}

	public override Accessor CreateIndexAccessor(int index)
	{
		return new ColumnValueAccessor (index);
	}

	public override Accessor CreateIndexAccessor(string name)
	{
		return new ColumnValueAccessor (name);
	}

	public override Accessor CreateAccessor(MemberAccessor name)
	{
		return CreateIndexAccessor (name.ToString ());
	}

	public override IDataReader ToDataReader(IEnumerable<Accessor> schema, CancellationToken cancellationToken)
	{
		var reader = new DataRowReader (this, schema.ToList ());
		// Stored for MoveNext, which throws once it is cancelled.
		CancelToken = cancellationToken;
		return reader;
	}

	public override object GetItemAt(int index)
	{
		// Indexes the live table rather than the List copy, so the result can differ from the
		// walked rows after the table changes.
		return Table.Rows [index];
	}

	public override object GetValue(Accessor accessor)
	{
		if (accessor.IsReadOnly) {
			if (accessor is EmptyAccessor) {
				return CurrentIndex;
			}
		}
		return accessor.GetValue (currentItem);
	}
}
