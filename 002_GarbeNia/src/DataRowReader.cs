/*
 * Exposes the rows of a DataTableReader's table through IDataReader, giving each output field one
 * of four sources: a table column, the source's current row index, a stored constant or a wrapper
 * accessor evaluated against the current DataRow. The constructor encodes the source of each field
 * into ColumnMap as an ordinal or a negative code in a reserved range, and GetValue decodes it.
 * Read advances Source, and GetValue reads Source.currentItem, so Read must move onto a row before
 * values are fetched. Besides GetValue, only FieldCount, GetFieldType, Read, Close and Dispose do
 * work; the other typed members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using GarbeNia;
using GarbeNia.Internal;
internal class DataRowReader : IDataReader
{
    /// <summary>
    /// One entry per accessor, in accessor order: a table column ordinal, -1 for the row-index
    /// field, or a negative code for constants and wrappers.
    /// </summary>
    public int[] ColumnMap;
    public System.Data.DataTable Table;
    public DataTableReader Source;
    public bool HasCustomColumns;
    /// <summary>
    /// Holds accessors with HasLength at their field index and null elsewhere; HasCustomColumns
    /// lets GetValue skip this lookup when nothing is set.
    /// </summary>
    public Accessor[] CustomColumns;
    public int IdentityOrdinal = -1;
    public System.Collections.Generic.List<object> Constants = new System.Collections.Generic.List<object>();
    public List<object> Wrappers = new List<object>();
    public DataRowReader(DataTableReader source, System.Collections.Generic.List<Accessor> accessors)
    {
        Source = source;
        Table = source.Table;
        ColumnMap = new int[accessors.Count];
        CustomColumns = new Accessor[accessors.Count];
        for (var index = 0; index < accessors.Count; index++)
        {
            var accessor = accessors[index];
            var columnAccessor = accessor as ColumnValueAccessor;
            if (columnAccessor != null)
            {
                // Column accessors resolve their ordinal against this table once, so GetValue can
                // index the DataRow directly.
                ColumnMap[index] = columnAccessor.ResolveTableOrdinal(Table);
                if (accessor.HasLength)
                {
                    HasCustomColumns = true;
                    CustomColumns[index] = accessor;
                }
            }
            else if (accessor is EmptyAccessor)
            {
                ColumnMap[index] = -1;
                IdentityOrdinal = index;
            }
            else if (accessor is ConstantAccessor)
            {
                // Constants get codes from -1000000 downward, so the first is -1000000 and the
                // second -1000001; GetValue maps -1000001 back to index 1 of Constants.
                ColumnMap[index] = -1000000 - Constants.Count;
                Constants.Add(((ConstantAccessor)accessor).Value);
            }
            else if (accessor is ConstantOrDelegateAccessor)
            {
                // Wrapper codes start at -2000000, below every constant code as long as there are
                // fewer than one million constants.
                ColumnMap[index] = -2000000 - Wrappers.Count;
                Wrappers.Add(accessor);
            }
            else
            {
                // Any other accessor type stops construction, so every field has a known source.
                throw new Exception("Invalid Column");
            }
        }
    }
    public object GetValue(int i)
    {
        // The row-index field is checked first because its ColumnMap entry of -1 is not a valid
        // column ordinal.
        if (i == IdentityOrdinal)
        {
            return Source.CurrentIndex;
        }
        var ordinal = ColumnMap[i];
        // The wrapper range must be tested before the constant range, because every wrapper code
        // is also at most -1000000.
        if (ordinal <= -2000000)
        {
            var wrapperIndex = -ordinal - 2000000;
            return ((ConstantOrDelegateAccessor)Wrappers[wrapperIndex]).GetValue((System.Data.DataRow)Source.currentItem);
        }
        if (ordinal <= -1000000)
        {
            var constantIndex = -ordinal - 1000000;
            return Constants[constantIndex];
        }
        if (HasCustomColumns
        && CustomColumns[i] != null
        && CustomColumns[i].HasLength)
        {
            var customColumn = CustomColumns[i];
            var value = ((DataRow)Source.currentItem)[ColumnMap[i]];
            // Null, DBNull and MaxLength values of zero or less return the raw value; otherwise
            // the value becomes its ToString text, cut to MaxLength, so "abcdefgh" with MaxLength
            // 5 gives "abcde" and shorter text is unchanged.
            if (value != null
            && value != DBNull.Value
            && customColumn.MaxLength > 0)
            {
                var text = value.ToString();
                return text.Substring(0, Math.Min(text.Length, customColumn.MaxLength));
            }
            return value;
        }
        return ((DataRow)Source.currentItem)[ColumnMap[i]];
    }
    public void Close()
    {
    }
    public int Depth
    {
        get { throw new NotSupportedException(); }
    }
    DataTable IDataReader.GetSchemaTable()
    {
        throw new NotSupportedException();
    }
    public bool IsClosed
    {
        get { throw new NotSupportedException(); }
    }
    public bool NextResult()
    {
        throw new NotSupportedException();
    }
    public bool Read()
    {
        // Returns whatever Source.MoveNext returns; no row is buffered here.
        return Source.MoveNext();
    }
    public int RecordsAffected
    {
        get { throw new NotSupportedException(); }
    }
    public void Dispose()
    {
        // Only drops the references; Source itself is not disposed here.
        Source = null;
        Table = null;
    }
    public int FieldCount
    {
        get { return ColumnMap.Length; }
    }
    /// <summary>
    /// Typed getters are not supported, so callers must read every field through GetValue.
    /// </summary>
    public bool GetBoolean(int i)
    {
        throw new NotSupportedException();
    }
    public byte GetByte(int i)
    {
        throw new NotSupportedException();
    }
    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length)
    {
        throw new NotSupportedException();
    }
    public char GetChar(int i)
    {
        throw new NotSupportedException();
    }
    public long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length)
    {
        throw new NotSupportedException();
    }
    public IDataReader GetData(int i)
    {
        throw new NotSupportedException();
    }
    public string GetDataTypeName(int i)
    {
        throw new NotSupportedException();
    }
    public DateTime GetDateTime(int i)
    {
        throw new NotSupportedException();
    }
    public decimal GetDecimal(int i)
    {
        throw new NotSupportedException();
    }
    public double GetDouble(int i)
    {
        throw new NotSupportedException();
    }
    public Type GetFieldType(int i)
    {
        if (i == IdentityOrdinal)
        {
            return typeof(int);
        }
        return Table.Columns[ColumnMap[i]].DataType;
    }
    public float GetFloat(int i)
    {
        throw new NotSupportedException();
    }
    public Guid GetGuid(int i)
    {
        throw new NotSupportedException();
    }
    public short GetInt16(int i)
    {
        throw new NotSupportedException();
    }
    public int GetInt32(int i)
    {
        throw new NotSupportedException();
    }
    public long GetInt64(int i)
    {
        throw new NotSupportedException();
    }
    public string GetName(int i)
    {
        throw new NotSupportedException();
    }
    public int GetOrdinal(string i)
    {
        throw new NotSupportedException();
    }
    public string GetString(int i)
    {
        throw new NotSupportedException();
    }
    public int GetValues(object[] i)
    {
        throw new NotSupportedException();
    }
    public bool IsDBNull(int i)
    {
        throw new NotSupportedException();
    }
    public object this[string name]
    {
        get { throw new NotSupportedException(); }
    }
    public object this[int i]
    {
        get { throw new NotSupportedException(); }
    }
}
