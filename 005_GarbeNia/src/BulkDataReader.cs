/*
 * Presents the rows of a DataTableCursor's DataTable as an IDataReader whose output columns are
 * chosen by a list of accessors. The constructor turns each accessor into an entry of ColumnMap: a
 * table ordinal for a data column, or a negative code for a row-number, constant or computed
 * column. Read advances the cursor, and GetValue and GetFieldType decode ColumnMap for the current
 * row, trimming string columns that carry a TruncateLength. Apart from these, FieldCount, Close
 * and Dispose, every member throws NotSupportedException.
 */
using System.Collections.Generic;
using System.Data;

internal class BulkDataReader :
    IDataReader,
    System.IDisposable,
    IDataRecord
{
    /// <summary>
    /// One entry per output column: zero or more is an ordinal in Schema, -1 is the row-number
    /// column, -1000000 - k is ConstantValues[k] and -2000000 - k is ComputedValueSources[k]; the
    /// two negative ranges stay apart only while there are fewer than a million constants.
    /// </summary>
    public int[] ColumnMap;
    public System.Data.DataTable Schema;
    public DataTableCursor Source;
    public List<object> ConstantValues = new List<object>();
    public List<object> ComputedValueSources = new List<object>();
    public bool HasCustomValues;
    /// <summary>
    /// Holds an accessor only for data columns whose IsStringDataType is true, and other slots stay
    /// null; HasCustomValues is set when any such slot exists, so GetValue can skip the lookup
    /// otherwise.
    /// </summary>
    public IAccessor[] Bindings;
    /// <summary>
    /// Output position of the row-number column, or -1 when there is none; with several
    /// EmptyAccessor entries only the last position is kept.
    /// </summary>
    public int RowNumberOrdinal = -1;

    public BulkDataReader(DataTableCursor parent, List<IAccessor> columns)
    {
        this.Source = parent;

        this.Schema = parent.Table;
        this.Bindings = new IAccessor[columns.Count];
        this.ColumnMap = new int[columns.Count];
        for (int i = 0; i < columns.Count; i++)
        {
            IAccessor column = columns[i];
            DataColumnAccessor serializable = column as DataColumnAccessor;
            if ((serializable) != null)
            {
                // Each data column's table position is resolved once here, so GetValue can index
                // the row directly.
                this.ColumnMap[i] = serializable.ResolveTableOrdinal(this.Schema);
                if ((column.IsStringDataType))
                {
                    this.HasCustomValues = true;
                    this.Bindings[i] = column;
                }
            }
            else if (column is EmptyAccessor)
            {
                this.ColumnMap[i] = -1;
                this.RowNumberOrdinal = i;
            }
            else if ((column) is ConstantAccessor)
            {
                // With two constants already stored, the next one gets -1000002 and lands at index
                // 2, which GetValue recovers as 1000002 - 1000000.
                this.ColumnMap[i] = -1000000 - this.ConstantValues.Count;
                this.ConstantValues.Add(((ConstantAccessor)(column)).Value);
            }
            else if ((column) is FuncValueAccessor)
            {
                this.ColumnMap[i] = -2000000 - this.ComputedValueSources.Count;
                this.ComputedValueSources.Add(column);
            }
            else
            {
                // Any other accessor kind stops construction, so every ColumnMap entry is one that
                // GetValue can decode.
                throw new System.Exception("Invalid Column");
            }
        }
    }

    public object GetValue(int i)
    {
        // The row-number check has to come first, because otherwise its ColumnMap entry of -1
        // would be used as a table ordinal.
        if (i == this.RowNumberOrdinal)
        {
            return this.Source.PositionValue;
        }

        int ord = this.ColumnMap[i];
        // Computed codes are tested before constant codes because every computed code is also at
        // most -1000000.
        if (ord <= -2000000)
        {
            int index = -ord - 2000000;
            // The computed accessor receives the cursor's current row, so its value changes with
            // each Read.
            return ((FuncValueAccessor)(this.ComputedValueSources[index])).GetValue((System.Data.DataRow)this.Source.CurrentItem);
        }

        if (ord <= -1000000)
        {
            int index = -ord - 1000000;
            return this.ConstantValues[index];
        }

        if (this.HasCustomValues && this.Bindings[i] != null && this.Bindings[i].IsStringDataType)
        {
            IAccessor serializable = this.Bindings[i];
            object result = ((System.Data.DataRow)this.Source.CurrentItem)[this.ColumnMap[i]];
            // Truncates the text form to TruncateLength; null, DBNull and a TruncateLength of zero or less
            // pass the raw value through.
            if (result != null && result != System.DBNull.Value && serializable.TruncateLength > 0)
            {
                string text = result.ToString();
                // For "Hello World" and a TruncateLength of 5 this returns "Hello"; shorter text
                // comes back whole, as a string.
                return text.Substring(0, System.Math.Min(text.Length, serializable.TruncateLength));
            }

            return result;
        }

        return ((System.Data.DataRow)this.Source.CurrentItem)[this.ColumnMap[i]];
    }

    public void Close()
    {
    }

    public int Depth =>
        throw new System.NotSupportedException();
    public System.Data.DataTable GetSchemaTable()
    {
        throw new System.NotSupportedException();
    }

    public bool IsClosed =>
        throw new System.NotSupportedException();
    public bool NextResult()
    {
        throw new System.NotSupportedException();
    }

    public bool Read()
    {
        // Advancing the cursor is the reader's only change of position; every value is then read
        // from the cursor's CurrentItem as a DataRow.
        return this.Source.MoveNext();
    }

    public int RecordsAffected =>
        throw new System.NotSupportedException();

    public void Dispose()
    {
        // Only the references are dropped; after this, Read and GetValue fail on the null Source.
        this.Source = null;
        this.Schema = null;
    }

    public int FieldCount =>
        this.ColumnMap.Length;
    public bool GetBoolean(int i)
    {
        throw new System.NotSupportedException();
    }

    public byte GetByte(int i)
    {
        throw new System.NotSupportedException();
    }

    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
    {
        throw new System.NotSupportedException();
    }

    public char GetChar(int i)
    {
        throw new System.NotSupportedException();
    }

    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
        throw new System.NotSupportedException();
    }

    public IDataReader GetData(int i)
    {
        throw new System.NotSupportedException();
    }

    public string GetDataTypeName(int i)
    {
        throw new System.NotSupportedException();
    }

    public System.DateTime GetDateTime(int i)
    {
        throw new System.NotSupportedException();
    }

    public decimal GetDecimal(int i)
    {
        throw new System.NotSupportedException();
    }

    public double GetDouble(int i)
    {
        throw new System.NotSupportedException();
    }

    public System.Type GetFieldType(int i)
    {
        if (i == this.RowNumberOrdinal)
        {
            return typeof(int);
        }

        // Constant and computed columns have negative ordinals, so their type is answered here.
        if (this.ColumnMap[i] <= -2000000)
        {
            return typeof(object);
        }

        if (this.ColumnMap[i] <= -1000000)
        {
            // A constant reports its own runtime type, and a null constant falls back to object.
            object constant = this.ConstantValues[-this.ColumnMap[i] - 1000000];
            return constant != null ? constant.GetType() : typeof(object);
        }

        // Data columns report the declared type of the DataTable column they were resolved to.
        return this.Schema.Columns[this.ColumnMap[i]].DataType;
    }

    public float GetFloat(int i)
    {
        throw new System.NotSupportedException();
    }

    public System.Guid GetGuid(int i)
    {
        throw new System.NotSupportedException();
    }

    public short GetInt16(int i)
    {
        throw new System.NotSupportedException();
    }

    public int GetInt32(int i)
    {
        throw new System.NotSupportedException();
    }

    public long GetInt64(int i)
    {
        throw new System.NotSupportedException();
    }

    public string GetName(int i)
    {
        throw new System.NotSupportedException();
    }

    public int GetOrdinal(string i)
    {
        throw new System.NotSupportedException();
    }

    public string GetString(int i)
    {
        throw new System.NotSupportedException();
    }

    public int GetValues(object[] i)
    {
        throw new System.NotSupportedException();
    }

    public bool IsDBNull(int i)
    {
        throw new System.NotSupportedException();
    }

    public object this[string name] =>
        throw new System.NotSupportedException();
    public object this[int i] =>
        throw new System.NotSupportedException();
}
