/*
 * Turns an IDataReader into the shared iterator. A positive RecordsAffected is taken as the row
 * count: it makes MoveNext stop after that many rows and makes ForIndex hand out
 * DataReaderAccessor. Without a count, MoveNext reads until Read returns false or an optional
 * limit is reached, and ForIndex returns DataColumnAccessor. TakeBatch creates child adapters over
 * the same reader, each bounded by a count or limit, so the batches take rows from one shared
 * stream in turn. ReadRowBatch copies rows into a DataTable, and ToDataReader wraps this adapter
 * and records the cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;

internal class DataReaderAdapter : AccessorIterator
{
    public bool isClosed;
    public IDataReader reader;
    /// <summary>
    /// Set only when the reader also implements IDataSource; GetValue then delegates to it.
    /// </summary>
    public IDataSource positionalAccessor;
    /// <summary>
    /// Starts true so the first MoveNext tries to read; once false, MoveNext and TakeBatch stop for
    /// good.
    /// </summary>
    public bool hasRow = true;
    /// <summary>
    /// -1 means no limit; TakeBatch sets it on child adapters when the row count is unknown.
    /// </summary>
    public int limit = -1;
    /// <summary>
    /// -1 until the first TakeBatch call; after that, the number of rows already assigned to
    /// batches.
    /// </summary>
    public int batchOffset = -1;
    private DataReaderAdapter lastBatch;

    public DataReaderAdapter(IDataReader item)
    {
        reader = item;

        isStreaming = true;

        // If reading HasRows or RecordsAffected throws, the row count is marked unknown (-1).
        if (item is System.Data.Common.DbDataReader)
        {
            try
            {
                if ((item as System.Data.Common.DbDataReader).HasRows && item.RecordsAffected > 0)
                    knownCount = item.RecordsAffected;
            }
            catch (Exception)
            {
                knownCount = -1;
            }
        }
        else if (item != null)
        {
            try
            {
                if (item.RecordsAffected > 0)
                    knownCount = item.RecordsAffected;
            }
            catch (Exception)
            {
                knownCount = -1;
            }
        }

        positionalAccessor = item as IDataSource;
    }

    public override object GetValue(ValueAccessor accessor)
    {
        // A fake DefaultAccessor yields the row index; other fake accessors fall through to the
        // final reader-based lookup.
        if (accessor.IsFake)
        {
            if (accessor is DefaultAccessor)
                return currentIndex;
        }
        else
        {
            if (positionalAccessor != null)
                return positionalAccessor.GetValue(accessor);

            if (accessor is DataReaderAccessor)
                return (accessor as DataReaderAccessor).GetValue(reader);
        }

        return accessor.GetValue((object)reader);
    }

    public object GetValue(int i)
    {
        return reader.GetValue(i);
    }

    public override ValueAccessor ForName(string e)
    {
        return ForIndex(e);
    }

    /// <summary>
    /// The accessor type follows the count mode chosen in the constructor.
    /// </summary>
    public override ValueAccessor ForIndex(int i)
    {
        if (knownCount != -1)
            return new DataReaderAccessor(i);

        return new DataColumnAccessor(i);
    }

    public override ValueAccessor ForName(MemberAccessor e)
    {
        return ForIndex(e.ToString());
    }

    public override ValueAccessor ForIndex(string e)
    {
        if (knownCount != -1)
            return new DataReaderAccessor(e);

        return new DataColumnAccessor(e);
    }

    public override bool MoveNext()
    {
        if (rewindPending == true)
        {
            rewindPending = false;
            return current != null;
        }

        if (currentIndex % 1000 == 0)
            cancellationToken.ThrowIfCancellationRequested();

        if (!hasRow)
            return false;

        // Counted mode, for example with knownCount 2 and currentIndex -1: the reader is read at
        // -1 and 0, and the third call returns false without calling Read. currentIndex is still
        // incremented.
        if (knownCount != -1)
        {
            hasRow = currentIndex < knownCount - 1;
            if (hasRow)
                reader.Read();
            currentIndex++;

            return hasRow;
        }

        // Limit mode: with limit 3 and currentIndex -1, Read runs for three rows and then stops
        // without another Read, so the unread rows stay on the shared reader for the next batch.
        if (limit == -1 || currentIndex < (limit - 1))
        {
            hasRow = reader.Read();

            if (hasRow == true)
                currentIndex++;

            return hasRow;
        }
        hasRow = false;

        return hasRow;
    }

    public override BulkDataReaderFactory TakeBatch(int batchSize)
    {
        if (hasRow == false)
            return null;

        if (batchOffset == -1)
            batchOffset = 0;

        if (knownCount == -1)
        {
            // The previous uncounted batch ending before its limit means Read returned false, so
            // the reader is exhausted. For example, limit 100 with an end at index 40 gives 40 <
            // 99.
            if (lastBatch != null && !lastBatch.hasRow && lastBatch.currentIndex < lastBatch.limit - 1)
            {
                hasRow = false;
                return null;
            }

            var recordes = batchSize;

            // The child shares this reader, so the rows go to whichever batch calls Read.
            var copy = new DataReaderAdapter(reader) {limit = recordes};
            lastBatch = copy;

            batchOffset = batchOffset + recordes;

            return copy;
        }

        // With knownCount 250 and batchSize 100, the batches hold 100, 100 and 50 rows; after that
        // the remaining count is 0 and the call returns null.
        var remainingRecordes = knownCount - batchOffset;
        if (remainingRecordes <= 0)
        {
            hasRow = false;
            return null;
        }
        var batchTotal = Math.Min(batchSize, remainingRecordes);

        var copy2 = new DataReaderAdapter(reader) {knownCount = batchTotal};

        batchOffset = batchOffset + batchTotal;

        return copy2;
    }

    /// <summary>
    /// Builds columns from each schema row's DataType and ColumnName, then copies up to i rows
    /// through MoveNext, stopping early at the end of the data.
    /// </summary>
    public DataRowReader ReadRowBatch(int i)
    {
        var table = new DataTable();

        foreach (DataRow schemaRow in CoreExtensions.GetSchemaTable_Core(reader).Rows)
        {
            var column = new DataColumn();
            column.DataType = Type.GetType(schemaRow["DataType"].ToString());
            column.ColumnName = schemaRow["ColumnName"].ToString();

            table.Columns.Add(column);
        }

        for (var j = 0; j < i; j++)
        {
            if (MoveNext() == false)
                break;

            var objects = new object[reader.FieldCount];

            reader.GetValues(objects);
            table.Rows.Add(objects);
        }

        return new DataRowReader(CoreExtensions.AsEnumerableCore(table).ToList());
    }

    public override IDataReader ToDataReader(IEnumerable<ValueAccessor> mapping, CancellationToken cancellationToken)
    {
        var accessorDataReader = new AccessorDataReader(this, mapping.ToList());
        // The token is stored for MoveNext, which checks it every 1000 rows.
        this.cancellationToken = cancellationToken;
        return accessorDataReader;
    }

    /// <summary>
    /// A reader that is also an IDataSource is updated by position; otherwise the current item is
    /// changed, and a missing item throws.
    /// </summary>
    public override void SetValue(ValueAccessor accessor, object value)
    {
        var dataSource = reader as IDataSource;

        if (dataSource != null)
        {
            dataSource.SetValue(currentIndex, accessor, value);
        }
        else if (current != null)
        {
            accessor.SetValue(current, value);
        }
        else
        {
            throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
        }
    }

    public override void SetValue(int position, ValueAccessor accessor, object value)
    {
        var dataSource = reader as IDataSource;

        if (dataSource != null)
        {
            dataSource.SetValue(position, accessor, value);
        }
        else
        {
            var item = list[position];

            if (item != null)
            {
                accessor.SetValue(item, value);
            }
            else
            {
                throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
            }
        }
    }

    /// <summary>
    /// Positional lookup goes through IDataSource when the reader provides it.
    /// </summary>
    public override object GetListItem(int i)
    {
        var dataSource = reader as IDataSource;

        if (dataSource != null)
            return dataSource.GetItemAt(i);

        return base.GetListItem(i);
    }
}
