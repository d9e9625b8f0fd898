/*
 * Keeps a reader's columns in order and registers each added column in the owning reader's column
 * set and name dictionary as well. Each column gets the next ordinal, so the list, the set and the
 * dictionary stay in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal class ColumnCollection : IEnumerable<ReaderColumn>
{
    private readonly EntityDataReader _reader;

    private List<ReaderColumn> _columns;

    public ColumnCollection(EntityDataReader reader)
    {
        Columns = new List<ReaderColumn>();
        _reader = reader;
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

    public IEnumerator<ReaderColumn> GetEnumerator()
    {
        return Columns.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return Columns.GetEnumerator();
    }

    public void Add(ReaderColumn dataColumn)
    {
        // The ordinal is the column's index in Columns. For example, the third column added gets
        // 2, and ReaderRow uses that number to index its value list.
        dataColumn.Ordinal = Columns.Count;

        Columns.Add(dataColumn);
        _reader.columnSet.Add(dataColumn);
        // A duplicate name makes Dictionary.Add throw ArgumentException, but only after the column
        // is already in Columns and in the reader's set.
        _reader.columnsByName.Add(dataColumn.ColumnName, dataColumn);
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
