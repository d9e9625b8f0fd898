/// <summary>
/// Presents a DataTableReader's rows as an IDataReader whose fields come from a list of value
/// accessors: table columns (optionally truncated), constants, delegate expressions, or a field
/// that reports Source.currentIndex. The constructor encodes each field's kind into Ordinals, and
/// GetValue decodes that code on every call against the row Source currently points at. Read must
/// therefore advance Source before any row-based value is read. Only GetValue, GetFieldType,
/// FieldCount, Read, Close and Dispose do work; every other IDataRecord member throws
/// NotSupportedException.
/// </summary>
internal class ExpandoDataReader : System.Data.IDataReader, System.IDisposable, System.Data.IDataRecord
{
    /// <summary>
    /// Holds one code per field: a table ordinal (zero or more), -1 for the position field,
    /// -1000000 minus k for constant k, or -2000000 minus k for expression k.
    /// </summary>
    public int[] Ordinals;
    
    public System.Data.DataTable Table;
    
    public DataTableReader Source;
    
    public ExpandoDataReader(DataTableReader source, System.Collections.Generic.List<ValueAccessor> accessors)
    {
        Source = source;
        // The arrays are sized per accessor, so field i maps to accessors[i]; a Columns slot stays
        // null unless its accessor is a column accessor that truncates.
        Ordinals = new int[accessors.Count];
        Columns = new ValueAccessor[accessors.Count];
        Table = source.table;
        for (int index = 0; index < accessors.Count; index += 1)
        {
            ValueAccessor accessor = accessors[index];
            DataColumnAccessor columnAccessor = accessor as DataColumnAccessor;
            if (columnAccessor != null)
            {
                Ordinals[index] = columnAccessor.ResolveTableOrdinal(Table);
                if (accessor.Truncate)
                {
                    // This flag is set once any column truncates, so GetValue can skip the
                    // per-field truncation check when none does.
                    HasTruncation = true;
                    Columns[index] = accessor;
                }
            }
            else
            {
                if (accessor is DefaultAccessor)
                {
                    Ordinals[index] = -1;
                    // ValueIndex records this field; if several default accessors appear, the last
                    // one is the one recorded.
                    ValueIndex = index;
                }
                else
                {
                    if (accessor is ConstantAccessor)
                    {
                        // For example, the third constant (Constants.Count is 2 before the Add)
                        // gets code -1000002, and GetValue recovers index 2 from it.
                        Ordinals[index] = -1000000 - Constants.Count;
                        Constants.Add(((ConstantAccessor)accessor).Value);
                    }
                    else
                    {
                        if (!(accessor is DelegateAccessor))
                        {
                            // An accessor of any other kind is rejected, so construction fails
                            // rather than leaving a field without a code.
                            throw new System.Exception("Invalid Column");
                        }
                        Ordinals[index] = -2000000 - Expressions.Count;
                        Expressions.Add(accessor);
                    }
                }
            }
        }
    }
    
    public object GetValue(int i)
    {
        if (i == ValueIndex)
        {
            return Source.currentIndex;
        }
        int ordinal = Ordinals[i];
        // Expression codes are tested first because every code at or below -2000000 would also
        // pass the constant test below.
        if (ordinal <= -2000000)
        {
            // For example, code -2000001 gives expression index 1, which is evaluated against the
            // current row.
            int expressionIndex = -ordinal - 2000000;
            return ((DelegateAccessor)Expressions[expressionIndex]).GetValue((System.Data.DataRow)Source.current);
        }
        else
        {
            if (ordinal <= -1000000)
            {
                int constantIndex = -ordinal - 1000000;
                return Constants[constantIndex];
            }
            else
            {
                // Only fields whose accessor asked for truncation take this path; null and DBNull
                // pass through unchanged, and a MaxLength of zero or less leaves the value uncut.
                if (HasTruncation && Columns[i] != null && Columns[i].Truncate)
                {
                    ValueAccessor column = Columns[i];
                    object value = ((System.Data.DataRow)Source.current)[Ordinals[i]];
                    if (value != null && !(value == System.DBNull.Value) && column.MaxLength > 0)
                    {
                        string text = value.ToString();
                        // For example, "abcdef" with MaxLength 3 becomes "abc", while a shorter
                        // text is returned whole; a non-string value comes back as its ToString
                        // text.
                        return text.Substring(0, System.Math.Min(text.Length, column.MaxLength));
                    }
                    return value;
                }
                else
                {
                    return ((System.Data.DataRow)Source.current)[Ordinals[i]];
                }
            }
        }
    }
    
    /// <summary>
    /// Nothing is released here; Dispose only drops the references.
    /// </summary>
    public void Close()
    {
    }
    
    public int Depth
    {
        get
        {
            throw new System.NotSupportedException();
        }
    }
    
    public System.Data.DataTable GetSchemaTable()
    {
        throw new System.NotSupportedException();
    }
    
    public bool IsClosed
    {
        get
        {
            throw new System.NotSupportedException();
        }
    }
    
    public bool NextResult()
    {
        throw new System.NotSupportedException();
    }
    
    public bool Read()
    {
        // Advancing Source changes the row that later GetValue calls read.
        return Source.MoveNext();
    }
    
    public int RecordsAffected
    {
        get
        {
            throw new System.NotSupportedException();
        }
    }
    
    public void Dispose()
    {
        // Only the references are cleared; Source is not disposed, and later Read or row-based
        // GetValue calls throw on the null.
        Source = null;
        Table = null;
    }
    
    public int FieldCount
    {
        get
        {
            // There is one field per accessor passed to the constructor.
            return Ordinals.Length;
        }
    }
    
    public bool GetBoolean(int i)
    {
        throw new System.NotSupportedException();
    }
    
    public byte GetByte(int i)
    {
        throw new System.NotSupportedException();
    }
    
    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length)
    {
        throw new System.NotSupportedException();
    }
    
    public char GetChar(int i)
    {
        throw new System.NotSupportedException();
    }
    
    public long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length)
    {
        throw new System.NotSupportedException();
    }
    
    public System.Data.IDataReader GetData(int i)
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
    
    public System.Type GetFieldType(int i)
    {
        // The position field reports int; other fields look up the table column at their stored
        // ordinal.
        if (i == ValueIndex)
        {
            return typeof (int);
        }
        return Table.Columns[Ordinals[i]].DataType;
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
    
    public int GetValues(object[] i)
    {
        throw new System.NotSupportedException();
    }
    
    public bool IsDBNull(int i)
    {
        throw new System.NotSupportedException();
    }
    
    public object this[string name]
    {
        get
        {
            throw new System.NotSupportedException();
        }
    }
    
    public object this[int i]
    {
        get
        {
            throw new System.NotSupportedException();
        }
    }
    
    /// <summary>
    /// Constants are indexed by the number encoded in a constant field's ordinal code.
    /// </summary>
    public System.Collections.Generic.List<object> Constants = new System.Collections.Generic.List<object>();
    
    /// <summary>
    /// Delegate accessors are indexed by the number encoded in an expression field's code; they are
    /// stored as object and cast back in GetValue.
    /// </summary>
    public System.Collections.Generic.List<object> Expressions = new System.Collections.Generic.List<object>();
    
    /// <summary>
    /// This stays -1 when no default accessor was given; since field indexes start at zero, the
    /// comparisons in GetValue and GetFieldType then never match.
    /// </summary>
    public int ValueIndex = -1;
    
    public bool HasTruncation;
    
    /// <summary>
    /// This array runs parallel to Ordinals.
    /// </summary>
    public ValueAccessor[] Columns;
}
