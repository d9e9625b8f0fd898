/*
 * Exposes rows of an IDataReader, reached through a DataReaderCursor, as an IDataReader whose
 * columns are defined by a list of accessors. The constructor resolves each accessor once into an
 * entry of Ordinals: either a reader ordinal or a negative code for a row number, a constant or a
 * computed value. Read advances the cursor. GetValue decodes the column's entry and fetches the
 * value from the reader, the constants list, the getters list or the cursor position. The
 * remaining IDataRecord and IDataReader members, apart from Close and Dispose, throw
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Data;

internal class ObjectDataReader : IDataReader, IDataRecord, IDisposable
{
    /// <summary>
    /// Parallel to the accessor list. A value of zero or more is a column ordinal in Reader, -1
    /// marks the row-number column, -1000000 - n is the n-th constant and -2000000 - n is the n-th
    /// computed getter.
    /// </summary>
    public int[] Ordinals;
    public IDataReader Reader;
    public DataReaderCursor Source;
    public List<object> Getters = new List<object>();
    public List<object> Constants = new List<object>();
    public int RowNumberIndex = -1;
    public bool HasDeferredAccessors;
    /// <summary>
    /// Holds an accessor only at key positions, whose values are truncated to Size; all other slots
    /// stay null.
    /// </summary>
    public ColumnValue[] Accessors;

    public ObjectDataReader(DataReaderCursor source, List<ColumnValue> accessors)
    {
        Source = source;

        Ordinals = new int[accessors.Count];
        Accessors = new ColumnValue[accessors.Count];

        Reader = source.Reader;
        int accessorPosition = 0;
        for (; accessorPosition < accessors.Count; accessorPosition++)
        {
            ColumnValue accessor = accessors[accessorPosition];
            var column = accessor as ColumnAccessor;

            if (column != null)
            {
                // Ordinals are resolved here, once against the reader, so that each GetValue is
                // only an array lookup.
                Ordinals[accessorPosition] = column.ResolveReaderOrdinal(Reader);
            }
            else if (accessor is RootAccessor)
            {
                Ordinals[accessorPosition] = -1;
                RowNumberIndex = accessorPosition;
            }
            else if (accessor is ConstantAccessor)
            {
                // For example, the first constant gets -1000000 and the second gets -1000001,
                // which GetValue turns back into index 1.
                Ordinals[accessorPosition] = -1000000 - Constants.Count;
                Constants.Add(((ConstantAccessor)accessor).Value);
            }
            else if (accessor is ComputedAccessor)
            {
                // Computed accessors use a lower range; the third one gets -2000002.
                Ordinals[accessorPosition] = -2000000 - Getters.Count;
                Getters.Add(accessor);
            }
            else
            {
                var imember = accessor as DataRecordAccessor;

                if (imember != null)
                {
                    Ordinals[accessorPosition] = imember.ResolveOrdinal(Reader);
                }
                else
                {
                    throw new Exception("Invalid accessor");
                }
            }

            if (accessor.IsKey)
            {
                HasDeferredAccessors = true;
                Accessors[accessorPosition] = accessor;
            }
        }
    }
    public object GetValue(int i)
    {
        // This is checked before the ordinal, so the row-number column is answered from the cursor
        // position rather than from its -1 ordinal.
        if (i == RowNumberIndex)
        {
            return Source.Position;
        }
        var ordinal = Ordinals[i];
        // The lower range is tested first because every computed code is also at most -1000000.
        if (ordinal <= -2000000)
        {
            int index = -ordinal - 2000000;
            return ((ComputedAccessor)Getters[index]).GetValue(Reader);
        }
        else if (ordinal <= -1000000)
        {
            int index = -ordinal - 1000000;
            return Constants[index];
        }
        else if (HasDeferredAccessors && Accessors[i] != null && Accessors[i].IsKey)
        {
            // Key values are read from the reader, and when Size is positive their text is cut to
            // Size characters. For Size 4, "ABCDEFG" gives "ABCD". Null and DBNull pass through
            // unchanged.
            ColumnValue accessor = Accessors[i];
            var value = Reader.GetValue(Ordinals[i]);
            if (value != null && value != DBNull.Value && accessor.Size > 0)
            {
                string str = value.ToString();
                return str.Substring(0, Math.Min(str.Length, accessor.Size));
            }
            return value;
        }
        else
        {
            return Reader.GetValue(Ordinals[i]);
        }
    }
    public void Close()
    {
    }
    public int Depth
    {
        get { throw new NotImplementedException(); }
    }
    public DataTable GetSchemaTable()
    {
        throw new NotImplementedException();
    }
    public bool IsClosed
    {
        get { throw new NotImplementedException(); }
    }
    public bool NextResult()
    {
        throw new NotImplementedException();
    }
    /// <summary>
    /// Advancing is handed to the cursor, which also supplies the position used for the row-number
    /// column.
    /// </summary>
    public bool Read()
    {
        return Source.MoveNext();
    }
    public int RecordsAffected
    {
        get { throw new NotImplementedException(); }
    }
    /// <summary>
    /// Only the references are dropped; the cursor and the reader are neither closed nor disposed
    /// here.
    /// </summary>
    public void Dispose()
    {
        Source = null;
        Reader = null;
    }
    public int FieldCount
    {
        get { return this.Ordinals.Length; }
    }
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
        if (i == RowNumberIndex)
        {
            return typeof(int);
        }
        if (Ordinals[i] <= -2000000)
        {
            return typeof(object);
        }
        if (Ordinals[i] <= -1000000)
        {
            // A constant column reports the runtime type of its value, or object when the value is
            // null; computed columns report object.
            return Constants[-Ordinals[i] - 1000000]?.GetType() ?? typeof(object);
        }
        return Reader.GetFieldType(Ordinals[i]);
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
    /// <summary>
    /// Fills as many slots as the array has, not FieldCount, and returns that length.
    /// </summary>
    public int GetValues(object[] values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = GetValue(i);
        }
        return values.Length;
    }
    public bool IsDBNull(int i)
    {
        throw new NotImplementedException();
    }
    public object this[string name]
    {
        get { throw new NotImplementedException(); }
    }
    public object this[int i]
    {
        get { throw new NotImplementedException(); }
    }
}
