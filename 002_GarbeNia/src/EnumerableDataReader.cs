/// <summary>
/// Exposes an AccessorIteratorBase as an IDataReader: each field is one accessor read on the
/// iterator's current item, and Read moves the iterator.
/// </summary>
internal class EnumerableDataReader : IDataReader
{
    internal AccessorIteratorBase Iterator;
    internal Accessor[] Accessors;
    private bool closed;

    public EnumerableDataReader(AccessorIteratorBase root) : this(root, new Accessor[0])
    {
    }

    public EnumerableDataReader(AccessorIteratorBase root, IEnumerable<Accessor> accessors)
    {
        Iterator = root;
        Accessors = accessors.ToArray();
    }

    public virtual object GetValue(int i) => Iterator.GetValue(Accessors[i]);

    public bool Read() => Iterator.MoveNext();

    public int FieldCount => Accessors.Length;

    public string GetName(int i) => Accessors[i].ToString();

    public int GetOrdinal(string name) => Array.FindIndex(Accessors, x => x.ToString() == name);

    public Type GetFieldType(int i) => Iterator.GetValueType(Accessors[i]);

    public string GetDataTypeName(int i) => GetFieldType(i).Name;

    public int GetValues(object[] values)
    {
        var count = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < count; i++)
            values[i] = GetValue(i);
        return count;
    }

    public bool IsDBNull(int i)
    {
        var value = GetValue(i);
        return value == null || value == DBNull.Value;
    }

    public object this[int i] => GetValue(i);

    public object this[string name] => GetValue(GetOrdinal(name));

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

    public IDataReader GetData(int i) => (IDataReader)GetValue(i);

    public DataTable GetSchemaTable() => null;

    public bool NextResult() => false;

    public int Depth => 0;

    public bool IsClosed => closed;

    public int RecordsAffected => -1;

    public void Close() => closed = true;

    public void Dispose() => Close();
}
