/*
 * Reads and writes one column of a DataRow, or reads it from an IDataReader, by name or by index.
 * A name is turned into an ordinal on first use and kept together with the table or reader it was
 * resolved against. The lookup is redone only when a different table or reader arrives. Accessors
 * built from an index skip name lookup entirely.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;

internal class DataRowAccessor : Accessor
{
    internal IDataReader Reader;
    internal DataTable Table;
    internal string ColumnName;
    internal int Ordinal;
    internal bool OrdinalResolved;

    public DataRowAccessor(int index) : base()
    {
        OrdinalResolved = true;
        Ordinal = index;
    }

    public DataRowAccessor(string name) : base()
    {
        ColumnName = name;
    }

    /// <summary>
    /// Anything that is not a DataRow is cast to IDataReader, so other objects throw
    /// InvalidCastException.
    /// </summary>
    public override object GetValue(object sender)
    {
        var dataRow = sender as DataRow;

        if (dataRow != null)
            return ReadRowValue(dataRow);
        else
            return ReadReaderValue((IDataReader)sender);
    }

    /// <summary>
    /// The object must be a DataRow; readers are only read here, and the cast throws for them.
    /// </summary>
    public override void SetValue(object obj, object value)
    {
        SetValue((DataRow)obj, value);
    }

    public object ReadRowValue(DataRow dataRow)
    {
        // Rows from the same table reuse the cached ordinal; a row from another table triggers a
        // fresh lookup in that table's columns.
        if (!OrdinalResolved || (dataRow.Table != Table && ColumnName != null))
        {
            Table = dataRow.Table;
            // The column collection returns null for an unknown name, so a missing column shows up
            // here as a NullReferenceException.
            Ordinal = dataRow.Table.Columns[ColumnName].Ordinal;
            OrdinalResolved = true;
        }

        return dataRow[Ordinal];
    }

    public int ResolveReaderOrdinal(IDataReader dataReader)
    {
        if (!OrdinalResolved || (Reader != dataReader && ColumnName != null))
        {
            Reader = dataReader;
            // GetOrdinal throws when the reader has no column with that name.
            Ordinal = dataReader.GetOrdinal(ColumnName);
            OrdinalResolved = true;
        }

        return Ordinal;
    }

    public int ResolveTableOrdinal(DataTable dataRow)
    {
        if (!OrdinalResolved || (dataRow != Table && ColumnName != null))
        {
            Table = dataRow;
            Ordinal = dataRow.Columns[ColumnName].Ordinal;
            OrdinalResolved = true;
        }

        return Ordinal;
    }

    public object ReadReaderValue(IDataReader dataReader)
    {
        if (!OrdinalResolved || (Reader != dataReader && ColumnName != null))
        {
            Reader = dataReader;
            Ordinal = dataReader.GetOrdinal(ColumnName);
            OrdinalResolved = true;
        }

        return dataReader.GetValue(Ordinal);
    }

    public void SetValue(DataRow dr, object value)
    {
        if (!OrdinalResolved || (dr.Table != Table && ColumnName != null))
        {
            Table = dr.Table;
            Ordinal = dr.Table.Columns[ColumnName].Ordinal;
            OrdinalResolved = true;
        }
        dr[Ordinal] = value;
    }

    /// <summary>
    /// Returns the column name, else the index, without storing either in DescriptionCache.
    /// </summary>
    public override string ToString()
    {
        if (DescriptionCache == null)
        {
            if (ColumnName != null)
            {
                return ColumnName;

            }
            else if (OrdinalResolved)
            {
                return Ordinal.ToString();

            }
            else if (Name != null)
            {
                DescriptionCache = TypeArguments == null ? Name : Name + string.Join(".", TypeArguments.AsEnumerable());
            }
            else if (Expression != null)
            {
                DescriptionCache = Expression.ToString();
            }
            else if (Members != null)
            {
                DescriptionCache = string.Join(".", Members.Select(i => i.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }

        return DescriptionCache;
    }
}
