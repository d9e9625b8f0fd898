/*
 * Holds one row's values in a list parallel to its reader's columns, so each value can be read or
 * written by position, by column name or by ColumnInfo ordinal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Represents a row of <see cref="EntityDataReader"/>
/// </summary>
internal class DataRow2
{
    public EntityDataReader Table;

    public List<object> Values;


    /// <summary>
    /// Every slot starts as DBNull, one per column that exists at construction time.
    /// </summary>
    public DataRow2(EntityDataReader table)
    {
        Table = table;

        Values = new List<object>();

        for (var index = 0; index < Table.Columns.Count; index++)
        {
            Values.Add(DBNull.Value);
        }
    }

    /// <summary>
    /// Copies the given values in order and pads the rest with DBNull. With 4 columns and values
    /// {a, b}, Values becomes {a, b, DBNull, DBNull}; more values than columns throws.
    /// </summary>
    public DataRow2(EntityDataReader table, object[] values)
    {
        Table = table;

        Values = new List<object>();

        if (values.Length > Table.Columns.Count)
        {
            throw new Exception("Oops! The rows countains more values then columns!");
        }

        var index = 0;

        for (; index < values.Length; index++)
        {
            Values.Add(values[index]);
        }

        for (; index < Table.Columns.Count; index++)
        {
            Values.Add(DBNull.Value);
        }
    }

    public object this[int columnIndex]
    {
        get { return Values[columnIndex]; }
        set { Values[columnIndex] = value; }
    }

    /// <summary>
    /// Looks the name up through DictionaryExtensions.GetIgnoringCase on the reader's ColumnsByName
    /// and uses the ordinal found there. When the reader has a value reader, a name with no exact
    /// match among the columns is added as a new column first.
    /// </summary>
    public object this[string columnName]
    {
        get
        {
            if (Table.HasValueReader && Table.Columns.All(i => i.ColumnName != columnName))
            {
                Table.Columns.Add(columnName);
            }

            return Values[DictionaryExtensions.GetIgnoringCase(Table.ColumnsByName, columnName).Ordinal];
        }
        set
        {
            if (Table.HasValueReader && Table.Columns.All(i => i.ColumnName != columnName))
            {
                Table.Columns.Add(columnName);
            }

            Values[DictionaryExtensions.GetIgnoringCase(Table.ColumnsByName, columnName).Ordinal] = value;
        }
    }

    public object this[ColumnInfo dataColumn]
    {
        get { return Values[dataColumn.Ordinal]; }
        set { Values[dataColumn.Ordinal] = value; }
    }
}
