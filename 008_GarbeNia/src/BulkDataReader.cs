/*
 * An in-memory reader that hands rows to a consumer one at a time through IDataReader, building
 * each row on demand. Columns are registered through ColumnCollection, which also fills the name
 * lookup and column set held here; rows take their size from the column count when built, so
 * columns must be defined before rows are created. Read moves a cursor up to RecordsAffected and
 * asks the RowLoader delegate for each new row, which then serves GetValue and the accessor-based
 * lookups. RowLoader, ValueGetter and ValueSetter are assigned from outside and carry the per-row
 * logic.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

internal class BulkDataReader : IDataReader, IDataSource
{
    #region Constructors

    /// <summary>
    /// With this constructor RecordsAffected stays zero and has only a private setter, so Read
    /// returns false on its first call and RowLoader is never invoked.
    /// </summary>
    public BulkDataReader()
    {
        // The collections receive this reader so that adding a column also updates ColumnsByName
        // and ColumnSet here.
        Columns = new ColumnCollection(this);
        Rows = new RowCollection(this);
        RecordsAffected = 0;
    }

    /// <summary>
    /// recordsAffected is the number of rows Read will yield: with 3, Read returns true three
    /// times, for cursor positions 0, 1 and 2, then false.
    /// </summary>
    public BulkDataReader(int recordsAffected)
    {
        Columns = new ColumnCollection(this);
        Rows = new RowCollection(this);
        RecordsAffected = recordsAffected;
    }

    #endregion

    #region Column members

    public ColumnCollection Columns;

    public RowCollection Rows;

    /// <summary>
    /// Filled lazily by GetOrAddParameter; the dictionary uses its default comparer, so keys here
    /// are matched case-sensitively, unlike column lookups that go through GetCaseInsensitiveValue.
    /// </summary>
    public Dictionary<string, MemberAccessor> ParametersByName = new Dictionary<string, MemberAccessor>();

    internal HashSet<ReaderColumn> ColumnSet = new HashSet<ReaderColumn>();
    /// <summary>
    /// Filled by ColumnCollection.Add with Dictionary.Add, which throws if a column with the exact
    /// same name is added twice.
    /// </summary>
    internal Dictionary<string, ReaderColumn> ColumnsByName = new Dictionary<string, ReaderColumn>();

    public List<ReaderColumn> NonStringColumns = new List<ReaderColumn>();

    public List<ReaderColumn> OrderedColumns = new List<ReaderColumn>();

    /// <summary>
    /// Collects reader columns that hold strings but are mapped to a parameter declared as
    /// SqlDbType.Bit, appending them to NonStringColumns; mappings whose source column text is null
    /// or empty are skipped.
    /// </summary>
    public void CollectNonStringColumns(List<ColumnMapping2> copySqlColumns)
    {
        foreach (var sqlColumn in copySqlColumns)
        {
            if (!string.IsNullOrEmpty(sqlColumn.SourceColumn.ToString()))
            {
                var dataColumn = DictionaryExtensions2.GetCaseInsensitiveValue(ColumnsByName, sqlColumn.SourceColumn.ToString());

                // DbType is tested for null before Equals is called on it.
                if (sqlColumn.Parameter.DbType != null && sqlColumn.Parameter.DbType.Equals(SqlDbType.Bit) && dataColumn.FieldType == typeof(string))
                {
                    NonStringColumns.Add(dataColumn);
                }
            }
        }
    }

    #endregion

    #region Expression

    /// <summary>
    /// Read calls this once per advance while the cursor is still inside RecordsAffected, and
    /// stores its result in CurrentRow.
    /// </summary>
    public Func<BulkDataReader, DataRow2> RowLoader;

    /// <summary>
    /// Called by InvokeValueGetter with a column position.
    /// </summary>
    public Func<int, object> ValueGetter;

    /// <summary>
    /// Called by SetValue with the position, the accessor's string form and the value.
    /// </summary>
    public Action<int, string, object> ValueSetter;

    #endregion

    #region IDataReader

    #region Dispose

    public void Dispose()
    {
        // Do nothing
    }

    #endregion

    #region IDataRecord

    /// <summary>
    ///     Return the column name of the given column position.
    /// </summary>
    public string GetName(int i)
    {
        // Indexes the column list directly, so i must lie in [0, Count); a column's list index
        // equals its Ordinal because ColumnCollection.Add assigns the count before appending.
        return Columns.Columns[i].Name;
    }

    /// <summary>
    ///     Return the data type name of the column specified.
    /// </summary>
    public string GetDataTypeName(int i)
    {
        return Columns.Columns[i].FieldType.Name;
    }

    /// <summary>
    ///     Return the column type of the given column position.
    /// </summary>
    public Type GetFieldType(int i)
    {
        return Columns.Columns[i].FieldType;
    }

    /// <summary>
    ///     Return the value of the cached row at the given position.
    /// </summary>
    public object GetValue(int i)
    {
        // Reads from the row cached by the last Read; before the first Read, CurrentRow is still
        // null.
        return CurrentRow[i];
    }

    public int GetValues(object[] i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    ///     Return the column position of the given column name.
    /// </summary>
    public int GetOrdinal(string i)
    {
        // Resolves a name to its ordinal through the case-insensitive helper over ColumnsByName.
        return DictionaryExtensions2.GetCaseInsensitiveValue(ColumnsByName, i).Ordinal;
    }

    #region Typed Accessors

    public bool GetBoolean(int i)
    {
        throw new NotImplementedException();
    }

    public byte GetByte(int i)
    {
        throw new NotImplementedException();
    }

    public long GetBytes(int i, long s, byte[] bytes, int bi, int l)
    {
        throw new NotImplementedException();
    }

    public char GetChar(int i)
    {
        throw new NotImplementedException();
    }

    public long GetChars(int i, long s, char[] chars, int ci, int l)
    {
        throw new NotImplementedException();
    }

    public Guid GetGuid(int i)
    {
        throw new NotImplementedException();
    }

    public Int16 GetInt16(int i)
    {
        throw new NotImplementedException();
    }

    public Int32 GetInt32(int i)
    {
        throw new NotImplementedException();
    }

    public Int64 GetInt64(int i)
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

    #endregion

    #region Define Before Open only

    public int FieldCount { get; private set; }

    object IDataRecord.this[int i]
    {
        get { throw new NotImplementedException(); }
    }

    object IDataRecord.this[string name]
    {
        get { throw new NotImplementedException(); }
    }

    #endregion

    #endregion

    #region IDataReader

    /// <summary>
    ///     Close the cursor.
    /// </summary>
    public void Close()
    {
        // Do nothing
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
    ///     Read to the next row.
    /// </summary>
    public bool Read()
    {
        // Trace with RecordsAffected 2, cursor starting at -1: first call moves to 0, loads a row,
        // returns true; second moves to 1, loads, returns true; third moves to 2, loads nothing,
        // returns false; later calls fail the outer check and keep returning false.
        if (currentRowIndex < RecordsAffected)
        {
            currentRowIndex++;

            // Stops RowLoader from being called for the step past the last row.
            if (currentRowIndex < RecordsAffected)
            {
                CurrentRow = RowLoader(this);
            }
        }

        return currentRowIndex < RecordsAffected;
    }

    /// <summary>
    ///     Return the nested depth of the current row.
    /// </summary>
    public int Depth { get; private set; }

    /// <summary>
    ///     Return true if the cursor is closed.
    /// </summary>
    public bool IsClosed { get; private set; }

    /// <summary>
    ///     Return the number of rows affected before the cursor is closed.
    /// </summary>
    public int RecordsAffected { get; private set; }

    #endregion

    #endregion

    #region Extension methods

    public void SetValue(int position, ValueAccessor accessor, object value)
    {
        // ValueSetter must be assigned before this is called.
        ValueSetter(position, accessor.ToString(), value);
    }

    /// <summary>
    /// Looks up the current row by the accessor's string form. For a string accessor with a
    /// positive MaxLength, a non-null value is converted to text and cut: "abcdef" with MaxLength 4
    /// gives "abcd", while a shorter value is returned whole as a string.
    /// </summary>
    public object GetValue(ValueAccessor accessor)
    {
        string stringValue;

        if (accessor.IsString)
        {
            var value = CurrentRow[accessor.ToString()];

            if (value != null && value != DBNull.Value)
            {
                stringValue = value.ToString();

                if (accessor.MaxLength > 0)
                {
                    return stringValue.Substring(0, Math.Min(stringValue.Length, accessor.MaxLength));
                }
            }

            // Reached for null, DBNull or a MaxLength of zero or less; the original object is
            // returned, not its string form.
            return value;
        }

        return CurrentRow[accessor.ToString()];
    }

    /// <summary>
    /// Throws NotImplementedException when no ValueGetter has been assigned.
    /// </summary>
    public object InvokeValueGetter(int position)
    {
        if (ValueGetter != null)
        {
            return ValueGetter(position);
        }

        throw new NotImplementedException();
    }

    public DataRow2 CreateRow()
    {
        // The new row holds one DBNull per column defined at this moment; columns added later do
        // not extend it.
        return new DataRow2(this);
    }

    /// <summary>
    /// Creates the accessor on first request and returns that same instance on every later request
    /// with the same name.
    /// </summary>
    public MemberAccessor GetOrAddParameter(string name)
    {
        if (!ParametersByName.ContainsKey(name))
        {
            ParametersByName.Add(name, new MemberAccessor(name));
        }

        return ParametersByName[name];
    }

    #endregion

    /// <summary>
    ///     Return the current position for the cursor.
    /// </summary>
    public int currentRowIndex = -1;

    /// <summary>
    ///     Return the current row for the cursor.
    /// </summary>
    public DataRow2 CurrentRow;
}
