/*
 * In-memory column and row model used by BulkDataReader. ColumnCollection keeps columns in
 * insertion order, gives each its list index as ordinal, and registers it in the owning reader's
 * name lookup and column set. DataRow2 stores one value per column in a list addressed by index,
 * by name or by column object, and RowCollection holds rows tied to the same reader. A row takes
 * its length from the column count when it is built, so columns should all be defined first.
 */
using System;
using System.Collections;
using System.Collections.Generic;

#region Class

internal class ReaderColumn
{
    private Type _fieldType;
    private string _name;
    private int _ordinal;

    /// <summary>
    /// A column created from a name alone is typed as string.
    /// </summary>
    public ReaderColumn(string name)
    {
        Name = name;
        FieldType = typeof(string);
    }

    public ReaderColumn(string name, Type type)
    {
        Name = name;
        FieldType = type;
    }

    public Type FieldType
    {
        get { return _fieldType; }
        set { _fieldType = value; }
    }

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    public int Ordinal
    {
        get { return _ordinal; }
        // Assigned by ColumnCollection.Add so that it matches the column's index in the list.
        internal set { _ordinal = value; }
    }
}

#region DataRow

internal class ColumnCollection : IEnumerable<ReaderColumn>
{
    private readonly BulkDataReader _dataReader;
    private List<ReaderColumn> _columns;

    public ColumnCollection(BulkDataReader dataReader)
    {
        _columns = new List<ReaderColumn>();
        _dataReader = dataReader;
    }

    public List<ReaderColumn> Columns
    {
        get { return _columns; }
        set { _columns = value; }
    }

    public int Count
    {
        get { return Columns.Count; }
    }

    public ReaderColumn this[int columnIndex]
    {
        get { return Columns[columnIndex]; }
    }

    // This Enum needs to be implemented
    // In order to satisfy the requirements of
    // Implementing IEnumerable
    public IEnumerator<ReaderColumn> GetEnumerator()
    {
        return (IEnumerator<ReaderColumn>)Columns.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return Columns.GetEnumerator();
    }

    /// <summary>
    /// The ordinal is the count before appending, so the first column gets 0 and the second 1; a
    /// duplicate exact name makes ColumnsByName.Add throw ArgumentException after the column is
    /// already in the list and the column set has not yet received it.
    /// </summary>
    public void Add(ReaderColumn dataColumn)
    {
        dataColumn.Ordinal = Columns.Count;
        Columns.Add(dataColumn);
        _dataReader.ColumnsByName.Add(dataColumn.Name, dataColumn);
        _dataReader.ColumnSet.Add(dataColumn);
    }

    public void Add(string columnName)
    {
        Add(new ReaderColumn(columnName));
    }

    public void Add(string columnName, Type dataType)
    {
        Add(new ReaderColumn(columnName, dataType));
    }
}

#endregion

internal class DataRow2
{
    public BulkDataReader Reader;

    public List<object> Values;

    /// <summary>
    /// Starts every column at DBNull.
    /// </summary>
    public DataRow2(BulkDataReader reader)
    {
        Reader = reader;

        Values = new List<object>();

        for (var c = 0; c < Reader.Columns.Count; c++)
        {
            Values.Add(DBNull.Value);
        }
    }

    /// <summary>
    /// Copies the given values in order and pads the rest with DBNull: two values with four columns
    /// gives [v0, v1, DBNull, DBNull]; more values than columns throws.
    /// </summary>
    public DataRow2(BulkDataReader reader, object[] values)
    {
        Reader = reader;

        if (values.Length > Reader.Columns.Count)
        {
            throw new Exception("Oops! The rows countains more values then columns!");
        }

        Values = new List<object>();

        int c;

        for (c = 0; c < values.Length; c++)
        {
            Values.Add(values[c]);
        }

        for (; c < Reader.Columns.Count; c++)
        {
            Values.Add(DBNull.Value);
        }
    }

    public object this[int columnIndex]
    {
        get { return Values[columnIndex]; }
        set { Values[columnIndex] = value; }
    }

    public object this[string columnName]
    {
        // Each access resolves the ordinal again through the case-insensitive helper over the
        // reader's ColumnsByName.
        get { return Values[DictionaryExtensions2.GetCaseInsensitiveValue(Reader.ColumnsByName, columnName).Ordinal]; }
        set { Values[DictionaryExtensions2.GetCaseInsensitiveValue(Reader.ColumnsByName, columnName).Ordinal] = value; }
    }

    public object this[ReaderColumn dataColumn]
    {
        // Uses the column's Ordinal directly, so the column must come from this row's reader.
        get { return Values[dataColumn.Ordinal]; }
        set { Values[dataColumn.Ordinal] = value; }
    }
}

#region DataRow

/// <summary>
/// A plain list of rows; Read in BulkDataReader does not take its rows from this list.
/// </summary>
internal class RowCollection : IEnumerable<DataRow2>
{
    public List<DataRow2> Rows;
    public BulkDataReader Reader;

    public RowCollection(BulkDataReader reader)
    {
        Reader = reader;
        Rows = new List<DataRow2>();
    }

    public int Count
    {
        get { return Rows.Count; }
    }

    // This Enum needs to be implemented
    // In order to satisfy the requirements of
    // Implementing IEnumerable
    public IEnumerator<DataRow2> GetEnumerator()
    {
        return (IEnumerator<DataRow2>)Rows.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return Rows.GetEnumerator();
    }
}

#endregion
#endregion
