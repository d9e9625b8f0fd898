/*
 * Keeps an EntityDataReader's columns in insertion order. Each Add also registers the column in
 * the reader's ColumnsByName and ColumnSet, so all three stay in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Represents the columns collection of <see cref="EntityDataReader"/>
/// </summary>
internal class ColumnCollection : IEnumerable<ColumnInfo>
{
    private readonly EntityDataReader dataReader;

    public ColumnCollection(EntityDataReader reader)
    {
        Columns = new List<ColumnInfo>();
        dataReader = reader;
    }

    private List<ColumnInfo> columns;

    public List<ColumnInfo> Columns { get => columns; set => columns = value; }

    public int Count
    {
        get { return Columns.Count; }
    }

    public ColumnInfo this[int columnIndex]
    {
        get { return Columns[columnIndex]; }
    }

    public IEnumerator<ColumnInfo> GetEnumerator()
    {
        return Columns.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return Columns.GetEnumerator();
    }

    /// <summary>
    /// Ordinal is set to the list count before the add, so it equals the column's index: a column
    /// added after two others gets ordinal 2. DataRow2 indexes its values by this ordinal.
    /// </summary>
    public void Add(ColumnInfo dataColumn)
    {
        dataColumn.Ordinal = Columns.Count;
        Columns.Add(dataColumn);
        dataReader.ColumnsByName.Add(dataColumn.ColumnName, dataColumn);
        dataReader.ColumnSet.Add(dataColumn);
    }

    public void Add(string columnName)
    {
        Add(new ColumnInfo(columnName));
    }

    public void Add(string columnName, Type dataType)
    {
        Add(new ColumnInfo(columnName, dataType));
    }
}
