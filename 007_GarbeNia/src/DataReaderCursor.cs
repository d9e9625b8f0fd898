using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>Access to a database reader for bulk operations optimization.</summary>
internal class DataReaderCursor : AccessorIterator
{
    #region Members

    public bool IsPending;
    public IDataReader Reader;
    public IBulkDataTarget PositionalSource;
    public bool IsRowReady = true;
    public int RowLimit = -1;
    public int BatchOffset = -1;

    #endregion

    #region Constructors

    /// <summary>Constructor.</summary>
    /// <param name="reader">Database reader to depend on.</param>
    public DataReaderCursor(IDataReader reader)
    {
        // The reader is always read forward only, whatever its row count.
        Reader = reader;
        IsStreaming = true;
        if (reader is DbDataReader)
        {
            try
            {
                // RecordsAffected is used as a row count only when it is positive; otherwise
                // ElementCount keeps its current value.
                if (((DbDataReader) reader).HasRows && reader.RecordsAffected > 0)
                {
                    ElementCount = reader.RecordsAffected;
                }
            }
            catch (Exception)
            {
                // If the reader throws while being asked for its count, -1 marks the count as
                // unknown so MoveNext relies on Read results.
                ElementCount = -1;
            }
        }
        else if (reader != null)
        {
            try
            {
                if (reader.RecordsAffected > 0){
                    ElementCount = reader.RecordsAffected;
                }
            }
            catch (Exception)
            {
                ElementCount = -1;
            }
        }

        // A reader that is also an IBulkDataTarget serves values, positions and items itself.
        PositionalSource = reader as IBulkDataTarget;
    }

    #endregion

    #region Methods

    /// <summary>Gets the value of a column given a column accessor.</summary>
    /// <param name="accessor">Column accessor.</param>
    /// <returns>The value.</returns>
    public override object GetValue(ColumnValue accessor)
    {
        // A zero root accessor stands for the row position, not a column value.
        if (accessor.CanCache)
        {
            if (accessor is RootAccessor)
            {
                return Position;
            }
        }
        else if (PositionalSource != null)
        {
            return PositionalSource.GetValue(accessor);
        }
        else if (accessor is DataRecordAccessor)
        {
            return ((DataRecordAccessor) accessor).GetValue(Reader);
        }
        return accessor.GetValue(Reader);
    }

    /// <summary>Gets the value of a column given its ordinal.</summary>
    /// <param name="i">Column ordinal.</param>
    /// <returns>The value.</returns>
    public object GetValue(int i)
    {
        return Reader.GetValue(i);
    }

    /// <summary>Gets a new accessor for a property/column name.</summary>
    /// <param name="name">Property/column name.</param>
    /// <returns>The new accessor for this property/column.</returns>
    public override ColumnValue CreateAccessor(string name)
    {
        return CreateIndexAccessor(name);
    }

    /// <summary>Gets a new accessor for a column ordinal.</summary>
    /// <param name="name">Column ordinal.</param>
    /// <returns>The new accessor for this column.</returns>
    public override ColumnValue CreateIndexAccessor(int name)
    {
        // With a known row count the accessor reads the data record; with an unknown count (-1) a
        // column accessor is used.
        if (ElementCount != -1)
        {
            return new DataRecordAccessor(name);
        }
        return new ColumnAccessor(name);
    }

    /// <summary>Gets a new accessor for a property/column name.</summary>
    /// <param name="name">Property/column name.</param>
    /// <returns>The new accessor for this property/column.</returns>
    public override ColumnValue CreateAccessor(MemberAccessor name)
    {
        return CreateIndexAccessor(name.ToString());
    }

    /// <summary>Gets a new accessor for a property/column name.</summary>
    /// <param name="name">Property/column name.</param>
    /// <returns>The new accessor for this property/column.</returns>
    public override ColumnValue CreateIndexAccessor(string name)
    {
        if (ElementCount != -1)
        {
            return new DataRecordAccessor(name);
        }
        return new ColumnAccessor(name);
    }

    /// <summary>Advances the reader to the next row.</summary>
    /// <returns>true if there are more rows.</returns>
    public override bool MoveNext()
    {
        if (IsCurrentPending)
        {
            IsCurrentPending = false;
            return CurrentItem != null;
        }

        CancellationToken.ThrowIfCancellationRequested();

        // Once a row was not ready, every later call returns false without touching the reader
        // again.
        if (!IsRowReady)
        {
            return false;
        }

        if (ElementCount != -1)
        {
            // With a known count the result of Read is ignored; the count decides when to stop.
            // With ElementCount 5, the call at Position 3 reads the fifth row and returns true;
            // the call at Position 4 reports the end without reading.
            IsRowReady = Position < (ElementCount - 1);
            if (!IsRowReady)
            {
                return false;
            }

            Reader.Read();
            Position++;

            return IsRowReady;
        }

        // RowLimit -1 means no limit; a limit of 10 allows reads until Position reaches 9.
        if (RowLimit == -1 || Position < RowLimit - 1)
        {
            IsRowReady = Reader.Read();

            if (IsRowReady)
            {
                Position++;
            }
            return IsRowReady;
        }

        IsRowReady = false;
        return IsRowReady;
    }

