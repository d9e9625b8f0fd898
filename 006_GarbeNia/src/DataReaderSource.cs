using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.Common;

#region IDataReader
internal class DataReaderSource : DataSourceBase
{
    public bool ShouldClose;
    #region DataReader
    public IDataReader DataReader;
    #endregion
    #region IndexedReader
    public IRowWriter IndexedReader;
    #endregion
    #region HasCurrentRow
    public bool HasCurrentRow = true;
    #endregion
    public int FetchLimit = -1;
    public int RowsConsumed = -1;

    #region Constructor
    public DataReaderSource(IDataReader items)
    {
        this.DataReader = items;
        this.IsStreamed = true;
        // RecordsAffected is used as a row count only when it is positive. Reader types that throw
        // while reporting it leave the count at -1, which means unknown.
        if (items is System.Data.Common.DbDataReader)
        {
            try
            {
                if (((DbDataReader)items).HasRows && items.RecordsAffected > 0)
                {
                    ItemCount = items.RecordsAffected;
                }
            }
            catch (Exception)
            {
                ItemCount = -1;
            }
        }
        else if (items != null)
        {
            try
            {
                if (items.RecordsAffected > 0)
                {
                    ItemCount = items.RecordsAffected;
                }
            }
            catch (Exception)
            {
                ItemCount = -1;
            }
        }

        // A reader that also implements IRowWriter is read and written through that interface
        // instead of by column access.
        this.IndexedReader = (items as IRowWriter);
    }
    #endregion

    /// <summary>
    /// Gets the current item property value
    /// </summary>
    /// <param name="accessor">The accessor</param>
    /// <returns>The value of the accessor</returns>
    public override object GetValue(IAccessor accessor)
    {
        // SpecialAccessor returns the current position
        if (accessor.IsSpecial)
        {
            if (accessor is SpecialAccessor) return CurrentPosition;

            return accessor.GetValue(this.DataReader);
        }

        if (IndexedReader != null)
        {
            return IndexedReader.GetValue(accessor);
        }

        return accessor.GetValue(this.DataReader);
    }

    /// <summary>
    /// Gets the value of the DataReader according to its index.
    /// </summary>
    /// <param name="i">Index of the column in the target IDataReader</param>
    /// <returns>Value of the column</returns>
    public object GetFieldValue(int i)
    {
        return DataReader.GetValue(i);
    }

    /// <summary>
    /// Canonical create accessor for all indexable sources.
    /// </summary>
    /// <param name="accessorExpresionPath">The column name</param>
    /// <returns>The created accessor</returns>
    public override IAccessor CreateAccessor(string accessorExpresionPath)
    {
        return CreateIndexerAccessor(accessorExpresionPath);
    }

    /// <summary>
    /// Canonical create accessor for all indexable sources.
    /// </summary>
    /// <param name="ordinal">The column ordinal</param>
    /// <returns>The created accessor</returns>
    public override IAccessor CreateIndexerAccessor(int ordinal)
    {
        IAccessor accessor;

        // The kind of accessor depends on whether a row count is known: with a count, a reader
        // accessor is used, and otherwise a row accessor.
        if (ItemCount != -1)
        {
            accessor = new DataReaderAccessor(ordinal);
        }
        else
        {
            accessor = new DataRowAccessor(ordinal);
        }

        return accessor;
    }

    /// <summary>
    /// Create an accessor according to a specific path.
    /// </summary>
    /// <param name="accessor">The accessor</param>
    /// <returns>The created accessor</returns>
    public override IAccessor CreateAccessor(Accessor accessor)
    {
        return CreateIndexerAccessor(accessor.ToString());
    }

    /// <summary>
    /// Canonical create accessor for all indexable sources.
    /// </summary>
    /// <param name="name">The column name</param>
    /// <returns>The created accessor</returns>
    public override IAccessor CreateIndexerAccessor(string name)
    {
        IAccessor accessor;

        if (ItemCount != -1)
        {
            accessor = new DataReaderAccessor(name);
        }
        else
        {
            accessor = new DataRowAccessor(name);
        }

        return accessor;
    }

    /// <summary>
    /// Move to the next element
    /// </summary>
    /// <returns>Return true if the MoveNext operation is successful</returns>
    public override bool MoveNext()
    {
        if (MovePending)
        {
            MovePending = false;
            return CurrentItem != null;
        }

        if (!HasCurrentRow)
        {
            return false;
        }

        if (ItemCount != -1)
        {
            // When the count is known, the result comes from the position and not from Read. For
            // example, with ItemCount 3, the calls at positions -1, 0 and 1 read a row and return
            // true, and the call at position 2 returns false without reading, so the next batch's
            // first row stays in the shared reader.
            HasCurrentRow = this.CurrentPosition < ItemCount - 1;
            if (HasCurrentRow)
            {
                DataReader.Read();
            }
            CurrentPosition++;
            return HasCurrentRow;
        }
        else
        {
            // FetchLimit caps a batch that shares its parent's reader; for example, with a limit
            // of 100, reading stops once position 99 has been reached.
            if (this.FetchLimit != -1 && this.CurrentPosition >= this.FetchLimit - 1)
            {
                HasCurrentRow = false;
                return false;
            }

            HasCurrentRow = DataReader.Read();

            if (HasCurrentRow)
            {
                CurrentPosition++;
            }

            return HasCurrentRow;
        }
    }

