using System.Collections.Generic;
using System.Data;
using System.Linq;

/// <summary>
/// Exposes the items of an iterator as an IDataReader with one column per accessor. Values are read
/// through the iterator, so string truncation and the row-position column work as in
/// AccessorIterator.GetValue; only Read, GetValue, GetValues, IsDBNull, FieldCount and GetFieldType
/// are supported.
/// </summary>
internal class AccessorDataReaderBase : IDataReader
{
    public AccessorIteratorBase Source;
    public IAccessor[] Accessors;

    public AccessorDataReaderBase(AccessorIteratorBase source)
        : this(source, new IAccessor[0])
    {
    }

    public AccessorDataReaderBase(AccessorIteratorBase source, IEnumerable<IAccessor> accessors)
    {
        this.Source = source;
        this.Accessors = accessors.ToArray();
    }

    public virtual object GetValue(int i)
    {
        return this.Source.GetValue(this.Accessors[i]);
    }

    public int GetValues(object[] values)
    {
        int count = System.Math.Min(values.Length, this.FieldCount);
        for (int i = 0; i < count; i++)
        {
            values[i] = this.GetValue(i);
        }

        return count;
    }

    public bool IsDBNull(int i)
    {
        object value = this.GetValue(i);
        return value == null || value == System.DBNull.Value;
    }

    public bool Read()
    {
        return this.Source.MoveNext();
    }

    public int FieldCount =>
        this.Accessors.Length;

    public System.Type GetFieldType(int i)
    {
        return this.Source.GetValueType(this.Accessors[i]);
    }

    public object this[int i] =>
        this.GetValue(i);

    public void Close()
    {
    }

    public void Dispose()
    {
        this.Source = null;
    }

    public int Depth =>
        throw new System.NotSupportedException();
    public DataTable GetSchemaTable()
    {
        throw new System.NotSupportedException();
    }

    public bool IsClosed =>
        throw new System.NotSupportedException();
    public bool NextResult()
    {
        throw new System.NotSupportedException();
    }

    public int RecordsAffected =>
        throw new System.NotSupportedException();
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

    public object this[string name] =>
        throw new System.NotSupportedException();
}
