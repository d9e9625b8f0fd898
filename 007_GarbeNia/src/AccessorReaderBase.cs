using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

/// <summary>
/// Reads the items of a bulk data source as rows: one column for each accessor, in the order
/// given. Read moves the source to its next item.
/// </summary>
internal class AccessorReaderBase : IDataReader
{
    protected readonly BulkDataWriter mEnumerator;
    protected readonly List<ColumnValue> mAccessors;
    private bool isClosed;

    public AccessorReaderBase(BulkDataWriter enumerator) : this(enumerator, Enumerable.Empty<ColumnValue>())
    {
    }

    public AccessorReaderBase(BulkDataWriter enumerator, IEnumerable<ColumnValue> accessors)
    {
        mEnumerator = enumerator;
        mAccessors = accessors.ToList();
    }

    public virtual object GetValue(int i)
    {
        return mEnumerator.GetValue(mAccessors[i]);
    }

    public bool Read()
    {
        return !isClosed && mEnumerator.MoveNext();
    }

    public int FieldCount => mAccessors.Count;
    public int Depth => 0;
    public bool IsClosed => isClosed;
    public int RecordsAffected => -1;
    public object this[int i] => GetValue(i);
    public object this[string name] => GetValue(GetOrdinal(name));

    public void Close() => isClosed = true;
    public void Dispose() => Close();
    public bool NextResult() => false;
    public DataTable GetSchemaTable() => null;

    /// <summary>The accessors have no column names; a column is named by its position.</summary>
    public string GetName(int i) => "Column" + i;
    public int GetOrdinal(string name) => int.Parse(name.Substring("Column".Length));

    public Type GetFieldType(int i) => mEnumerator.GetValueType(mAccessors[i]) ?? typeof(object);
    public string GetDataTypeName(int i) => GetFieldType(i).Name;
    public bool IsDBNull(int i) => GetValue(i) == null || GetValue(i) is DBNull;

    public int GetValues(object[] values)
    {
        var count = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < count; i++)
        {
            values[i] = GetValue(i) ?? DBNull.Value;
        }

        return count;
    }

    public bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i));
    public byte GetByte(int i) => Convert.ToByte(GetValue(i));
    public char GetChar(int i) => Convert.ToChar(GetValue(i));
    public DateTime GetDateTime(int i) => Convert.ToDateTime(GetValue(i));
    public decimal GetDecimal(int i) => Convert.ToDecimal(GetValue(i));
    public double GetDouble(int i) => Convert.ToDouble(GetValue(i));
    public float GetFloat(int i) => Convert.ToSingle(GetValue(i));
    public Guid GetGuid(int i) => (Guid)GetValue(i);
    public short GetInt16(int i) => Convert.ToInt16(GetValue(i));
    public int GetInt32(int i) => Convert.ToInt32(GetValue(i));
    public long GetInt64(int i) => Convert.ToInt64(GetValue(i));
    public string GetString(int i) => Convert.ToString(GetValue(i));
    public IDataReader GetData(int i) => (IDataReader)GetValue(i);

    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
    {
        var bytes = (byte[])GetValue(i);
        if (buffer == null)
        {
            return bytes.Length;
        }

        var count = (int)Math.Min(length, bytes.Length - fieldOffset);
        Array.Copy(bytes, fieldOffset, buffer, bufferoffset, count);
        return count;
    }

    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
        var chars = GetString(i).ToCharArray();
        if (buffer == null)
        {
            return chars.Length;
        }

        var count = (int)Math.Min(length, chars.Length - fieldoffset);
        Array.Copy(chars, fieldoffset, buffer, bufferoffset, count);
        return count;
    }
}
