/*
 * Wraps another data reader and passes every member straight through to it. The one exception is
 * Read: each successful Read also takes the integer in the ZZZ_Recursion column and appends it to
 * recursionValues. Once the rows have been read, recursionValues holds one entry per row, in the
 * order the rows were read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

class HierarchyReader : DbDataReader
{
    /// <summary>
    /// Grows by one for each row read and is never cleared here, so rows with recursion 0, 1 and 1
    /// leave [0, 1, 1].
    /// </summary>
    public List<int> recursionValues = new List<int>();
    /// <summary>
    /// Position of the ZZZ_Recursion column, looked up once when the reader is built.
    /// </summary>
    public int recursionOrdinal;
    /// <summary>
    /// The wrapped reader, which Close and every getter act on directly, so closing this wrapper
    /// closes it too.
    /// </summary>
    public DbDataReader innerReader;

    public HierarchyReader(DbDataReader reader)
    {
        innerReader = reader;
        // GetOrdinal fails if the inner reader has no ZZZ_Recursion column, so only readers whose
        // result includes that column can be wrapped.
        recursionOrdinal = innerReader.GetOrdinal("ZZZ_Recursion");
    }

    public override int Depth
    {
        get { return innerReader.Depth; }
    }

    public override bool IsClosed
    {
        get { return innerReader.IsClosed; }
    }

    public override int RecordsAffected
    {
        get { return innerReader.RecordsAffected; }
    }

    public override int FieldCount
    {
        get { return innerReader.FieldCount; }
    }

    public override object this[int ordinal]
    {
        get { return innerReader[ordinal]; }
    }

    public override object this[string name]
    {
        get { return innerReader[name]; }
    }

    public override bool HasRows
    {
        get { return innerReader.HasRows; }
    }

    public override void Close()
    {
        innerReader.Close();
    }

    public override DataTable GetSchemaTable()
    {
        return innerReader.GetSchemaTable();
    }

    /// <summary>
    /// Moves to the next result set without looking up ZZZ_Recursion again, so Read keeps using the
    /// position found in the constructor.
    /// </summary>
    public override bool NextResult()
    {
        return innerReader.NextResult();
    }

    public override bool Read()
    {
        var readerRes = innerReader.Read();

        // When rows run out, Read returns false and nothing is recorded.
        if (readerRes)
        {
            // Reads the column as a 32-bit integer for the current row before the caller sees the
            // row, so a null or non-integer value here makes this Read throw.
            var recursion = innerReader.GetInt32(recursionOrdinal);
            recursionValues.Add(recursion);
        }

        return readerRes;
    }

    public override bool GetBoolean(int i)
    {
        return innerReader.GetBoolean(i);
    }

    public override byte GetByte(int i)
    {
        return innerReader.GetByte(i);
    }

    public override long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
    {
        return innerReader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
    }

    public override char GetChar(int i)
    {
        return innerReader.GetChar(i);
    }

    public override long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
        return innerReader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
    }

    public override Guid GetGuid(int i)
    {
        return innerReader.GetGuid(i);
    }

    public override Int16 GetInt16(int i)
    {
        return innerReader.GetInt16(i);
    }

    public override Int32 GetInt32(int i)
    {
        return innerReader.GetInt32(i);
    }

    public override Int64 GetInt64(int i)
    {
        return innerReader.GetInt64(i);
    }

    public override DateTime GetDateTime(int i)
    {
        return innerReader.GetDateTime(i);
    }

    public override string GetString(int i)
    {
        return innerReader.GetString(i);
    }

    public override decimal GetDecimal(int i)
    {
        return innerReader.GetDecimal(i);
    }

    public override double GetDouble(int i)
    {
        return innerReader.GetDouble(i);
    }

    public override float GetFloat(int i)
    {
        return innerReader.GetFloat(i);
    }

    public override string GetName(int i)
    {
        return innerReader.GetName(i);
    }

    public override int GetValues(object[] values)
    {
        return innerReader.GetValues(values);
    }

    public override bool IsDBNull(int i)
    {
        return innerReader.IsDBNull(i);
    }

    public override int GetOrdinal(string name)
    {
        return innerReader.GetOrdinal(name);
    }

    public override string GetDataTypeName(int i)
    {
        return innerReader.GetDataTypeName(i);
    }

    public override Type GetFieldType(int i)
    {
        return innerReader.GetFieldType(i);
    }

    public override object GetValue(int ordinal)
    {
        return innerReader.GetValue(ordinal);
    }

    public override System.Collections.IEnumerator GetEnumerator()
    {
        return innerReader.GetEnumerator();
    }
}