    /// <summary>
    /// Return the next data source batch. The current position must have not been reached. 
    /// </summary>
    /// <param name="batchSize">The size of the batch</param>
    /// <returns>The next batch</returns>
    public override IDataSource GetNextBatch(int batchSize)
    {
        if (this.HasCurrentRow == false)
        {
            return null;
        }

        if (this.RowsConsumed == -1)
        {
            this.RowsConsumed = 0;
        }

        if (this.ItemCount == -1)
        {
            // Each batch wraps the same underlying reader, so batches must be consumed in order
            // and one at a time. Reading a batch advances the parent's reader too.
            DataReaderSource newSourceReader = new DataReaderSource(this.DataReader);
            newSourceReader.FetchLimit = batchSize;
            // With no known count the full batch size is counted as consumed, even if the reader
            // ends sooner.
            this.RowsConsumed += batchSize;
            return newSourceReader;
        }
        else
        {
            // For example, with 250 rows and a batch size of 100, the batches hold 100, 100 and 50
            // rows. Position moves to the last row of each batch, so a caller that takes batches
            // while Position is below Count - 1 stops after the third.
            int batchToBeDone = this.ItemCount - this.RowsConsumed;

            int realBatchSize = Math.Min(batchSize, batchToBeDone);
            DataReaderSource newSourceReader = new DataReaderSource(this.DataReader);
            newSourceReader.ItemCount = realBatchSize;
            this.RowsConsumed += realBatchSize;
            this.CurrentPosition += realBatchSize;

            return newSourceReader;
        }
    }

    /// <summary>
    /// Gets a row source for the data batch.
    /// </summary>
    /// <param name="i">The maximum number of rows to read</param>
    /// <returns>The rows read</returns>
    public DataRowSource ReadTable(int i)
    {
        // Table teplate
        DataTable tableTemplate = new DataTable();
        DataTable schemaTable = ReflectionHelpers.CoreExtensions.GetSchemaTable_Core(DataReader);

        foreach (DataRow dataReaderRow in ReflectionHelpers.CoreExtensions.GetSchemaTable_Core(DataReader).Rows)
        {
            DataColumn dataReaderColumn = new DataColumn();
            dataReaderColumn.ColumnName = dataReaderRow["ColumnName"].ToString();
            // Column types are resolved from the schema's DataType name; a name that does not
            // resolve leaves the type null.
            dataReaderColumn.DataType = Type.GetType(dataReaderRow["DataType"].ToString());
            tableTemplate.Columns.Add(dataReaderColumn);
        }

        // Load data to a DataTable
        for (int k = 0; k < i; k++)
        {
            if (this.MoveNext())
            {
                // The buffer is sized to the reader's full field count, so every column must also
                // exist in the template table.
                object[] objcet = new object[DataReader.FieldCount];
                DataReader.GetValues(objcet);
                tableTemplate.Rows.Add(objcet);
            }
            else
            {
                break;
            }
        }

        // The rows are copied into a list, so the result is an indexed, non-streamed source
        // independent of the reader.
        return new DataRowSource(ReflectionHelpers.CoreExtensions.AsEnumerableCore(tableTemplate).ToList());
    }

    /// <summary>
    /// Gets a data reader from the accessors.
    /// </summary>
    /// <param name="accessors">The accessors to use</param>
    /// <returns>The created IDataReader</returns>
    public override IDataReader ToDataReader(IEnumerable<IAccessor> accessors)
    {
        return new ReaderProjection(this, accessors.ToList());
    }

    /// <summary>
    /// Set a new value of the accessor
    /// </summary>
    /// <param name="accessor">The accessor</param>
    /// <param name="value">The value to be set</param>
    public override void SetValue(IAccessor accessor, object value)
    {
        var dataReader = this.DataReader as IRowWriter;

        if (dataReader != null)
        {
            // Writes are routed by position to the IRowWriter, since a plain reader cannot be
            // modified.
            dataReader.SetValue(CurrentPosition, accessor, value);
        }
        else if (CurrentItem != null)
        {
            accessor.SetValue(CurrentItem, value);
        }
        else
        {
            throw new Exception("Value cannot be set on null object. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
        }
    }

    /// <summary>
    /// Set a new value of the accessor
    /// </summary>
    /// <param name="position">The position of the item</param>
    /// <param name="accessor">The accessor</param>
    /// <param name="value">The value to be set</param>
    public override void SetValue(int position, IAccessor accessor, object value)
    {
        var dataReader = this.DataReader as IRowWriter;

        if (dataReader != null)
        {
            dataReader.SetValue(position, accessor, value);
        }
        else
        {
            object obj = ItemList[position];

            if (obj != null)
            {
                accessor.SetValue(obj, value);
            }
            else
            {
                throw new Exception("Value cannot be set on null object. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
            }
        }
    }


    public override object GetElementAt(int ordinal)
    {
        var dataReader = this.DataReader as IRowWriter;

        if (dataReader != null)
        {
            return dataReader.GetValueAt(ordinal);
        }
        else
        {
            return base.GetElementAt(ordinal);
        }
    }
}
#endregion
