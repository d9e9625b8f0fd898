using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>
    /// A class that holds the result of an IDataReader.
    /// </summary>
    internal class DataReaderWrapper : AccessorIterator
    {

        public bool IsLoaded;
        public IDataReader Reader;

        public bool HasCurrentRow = true;
        public int LimitRows = -1;
        public int ReadOffset = -1;


        public IBulkWriter PositionalReader;

        /// <summary>
        /// Initializes a new instance of the DataReaderWrapper class.
        /// </summary>
        /// <param name="dataReader">
        /// The data reader.
        /// </param>
        public DataReaderWrapper(IDataReader dataReader) {
            // Batches made by TakeBatch share this same reader, so reading any one of them
            // advances the others.
            this.Reader = dataReader;
            base.ElementsPending = true;

            // RecordsAffected is used as a row count only when it is positive, and on a
            // DbDataReader only when HasRows is true. Otherwise TotalCount keeps its inherited
            // value.
            if (dataReader is DbDataReader) {
                try {
                    if ((dataReader as DbDataReader).HasRows &&
                        dataReader.RecordsAffected > 0) {
                        base.TotalCount = dataReader.RecordsAffected;
                    }
                }
                catch (Exception) {
                    // If the reader throws while being asked, TotalCount becomes -1. Accessor
                    // creation and MoveNext then switch to the open-ended, read-until-false mode.
                    base.TotalCount = -1;
                }
            }
            else if (dataReader != null) {
                try {
                    if (dataReader.RecordsAffected > 0) {
                        base.TotalCount = dataReader.RecordsAffected;
                    }
                }
                catch (Exception) {
                    base.TotalCount = -1;
                }
            }

            // A reader that also implements IBulkWriter serves values itself. GetValue, SetValue
            // and GetItemAt all check for it first.
            this.PositionalReader = dataReader as IBulkWriter;
        }

        #region Set Value

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="accessor">
        /// The accessor.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        public override void SetValue(Accessor accessor, object value) {
            // An IBulkWriter reader takes the write by position; otherwise the current item is
            // written directly, and a null item throws.
            IBulkWriter writer = this.Reader as IBulkWriter;
            if (writer != null) {
                writer.SetValue(this.CurrentPosition, accessor, value);
                return;
            }

            if (this.Current != null) {
                accessor.SetValue(this.Current, value);
                return;
            }

            throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="position">
        /// The position.
        /// </param>
        /// <param name="accessor">
        /// The accessor.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        public override void SetValue(int position, Accessor accessor, object value) {
            IBulkWriter writer = this.Reader as IBulkWriter;
            if (writer != null) {
                writer.SetValue(position, accessor, value);
                return;
            }

            // Falls back to the buffered Items list; a null entry at that position throws.
            object item = this.Items[position];
            if (item != null) {
                accessor.SetValue(item, value);
                return;
            }

            throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
        }

        #endregion

        #region Get Value

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <param name="accessor">
        /// The accessor.
        /// </param>
        /// <returns>
        /// Bulk Operation Value.
        /// </returns>
        public override object GetValue(Accessor accessor) {
            // A virtual RootAccessor yields the row position instead of a column value. Any other
            // virtual accessor reads from the reader below.
            if (accessor.IsComputed)
            {
                if (accessor is RootAccessor)
                {
                    return this.CurrentPosition;
                }
            }
            else
            {
                // A positional reader wins over the accessor's own reading of the data reader.
                if (this.PositionalReader != null)
                {
                    return this.PositionalReader.GetValue(accessor);
                }
                if (accessor is DataReaderAccessor)
                {
                    return ((DataReaderAccessor)accessor).GetValue(this.Reader);
                }
            }

            return accessor.GetValue(this.Reader);
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <param name="i">
        /// An Int32 specifying the index corresponding to the column in the result set.
        /// </param>
        /// <returns>
        /// Value.
        /// </returns>
        public object GetValue(int i) {
            return this.Reader.GetValue(i);
        }

        /// <summary>
        /// Gets the item at the specified position.
        /// </summary>
        /// <param name="i">
        /// The position.
        /// </param>
        /// <returns>
        /// The item.
        /// </returns>
        public override object GetItemAt(int i) {
            IBulkWriter writer = this.Reader as IBulkWriter;
            if (writer != null) {
                return writer.ReadValueDelegate(i);
            }

            return base.GetItemAt(i);
        }

        #endregion

        #region Get Accessor

        /// <summary>
        /// Gets the accessor.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// Bulk Operation Accessor.
        /// </returns>
        public override Accessor CreateAccessor(string name) {
            return this.CreateKeyAccessor(name);
        }

        /// <summary>
        /// Gets the accessor.
        /// </summary>
        /// <param name="i">
        /// The column index.
        /// </param>
        /// <returns>
        /// Bulk Operation Accessor.
        /// </returns>
        public override Accessor CreateIndexAccessor(int i) {
            Accessor returnValue;
            // The accessor type follows the counting mode: ColumnAccessor when the row count is
            // unknown (-1), DataReaderAccessor otherwise. CreateKeyAccessor uses the same rule.
            if (this.TotalCount == -1) {
                returnValue = new ColumnAccessor(i);
            }
            else {
                returnValue = new DataReaderAccessor(i);
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the accessor.
        /// </summary>
        /// <param name="hashColumn">
        /// The accessor.
        /// </param>
        /// <returns>
        /// Bulk Operation Accessor.
        /// </returns>
        public override Accessor CreateAccessor(MemberAccessor hashColumn) {
            return this.CreateKeyAccessor(hashColumn.ToString());
        }

        /// <summary>
        /// Gets the accessor.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// Bulk Operation Accessor.
        /// </returns>
        public override Accessor CreateKeyAccessor(string name) {
            Accessor returnValue;
            if (this.TotalCount == -1) {
                returnValue = new ColumnAccessor(name);
            }
            else {
                returnValue = new DataReaderAccessor(name);
            }
            return returnValue;
        }

        #endregion


        #region Move Methods
        /// <summary>
        /// Data reader Move Next.
        /// </summary>
        /// <returns>
        /// True if the methods success, otherwise false.
        /// </returns>
        public override bool MoveNext() {
            if (this.ResetPending) {
                this.ResetPending = false;
                return this.Current != null;
            }


            // As in the enumerable reader, cancellation is checked only every 1000 positions.
            if (this.CurrentPosition % 1000 == 0) {
                this.CancellationToken.ThrowIfCancellationRequested();
            }

            // Once the end is reached, later calls keep returning false without reading again.
            if (this.HasCurrentRow == false) {
                return false;
            }

            if (this.TotalCount != -1) {
                // In counted mode, the flag is decided from the count before advancing, and the
                // result of Read is ignored. With TotalCount 3, the call made at position 2 returns
                // false without reading, so the next batch's first row stays in the reader.
                this.HasCurrentRow = this.CurrentPosition < this.TotalCount - 1;
                this.CurrentPosition++;
                if (this.HasCurrentRow) {
                    this.Reader.Read();
                }
                return this.HasCurrentRow;
            }

            // In open mode, rows are read until Read returns false or until LimitRows rows are
            // reached. With LimitRows 500, the call made at position 499 returns false without
            // reading.
            if (this.LimitRows == -1 ||
                this.CurrentPosition < this.LimitRows - 1) {
                this.HasCurrentRow = this.Reader.Read();
                if (this.HasCurrentRow == true) {
                    this.CurrentPosition++;
                }

                return this.HasCurrentRow;
            }

            this.HasCurrentRow = false;
            return this.HasCurrentRow;
        }
        #endregion

        #region Batch

        /// <summary>
        /// Takes the next batch of rows from the data reader.
        /// </summary>
        /// <param name="batchSize">
        /// The batch size.
        /// </param>
        /// <returns>
        /// A data source over the batch, or null when no row is left.
        /// </returns>
        public override DataSource2 TakeBatch(int batchSize) {
            if (this.HasCurrentRow == false) {
                return null;
            }

            // -1 marks no batch taken yet; the offset counts rows handed out to batches.
            if (this.ReadOffset == -1) {
                this.ReadOffset = 0;
            }

            if (this.TotalCount == -1) {
                // With no known count, each batch is capped by LimitRows and reads until the
                // shared reader ends, so the offset can pass the real number of rows.
                int limit = batchSize;
                DataReaderWrapper limitedBatch = new DataReaderWrapper(this.Reader);
                limitedBatch.LimitRows = limit;
                this.ReadOffset += limit;
                return limitedBatch;
            }

            // Counted batches split the known total. For 2500 rows and a batch size of 1000, the
            // batches hold 1000, 1000 and 500 rows; any later batch holds 0 rows.
            int remaining = this.TotalCount - this.ReadOffset;
            int count = Math.Min(batchSize, remaining);
            DataReaderWrapper countedBatch = new DataReaderWrapper(this.Reader);
            countedBatch.TotalCount = count;
            this.ReadOffset += count;
            // The position moves past the rows handed out, as when a batch is taken row by row.
            this.CurrentPosition += count;
            return countedBatch;
        }

        /// <summary>
        /// Reads a batch of rows into a data row list.
        /// </summary>
        /// <param name="count">
        /// The maximum number of rows.
        /// </param>
        /// <returns>
        /// The rows read.
        /// </returns>
        public DataRowListReader ReadBatch(int count) {
            DataTable table = new DataTable();

            // Columns come from the schema table, with each type resolved by its name through
            // Type.GetType; a name it cannot resolve leaves the column untyped (object).
            foreach (DataRow schemaRow in CoreExtensions.GetSchemaTable_Core(this.Reader).Rows) {
                DataColumn column = new DataColumn();
                column.ColumnName = schemaRow["ColumnName"].ToString();
                column.DataType = Type.GetType(schemaRow["DataType"].ToString()) ?? typeof(object);
                table.Columns.Add(column);
            }

            // Reads at most count rows through MoveNext, so the position, the limits and the
            // cancellation checks still apply.
            for (int i = 0; i < count; i++) {
                if (!this.MoveNext()) {
                    break;
                }

                // A fresh array per row, since DataTable.Rows.Add keeps the values it is given.
                object[] values = new object[this.Reader.FieldCount];
                this.Reader.GetValues(values);
                table.Rows.Add(values);
            }

            return new DataRowListReader(CoreExtensions.AsEnumerableCore(table).ToList());
        }

        #endregion

        /// <summary>
        /// Export the data to a new data reader.
        /// </summary>
        /// <param name="accessors">
        /// The accessors.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token.
        /// </param>
        /// <returns>
        /// A data reader.
        /// </returns>
        public override IDataReader ToDataReader(IEnumerable<Accessor> accessors, CancellationToken cancellationToken) {
            MappedDataReader2 reader = new MappedDataReader2(this, accessors.ToList());

            // The token is set on this wrapper, whose MoveNext checks it while the returned reader
            // pulls rows.
            base.CancellationToken = cancellationToken;
            return reader;
        }
    }
}
