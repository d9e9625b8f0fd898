/*
 * Serves rows through IDataReader. Columns are registered through ColumnCollection, and each row
 * is produced on demand by the RowFactory delegate. Read moves position forward until it reaches
 * RecordsAffected, which acts as the row count, and keeps each new row in CurrentRow. GetValue
 * reads that row either by index or by a case-insensitive column name taken from an Accessor.
 * Values go back through the caller-supplied ValueSetter, and ReadValueDelegate reads them through
 * ValueGetter.
 */
using System;
using System.Collections.Generic;
using System.Data;

internal class EntityDataReader : IDataReader, IDisposable, IDataRecord, IBulkWriter
{
    public EntityDataReader()
    {
        Columns = new ColumnCollection(this);
        Rows = new RowCollection(this);
        RecordsAffected = 0;
    }

    /// <summary>
    /// This sets the number of rows Read walks through. The parameterless constructor leaves it at
    /// 0, so there Read returns false on the first call.
    /// </summary>
    public EntityDataReader(int recordsAffected)
    {
        Columns = new ColumnCollection(this);
        RecordsAffected = recordsAffected;
        Rows = new RowCollection(this);
    }

    /// <summary>
    /// GetAccessor fills this cache with one MemberAccessor per distinct name.
    /// </summary>
    public Dictionary<string, MemberAccessor> accessorsByName = new Dictionary<string, MemberAccessor>();

    private int _depth;

    private int _fieldCount;

    private bool _isClosed;

    private int _recordsAffected;

    /// <summary>
    /// CollectNonStringColumns fills this with string-typed reader columns that are bound to bit
    /// schema columns.
    /// </summary>
    public List<ReaderColumn> nonStringColumns = new List<ReaderColumn>();

    /// <summary>
    /// Index of the current row. It is -1 before the first Read and stops at RecordsAffected.
    /// </summary>
    public int position = -1;

    /// <summary>
    /// ColumnCollection.Add fills this set and columnsByName together with Columns.
    /// </summary>
    internal HashSet<ReaderColumn> columnSet = new HashSet<ReaderColumn>();

    internal Dictionary<string, ReaderColumn> columnsByName = new Dictionary<string, ReaderColumn>();

    public List<ReaderColumn> columnList = new List<ReaderColumn>();

    public ColumnCollection Columns;

    public ReaderRow CurrentRow;

    /// <summary>
    /// Read calls this once for each row index below RecordsAffected, so it must be set before the
    /// first Read that can succeed.
    /// </summary>
    public Func<EntityDataReader, ReaderRow> RowFactory;

    public Func<int, object> ValueGetter;

    public RowCollection Rows;

    public Action<int, string, object> ValueSetter;

    public int FieldCount
    {
        get { return _fieldCount; }
        private set { _fieldCount = value; }
    }

    object IDataRecord.this[int i]
    {
        get { throw new NotImplementedException(); }
    }

    object IDataRecord.this[string name]
    {
        get { throw new NotImplementedException(); }
    }

    public void Close()
    {
    }

    public DataTable GetSchemaTable()
    {
        throw new NotImplementedException();
    }

    public bool NextResult()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Trace with RecordsAffected 2: position goes from -1 to 0 and a row is built (true), then
    /// from 0 to 1 and a row is built (true), then from 1 to 2 with no row (false). Later calls
    /// leave position at 2 and keep returning false.
    /// </summary>
    public bool Read()
    {
        if (position < RecordsAffected)
        {
            position++;

            if (position < RecordsAffected)
            {
                CurrentRow = RowFactory(this);
            }
        }

        return position < RecordsAffected;
    }

    public string GetName(int i)
    {
        return Columns.Columns[i].ColumnName;
    }

    public string GetDataTypeName(int i)
    {
        return Columns.Columns[i].DataType.Name;
    }

    public Type GetFieldType(int i)
    {
        return Columns.Columns[i].DataType;
    }

    /// <summary>
    /// Before the first successful Read, CurrentRow is null. After the last successful Read, it
    /// still holds the final row.
    /// </summary>
    public object GetValue(int i)
    {
        return CurrentRow[i];
    }

