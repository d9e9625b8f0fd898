/*
 * Wraps an IDataReader as an accessor iterator so its rows can be read one at a time, split into
 * batches, copied into a DataTable or exposed again as a data reader. The constructor picks
 * counted mode, with CountValue taken from a positive RecordsAffected, or open mode, which reads
 * until Read() fails or MaxRows is reached. That choice decides both the accessor type and the
 * MoveNext path. Batches from Take wrap the same underlying reader, so reading any batch advances
 * the shared reader and batches must be consumed in order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;

internal class DataReaderWrapper : AccessorIterator
{
    public bool IsInitialized;
    public IDataReader DataReader;
    public IDataTableWriter CustomReader;
    /// <summary>
    /// Starts true so the first MoveNext attempts a step; once a step fails it stays false, and
    /// later MoveNext calls return false and Take returns null without touching the reader.
    /// </summary>
    public bool HasCurrentRow = true;
    /// <summary>
    /// -1 means no row limit; Take sets it on an open-mode batch.
    /// </summary>
    public int MaxRows = -1;
    /// <summary>
    /// -1 until the first Take resets it to 0; each Take then adds the full requested count in open
    /// mode, or the trimmed batch size in counted mode.
    /// </summary>
    public int RowsConsumed = -1;

    #region Constructor

    public DataReaderWrapper(IDataReader source)
    {
        this.DataReader = source;
        this.StreamMode = true;

        // A DbDataReader gets its CountValue from RecordsAffected only when HasRows is also true;
        // an exception from either property sets CountValue to -1.
        if (source is DbDataReader)
        {
            try
            {
                if (((DbDataReader)source).HasRows && source.RecordsAffected > 0)
                {
                    this.CountValue = source.RecordsAffected;
                }
            }
            catch (Exception)
            {
                this.CountValue = -1;
            }
        }
        else
        {
            // A null source skips counting entirely; other readers are counted from
            // RecordsAffected alone.
            if (source != null)
            {
                try
                {
                    if (source.RecordsAffected > 0)
                    {
                        this.CountValue = source.RecordsAffected;
                    }
                }
                catch (Exception)
                {
                    this.CountValue = -1;
                }
            }
        }

        // Set once here; when present it answers every non-position GetValue before the accessor
        // types are checked.
        this.CustomReader = source as IDataTableWriter;
    }

    #endregion

    #region GetValue Function

    /// <summary>
    /// Only an EmptyAccessor position accessor returns PositionValue; other position accessors read
    /// from the reader. Non-position accessors go to CustomReader first, then to a
    /// DataReaderColumnAccessor, then read from the reader.
    /// </summary>
    public override object GetValue(IAccessor accessor)
    {
        if (accessor.IsPosition)
        {
            if (accessor is EmptyAccessor)
                return this.PositionValue;
        }
        else
        {
            if (this.CustomReader != null)
                return this.CustomReader.GetValue(accessor);

            if (accessor is DataReaderColumnAccessor)
                return ((DataReaderColumnAccessor)accessor).GetValue(this.DataReader);
        }

        return accessor.GetValue(this.DataReader);
    }

    public object GetValue(int i)
    {
        return this.DataReader.GetValue(i);
    }

    #endregion

    #region CreateAccessor

    public override IAccessor ForPath(string name)
    {
        // Column names are looked up ignoring case already, so the ignore-case prefix is dropped.
        return IndexedPath(PropertyPath.WithoutIgnoreCasePrefix(name));
    }

    /// <summary>
    /// Counted mode yields DataReaderColumnAccessor, otherwise DataColumnAccessor; the name
    /// overload makes the same choice.
    /// </summary>
    public override IAccessor IndexedPath(int i)
    {
        if (this.CountValue != -1)
            return new DataReaderColumnAccessor(i);

        return new DataColumnAccessor(i);
    }

    public override IAccessor AsAccessor(MemberAccessor member)
    {
        return IndexedPath(member.ToString());
    }

    public override IAccessor IndexedPath(string name)
    {
        if (this.CountValue != -1)
            return new DataReaderColumnAccessor(name);

        return new DataColumnAccessor(name);
    }

    #endregion

    #region MoveNext

    /// <summary>
    /// PendingFirst makes the first call report the already-set CurrentItem without reading; every
    /// later call checks cancellation before any read.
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

        if (!this.HasCurrentRow)
        {
            return false;
        }

        if (this.CountValue != -1)
        {
            // In counted mode the result comes from the position, not from Read(). With CountValue
            // 2, the calls return true, true, false. Read() is called only on steps that return
            // true, so the reader does not advance past the last row of the batch.
            this.HasCurrentRow = this.PositionValue < this.CountValue - 1;
            this.PositionValue++;
            if (this.HasCurrentRow)
            {
                this.DataReader.Read();
            }
            return this.HasCurrentRow;
        }

        // Open mode: with MaxRows 3, a read happens only while Position is 1 or less, and Position
        // advances only when Read() returns true, so from Position -1 at most three rows are read.
        if (this.MaxRows == -1 || this.PositionValue < this.MaxRows - 1)
        {
            this.HasCurrentRow = this.DataReader.Read();
            if (this.HasCurrentRow)
            {
                this.PositionValue++;
            }
            return this.HasCurrentRow;
        }

        // Reaching the limit clears HasCurrentRow, so the wrapper stays finished even if the
        // reader has more rows.
        this.HasCurrentRow = false;
        return this.HasCurrentRow;
    }

    public override AccessorIteratorBase Take(int count)
    {
        if (!this.HasCurrentRow)
        {
            return null;
        }

        if (this.RowsConsumed == -1)
        {
            this.RowsConsumed = 0;
        }

        // Open mode: the batch is a new wrapper limited by MaxRows; this wrapper's Position does
        // not move, and RowsConsumed grows by the requested count even if fewer rows remain.
        if (this.CountValue == -1)
        {
            var reader = new DataReaderWrapper(this.DataReader);
            reader.MaxRows = count;
            this.RowsConsumed += count;
            return reader;
        }

        var remaining = this.CountValue - this.RowsConsumed;
        // With a count, the last batch is trimmed. For example, count 10 with 7 rows remaining
        // gives a batch of 7. Position moves to the last row taken, so a caller that takes while
        // Position is below Count - 1 stops after the last batch.
        var taken = Math.Min(count, remaining);
        // The batch gets CountValue taken, so its accessors and MoveNext run in counted mode over
        // the shared reader.
        var batch = new DataReaderWrapper(this.DataReader);
        batch.CountValue = taken;
        this.RowsConsumed += taken;
        this.PositionValue += taken;
        return batch;
    }

    /// <summary>
    /// Rows are taken through MoveNext, so counted and MaxRows limits apply; a batch size of zero
    /// or less gives the columns with no rows, and the result is a list-backed DataRowCursor.
    /// </summary>
    public DataRowCursor ToDataRowList(int bulkCopyBatchSize)
    {
        var dt = new DataTable();

        foreach (DataRow row in this.DataReader.GetSchemaTable_Core().Rows)
        {
            var dc = new DataColumn();
            dc.ColumnName = row["ColumnName"].ToString();
            // Type.GetType on the schema DataType name. If that returns null, the column is left
            // untyped (object).
            dc.DataType = Type.GetType(row["DataType"].ToString()) ?? typeof(object);
            dt.Columns.Add(dc);
        }

        var j = 0;
        while (j < bulkCopyBatchSize)
        {
            if (!MoveNext())
            {
                break;
            }

            // Each row copies all FieldCount values of the reader's current record into a new
            // array.
            var row = new object[this.DataReader.FieldCount];
            this.DataReader.GetValues(row);
            dt.Rows.Add(row);
            j++;
        }

        return new DataRowCursor(dt.AsEnumerableCore().ToList());
    }

    /// <summary>
    /// The token is stored here, where MoveNext checks it, so cancelling it makes a later MoveNext
    /// throw OperationCanceledException.
    /// </summary>
    public override IDataReader ToDataReader(IEnumerable<IAccessor> accessors, CancellationToken cancellationToken)
    {
        var tableImpl = new AccessorDataReader(this, accessors.ToList());
        CancelToken = cancellationToken;

        return tableImpl;
    }

    #endregion

    #region SetValue

    /// <summary>
    /// A writer reader stores the value at the current PositionValue; otherwise it is set on
    /// CurrentItem, and with neither an exception is thrown.
    /// </summary>
    public override void SetValue(IAccessor accessor, object value)
    {
        var writer = this.DataReader as IDataTableWriter;
        if (writer != null)
        {
            writer.SetValue(this.PositionValue, accessor, value);
            return;
        }

        if (this.CurrentItem != null)
        {
            accessor.SetValue(this.CurrentItem, value);
            return;
        }

        throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
    }

    /// <summary>
    /// Same order by explicit position, using ItemList[position] when the reader is not a writer.
    /// </summary>
    public override void SetValue(int position, IAccessor accessor, object value)
    {
        var writer = this.DataReader as IDataTableWriter;
        if (writer != null)
        {
            writer.SetValue(position, accessor, value);
            return;
        }

        var item = this.ItemList[position];
        if (item != null)
        {
            accessor.SetValue(item, value);
            return;
        }

        throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
    }

    public override object GetItemAt(int propertyPosition)
    {
        var writer = this.DataReader as IDataTableWriter;
        if (writer != null)
            return writer.GetItemAt(propertyPosition);

        return base.GetItemAt(propertyPosition);
    }

    #endregion
}