    /// <summary>
    /// Creates a new cursor on the same reader that is limited to the next rows.
    /// </summary>
    /// <param name="nextItemCount">Number of rows the new cursor may read.</param>
    /// <returns>The new cursor, or null if the reader has no more rows.</returns>
    public override BulkDataWriter Take(int nextItemCount)
    {
        if (!IsRowReady)
        {
            return null;
        }

        // BatchOffset -1 means no batch was taken yet, so counting starts at zero.
        if (BatchOffset == -1)
        {
            BatchOffset = 0;
        }

        if (ElementCount != -1)
        {
            // With 25 rows, an offset of 20 and a request for 10, the new cursor gets only the 5
            // remaining rows.
            int remainingRow = ElementCount - BatchOffset;
            int rowCountForNextItem = Math.Min(nextItemCount, remainingRow);
            // Each batch shares the same reader, so batches must be read one after another, in
            // order.
            DataReaderCursor dataReaderCursor = new DataReaderCursor(Reader);
            dataReaderCursor.ElementCount = rowCountForNextItem;
            BatchOffset += rowCountForNextItem;
            // Position follows the rows handed out, so callers that loop until Position reaches
            // Count - 1 stop after the last batch.
            Position = BatchOffset - 1;
            return dataReaderCursor;
        }

        // With an unknown count the batch is capped by RowLimit and ends early when the reader has
        // no more rows.
        DataReaderCursor dataReaderCursor2 = new DataReaderCursor(Reader);
        dataReaderCursor2.RowLimit = nextItemCount;
        BatchOffset += nextItemCount;
        return dataReaderCursor2;
    }

    /// <summary>Reads the next rows into a DataTable and returns a cursor over them.</summary>
    /// <param name="recordCount">Number of records to read for the DataTable.</param>
    /// <returns>The cursor over the rows read.</returns>
    public DataRowCursor ReadTable(int recordCount)
    {

        DataTable dataTable = new DataTable();

        // Columns are built from the schema table by type name and column name, in schema order,
        // so GetValues lines up with them.
        foreach (DataRow row in Reader.GetSchemaTable_Core().Rows)
        {
            DataColumn column = new DataColumn();
            column.DataType = Type.GetType(row["DataType"].ToString());
            column.ColumnName = row["ColumnName"].ToString();
            dataTable.Columns.Add(column);
        }

        // Stops early when the reader ends, so the table can hold fewer than recordCount rows.
        for (int i = 0; i < recordCount; i++)
        {
            if (!MoveNext())
            {
                break;
            }
            object[] rowData = new object[Reader.FieldCount];
            Reader.GetValues(rowData);
            dataTable.Rows.Add(rowData);
        }


        return new DataRowCursor(dataTable.AsEnumerableCore().ToList());
    }

    /// <summary>Returns a data reader limited to the specified columns.</summary>
    /// <param name="accessors">Column accessors.</param>
    /// <param name="cancellationToken">Token used to cancel the reading.</param>
    public override IDataReader ToDataReader(IEnumerable<ColumnValue> accessors, CancellationToken cancellationToken)
    {
        ObjectDataReader readerWithSpecificColumns = new ObjectDataReader(this, accessors.ToList());
        // The token is set after the reader is created but before any row is read through it.
        CancellationToken = cancellationToken;
        return readerWithSpecificColumns;
    }

    /// <summary>Sets a value for a property/column name.</summary>
    /// <param name="accessor">Property/column name.</param>
    /// <param name="value">Value to set.</param>
    public override void SetValue(ColumnValue accessor, object value)
    {
        // A reader that is also a bulk data target stores the value at the current position
        // itself.
        var custom = Reader as IBulkDataTarget;
        if (custom != null)
        {
            custom.SetValue(Position, accessor, value);
        }
        else if (CurrentItem != null)
        {
            accessor.SetValue(CurrentItem, value);
        }
        else
        {
            throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
        }
    }

    /// <summary>Sets a value for a property/field name.</summary>
    /// <param name="position">Position of the item.</param>
    /// <param name="accessor">Property/field name.</param>
    /// <param name="value">Value to set.</param>
    public override void SetValue(int position, ColumnValue accessor, object value)
    {
        // Without a bulk data target the item comes from Items, and a null item there throws.
        var custom = Reader as IBulkDataTarget;
        if (custom != null)
        {
            custom.SetValue(position, accessor, value);
        }
        else
        {
            object entityObject = Items[position];
            if (entityObject != null)
            {
                accessor.SetValue(entityObject, value);
            }
            else
            {
                throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
            }
        }
    }

    /// <summary>Returns the item at a position.</summary>
    /// <param name="i">Position of the item.</param>
    /// <returns>Item returned.</returns>
    public override object GetItemAt(int i)
    {
        var custom = Reader as IBulkDataTarget;
        if (custom != null)
        {
            return custom.GetValueAt(i);
        }
        return base.GetItemAt(i);
    }
    #endregion
}
