/*
 * Describes one reader column by its name, its CLR type and its ordinal. The type defaults to
 * string when none is given, and ColumnCollection.Add sets the ordinal to the column's position in
 * its collection.
 */
using System;

internal class ReaderColumn
{
    public ReaderColumn(string columnName)
    {
        ColumnName = columnName;
        DataType = typeof(string);
    }

    public ReaderColumn(string columnName, Type dataType)
    {
        ColumnName = columnName;
        DataType = dataType;
    }

    private Type _dataType;

    private string _columnName;

    private int _ordinal;

    public Type DataType
    {
        get { return _dataType; }
        set { _dataType = value; }
    }

    public string ColumnName
    {
        get { return _columnName; }
        set { _columnName = value; }
    }

    /// <summary>
    /// ReaderRow indexes its value list by this ordinal, so it must match the column's place in
    /// ColumnCollection.
    /// </summary>
    public int Ordinal
    {
        get { return _ordinal; }
        internal set { _ordinal = value; }
    }
}
