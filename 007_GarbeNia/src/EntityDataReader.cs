/*
 * Exposes the rows of a DataTableCursor as an IDataReader whose fields are described by a list of
 * ColumnValue objects. The constructor turns each column into an integer code in ColumnIndexes: a
 * table ordinal, -1 for the row-position column, or a negative offset into ConstantValues or
 * ComputedValues. Read advances the cursor, and GetValue decodes the code against the current
 * DataRow, trimming key text to its Size where one is set. GetFieldType decodes the same codes to
 * report a type, so the two methods must agree on the ranges.
 */
using System;
using System.Collections.Generic;
using System.Data;

internal class EntityDataReader : IDataReader
{
    /// <summary>
    /// One code per field, in the order of the constructor's columns; codes of -1000000 and below
    /// index ConstantValues, and codes of -2000000 and below index ComputedValues.
    /// </summary>
    public int[] ColumnIndexes;
    public DataTable Schema;
    public DataTableCursor Source;
    public bool HasComputedColumns;
    /// <summary>
    /// Holds a column only where it is a key ColumnAccessor; other slots stay null, which lets
    /// GetValue skip trimming for them.
    /// </summary>
    public ColumnValue[] Mappings;
    /// <summary>
    /// The field whose value is the cursor position rather than row data; stays -1 when no
    /// RootAccessor is given, and a later RootAccessor overwrites an earlier one.
    /// </summary>
    public int OrdinalColumnIndex = -1;
    public List<object> ConstantValues = new List<object>();
    public List<object> ComputedValues = new List<object>();

    public EntityDataReader(DataTableCursor cursor, List<ColumnValue> columns)
    {
        this.Source = cursor;
        this.Schema = cursor.Table;

        this.ColumnIndexes = new int[columns.Count];
        this.Mappings = new ColumnValue[columns.Count];

        for (int i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            var columnAccessor = column as ColumnAccessor;

            if (columnAccessor != null)
            {
                // A non-negative ordinal into Schema.Columns, used directly as the DataRow index.
                this.ColumnIndexes[i] = columnAccessor.ResolveTableOrdinal(this.Schema);

                if (column.IsKey)
                {
                    this.HasComputedColumns = true;
                    this.Mappings[i] = column;
                }
            }
            else if (column is RootAccessor)
            {
                this.ColumnIndexes[i] = -1;
                this.OrdinalColumnIndex = i;
            }
            else if (column is ConstantAccessor)
            {
                // Encodes the list slot as an offset below -1000000: the first constant gets
                // -1000000 and the second -1000001, so GetValue recovers slot 1 as -(-1000001) -
                // 1000000.
                this.ColumnIndexes[i] = -1000000 - this.ConstantValues.Count;
                this.ConstantValues.Add(((ConstantAccessor)column).Value);
            }
            else if (column is ComputedAccessor)
            {
                // Same scheme with a base of -2000000, which keeps computed codes below every
                // constant code.
                this.ColumnIndexes[i] = -2000000 - this.ComputedValues.Count;
                this.ComputedValues.Add(column);
            }
            else
            {
                // A ColumnValue that is none of the four handled kinds stops construction.
                throw new Exception("Invalid Column");
            }
        }
    }

    public object GetValue(int i)
    {
        // Checked first because this field's code is -1 and must not reach the DataRow lookup.
        if (i == this.OrdinalColumnIndex)
            return this.Source.Position;

        var columnIndex = ColumnIndexes[i];

        // The computed range is tested before the constant range, since every computed code is
        // also at or below -1000000.
        if (columnIndex <= -2000000)
        {
            var objIndex2 = (-columnIndex) - 2000000;
            // Computed values are evaluated on each call against the current row, so Read must
            // already have moved the cursor onto a row.
            return ((ComputedAccessor)ComputedValues[objIndex2]).GetValue((DataRow)Source.CurrentItem);
        }

        if (columnIndex <= -1000000)
        {
            var objIndex = (-columnIndex) - 1000000;
            return ConstantValues[objIndex];
        }

