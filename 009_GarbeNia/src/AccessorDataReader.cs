using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

/// <summary>
/// A forward-only reader over a data source: each field is the value of one accessor on the
/// current item, and Read moves the source to its next item.
/// </summary>
internal class AccessorDataReader : IDataReader
{
    protected DataSource2 _source;
    protected List<Accessor> _accessors;

    public AccessorDataReader(DataSource2 source) : this(source, new List<Accessor>())
    {
    }

    public AccessorDataReader(DataSource2 source, IEnumerable<Accessor> accessors)
    {
        _source = source;
        _accessors = accessors.ToList();
    }

    public virtual object GetValue(int i)
    {
        return _source.GetValue(_accessors[i]);
    }

    public bool Read() => _source.MoveNext();

    public int FieldCount => _accessors.Count;

    public string GetName(int i) => _accessors[i].ToString();

    public int GetOrdinal(string name) => _accessors.FindIndex(x => x.ToString() == name);

    public Type GetFieldType(int i)
    {
        var value = GetValue(i);
        return value == null || value == DBNull.Value ? typeof(object) : value.GetType();
    }

    public string GetDataTypeName(int i) => GetFieldType(i).Name;

    public bool IsDBNull(int i)
    {
        var value = GetValue(i);
        return value == null || value == DBNull.Value;
    }

    public int GetValues(object[] values)
    {
        var count = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < count; i++)
            values[i] = GetValue(i);
        return count;
    }

    public object this[int i] => GetValue(i);

    public object this[string name] => GetValue(GetOrdinal(name));

    public bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i));

    public byte GetByte(int i) => Convert.ToByte(GetValue(i));

    public char GetChar(int i) => Convert.ToChar(GetValue(i));

    public Guid GetGuid(int i) => (Guid)GetValue(i);

    public short GetInt16(int i) => Convert.ToInt16(GetValue(i));

    public int GetInt32(int i) => Convert.ToInt32(GetValue(i));

    public long GetInt64(int i) => Convert.ToInt64(GetValue(i));

    public float GetFloat(int i) => Convert.ToSingle(GetValue(i));

    public double GetDouble(int i) => Convert.ToDouble(GetValue(i));

    public string GetString(int i) => Convert.ToString(GetValue(i));

    public decimal GetDecimal(int i) => Convert.ToDecimal(GetValue(i));

    public DateTime GetDateTime(int i) => Convert.ToDateTime(GetValue(i));

    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
    {
        var bytes = (byte[])GetValue(i);
        if (buffer == null)
            return bytes.Length;

        var count = (int)Math.Min(length, bytes.Length - fieldOffset);
        Array.Copy(bytes, fieldOffset, buffer, bufferoffset, count);
        return count;
    }

    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
        var chars = GetString(i).ToCharArray();
        if (buffer == null)
            return chars.Length;

        var count = (int)Math.Min(length, chars.Length - fieldoffset);
        Array.Copy(chars, fieldoffset, buffer, bufferoffset, count);
        return count;
    }

    public IDataReader GetData(int i) => throw new NotSupportedException();

    public int Depth => 0;

    public bool IsClosed => _source == null;

    public int RecordsAffected => -1;

    public DataTable GetSchemaTable() => throw new NotSupportedException();

    public bool NextResult() => false;

    public void Close()
    {
    }

    public void Dispose()
    {
        _source = null;
        _accessors = null;
    }
}
