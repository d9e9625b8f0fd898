/*
 * Reads and writes one column of a DataRow or an IDataReader, found either by a fixed ordinal or
 * by a name that is resolved to an ordinal. Name lookups are cached in ColumnOrdinal together with
 * the DataTable or reader they were made against. Repeated access to the same source skips the
 * lookup, while a different source triggers a fresh one. String-typed values read through the
 * object overload can be truncated.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;

internal class DataColumnAccessor : MemberAccessor
{
    public DataColumnAccessor(int ordinal) : base(new MemberInfo[0])
    {
        UseOrdinal = true;
        ColumnOrdinal = ordinal;
    }

    public DataColumnAccessor(string columnName) : base(new MemberInfo[0])
    {
        ColumnName = columnName;
    }

    /// <summary>
    /// Reader and Table record which source ColumnOrdinal was resolved against; reader lookups
    /// clear Table, so a non-null Table means the cached ordinal belongs to a table.
    /// </summary>
    internal IDataReader Reader;
    internal DataTable Table;
    internal string ColumnName;
    internal int ColumnOrdinal;
    internal bool UseOrdinal;

    public override object GetValue(object sender)
    {
        string resultString;

        // Any sender that is not a DataRow is cast to IDataReader, so a sender of any other type
        // throws InvalidCastException.
        var dataRow = sender as DataRow;
        var result = dataRow != null ? GetValue(dataRow) : GetValue((IDataReader)sender);

        if (IsStringDataType && result != null && result != DBNull.Value)
        {
            resultString = result.ToString();

            // When enabled with a positive TruncateLength, non-null values become strings cut to at most
            // TruncateLength characters, e.g. "abcdef" with TruncateLength 3 gives "abc"; null and DBNull pass
            // through unchanged.
            if (TruncateLength > 0)
                result = resultString.Substring(0, Math.Min(resultString.Length, TruncateLength));
        }

        return result;
    }

    public override void SetValue(object obj, object value)
    {
        SetValue((DataRow)obj, value);
    }

    public object GetValue(DataRow dr)
    {
        // An accessor built from an ordinal has no ColumnName and never re-resolves; a named one
        // resolves on first use and again whenever the row's table changes, e.g. "Id" at ordinal 2
        // in one table and at 0 in another.
        if (UseOrdinal == false || (Table != dr.Table && ColumnName != null))
        {
            ColumnOrdinal = dr.Table.Columns[ColumnName].Ordinal;
            Table = dr.Table;
            UseOrdinal = true;
        }

        return dr[ColumnOrdinal];
    }

    public int ResolveReaderOrdinal(IDataReader dataReader)
    {
        // Re-resolves when the reader differs or when the cached ordinal came from a table, since
        // both sources share one ordinal slot.
        if (UseOrdinal == false || ((Reader != dataReader || Table != null) && ColumnName != null))
        {
            Table = null;
            ColumnOrdinal = dataReader.GetOrdinal(ColumnName);
            Reader = dataReader;
            UseOrdinal = true;
        }

        return ColumnOrdinal;
    }

    public int ResolveTableOrdinal(DataTable dataTable)
    {
        if (UseOrdinal == false || (Table != dataTable && ColumnName != null))
        {
            ColumnOrdinal = dataTable.Columns[ColumnName].Ordinal;
            Table = dataTable;
            UseOrdinal = true;
        }

        return ColumnOrdinal;
    }

    public object GetValue(IDataReader dr)
    {
        if (UseOrdinal == false || ((Reader != dr || Table != null) && ColumnName != null))
        {
            Table = null;
            ColumnOrdinal = dr.GetOrdinal(ColumnName);
            Reader = dr;
            UseOrdinal = true;
        }

        return dr.GetValue(ColumnOrdinal);
    }

    public void SetValue(DataRow dr, object value)
    {
        if (UseOrdinal == false || (Table != dr.Table && ColumnName != null))
        {
            ColumnOrdinal = dr.Table.Columns[ColumnName].Ordinal;
            Table = dr.Table;
            UseOrdinal = true;
        }

        dr[ColumnOrdinal] = value;
    }

    public override string ToString()
    {
        // The name and the ordinal are returned without being cached; only the fallbacks fill
        // CachedName.
        if (CachedName == null)
        {
            if (ColumnName != null)
                return ColumnName;

            if (UseOrdinal)
                return ColumnOrdinal.ToString();

            if (PathText != null)
                CachedName = PathText + (TypeArguments == null ? "" : string.Join(".", TypeArguments.AsEnumerable()));
            else if (Lambda != null)
                CachedName = Lambda.ToString();
            else if (Members != null)
                CachedName = string.Join(".", Members.Select(x => x.Name));
            else
                throw new Exception("An unknow error occured.");
        }

        return CachedName;
    }
}
