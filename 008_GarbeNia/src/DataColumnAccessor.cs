/*
 * Reads and writes one column of a DataRow or IDataReader, chosen either by a fixed ordinal or by
 * a column name. An accessor built from a name looks up the ordinal on first use and caches it. It
 * also caches the table or reader that ordinal came from, and looks the ordinal up again when it
 * is handed a different table or reader. The resolve methods return that same cached ordinal
 * without reading a value.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;

internal class DataColumnAccessor : MemberAccessor
{
    #region Constructors

    /// <summary>
    /// Marked resolved at once and ColumnName stays null, so the re-resolve checks below never fire
    /// and this index is used for every table or reader.
    /// </summary>
    public DataColumnAccessor(int index)
        : base(new MemberInfo[0])
    {
        IsResolved = true;
        Ordinal = index;
    }

    /// <summary>
    /// Name-based: the ordinal is looked up on first access, so a name the table or reader lacks
    /// fails then rather than here.
    /// </summary>
    public DataColumnAccessor(string name)
        : base(new MemberInfo[0])
    {
        ColumnName = name;
    }

    #endregion

    #region Public Methods

    public override object GetValue(object sender)
    {
        var dr = sender as DataRow;
        // A sender that is not a DataRow is cast to IDataReader, which throws for any other type.
        var val = dr != null ? GetValue(dr) : GetValue((IDataReader)sender);
        // When tracked with a positive Order, a non-null, non-DBNull value becomes its string cut
        // to at most Order characters; e.g. Order 3 turns 12345 into "123", and shorter strings
        // pass whole.
        if (IsTracked && val != null && val != DBNull.Value)
        {
            if (Order > 0)
            {
                var strVal = val.ToString();
                val = strVal.Substring(0, Math.Min(strVal.Length, Order));
            }
        }

        return val;
    }

    public override void SetValue(object obj, object value)
    {
        SetValue((DataRow)obj, value);
    }

    public object GetValue(DataRow dr)
    {
        // Since && binds tighter than ||, this is !IsResolved || (other table && name known); a
        // row from another table with the same layout still triggers a fresh lookup.
        if (!IsResolved || dr.Table != Table && ColumnName != null)
        {
            Table = dr.Table;
            Ordinal = dr.Table.Columns[ColumnName].Ordinal;
            IsResolved = true;
        }
        return dr[Ordinal];
    }

    /// <summary>
    /// Shares Reader, Ordinal and IsResolved with GetValue(IDataReader), so resolving here lets
    /// later reads on the same reader skip the lookup.
    /// </summary>
    public int ResolveReaderOrdinal(IDataReader dr)
    {
        if (!IsResolved || Reader != dr && ColumnName != null)
        {
            Reader = dr;
            Ordinal = dr.GetOrdinal(ColumnName);
            IsResolved = true;
        }
        return Ordinal;
    }

    public int ResolveTableOrdinal(DataTable dt)
    {
        if (!IsResolved || dt != Table && ColumnName != null)
        {
            Table = dt;
            Ordinal = dt.Columns[ColumnName].Ordinal;
            IsResolved = true;
        }
        return Ordinal;
    }

    public object GetValue(IDataReader dr)
    {
        if (!IsResolved || Reader != dr && ColumnName != null)
        {
            Reader = dr;
            Ordinal = dr.GetOrdinal(ColumnName);
            IsResolved = true;
        }
        return dr.GetValue(Ordinal);
    }

    public void SetValue(DataRow dr, object value)
    {
        if (!IsResolved || dr.Table != Table && ColumnName != null)
        {
            Table = dr.Table;
            Ordinal = dr.Table.Columns[ColumnName].Ordinal;
            IsResolved = true;
        }
        dr[Ordinal] = value;
    }

    /// <summary>
    /// The column name or ordinal is returned fresh on each call; only the fallback built from the
    /// base members is stored in CachedName.
    /// </summary>
    public override string ToString()
    {
        if (CachedName != null)
            return CachedName;

        if (ColumnName != null)
            return ColumnName;

        if (IsResolved)
            return Ordinal.ToString();

        if (Name != null)
            CachedName = Types != null ? Name + string.Join(".", Types.AsEnumerable()) : Name;
        else if (Expression != null)
            CachedName = Expression.ToString();
        else if (Members != null)
            CachedName = string.Join(".", Members.Select(i => i.Name));
        else
            throw new Exception("An unknow error occured.");

        return CachedName;
    }

    #endregion

    #region Fields

    internal IDataReader Reader;
    internal DataTable Table;
    internal string ColumnName;
    internal int Ordinal;
    internal bool IsResolved;

    #endregion
}
