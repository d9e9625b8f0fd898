/*
 * Presents the rows of a DataReaderWrapper as an IDataReader whose field i comes from the i-th
 * accessor. The constructor resolves every accessor once into an entry of Ordinals: a column
 * ordinal of the wrapped reader, -1 for the position field, or an encoded index into
 * ConstantValues or ValueAccessors. GetValue and GetFieldType decode that entry on each call. Read
 * advances the shared wrapper, which also supplies the position value.
 */
using System;
using System.Collections.Generic;
using System.Data;


internal class AccessorDataReader : IDataReader
{
    /// <summary>
    /// One entry per field. An entry of -2000000 - k points to ValueAccessors[k], -1000000 - k
    /// points to ConstantValues[k], -1 marks the position field, and any other value is an ordinal
    /// of Reader. For the accessors constant, function, constant the entries are -1000000,
    /// -2000000, -1000001.
    /// </summary>
    public int[] Ordinals;
    public IDataReader Reader;

    public DataReaderWrapper Iterator;
    public bool NeedsTransform;
    /// <summary>
    /// Filled only where the accessor has a string data type; other slots stay null, and GetValue
    /// then skips truncation for them.
    /// </summary>
    public IAccessor[] Accessors;
    /// <summary>
    /// Stays -1 when no EmptyAccessor is given; if several are given, the last one is recorded.
    /// </summary>
    public int PositionIndex = -1;
    public List<object> ValueAccessors = new List<object>();
    public List<object> ConstantValues = new List<object>();

    public AccessorDataReader(DataReaderWrapper source, List<IAccessor> accessors)
    {
        this.Iterator = source;
        this.Accessors = new IAccessor[accessors.Count];
        this.Ordinals = new int[accessors.Count];

        Reader = source.DataReader;

        // Accessors are classified by concrete type in this order, so an accessor matching several
        // types takes the first branch; any other type makes the constructor throw.
        for (int i = 0; i < accessors.Count; i++)
        {
            IAccessor accessor = accessors[i];

            DataColumnAccessor columnAccessor = accessor as DataColumnAccessor;

            if (columnAccessor != null)
            {
                this.Ordinals[i] = columnAccessor.ResolveReaderOrdinal(Reader);
            }
            else if (accessor is EmptyAccessor)
            {
                this.Ordinals[i] = -1;
                this.PositionIndex = i;
            }
            else if (accessor is ConstantAccessor)
            {
                // Encoded from the count before the Add, so the k-th constant gets -1000000 - k
                // and is stored at index k.
                this.Ordinals[i] = -1000000 - this.ConstantValues.Count;
                this.ConstantValues.Add(((ConstantAccessor)accessor).Value);
            }
            else if (accessor is FuncValueAccessor)
            {
                // The accessor itself is kept because its value is computed from the reader on
                // every row.
                this.Ordinals[i] = -2000000 - this.ValueAccessors.Count;
                this.ValueAccessors.Add(accessor);
            }
            else if (accessor is DataReaderColumnAccessor)
            {
                this.Ordinals[i] = ((DataReaderColumnAccessor)accessor).ResolveOrdinal(Reader);
            }
            else
            {
                throw new Exception("Invalid accessor");
            }

            // NeedsTransform lets GetValue skip the per-field string check when no accessor has a
            // string type.
            if (accessor.IsStringDataType)
            {
                this.NeedsTransform = true;
                this.Accessors[i] = accessor;
            }
        }
    }

    public object GetValue(int i)
    {
        // Tested first because this field's ordinal is -1 and must never reach the reader.
        if (i == this.PositionIndex)
        {
            return this.Iterator.PositionValue;
        }
        else
        {
            int ordinal = this.Ordinals[i];

            // The function range is tested before the constant range because every value at or
            // below -2000000 is also at or below -1000000. Example: -2000003 maps to
            // ValueAccessors[3].
            if (ordinal <= -2000000)
            {
                int accessorIndex = -ordinal - 2000000;
                return ((FuncValueAccessor)this.ValueAccessors[accessorIndex]).GetValue(this.Reader);
            }

            if (ordinal <= -1000000)
            {
                int constantIndex = -ordinal - 1000000;
                return this.ConstantValues[constantIndex];
            }
            else
            {
                if (this.NeedsTransform)
                {
                    if (this.Accessors[i] != null)
                    {
                        if (this.Accessors[i].IsStringDataType)
                        {
                            IAccessor accessor = this.Accessors[i];

                            object value = this.Reader.GetValue(this.Ordinals[i]);

                            // Null and DBNull pass through unchanged; a positive TruncateLength
                            // cuts the text, so "abcdefgh" with length 5 becomes "abcde", while a
                            // shorter string is returned whole.
                            if (value != null && value != DBNull.Value)
                            {
                                if (accessor.TruncateLength > 0)
                                {
                                    string stringValue = value.ToString();
                                    return stringValue.Substring(0, Math.Min(stringValue.Length, accessor.TruncateLength));
                                }
                            }

                            return value;
                        }
                    }
                }

                return this.Reader.GetValue(this.Ordinals[i]);
            }
        }
    }
    
    #region Implementations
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
    /// The wrapper that moves here also supplies PositionValue, so the position field follows each
    /// Read.
    /// </summary>
    public bool Read()
    {
        return this.Iterator.MoveNext();
    }

    public int RecordsAffected
    {
        get { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Only drops the references held here; the wrapper and the wrapped reader are not closed by
    /// this call.
    /// </summary>
    public void Dispose()
    {
        this.Iterator = null;
        this.Reader = null;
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

    /// <summary>
    /// Uses the same decoding as GetValue. Function fields report object because their value is
    /// known only per row; a constant reports its value's runtime type, or object when it is null
    /// or DBNull.
    /// </summary>
    public Type GetFieldType(int i)
    {
        if (i == this.PositionIndex)
        {
            return typeof(int);
        }
        else
        {
            int ordinal = this.Ordinals[i];

            if (ordinal <= -2000000)
            {
                return typeof(object);
            }

            if (ordinal <= -1000000)
            {
                object constant = this.ConstantValues[-ordinal - 1000000];
                return constant != null && constant != DBNull.Value ? constant.GetType() : typeof(object);
            }

            return this.Reader.GetFieldType(ordinal);
        }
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
    /// Fills exactly values.Length slots through GetValue, so the array must not be longer than
    /// FieldCount; the array length is returned.
    /// </summary>
    public int GetValues(object[] values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = this.GetValue(i);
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

    #endregion

}
