/*
 * Exposes in-memory rows and columns through the IDataReader interface and the IBulkDataTarget
 * bulk-copy interface. ColumnCollection.Add numbers each column by position and registers it in
 * the reader's ColumnsByName dictionary. ResultRow's string indexer and GetOrdinal look names up
 * there through GetValueIgnoreCase. Read moves CurrentIndex forward until it reaches
 * RecordsAffected and builds each row with RowFactory, so RowFactory must be set before the first
 * Read. Each row takes its slot count from the column count when it is built, so columns need to
 * exist before rows are created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

internal static class DictionaryExtensions
{
    /// <summary>
    /// A key with the "(?i:)" prefix has the prefix removed and is first tried exactly, then
    /// compared lowercased with every key; for example "(?i:)name" against the keys {"NAME"} misses
    /// the exact lookup, finds one match and returns that column. Any count of matches other than
    /// one throws. A key without the prefix is looked up exactly, so a missing name throws
    /// KeyNotFoundException.
    /// </summary>
    public static ResultColumn GetValueIgnoreCase(this Dictionary<string, ResultColumn> @this, string key)
    {
        if (key.StartsWith("(?i:)"))
        {
            var newKey = key.Substring("(?i:)".Length);

            if (@this.TryGetValue(newKey, out var value))
            {
                return value;
            }

            var keys = @this.Keys.Where(i => i.ToLowerInvariant() == newKey.ToLowerInvariant()).ToList();

            if (keys.Count == 1)
            {
                return @this[keys[0]];
            }

            throw new Exception("More than one key match the case insensitive source: " + string.Join(",", keys));
        }
        return @this[key];
    }
}

internal class ResultDataReader : IDataReader, IDataRecord, IDisposable, IBulkDataTarget
{
    public ResultDataReader()
    {
        Columns = new ColumnCollection(this);
        RecordsAffected = 0;
        Results = new RowCollection(this);
    }
    /// <summary>
    /// The argument becomes RecordsAffected, which is the number of rows Read will produce.
    /// </summary>
    public ResultDataReader(int i)
    {
        Columns = new ColumnCollection(this);
        RecordsAffected = i;
        Results = new RowCollection(this);
    }

    public ColumnCollection Columns;
    public ResultRow CurrentRow;
    public Func<ResultDataReader, ResultRow> RowFactory;
    public Func<int, object> ValueGetter;
    public RowCollection Results;
    public Action<int, string, object> ValueSetter;

    /// <summary>
    /// Caches one MemberAccessor per label so that GetColumnLabel hands out the same instance for
    /// repeated names.
    /// </summary>
    public Dictionary<string, MemberAccessor> ColumnLabels = new Dictionary<string, MemberAccessor>();
    /// <summary>
    /// Filled by SetColumnOrder with string-typed columns whose target schema column is of type
    /// bit.
    /// </summary>
    public List<ResultColumn> FilteredColumns = new List<ResultColumn>();

    /// <summary>
    /// Starts before the first row so that the first Read moves it to 0.
    /// </summary>
    public int CurrentIndex = -1;
    internal HashSet<ResultColumn> ColumnSet = new HashSet<ResultColumn>();
    /// <summary>
    /// Keys are compared exactly, so two columns whose names differ only in case can both be added.
    /// A case-insensitive lookup that matches both of them then throws.
    /// </summary>
    internal Dictionary<string, ResultColumn> ColumnsByName = new Dictionary<string, ResultColumn>();
    public List<ResultColumn> AllColumns = new List<ResultColumn>();
    public void Dispose() { }
    public string GetName(int i) { return Columns.Items[i].Name; }
    public string GetDataTypeName(int i) { return Columns.Items[i].DataType.Name; }
    public Type GetFieldType(int i) { return Columns.Items[i].DataType; }
    /// <summary>
    /// Reads the current row by position; before the first successful Read, CurrentRow is null.
    /// </summary>
    public object GetValue(int i) { return CurrentRow[i]; }
    public int GetValues(object[] i) { throw new NotImplementedException(); }
    /// <summary>
    /// Accepts the "(?i:)" prefix for a case-insensitive match, and otherwise needs the exact name.
    /// </summary>
    public int GetOrdinal(string i) { return ColumnsByName.GetValueIgnoreCase(i).Ordinal; }
    public bool GetBoolean(int i) { throw new NotImplementedException(); }
    public byte GetByte(int i) { throw new NotImplementedException(); }
    public long GetBytes(int i, long l, byte[] bytes, int i1, int length) { throw new NotImplementedException(); }
    public char GetChar(int i) { throw new NotImplementedException(); }
    public long GetChars(int i, long l, char[] chars, int i1, int length) { throw new NotImplementedException(); }
    public Guid GetGuid(int i) { throw new NotImplementedException(); }
    public short GetInt16(int i) { throw new NotImplementedException(); }
    public int GetInt32(int i) { throw new NotImplementedException(); }
    public long GetInt64(int i) { throw new NotImplementedException(); }
    public float GetFloat(int i) { throw new NotImplementedException(); }
    public double GetDouble(int i) { throw new NotImplementedException(); }
    public string GetString(int i) { throw new NotImplementedException(); }
    public decimal GetDecimal(int i) { throw new NotImplementedException(); }
    public DateTime GetDateTime(int i) { throw new NotImplementedException(); }
    public IDataReader GetData(int i) { throw new NotImplementedException(); }
    public bool IsDBNull(int i) { throw new NotImplementedException(); }
    public int FieldCount => Columns.Count;
    object IDataRecord.this[int i] => throw new NotImplementedException();
    object IDataRecord.this[string name] => throw new NotImplementedException();
    public void Close() { }
    public DataTable GetSchemaTable() { throw new NotImplementedException(); }
    public bool NextResult() { throw new NotImplementedException(); }
    /// <summary>
    /// With RecordsAffected 2, the first two calls move CurrentIndex to 0 and then 1, build a row
    /// each time and return true. The third call moves it to 2 and returns false without calling
    /// RowFactory. Later calls skip the loop and keep returning false.
    /// </summary>
    public bool Read()
    {
        while (CurrentIndex < RecordsAffected)
        {
            CurrentIndex++;
            if (CurrentIndex >= RecordsAffected)
            {
                break;
            }
            CurrentRow = RowFactory(this);
            break;
        }
        return CurrentIndex < RecordsAffected;
    }
    public int Depth { get; private set; }
    public bool IsClosed { get; private set; }
    public int RecordsAffected { get; private set; }
    /// <summary>
    /// The accessor's string form is passed as the column name, and the actual write is left to the
    /// ValueSetter delegate.
    /// </summary>
    public void SetValue(int position, ColumnValue accessor, object value)
    {
        ValueSetter(position, accessor.ToString(), value);
    }
    /// <summary>
    /// A key column with a non-null value and a positive Size is returned as its string form
    /// truncated to Size characters; for example "ABCDEF" with Size 3 gives "ABC". Any other value
    /// is returned from the row unchanged.
    /// </summary>
    public object GetValue(ColumnValue accessor)
    {
        if (accessor.IsKey)
        {
            var r = CurrentRow[accessor.ToString()];
            if (r != null && r != DBNull.Value)
            {
                var result2 = r.ToString();
                if (accessor.Size > 0)
                {
                    return result2.Substring(0, System.Math.Min(result2.Length, accessor.Size));
                }
                return r;
            }
        }
        return CurrentRow[accessor.ToString()];
    }
    /// <summary>
    /// Only mappings with a non-empty reference are resolved, and a reference that resolves to no
    /// column throws. A column is added once for each mapping that qualifies, so repeated
    /// references add it more than once.
    /// </summary>
    public void SetColumnOrder(List<ColumnMappingState> columns)
    {
        foreach (var twoNetDataColumn in columns)
        {
            if (!string.IsNullOrEmpty(twoNetDataColumn.Reference.ToString()))
            {
                var column = ColumnsByName.GetValueIgnoreCase(twoNetDataColumn.Reference.ToString());
                if (twoNetDataColumn.SchemaColumn.DbType != null &&
                    twoNetDataColumn.SchemaColumn.DbType.Equals(SqlDbType.Bit))
                {
                    if (column.DataType == typeof(string))
                        FilteredColumns.Add(column);
                }
            }
        }
    }
    /// <summary>
    /// Delegates to ValueGetter when it is assigned; otherwise it throws.
    /// </summary>
    public object GetValueAt(int i) { if (ValueGetter != null) { return ValueGetter(i); } throw new NotImplementedException(); }
    public ResultRow CreateRow()
    {
        return new ResultRow(this);
    }
    public MemberAccessor GetColumnLabel(string i)
    {
        if (!ColumnLabels.ContainsKey(i))
            ColumnLabels.Add(i, new MemberAccessor(i));
        return ColumnLabels[i];
    }
}
internal class ResultColumn
{
    private Type _dataType;
    private string _name;
    private int _ordinal;

    /// <summary>
    /// A column created with only a name is typed as string.
    /// </summary>
    public ResultColumn(string columnName)
    {
        Name = columnName;
        DataType = typeof(string);
    }
    public ResultColumn(string columnName, Type dataType)
    {
        Name = columnName;
        DataType = dataType;
    }

    public Type DataType
    {
        get => _dataType;
        set => _dataType = value;
    }

    public string Name
    {
        get => _name;
        set => _name = value;
    }

    public int Ordinal
    {
        get { return _ordinal; }
        // Set by ColumnCollection.Add to the column's position, which is also its index in each
        // row's Values list.
        internal set => _ordinal = value;
    }
}
internal class ColumnCollection : IEnumerable<ResultColumn>, IEnumerable
{
    private readonly ResultDataReader _reader;

    public ColumnCollection(ResultDataReader i) { Items = new List<ResultColumn>(); _reader = i; }
    public List<ResultColumn> Items { get; set; }
    public int Count
    {
        get
        {
            return Items.Count;
        }
    }
    public ResultColumn this[int columnIndex]
    {
        get { return Items[columnIndex]; }
    }
    public IEnumerator<ResultColumn> GetEnumerator() { return Items.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }

    /// <summary>
    /// The ordinal is taken before the column is appended, so the first column gets 0, the next 1,
    /// and so on. Adding a second column with exactly the same name throws ArgumentException.
    /// </summary>
    public void Add(ResultColumn dataColumn)
    {
        dataColumn.Ordinal = Items.Count;
        Items.Add(dataColumn);
        _reader.ColumnSet.Add(dataColumn);
        _reader.ColumnsByName.Add(dataColumn.Name, dataColumn);
    }
    public void Add(string columnName)
    {
        Add(new ResultColumn(columnName));
    }
    public void Add(string columnName, Type dataType)
    {
        Add(new ResultColumn(columnName, dataType));
    }
}
internal class ResultRow
{
    public ResultDataReader Reader;
    public List<object> Values;

    /// <summary>
    /// Every slot starts as DBNull.Value, one slot for each column that exists at this moment.
    /// </summary>
    public ResultRow(ResultDataReader parent)
    {
        Reader = parent;
        Values = new List<object>();

        int x = 0;
        while (x < Reader.Columns.Count)
        {
            Values.Add(DBNull.Value);
            x++;
        }
    }
    /// <summary>
    /// Supplied values fill the leading slots and the rest are padded with DBNull; for example, 3
    /// columns with the values {1, "a"} give [1, "a", DBNull]. Passing more values than there are
    /// columns throws.
    /// </summary>
    public ResultRow(ResultDataReader parent, object[] values)
    {
        Reader = parent;
        if (values.Length > Reader.Columns.Count)
        {
            throw new Exception("Oops! The rows countains more values then columns!");
        }
        Values = new List<object>();

        int t = 0;
        while (t < values.Length)
        {
            Values.Add(values[t]);
            t++;
        }
        while (t < Reader.Columns.Count)
        {
            Values.Add(DBNull.Value);
            t++;
        }
    }
    public object this[int columnIndex] { get { return Values[columnIndex]; } set { Values[columnIndex] = value; } }
    /// <summary>
    /// Every access resolves the name again through GetValueIgnoreCase, so the same prefix and
    /// ambiguity rules apply as in GetOrdinal.
    /// </summary>
    public object this[string columnName] { get { return Values[Reader.ColumnsByName.GetValueIgnoreCase(columnName).Ordinal]; } set { Values[Reader.ColumnsByName.GetValueIgnoreCase(columnName).Ordinal] = value; } }
    /// <summary>
    /// Uses the column's stored Ordinal directly, which matches this row only if the column belongs
    /// to the same reader.
    /// </summary>
    public object this[ResultColumn dataColumn] { get { return Values[dataColumn.Ordinal]; } set { Values[dataColumn.Ordinal] = value; } }
}
/// <summary>
/// Wraps a plain list of rows, and enumerating it goes straight through that list.
/// </summary>
internal class RowCollection : IEnumerable<ResultRow>, IEnumerable
{
    public ResultDataReader Reader;
    public List<ResultRow> Rows;
    public RowCollection(ResultDataReader parent)
    {
        Reader = parent;
        Rows = new List<ResultRow>();
    }
    public int Count
    {
        get
        {
            return Rows.Count;
        }
    }
    public IEnumerator<ResultRow> GetEnumerator() { return Rows.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return Rows.GetEnumerator(); }
}