    public int GetValues(object[] values)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The name lookup ignores case, and the found column's Ordinal is its index.
    /// </summary>
    public int GetOrdinal(string name)
    {
        return DictionaryExtensions2.GetValueIgnoringCase(columnsByName, name).Ordinal;
    }

    public bool GetBoolean(int i)
    {
        throw new NotImplementedException();
    }

    public byte GetByte(int i)
    {
        throw new NotImplementedException();
    }

    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length)
    {
        throw new NotImplementedException();
    }

    public char GetChar(int i)
    {
        throw new NotImplementedException();
    }

    public long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length)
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

    public float GetFloat(int i)
    {
        throw new NotImplementedException();
    }

    public double GetDouble(int i)
    {
        throw new NotImplementedException();
    }

    public string GetString(int i)
    {
        throw new NotImplementedException();
    }

    public decimal GetDecimal(int i)
    {
        throw new NotImplementedException();
    }

    public DateTime GetDateTime(int i)
    {
        throw new NotImplementedException();
    }

    public IDataReader GetData(int i)
    {
        throw new NotImplementedException();
    }

    public bool IsDBNull(int i)
    {
        throw new NotImplementedException();
    }

    public void Dispose()
    {
    }

    public int Depth
    {
        get { return _depth; }
        private set { _depth = value; }
    }

    public bool IsClosed
    {
        get { return _isClosed; }
        private set { _isClosed = value; }
    }

    public int RecordsAffected
    {
        get { return _recordsAffected; }
        private set { _recordsAffected = value; }
    }

    public void SetValue(int position, Accessor accessor, object value)
    {
        // The accessor's name is resolved to the reader column the way GetValue reads it, so a
        // "(?i:)" name reaches the setter as the column's own name.
        ValueSetter(position, DictionaryExtensions2.GetValueIgnoringCase(columnsByName, accessor.ToString()).ColumnName, value);
    }

    /// <summary>
    /// For optional accessors with a positive Precision, the value's string form is cut to that
    /// many characters. For example, Precision 3 turns "ABCDE" into "ABC" and leaves "AB"
    /// unchanged. Null and DBNull pass through as they are, and so does every value read through a
    /// non-optional accessor.
    /// </summary>
    public object GetValue(Accessor accessor)
    {
        if (accessor.IsOptional)
        {
            object value = CurrentRow[accessor.ToString()];

            if (value != null && value != DBNull.Value)
            {
                if (accessor.Precision > 0)
                {
                    string buffer = value.ToString();

                    return buffer.Substring(0, Math.Min(buffer.Length, accessor.Precision));
                }
            }

            return value;
        }

        return CurrentRow[accessor.ToString()];
    }

    /// <summary>
    /// For each bulk column with non-empty converter text, the reader column of that name is
    /// recorded only if the schema DbType is SqlDbType.Bit and the reader column's type is string.
    /// </summary>
    public void CollectNonStringColumns(List<BulkColumnInfo> columns)
    {
        foreach (BulkColumnInfo item in columns)
        {
            if (!String.IsNullOrEmpty(item.Converter.ToString()))
            {
                ReaderColumn column = DictionaryExtensions2.GetValueIgnoringCase(columnsByName, item.Converter.ToString());

                if (item.SchemaColumn.DbType != null)
                {
                    if (item.SchemaColumn.DbType.Equals(SqlDbType.Bit))
                    {
                        if (column.DataType == typeof(string))
                        {
                            nonStringColumns.Add(column);
                        }
                    }
                }
            }
        }
    }

    public object ReadValueDelegate(int i)
    {
        // Without a supplied ValueGetter there is no way to read by index, so this throws.
        if (ValueGetter == null)
            throw new NotImplementedException();

        return ValueGetter(i);
    }

    /// <summary>
    /// A new row holds one DBNull for each column registered at that moment, so columns must be
    /// added before rows are created.
    /// </summary>
    public ReaderRow CreateRow()
    {
        return new ReaderRow(this);
    }

    /// <summary>
    /// The accessor is created on the first request for a name, and the same instance is returned
    /// afterwards. This dictionary uses the default comparer, so names here match case-sensitively.
    /// </summary>
    public MemberAccessor GetAccessor(string name)
    {
        if (accessorsByName.ContainsKey(name) == false)
        {
            accessorsByName.Add(name, new MemberAccessor(name));
        }

        return accessorsByName[name];
    }
}
