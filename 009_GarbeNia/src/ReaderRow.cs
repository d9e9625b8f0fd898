/*
 * Holds one row's values in column order. The row is sized to the reader's column count when
 * built, and unfilled slots hold DBNull. Values can be read or written by index, by a column name
 * looked up without regard to case in the reader's dictionary, or by a ReaderColumn's Ordinal.
 */
using System;
using System.Collections.Generic;

internal class ReaderRow
{
    public EntityDataReader reader;

    public List<object> values;

    public ReaderRow(EntityDataReader reader)
    {
        int i;

        this.reader = reader;

        values = new List<object>();

        for (i = 0; i < this.reader.Columns.Count; i++)
        {
            values.Add(DBNull.Value);
        }
    }

    /// <summary>
    /// Example: with 4 columns, the values {1, "a"} give [1, "a", DBNull, DBNull]. Five values
    /// throw.
    /// </summary>
    public ReaderRow(EntityDataReader reader, object[] values)
    {
        int i;

        this.reader = reader;

        if (values.Length > this.reader.Columns.Count)
        {
            throw new Exception("Oops! The rows countains more values then columns!");
        }

        this.values = new List<object>();

        for (i = 0; i < values.Length; i++)
        {
            this.values.Add(values[i]);
        }

        for (; i < this.reader.Columns.Count; i++)
        {
            this.values.Add(DBNull.Value);
        }
    }

    public object this[int columnIndex]
    {
        get { return values[columnIndex]; }
        set { values[columnIndex] = value; }
    }

    /// <summary>
    /// The value list never grows, so a column added after this row was built is out of range for
    /// it.
    /// </summary>
    public object this[string columnName]
    {
        get
        {
            return values[DictionaryExtensions2.GetValueIgnoringCase(reader.columnsByName, columnName).Ordinal];
        }
        set { values[DictionaryExtensions2.GetValueIgnoringCase(reader.columnsByName, columnName).Ordinal] = value; }
    }

    public object this[ReaderColumn dataColumn]
    {
        get { return values[dataColumn.Ordinal]; }
        set { values[dataColumn.Ordinal] = value; }
    }
}