        if (this.HasComputedColumns && this.Mappings[i] != null && this.Mappings[i].IsKey)
        {
            var mapping = this.Mappings[i];
            var value = ((DataRow)Source.CurrentItem)[ColumnIndexes[i]];

            // A Size of zero or less leaves the key unchanged; otherwise the text is cut, so
            // "ABCDEFG" with Size 4 gives "ABCD" and with Size 10 stays whole. Null and DBNull
            // pass through untrimmed.
            if (value != null && value != DBNull.Value && mapping.Size > 0)
            {
                // Any non-null key value becomes a string here, so a trimmed key field no longer
                // carries its column's own type.
                var text = value.ToString();
                return text.Substring(0, Math.Min(text.Length, mapping.Size));
            }

            return value;
        }

        return ((DataRow)Source.CurrentItem)[ColumnIndexes[i]];
    }

    public void Close()
    {
    }

    public int Depth { get { throw new NotImplementedException(); } }

    public DataTable GetSchemaTable()
    {
        throw new NotImplementedException();
    }

    public bool IsClosed { get { throw new NotImplementedException(); } }

    public bool NextResult()
    {
        throw new NotImplementedException();
    }

    public bool Read()
    {
        // Advances the shared cursor; GetValue reads Source.CurrentItem, so its results follow the
        // row the last Read moved to.
        return this.Source.MoveNext();
    }

    public int RecordsAffected { get { throw new NotImplementedException(); } }

    public void Dispose()
    {
        // After this, Read and GetValue cannot work, since both go through Source.
        this.Source = null;
        this.Schema = null;
    }

    public int FieldCount { get { return ColumnIndexes.Length; } }

    public bool GetBoolean(int i)
    {
        throw new NotImplementedException();
    }

    public byte GetByte(int i)
    {
        throw new NotImplementedException();
    }

    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
    {
        throw new NotImplementedException();
    }

    public char GetChar(int i)
    {
        throw new NotImplementedException();
    }

    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
        throw new NotImplementedException();
    }

    public IDataReader GetData(int i)
    {
        throw new NotImplementedException();
    }

    public string GetDataTypeName(int i)
    {
        throw new NotImplementedException();
    }

    public DateTime GetDateTime(int i)
    {
        throw new NotImplementedException();
    }

    public decimal GetDecimal(int i)
    {
        throw new NotImplementedException();
    }

    public double GetDouble(int i)
    {
        throw new NotImplementedException();
    }

    public Type GetFieldType(int i)
    {
        if (i == this.OrdinalColumnIndex) return typeof(int);

        // A constant or computed code is negative and does not index Schema.Columns.
        if (this.ColumnIndexes[i] <= -2000000) return typeof(object);
        // A constant reports the runtime type of its stored value, or object when that value is
        // null.
        if (this.ColumnIndexes[i] <= -1000000) return this.ConstantValues[-this.ColumnIndexes[i] - 1000000]?.GetType() ?? typeof(object);

        return this.Schema.Columns[this.ColumnIndexes[i]].DataType;
    }

    public float GetFloat(int i)
    {
        throw new NotImplementedException();
    }

    public Guid GetGuid(int i)
    {
        throw new NotImplementedException();
    }

    public short GetInt16(int i)
    {
        throw new NotImplementedException();
    }

    public int GetInt32(int i)
    {
        throw new NotImplementedException();
    }

    public long GetInt64(int i)
    {
        throw new NotImplementedException();
    }

    public string GetName(int i)
    {
        throw new NotImplementedException();
    }

    public int GetOrdinal(string name)
    {
        throw new NotImplementedException();
    }

    public string GetString(int i)
    {
        throw new NotImplementedException();
    }

    public int GetValues(object[] values)
    {
        throw new NotImplementedException();
    }

    public bool IsDBNull(int i)
    {
        throw new NotImplementedException();
    }

    public object this[string name] { get { throw new NotImplementedException(); } }

    public object this[int i] { get { throw new NotImplementedException(); } }
}
