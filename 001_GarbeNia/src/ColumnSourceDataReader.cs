using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

/// <summary>
/// A forward-only reader over the rows a column source has left, with one field per binding. A
/// provider's bulk copy reads the rows through it.
/// </summary>
internal class ColumnSourceDataReader : DbDataReader
{
    private readonly ColumnSource source;

    private readonly List<ColumnBinding> bindings;

    private bool isClosed;

    public ColumnSourceDataReader(ColumnSource source, List<ColumnBinding> bindings)
    {
        this.source = source;
        this.bindings = bindings;
    }

    public override int FieldCount => bindings.Count;

    public override bool Read()
    {
        return source.MoveNext();
    }

    public override object GetValue(int ordinal)
    {
        var value = source.GetValue(bindings[ordinal]);

        if (value != null && bindings[ordinal] != null && bindings[ordinal].HasMaxLength && bindings[ordinal].MaxLength > 0 && value is string text && text.Length > bindings[ordinal].MaxLength)
        {
            value = text.Substring(0, bindings[ordinal].MaxLength);
        }

        return value ?? DBNull.Value;
    }

    public override int GetValues(object[] values)
    {
        int count = Math.Min(values.Length, bindings.Count);

        for (int i = 0; i < count; i++)
        {
            values[i] = GetValue(i);
        }

        return count;
    }

    public override string GetName(int ordinal) => bindings[ordinal].ToString();

    public override int GetOrdinal(string name) => bindings.FindIndex(x => x.ToString() == name);

    public override Type GetFieldType(int ordinal)
    {
        var value = source.CurrentItem == null ? null : source.GetValue(bindings[ordinal]);
        return value?.GetType() ?? typeof(object);
    }

    public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal).Name;

    public override bool IsDBNull(int ordinal) => GetValue(ordinal) == DBNull.Value;

    public override object this[int ordinal] => GetValue(ordinal);

    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));

    public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));

    public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal));

    public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal));

    public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal));

    public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));

    public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));

    public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);

    public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));

    public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));

    public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));

    public override string GetString(int ordinal) => Convert.ToString(GetValue(ordinal));

    public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
    {
        var bytes = (byte[])GetValue(ordinal);

        if (buffer == null)
        {
            return bytes.Length;
        }

        int count = (int)Math.Min(length, bytes.Length - dataOffset);
        Array.Copy(bytes, dataOffset, buffer, bufferOffset, count);
        return count;
    }

    public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
    {
        var chars = GetString(ordinal).ToCharArray();

        if (buffer == null)
        {
            return chars.Length;
        }

        int count = (int)Math.Min(length, chars.Length - dataOffset);
        Array.Copy(chars, dataOffset, buffer, bufferOffset, count);
        return count;
    }

    public override bool HasRows => source.Count != 0;

    public override bool IsClosed => isClosed;

    public override int RecordsAffected => -1;

    public override int Depth => 0;

    public override bool NextResult() => false;

    public override void Close()
    {
        isClosed = true;
    }

    public override IEnumerator GetEnumerator() => new DbEnumerator(this);
}
