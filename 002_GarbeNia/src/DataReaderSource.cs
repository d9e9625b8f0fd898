/*
 * Streams rows from an IDataReader to the accessor iterator, reading values from the reader's
 * current row. A known row count (TotalCount other than -1, set from a positive RecordsAffected or
 * by TakeBatch) makes MoveNext stop by index, makes TakeBatch size batches from the rows left, and
 * makes the accessor factories return ColumnAccessor. An unknown count gives ColumnValueAccessor
 * and batches capped by MaxRows. Batches from TakeBatch share one reader, so reading any of them
 * advances the others, and they must be read in order. A reader that also implements
 * IBulkValueSource serves GetItemAt, SetValue and reads through writable accessors.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Linq;
using System.Data.Common;
using System.Data;
using GarbeNia;
using GarbeNia.Internal;

internal class DataReaderSource : AccessorIterator
{
	public bool IsOpen;
	public System.Data.IDataReader Reader;
	public IBulkValueSource ObjectAccessor;
	/// <summary>
	/// MoveNext never sets this back to true once it is false, so after the end MoveNext keeps
	/// returning false and TakeBatch keeps returning null.
	/// </summary>
	public bool HasCurrentRow = true;
	/// <summary>
	/// Row cap set only on stream batches; -1 means no cap.
	/// </summary>
	public int MaxRows = -1;
	/// <summary>
	/// Rows handed out by TakeBatch so far; -1 until the first batch.
	/// </summary>
	public int SplitOffset = -1;

	public DataReaderSource (System.Data.IDataReader reader)
	{
		Reader = reader;
		IsStreaming = true;
		int readerKind;
		if (reader is System.Data.Common.DbDataReader) {
			readerKind = 0;
		} else {
			readerKind = 1;
		}
		// A DbDataReader's count is used only when HasRows is true and RecordsAffected is
		// positive, and a property that throws sets -1, the unknown-count marker. A null reader
		// skips the count entirely.
		if (readerKind == 0) {
			try {
				int rowsFlag;
				if ((reader as System.Data.Common.DbDataReader).HasRows) {
					rowsFlag = 0;
				} else {
					rowsFlag = 1;
				}
				if (rowsFlag == 0 && reader.RecordsAffected > 0) {
					TotalCount = reader.RecordsAffected;
				}
			} catch (Exception) {
				TotalCount = -1;
			}
		} else {
			int nullFlag;
			if (reader != null) {
				nullFlag = 0;
			} else {
				nullFlag = 1;
			}
			if (nullFlag == 0) {
				try {
					if (reader.RecordsAffected > 0) {
						TotalCount = reader.RecordsAffected;
					}
				} catch (Exception) {
					TotalCount = -1;
				}
			}
		}
		// Null unless the reader implements IBulkValueSource.
		ObjectAccessor = reader as IBulkValueSource;
	}

	public override object GetValue(Accessor accessor)
	{
		int providerFlag;
		// A read-only EmptyAccessor yields the row position. Writable accessors try the bulk
		// source, then the ColumnAccessor overload, before the general read.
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
		} else {
			int sourceFlag;
			if (ObjectAccessor != null) {
				sourceFlag = 0;
			} else {
				sourceFlag = 1;
			}
			if (sourceFlag == 0) {
				return ObjectAccessor.GetValue (accessor);
			}
			int columnFlag;
			if (accessor is ColumnAccessor) {
				columnFlag = 0;
			} else {
				columnFlag = 1;
			}
			if (columnFlag == 0) {
				return ((ColumnAccessor)accessor).GetValue (Reader);
			}
		}
		return accessor.GetValue (Reader);
	}

	public object GetValue(int i)
	{
		return Reader.GetValue (i);
	}

	public override Accessor CreateAccessor(string name)
	{
		return CreateIndexAccessor (name);
	}

	public override Accessor CreateIndexAccessor(int index)
	{
		Accessor accessor;
		if (TotalCount != -1) {
			accessor = new ColumnAccessor (index);
			return accessor;
		}
		{
			accessor = new ColumnValueAccessor (index);
			return accessor;
		}
	}

	public override Accessor CreateAccessor(MemberAccessor name)
	{
		return CreateIndexAccessor (name.ToString ());
	}

	public override Accessor CreateIndexAccessor(string name)
	{
		Accessor accessor;
		if (TotalCount != -1) {
			accessor = new ColumnAccessor (name);
			return accessor;
		}
		{
			accessor = new ColumnValueAccessor (name);
			return accessor;
		}
	}

	public override bool MoveNext()
	{
		// When PendingFirstRead is set, the first call reports currentItem without calling Read.
		if (PendingFirstRead) {
			PendingFirstRead = false;
			return currentItem != null;
		}
		if (CancelToken.IsCancellationRequested) {
			CancelToken.ThrowIfCancellationRequested ();
		}
		if (!HasCurrentRow) {
			return false;
		}
		// With a known count, the result comes from the index, not from Read; for TotalCount 2,
		// the calls return true, true, then false, and Read runs only on the calls that return
		// true, so the next batch's first row is left to the next batch.
		if (TotalCount != -1) {
			HasCurrentRow = CurrentIndex < TotalCount - 1;
			if (HasCurrentRow) {
				Reader.Read ();
				CurrentIndex++;
			}
			return HasCurrentRow;
		}
		// With MaxRows 3, Read runs only while CurrentIndex is below 2, so a stream batch stops at
		// its cap even if the reader has more rows.
		if (MaxRows == -1 || CurrentIndex < MaxRows - 1) {
			HasCurrentRow = Reader.Read ();
			if (HasCurrentRow) {
				CurrentIndex++;
			}
			return HasCurrentRow;
		}
		HasCurrentRow = false;
		return HasCurrentRow;
	}

	public override AccessorIteratorBase TakeBatch(int rowsCount)
	{
		if (!HasCurrentRow) {
			return null;
		}
		if (SplitOffset == -1) {
			SplitOffset = 0;
		}
		// With no count nothing can be clipped, so SplitOffset grows by the full rowsCount.
		if (TotalCount == -1) {
			int batchSize = rowsCount;
			var streamBatch = new DataReaderSource (Reader);
			streamBatch.MaxRows = batchSize;
			SplitOffset += batchSize;
			return streamBatch;
		}
		// For TotalCount 10, SplitOffset 8 and rowsCount 5, size is 2 and SplitOffset becomes 10.
		// The batch's TotalCount replaces whatever its constructor took from RecordsAffected.
		int remaining = TotalCount - SplitOffset;
		int size = Math.Min (rowsCount, remaining);
		var batch = new DataReaderSource (Reader);
		batch.TotalCount = size;
		SplitOffset += size;
		return batch;
	}

	/// <summary>
	/// Copies up to rowsCount rows into a DataTable. Column types come from the schema DataType,
	/// or from its name through Type.GetType when it holds no Type.
	/// </summary>
	public DataRowListReader ReadRows(int rowsCount)
	{
		System.Data.DataTable schemaTable = new System.Data.DataTable ();
		foreach (DataRow schemaRow in CoreExtensions.GetSchemaTable_Core (Reader).Rows) {
			System.Data.DataColumn column = new DataColumn ();
			column.ColumnName = schemaRow ["ColumnName"].ToString ();
			column.DataType = schemaRow ["DataType"] as Type ?? Type.GetType (schemaRow ["DataType"].ToString ());
			schemaTable.Columns.Add (column);
		}
		// MoveNext may end early, so the table can hold fewer than rowsCount rows.
		for (int rowIndex = 0; rowIndex < rowsCount; rowIndex++) {
			if (!MoveNext ()) {
				break;
			}
			object[] rowValue = new object[Reader.FieldCount];
			Reader.GetValues (rowValue);
			schemaTable.Rows.Add (rowValue);
		}
		// ToList yields a List, so the IList constructor is chosen and TotalCount and HasItems get
		// set.
		return new DataRowListReader (System.Linq.Enumerable.ToList (CoreExtensions.AsEnumerableCore (schemaTable)));
	}

	public override System.Data.IDataReader ToDataReader(IEnumerable<Accessor> schema, CancellationToken cancellationToken)
	{
		var reader = new AccessorDataReader (this, schema.ToList ());
		// MoveNext checks this token before reading.
		CancelToken = cancellationToken;
		return reader;
	}

	public override void SetValue(Accessor accessor, object value)
	{
		// A bulk source takes the write at the current position. Otherwise the write goes to
		// currentItem, and a null currentItem throws.
		var source = Reader as IBulkValueSource;
		int sourceFlag;
		if (source != null) {
			sourceFlag = 0;
		} else {
			sourceFlag = 1;
		}
		if (sourceFlag == 0) {
			source.SetValue (CurrentIndex, accessor, value);
			return;
		}
		int currentFlag;
		if (currentItem != null) {
			currentFlag = 0;
		} else {
			currentFlag = 1;
		}
		if (currentFlag == 0) {
			accessor.SetValue (currentItem, value);
			return;
		}
		throw new Exception ("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
	}

	public override void SetValue(int position, Accessor accessor, object value)
	{
		var source = Reader as IBulkValueSource;
		int sourceFlag;
		if (source != null) {
			sourceFlag = 0;
		} else {
			sourceFlag = 1;
		}
		if (sourceFlag == 0) {
			source.SetValue (position, accessor, value);
			return;
		}
		// Without a bulk source, a null SourceList item throws.
		var item = SourceList [position];
		int itemFlag;
		if (item != null) {
			itemFlag = 0;
		} else {
			itemFlag = 1;
		}
		if (itemFlag == 0) {
			accessor.SetValue (item, value);
			return;
		}
		throw new Exception ("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
	}

	public override object GetItemAt(int index)
	{
		var source = Reader as IBulkValueSource;
		int sourceFlag;
		if (source != null) {
			sourceFlag = 0;
		} else {
			sourceFlag = 1;
		}
		if (sourceFlag == 0) {
			return source.GetItem (index);
		}
		return base.GetItemAt (index);
	}
}
